/*
 * The report of both pages: LogEntry's screen messages, coloured by level, from any thread. It
 * clears on ClearReportMessage, saves its text to a file and shows a given document (a saved log).
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestView.ViewModels;
using Torlanex.Warpper;

namespace Torlanex.TestView.Controls
{
    public partial class ReportView : UserControl
    {
        public ReportView()
        {
            InitializeComponent();
            LogEntry.Instance.ScreenMessageWritten += (message, level) => this.Dispatcher.BeginInvoke(new Action(() => Append(message, level)));
            Messenger.Default.Register<ClearReportMessage>(this, msg => this.Dispatcher.BeginInvoke(new Action(() => this.report.Document.Blocks.Clear())));
        }

        public void SaveToFile(string path)
        {
            File.WriteAllText(path, new TextRange(this.report.Document.ContentStart, this.report.Document.ContentEnd).Text);
        }

        public void ShowDocument(FlowDocument document)
        {
            this.report.Document = document;
        }

        private void Append(string message, LogLevel level)
        {
            Brush brush = level == LogLevel.Error ? Brushes.Red : level == LogLevel.Warning ? Brushes.DarkOrange : level == LogLevel.Success ? Brushes.Green : Brushes.Black;
            this.report.Document.Blocks.Add(new Paragraph(new Run(message)) { Foreground = brush, Margin = new Thickness(0) });
            this.report.ScrollToEnd();
        }
    }
}
