/*
 * The EVK import panel: the choice of the written format, and the button that starts the import
 * (ImportEvkActionCommand). It has nothing to start or stop on entering or leaving.
 */
using System.Windows.Controls;
using Torlanex.TestView.ViewModels;

namespace Torlanex.TestView.RightContent
{
    [CommandTypeAttribute(CommandType.ImportEvk)]
    public partial class ImportEvkContent : UserControl, IRightContent
    {
        public ImportEvkContent()
        {
            InitializeComponent();
        }

        public void Enter(object state = null)
        {
        }

        public void Leave()
        {
        }
    }
}
