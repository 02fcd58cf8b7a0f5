/*
 * Shows a topmost, fixed-size tool window with a message and an optional seconds countdown.
 * StartTimer loads TimeoutValue into the remaining count, and a one-second DispatcherTimer lowers
 * it until it reaches zero and stops. Setting PopueMessage, starting the timer and each tick all
 * rebuild the text through Refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Torlanex.TestCore.View
{
    /// <summary>
    /// A small window that asks the user to act (e.g. touch the sensor) and counts down the
    /// seconds left.
    /// </summary>
    public class PopupMessageView : Window
    {
        private readonly TextBlock messageBlock = new TextBlock { Margin = new Thickness(24), FontSize = 16, TextWrapping = TextWrapping.Wrap };
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string popueMessage;
        private int remain;

        public PopupMessageView()
        {
            this.Width = 360;
            this.SizeToContent = SizeToContent.Height;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.WindowStyle = WindowStyle.ToolWindow;
            this.ResizeMode = ResizeMode.NoResize;
            this.Topmost = true;
            this.Content = this.messageBlock;
            this.timer.Tick += (sender, e) =>
            {
                // Each tick redraws before checking for zero. With TimeoutValue 3 the text reads
                // "(3 s)", then 2, 1 and 0, and the timer stops after drawing 0.
                this.remain--;
                this.Refresh();
                if (this.remain <= 0)
                {
                    this.StopTimer();
                }
            };
        }

        public string PopueMessage
        {
            get { return this.popueMessage; }
            set
            {
                this.popueMessage = value;
                this.Refresh();
            }
        }

        /// <summary>
        /// Seconds that StartTimer counts down.
        /// </summary>
        public int TimeoutValue { get; set; }

        public void StartTimer()
        {
            this.remain = this.TimeoutValue;
            this.Refresh();
            this.timer.Start();
        }

        public void StopTimer()
        {
            this.timer.Stop();
        }

        private void Refresh()
        {
            // The suffix shows while the timer runs or seconds remain. After the last tick the "(0
            // s)" text stays until the next Refresh, which then shows the bare message.
            this.messageBlock.Text = this.timer.IsEnabled || this.remain > 0 ? $"{this.popueMessage} ({this.remain} s)" : this.popueMessage;
        }
    }
}
