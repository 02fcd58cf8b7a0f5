/*
 * The WPF application: creates the mode's view model once as the MainVM resource, shows its page
 * in the one main window, loads the settings at start and saves them on exit.
 */
using System;
using System.Windows;
using System.Xml;
using Torlanex.TestCore;
using Torlanex.TestView.Pages;
using Torlanex.TestView.ViewModels;
using Torlanex.Warpper;

namespace Torlanex.TestView
{
    public partial class App : Application
    {
        private Action<XmlNode> saveViewModel;

        /// <summary>
        /// The page exists before the settings load, so it sees the loaded options change.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Action<XmlNode> loadViewModel;
            UIElement page;
            if (Singleton<Dispatcher>.Instance.IsFRRFARTestMode)
            {
                var viewModel = new FRRFARViewModel();
                this.Resources[CommonModel.MAIN_VIEW_MODEL_KEY] = viewModel;
                loadViewModel = viewModel.ProcessLoadConfig;
                this.saveViewModel = viewModel.ProcessSaveConfig;
                page = new FRRFARPage();
            }
            else
            {
                var viewModel = new MPTestViewModel();
                this.Resources[CommonModel.MAIN_VIEW_MODEL_KEY] = viewModel;
                loadViewModel = viewModel.ProcessLoadConfig;
                this.saveViewModel = viewModel.ProcessSaveConfig;
                page = new MPTestPage();
            }
            SettingsFile.Load(SettingsFile.DefaultPath, loadViewModel);
            new Window { Title = "Torlanex Test", Width = 1100, Height = 720, Content = page }.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SettingsFile.Save(SettingsFile.DefaultPath, this.saveViewModel);
            base.OnExit(e);
        }
    }
}
