/*
 * The buttons of the FRR/FAR screen's left bar. A FlatButton's Container is the bar that holds it;
 * ExpandMainCommand, given the button, folds the bar to its narrow width and back.
 */
using System.Windows.Controls;

namespace Torlanex.TestView.Controls
{
    public class FlatButton : Button
    {
        public FlatButtonBar Container => this.Parent as FlatButtonBar;
    }

    /// <summary>
    /// A vertical bar of FlatButtons; it starts expanded.
    /// </summary>
    public class FlatButtonBar : StackPanel
    {
        public bool IsExpand { get; set; } = true;
    }
}
