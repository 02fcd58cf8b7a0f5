/*
 * Builds, once for the shared singleton, every command the test window binds to, and does the file
 * work behind the database and import commands. Most panel commands follow one sequence: set
 * ViewModel.CurrentCommandType, usually turn FlatButtonEnable off, send ClearReportMessage, expand
 * the right panel through RightPanleExpandOrClose, and for capture, test and lookup, fetch the
 * matching content from RightContentFactory and call Enter on it. Only
 * RightPanleExpandOrClose(false) turns the flat buttons back on and calls Leave on the shown
 * content, so every entry is paired with that exit. The database commands copy or replace the
 * WinBio database file on disk. The EVK import empties the capture folders and then converts raw
 * and base exports into .dat files under the configured template and sample paths.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestCore.View;
using Torlanex.TestView.Controls;
using Torlanex.TestView.RightContent;
using Torlanex.Warpper;
using Microsoft.Win32;
using WinBioNET;
using WinBioNET.Enums;
using Directory = System.IO.Directory;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Torlanex.TestView.ViewModels
{
    /// <summary>
    /// Deriving from Singleton lets every binding share one instance; all commands are created in
    /// the constructor and published through properties with private setters.
    /// </summary>
    public class FRRFARCommands : Singleton<FRRFARCommands>
    {
        public FRRFARCommands()
        {
            // FlatButtonEnable goes false before the panel opens and returns only when the panel
            // collapses, so no other flat command can start while capture content is shown.
            CaptureSampleCommand = new FlatRelayCommand(() =>
            {
                ViewModel.CurrentCommandType = CommandType.CaptureSample;
                ViewModel.FlatButtonEnable = false;

                // Broadcast before the content switch so any registered receiver can reset the
                // report before the new command shows output.
                Messenger.Default.Send(ClearReportMessage.Empty);

                RightPanleExpandOrClose(true);
                // The as cast depends on the factory returning an IRightContent for CaptureSample;
                // any other result gives null, and the Enter call then throws
                // NullReferenceException.
                var content = Singleton<RightContentFactory>.Instance.GetContent(CommandType.CaptureSample) as IRightContent;
                // ReSharper disable once PossibleNullReferenceException
                content.Enter();
            })
            { CommandType = CommandType.CaptureSample };

            // Same sequence as sample capture, tagged CaptureTemplate; the CommandType set in the
            // initializer matches the value written to CurrentCommandType.
            EnrollTemplateCommand = new FlatRelayCommand(() =>
            {
                ViewModel.CurrentCommandType = CommandType.CaptureTemplate;
                ViewModel.FlatButtonEnable = false;

                Messenger.Default.Send(ClearReportMessage.Empty);

                RightPanleExpandOrClose(true);

                var content = Singleton<RightContentFactory>.Instance.GetContent(CommandType.CaptureTemplate) as IRightContent;
                // ReSharper disable once PossibleNullReferenceException
                content.Enter();
            })
            { CommandType = CommandType.CaptureTemplate };

            // A plain RelayCommand, so it carries no CommandType and changes neither the panel nor
            // the button state.
            SelectedTemplateDBCommand = new RelayCommand(() => { SelectedTemplateDB(); });

            SaveTemplateDBCommand = new RelayCommand(() => { SaveTemplateDB(); });

            // FAR and FRR differ only in the command type and in the ControlType passed to Enter.
            StartFARTestCommand = new FlatRelayCommand(() =>
            {
                ViewModel.CurrentCommandType = CommandType.FAR;
                ViewModel.FlatButtonEnable = false;

                Messenger.Default.Send(ClearReportMessage.Empty);

                RightPanleExpandOrClose(true);
                var content =
                    Singleton<RightContentFactory>.Instance.GetContent(CommandType.FAR) as IRightContent;
                // ReSharper disable once PossibleNullReferenceException
                content.Enter(ControlType.FAR);
            })
            { CommandType = CommandType.FAR };

            StartFRRTestCommand = new FlatRelayCommand(() =>
            {
                ViewModel.CurrentCommandType = CommandType.FRR;
                ViewModel.FlatButtonEnable = false;

                Messenger.Default.Send(ClearReportMessage.Empty);

                RightPanleExpandOrClose(true);
                var content =
                    Singleton<RightContentFactory>.Instance.GetContent(CommandType.FRR) as IRightContent;
                // ReSharper disable once PossibleNullReferenceException
                content.Enter(ControlType.FRR);
            })
            { CommandType = CommandType.FRR };

            // Unlike capture and the tests, lookup leaves FlatButtonEnable unchanged and clears
            // the report before switching the command type.
            LookupSampleCommand = new FlatRelayCommand(() =>
            {
                Messenger.Default.Send(ClearReportMessage.Empty);

                ViewModel.CurrentCommandType = CommandType.LookupSamples;
                RightPanleExpandOrClose(true);
                var content =
                   Singleton<RightContentFactory>.Instance.GetContent(CommandType.LookupSamples) as IRightContent;
                // ReSharper disable once PossibleNullReferenceException
                content.Enter();
            })
            { CommandType = CommandType.LookupSamples };


            // Disables the flat buttons and opens the panel, but fetches no content and calls no
            // Enter, unlike the capture commands.
            EnrollPictureAsTemplateCommand = new FlatRelayCommand(() =>
            {
                Messenger.Default.Send(ClearReportMessage.Empty);

                ViewModel.CurrentCommandType = CommandType.EnrollPictureAsTemplate;
                ViewModel.FlatButtonEnable = false;
                RightPanleExpandOrClose(true);
            })
            { CommandType = CommandType.EnrollPictureAsTemplate };

            DeleteTemplateByIdentityCommand = new RelayCommand(() => { DeleteTemplateByIdentity(); });

            ClearTemplateCommand = new RelayCommand(() => ClearTemplate());

            // Toggles the clicked button's Container between 250 wide when expanded and 52 when
            // collapsed; a null parameter or a button without a Container throws.
            ExpandMainCommand = new RelayCommand<FlatButton>(fb =>
            {
                fb.Container.IsExpand = !fb.Container.IsExpand;
                if (fb.Container.IsExpand)
                {
                    fb.Container.Width = 250;
                }
                else
                {
                    fb.Container.Width = 52;
                }
            });

            // Toggles from the stored IsRightPanelExpand, so collapsing here also re-enables the
            // flat buttons and calls Leave on the shown content.
            ExpandRightPanelCommand = new RelayCommand<FrameworkElement>(element =>
            {
                RightPanleExpandOrClose(!FRRFARViewModel.ResourceViewModelInstance.IsRightPanelExpand);
            });

            // Info, Settings and MoreCommands only clear the report, set the command type and open
            // the panel; they keep the flat buttons enabled and fetch no content.
            InfoCommand = new FlatRelayCommand(() =>
            {
                Messenger.Default.Send(ClearReportMessage.Empty);

                ViewModel.CurrentCommandType = CommandType.Info;
                RightPanleExpandOrClose(true);
            })
            { CommandType = CommandType.Info };

            SettingsCommand = new FlatRelayCommand(() =>
            {
                Messenger.Default.Send(ClearReportMessage.Empty);

                ViewModel.CurrentCommandType = CommandType.Settings;
                RightPanleExpandOrClose(true);
            })
            { CommandType = CommandType.Settings };

            MoreCommands = new FlatRelayCommand(() =>
            {
                Messenger.Default.Send(ClearReportMessage.Empty);

                ViewModel.CurrentCommandType = CommandType.MoreCommands;
                RightPanleExpandOrClose(true);
            })
            { CommandType = CommandType.MoreCommands };

            // After a Yes answer, deletes the sample folder and then the template folder
            // recursively; No does nothing. An exception from the first delete skips the second
            // and shows the error box instead. ImportEvkAction also runs this, so the prompt
            // appears during import too.
            RemoveCaptureCommand = new FlatRelayCommand(() =>
            {
                var result = MessageBox.Show("Are you sure delete all capture image?",
                    "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Each folder is checked first because Directory.Delete throws
                        // DirectoryNotFoundException for a missing path.
                        if (Directory.Exists(TestConfig.Instance.FarFrrSamplePath))
                        {
                            Directory.Delete(TestConfig.Instance.FarFrrSamplePath, true);
                        }
                        if (Directory.Exists(TestConfig.Instance.FarFrrTemplatePath))
                        {
                            Directory.Delete(TestConfig.Instance.FarFrrTemplatePath, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Delete Failed, Error Message {ex.Message}",
                            "Error",
                            MessageBoxButton.OKCancel, MessageBoxImage.Error);
                    }
                }
            });

            // Only opens the import view; the import itself runs through ImportEvkActionCommand.
            ImportEvkDataCommand = new FlatRelayCommand(() =>
            {
                Messenger.Default.Send(ClearReportMessage.Empty);

                ViewModel.CurrentCommandType = CommandType.ImportEvk;
                RightPanleExpandOrClose(true);
            })
            { CommandType = CommandType.ImportEvk };

            ImportEvkActionCommand = new RelayCommand(ImportEvkAction);

            // Shows in the report the log that the last FRR run (or otherwise FAR run) saved.
            ViewLogCommand = new RelayCommand(() =>
            {
                string file = Path.Combine(TestConfig.Instance.StartupPath, ViewModel.CurrentCommandType == CommandType.FRR ? "frrlog.log" : "farlog.log");
                if (File.Exists(file))
                {
                    ViewModel.LoadLogToViewAction(new FlowDocument(new Paragraph(new Run(File.ReadAllText(file)))));
                }
                else
                {
                    LogEntry.Instance.WriteScreenMessage($"No saved log {file}", LogLevel.Warning);
                }
            });
        }

        /// <summary>
        /// Shortcut to the shared FRRFARViewModel.ResourceViewModelInstance, the same object
        /// RightPanleExpandOrClose reaches by its full name.
        /// </summary>
        public FRRFARViewModel ViewModel => FRRFARViewModel.ResourceViewModelInstance;

        /// <summary>
        /// Expanded gives width 348 with a left margin of -300, so the panel still takes 348 − 300
        /// = 48 of layout space, the same as collapsed, and the extra 300 overlaps the content to
        /// its left. Collapsed gives width 48 and no margin.
        /// </summary>
        public void RightPanleExpandOrClose(bool isExpand)
        {
            if (isExpand)
            {
                FRRFARViewModel.ResourceViewModelInstance.RightPanel.Width = 348;
                FRRFARViewModel.ResourceViewModelInstance.RightPanel.Margin = new Thickness(-300, 0, 0, 0);
            }
            else
            {
                FRRFARViewModel.ResourceViewModelInstance.RightPanel.Width = 48;
                FRRFARViewModel.ResourceViewModelInstance.RightPanel.Margin = new Thickness(0);
                // Counterpart to the commands that disable the flat buttons on entry; the ?. call
                // skips Leave when RightContent is null or is not an IRightContent.
                ViewModel.FlatButtonEnable = true;
                // ReSharper disable once PossibleNullReferenceException
                (ViewModel.RightContent as IRightContent)?.Leave();
            }
            // Stored after the layout change so the next ExpandRightPanelCommand toggles from the
            // new state.
            ViewModel.IsRightPanelExpand = isExpand;
        }

        /// <summary>
        /// 切换模板db
        /// </summary>
        private void SelectedTemplateDB()
        {
            //选择bin db文件
            var dialog = new OpenFileDialog
            {
                Filter = "template file(*.dat)|*.dat",
                InitialDirectory = FRRFARViewModel.BackupDatabaseFolder
            };
            // Swap order: close the session, copy the live file to .bak, delete it, copy the
            // chosen file into its place, then reopen. If the swap or reopening throws, the backup
            // is copied back over the live path and the session reopened. The finally block deletes the
            // backup on both paths.
            if (dialog.ShowDialog() == true)
            {
                //关闭winbio
                Fingerprint.Instance.Close();

                //获取数据库路径，并且备份为bak
                string srcDbPath = string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, Fingerprint.Instance.DatabaseId);
                // The backup sits beside the live file, with .bak added after the full file name
                // including its extension.
                string bakDbPath = srcDbPath + ".bak";
                File.Copy(srcDbPath, bakDbPath);

                try
                {
                    //先删除原始数据库文件，再copy新的数据库
                    File.Delete(srcDbPath);
                    // The chosen file is copied, not moved, so the user's .dat stays where it was.
                    File.Copy(dialog.FileName, srcDbPath);

                    //打开winbio
                    Fingerprint.Instance.OpenSession(WinBioPoolType.System);

                    // Reached only when OpenSession returns without throwing on the new database.
                    MessageBox.Show("Template switch over success!", "Information",
                        MessageBoxButton.OKCancel, MessageBoxImage.Information);
                }
                catch (Exception)
                {
                    //还原先前数据库
                    File.Copy(bakDbPath, srcDbPath, true);
                    //重新打开winbio
                    Fingerprint.Instance.OpenSession(WinBioPoolType.System);

                    // Shown after the previous database has been copied back with overwrite and
                    // the session opened on it again.
                    MessageBox.Show("You select database file open fingerprint failed,restored the previous database!", "Error",
                        MessageBoxButton.OKCancel, MessageBoxImage.Error);
                }
                finally
                {
                    //清除临时备份文件
                    File.Delete(bakDbPath);
                }
            }
        }

        /// <summary>
        /// 保存模板db
        /// </summary>
        private void SaveTemplateDB()
        {
            // Copies the live database file to the chosen location, overwriting an existing file;
            // unlike switching, the session stays open during the copy.
            var dialog = new SaveFileDialog
            {
                Filter = "template file(*.dat)|*.dat",
                InitialDirectory = FRRFARViewModel.BackupDatabaseFolder,
                FileName = "NewTemplate.dat"
            };
            if (dialog.ShowDialog() == true)
            {

                //获取数据库路径
                string srcDbPath = string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, Fingerprint.Instance.DatabaseId);
                // Defaults to NewTemplate.dat in the backup folder unless the user picks another
                // name.
                string saveDbPath = dialog.FileName;
                //copy新的数据库
                File.Copy(srcDbPath, saveDbPath, true);
                MessageBox.Show("Template save success!", "Information",
                    MessageBoxButton.OKCancel, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Deletes the selected finger's template of every enrolled identity.
        /// </summary>
        private void DeleteTemplateByIdentity()
        {
            int count = 0;
            foreach (var identity in Fingerprint.Instance.EnrollmentIdentitys)
            {
                if (Fingerprint.Instance.DeleteTemplate(identity, ViewModel.SubType.SubType))
                {
                    count++;
                }
            }
            LogEntry.Instance.WriteScreenMessage($"Deleted {count} template(s) of {ViewModel.SubType}");
        }

        /// <summary>
        /// Deletes the template database; the unit starts again with none.
        /// </summary>
        private void ClearTemplate()
        {
            if (Fingerprint.Instance.ClearPrivatePool())
            {
                LogEntry.Instance.WriteScreenMessage("Template database cleared");
            }
            else
            {
                LogEntry.Instance.WriteScreenMessage("Template database could not be cleared", LogLevel.Error);
            }
        }

        /// <summary>
        /// Asks for an export folder and looks among its direct subfolders for names ending in
        /// Templates and Samples, ignoring case. Both outputs are set to empty before the dialog,
        /// so they are defined on every return. If several subfolders match, the last one
        /// enumerated wins, and a name such as OldSamples also matches. Returns true only when both
        /// were found.
        /// </summary>
        private bool SelectImportFolder(bool isRaw, out string sourceTemplatePath, out string sourceSamplePath)
        {
            //选择文件夹
            var dialog = new FolderBrowserDialog()
            {
                Description = isRaw ? "Please select export raw data folder" : "Please select export base data folder"
            };
            sourceTemplatePath = string.Empty;
            sourceSamplePath = string.Empty;
            // Cancel returns false with both outputs empty and logs nothing.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) { return false; }

            foreach (var path in Directory.GetDirectories(dialog.SelectedPath))
            {
                if (path.EndsWith("Templates", StringComparison.InvariantCultureIgnoreCase))
                    sourceTemplatePath = path;
                if (path.EndsWith("Samples", StringComparison.InvariantCultureIgnoreCase))
                    sourceSamplePath = path;
            }

            // A missing folder of either kind logs an error to the screen and returns false, which
            // stops ImportEvkAction.
            if (string.IsNullOrEmpty(sourceSamplePath) || string.IsNullOrEmpty(sourceTemplatePath))
            {
                LogEntry.Instance.WriteScreenMessage($"You select {(isRaw ? "Raw" : "Base")} folde not contains valid folders", LogLevel.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order: confirm the overwrite, clear the existing captures, pick the raw folder, then the
        /// base folder, then convert templates, then samples. Each file in a raw finger folder is
        /// paired with the file of the same name in the base finger folder of the same name. It is
        /// written as that name with .dat under the target finger folder. A failed file is logged
        /// and the loop goes on.
        /// </summary>
        private void ImportEvkAction()
        {
            //确认是否导入
            if ((Directory.Exists(TestConfig.Instance.FarFrrTemplatePath)
              && Directory.GetDirectories(TestConfig.Instance.FarFrrTemplatePath).Length > 0)
              && MessageBox.Show("Target folder have some samples, are you sure delete it?", "Warning",
              MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            { return; }

            // RemoveCaptureCommand shows its own Yes/No prompt, so the user confirms twice; No
            // there keeps the old data and the import still goes on.
            if ((Directory.Exists(TestConfig.Instance.FarFrrTemplatePath)
              || Directory.Exists(TestConfig.Instance.FarFrrSamplePath)))
            {
                RemoveCaptureCommand.Execute(null);
            }

            string sourceTemplatePath;
            string sourceSamplePath;
            // Raw is picked first and base second; cancelling either returns after the capture
            // folders may already have been deleted.
            if (!SelectImportFolder(true, out sourceTemplatePath, out sourceSamplePath))
            { return; }

            string sourceBaseTemplatePath;
            string sourceBaseSamplePath;
            if (!SelectImportFolder(false, out sourceBaseTemplatePath, out sourceBaseSamplePath))
            { return; }

            LogEntry.Instance.WriteScreenMessage($"Start import templates...");
            var srcTemplateFinges = Directory.GetDirectories(sourceTemplatePath);
            // The header carries the connected sensor's geometry and type; an EVK export has no
            // quality or coverage, so those stay 0.
            var format = new DataFileFormat
            {
                Width = (UInt16)ViewModel.CommonModel.SensorColumn,
                Height = (UInt16)ViewModel.CommonModel.SensorRow,
                SensorType = (UInt16)ViewModel.CommonModel.SensorType
            };
            // Lets pending UI work run between steps so screen log lines appear during the long
            // loops; the ?. call skips it when there is no current Application.
            Application.Current?.DoEvents();
            foreach (var srcFingerPath in srcTemplateFinges)
            {
                // The finger name is the text after the last backslash: for Raw\Templates\R1,
                // index points at the final backslash and fingerIndex becomes R1.
                var index = srcFingerPath.LastIndexOf('\\');
                var fingerIndex = srcFingerPath.Remove(0, index + 1);
                LogEntry.Instance.WriteScreenMessage($"Import {fingerIndex} finger");

                var filePaths = Directory.GetFiles(srcFingerPath);
                var fingerBaseFolder = Path.Combine(sourceBaseTemplatePath, fingerIndex);
                //template
                foreach (var filePath in filePaths)
                {
                    // For example, raw file Raw\Templates\R1\a.bin pairs with
                    // Base\Templates\R1\a.bin and exports to R1\a.dat under FarFrrTemplatePath.
                    var dataFilePath = Path.Combine(fingerBaseFolder, Path.GetFileName(filePath));
                    var exportFilePath = Path.Combine(
                        TestConfig.Instance.FarFrrTemplatePath,
                        fingerIndex,
                        Path.GetFileNameWithoutExtension(filePath) + ".dat");
                    // The view model's ExportFileFormat is cast to ExportFormat once per file and
                    // passed the same way for every template and sample in this run.
                    if (!format.ImportFromEvkFormat(filePath, dataFilePath, exportFilePath, (ExportFormat)ViewModel.ExportFileFormat))
                    {
                        LogEntry.Instance.WriteScreenMessage($"Import {filePath} failed!");
                    }
                }
                // Runs once per finger folder, not per file, so a finger with many files does not
                // update the screen until it finishes.
                Application.Current?.DoEvents();
            }

            LogEntry.Instance.WriteScreenMessage("Templates import completed");
            LogEntry.Instance.WriteScreenMessage("");


            LogEntry.Instance.WriteScreenMessage($"Start import samples...");
            Application.Current?.DoEvents();
            // Same pairing as templates, but against the base Samples folder and written under
            // FarFrrSamplePath.
            var srcSampleFinges = Directory.GetDirectories(sourceSamplePath);
            foreach (var srcFingerPath in srcSampleFinges)
            {
                var index = srcFingerPath.LastIndexOf('\\');
                var fingerIndex = srcFingerPath.Remove(0, index + 1);
                LogEntry.Instance.WriteScreenMessage($"Import {fingerIndex} finger");

                var filePaths = Directory.GetFiles(srcFingerPath);
                var fingerBaseFolder = Path.Combine(sourceBaseSamplePath, fingerIndex);
                //sample
                foreach (var filePath in filePaths)
                {
                    var dataFilePath = Path.Combine(fingerBaseFolder, Path.GetFileName(filePath));
                    var exportFilePath = Path.Combine(
                        TestConfig.Instance.FarFrrSamplePath,
                        fingerIndex,
                        Path.GetFileNameWithoutExtension(filePath) + ".dat");
                    if (!format.ImportFromEvkFormat(filePath, dataFilePath, exportFilePath, (ExportFormat)(ViewModel.ExportFileFormat)))
                    {
                        LogEntry.Instance.WriteScreenMessage($"Import {filePath} failed!");
                    }
                }
                Application.Current?.DoEvents();
            }
            LogEntry.Instance.WriteScreenMessage("Samples import completed");

            // The final message is logged at Info, while the per-file failures above use
            // WriteScreenMessage's default level.
            LogEntry.Instance.WriteScreenMessage($"All import completed...", LogLevel.Info);
            Application.Current?.DoEvents();
        }

        public ICommand CaptureSampleCommand { get; private set; }

        public ICommand EnrollTemplateCommand { get; private set; }

        public ICommand EnrollPictureAsTemplateCommand { get; private set; }

        public ICommand DeleteTemplateByIdentityCommand { get; private set; }

        public ICommand ClearTemplateCommand { get; private set; }

        public ICommand SelectedTemplateDBCommand { get; private set; }

        public ICommand SaveTemplateDBCommand { get; private set; }

        public ICommand StartFARTestCommand { get; private set; }

        public ICommand StartFRRTestCommand { get; private set; }

        public ICommand LookupSampleCommand { get; private set; }

        public ICommand ExpandMainCommand { get; private set; }

        public ICommand ExpandRightPanelCommand { get; private set; }

        public ICommand InfoCommand { get; private set; }

        public ICommand SettingsCommand { get; private set; }

        public ICommand MoreCommands { get; private set; }

        public ICommand ViewLogCommand { get; private set; }

        public ICommand RemoveCaptureCommand { get; private set; }

        public ICommand ImportEvkDataCommand { get; private set; }

        public ICommand ImportEvkActionCommand { get; private set; }

    }

    /// <summary>
    /// Adds a CommandType tag to MVVM Light's RelayCommand; Execute only forwards to the base, so
    /// running the command behaves as RelayCommand does.
    /// </summary>
    public class FlatRelayCommand : RelayCommand
    {
        public FlatRelayCommand(Action execute) : base(execute)
        {
        }

        public FlatRelayCommand(Action execute, Func<bool> canExecute) : base(execute, canExecute)
        {
        }

        public override void Execute(object parameter)
        {
            base.Execute(parameter);
        }

        /// <summary>
        /// Set in the object initializers of FRRFARCommands to the same value each command writes
        /// to CurrentCommandType.
        /// </summary>
        public CommandType CommandType { get; set; }
    }

    /// <summary>
    /// Generic counterpart for commands with a typed parameter, carrying the same CommandType tag
    /// and forwarding Execute to RelayCommand&lt;T&gt;.
    /// </summary>
    public class FlatRelayCommand<T> : RelayCommand<T>
    {
        public FlatRelayCommand(Action<T> execute) : base(execute)
        {
        }

        public FlatRelayCommand(Action<T> execute, Func<T, bool> canExecute) : base(execute, canExecute)
        {
        }

        public override void Execute(object parameter)
        {
            base.Execute(parameter);
        }

        public CommandType CommandType { get; set; }
    }
}
