/*
 * The FAR and FRR test panel. Enter(ControlType.FAR or FRR) starts that run of the captured
 * samples against the enrolled templates; Leave cancels it. The run's end arrives as
 * FRRFARTestCompleteMessage, on which the view model closes the panel and saves the log.
 */
using System.Windows.Controls;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.TestView.ViewModels;

namespace Torlanex.TestView.RightContent
{
    [CommandTypeAttribute(CommandType.FAR)]
    [CommandTypeAttribute(CommandType.FRR)]
    public partial class FarFrrContent : UserControl, IRightContent
    {
        private FrrFarBaseActivity activity;

        public FarFrrContent()
        {
            InitializeComponent();
        }

        public void Enter(object state = null)
        {
            bool isFar = (ControlType)state == ControlType.FAR;
            this.title.Text = isFar ? "FAR test running..." : "FRR test running...";
            this.activity = isFar ? (FrrFarBaseActivity)new FarActivity() : new FrrActivity();
            this.activity.Start();
        }

        public void Leave()
        {
            this.activity?.Cancel();
        }
    }
}
