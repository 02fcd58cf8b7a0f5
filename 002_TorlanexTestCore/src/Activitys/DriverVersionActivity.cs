/*
 * Supplies the driver-version variant of VersionActivity: control type DriverVersion, sent to the
 * BioServer component, under its own activity name.
 */
using WinBioNET.Enums;


namespace Torlanex.TestCore.Activitys
{
    public class DriverVersionActivity : VersionActivity
    {
        public override ControlType ControlType
        {
            get { return TestCore.ControlType.DriverVersion; }
        }

        public override WinBioComponent Target
        {
            get { return WinBioComponent.BioServer; }
        }

        public override string Name
        {
            get { return "DriverVersionActivity"; }
        }
    }
}
