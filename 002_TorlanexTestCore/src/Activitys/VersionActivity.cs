/*
 * Reads the firmware, algorithm or internal version from the sensor or sensor unit. Three sealed
 * subclasses choose only the ControlType, Target and Name. The shared base fills in the send
 * buffer, checks the decoded version reply, and on failure sets the Dispatcher error bit that
 * matches the subclass's ControlType.
 */
using Torlanex.Warpper;
using System;

namespace Torlanex.TestCore.Activitys
{
    public sealed class FirmwareVersionActivity : VersionActivity
    {
        public override ControlType ControlType => ControlType.FirmwareVersion;
        public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR_UNIT;
        public override string Name => nameof(FirmwareVersionActivity);
    }
    public sealed class AlgorithmVersionActivity : VersionActivity
    {
        public override ControlType ControlType => ControlType.AlgorithmVersion;
        public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR;
        public override string Name => nameof(AlgorithmVersionActivity);
    }
    public sealed class InternalVersionActivity : VersionActivity
    {
        public override ControlType ControlType => ControlType.InternalVersion;
        public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR;
        public override string Name => nameof(InternalVersionActivity);
    }
    public abstract class VersionActivity : Activity
    {
        /// <summary>
        /// One buffer per instance. The getter restamps it with the subclass's ControlType on every
        /// read.
        /// </summary>
        private SendData sendParameters;
        public VersionActivity()
        {
            sendParameters = new SendData();
        }
        public override string Name => nameof(VersionActivity).Replace("Activity", "");
        protected override SendData SendParameters
        {
            get
            {
                sendParameters.ControlType = this.ControlType;
                return sendParameters;
            }
        }
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            if (receiveParameters != null)
                Singleton<LogEntry>.Instance.WriteDebugLog($"{ Name } Version: { ((VersionReceiveData)receiveParameters).Version }");
            // A version counts only if it is non-null, has status Ok, and is not empty after
            // trailing and leading NUL characters are trimmed. A version made entirely of NULs
            // therefore fails.
            return receiveParameters != null
                && receiveParameters.OperationStatus == WinBioNET.Enums.WinBioErrorCode.Ok
                && string.IsNullOrEmpty(((VersionReceiveData)receiveParameters).Version?.Trim('\0')) == false;
        }
        public override bool Start()
        {
            var ret = base.Start();
            if (!ret)
            {
                // Each version type sets its own error bit. Any other ControlType leaves the flags
                // untouched.
                switch (this.ControlType)
                {
                    case ControlType.AlgorithmVersion:
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.AlgVer;
                        break;
                    case ControlType.InternalVersion:
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.InterVer;
                        break;
                    case ControlType.FirmwareVersion:
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.FWVersion;
                        break;
                }
            }
            return ret;
        }
        protected override ReceiveData DecodingParameters(byte[] buffer)
            => ExchangeBase.FromBytes<VersionReceiveData>(buffer);
    }
}
