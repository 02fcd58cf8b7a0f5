/*
 * The status line of both pages.
 */
using System.Windows.Controls;

namespace Torlanex.TestView.Controls
{
    public partial class CommonStatusBar : UserControl
    {
        public CommonStatusBar()
        {
            InitializeComponent();
        }
    }
}
