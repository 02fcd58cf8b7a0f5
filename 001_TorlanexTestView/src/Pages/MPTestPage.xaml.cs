/*
 * The MP test page. It acts on the options it shows: the two log switches go to LogEntry, a run
 * starts by itself once the unit is ready when AutoExecute is on (the first ClearReportMessage that
 * finds CanInvoke set is the end of the connecting), and the window closes after a run that did all
 * its steps when AutoClose is on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestView.ViewModels;
using Torlanex.Warpper;

namespace Torlanex.TestView.Pages
{
    public partial class MPTestPage : UserControl
    {
        public MPTestPage()
        {
            InitializeComponent();
            var viewModel = (MPTestViewModel)this.DataContext;
            viewModel.PropertyChanged += (sender, e) =>
            {
                LogEntry.Instance.EnableDebugLog = viewModel.EnableOutputDebugLog;
                LogEntry.Instance.EnableCustomLog = viewModel.EnableOutputCustomLog;
            };
            Messenger.Default.Register<ClearReportMessage>(this, msg =>
            {
                if (Singleton<Dispatcher>.Instance.CanInvoke)
                {
                    Messenger.Default.Unregister<ClearReportMessage>(this);
                    if (viewModel.AutoExecute)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() => viewModel.StartCommand.Execute(null)));
                    }
                }
            });
            Messenger.Default.Register<InvokeProgressReportMessage>(this, msg =>
            {
                if (viewModel.AutoClose && msg.Current == msg.Total)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => Window.GetWindow(this).Close()));
                }
            });
        }
    }
}
