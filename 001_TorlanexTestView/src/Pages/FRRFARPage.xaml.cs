/*
 * The FRR/FAR page. It hands the view model the hooks that only the view has: the right panel
 * that the panel commands widen, and the report's save and show.
 */
using System.Windows.Controls;
using Torlanex.TestView.ViewModels;

namespace Torlanex.TestView.Pages
{
    public partial class FRRFARPage : UserControl
    {
        public FRRFARPage()
        {
            InitializeComponent();
            var viewModel = (FRRFARViewModel)this.DataContext;
            viewModel.RightPanel = this.rightPanel;
            viewModel.SaveLogToFileAction = this.report.SaveToFile;
            viewModel.LoadLogToViewAction = this.report.ShowDocument;
        }
    }
}
