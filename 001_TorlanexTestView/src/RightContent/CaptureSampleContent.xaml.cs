/*
 * Runs one capture session for either sample or template collection. StartCapture first checks its
 * preconditions on the UI thread: the sensor's enrollment must not be full, an existing subject
 * folder may be deleted or the run declined, and template mode must set its maximum number. It
 * then starts a background loop that captures until MaxCount good captures are counted, a failure
 * occurs or cancelFlag is set. In sample mode each capture opens and closes its own session and is
 * saved at once. In template mode one session spans the whole loop, and data is fetched and saved
 * only after it ends, in the order kept in listCapture. Every exit path sets CanRestart back to
 * true and posts FRRFARTestCompleteMessage; Enter starts a run and Leave cancels it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Torlanex.TestCore.Activitys;
using Torlanex.TestView.ViewModels;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Threading;
using WinBioNET.Enums;
using Torlanex.Warpper;
using Torlanex.TestCore;

namespace Torlanex.TestView.RightContent
{
    /// <summary>
    /// CaptureSampleContent.xaml 的交互逻辑
    /// </summary>
    [CommandTypeAttribute(CommandType.CaptureSample)]
    [CommandTypeAttribute(CommandType.CaptureTemplate)]
    public partial class CaptureSampleContent : UserControl, IRightContent
    {
        public static DependencyProperty CurrentImageProperty =
            DependencyProperty.Register(
                "CurrentImage",
                typeof(ImageSource),
                typeof(CaptureSampleContent),
                new PropertyMetadata(delegate(DependencyObject se, DependencyPropertyChangedEventArgs e)
                {
                    // When the shown image is replaced, the old BitmapImage's stream is closed.
                    // SaveSample builds each image from a MemoryStream, so this releases the
                    // previous one; other ImageSource kinds, such as the defaultImage resource,
                    // are left untouched.
                    if (e.OldValue != null)
                    {
                        var bitmap = e.OldValue as BitmapImage;
                        if (bitmap != null && bitmap.StreamSource != null)
                        {
                            bitmap.StreamSource.Close();
                        }
                    }
                }));

        /// <summary>
        /// False while a run is being prepared or is running; each exit path of StartCapture, and
        /// Leave, sets it back to true.
        /// </summary>
        public static DependencyProperty CanRestartProperty =
            DependencyProperty.Register(
                "CanRestart",
                typeof(bool),
                typeof(CaptureSampleContent));

        private static Dictionary<WinBioRejectDetail, string> rejectDetail =
            new Dictionary<WinBioRejectDetail, string>()
            {
                { WinBioRejectDetail.NONE, @"None"},
                { WinBioRejectDetail.SENSOR_MESSY_CONTACT_DETECTED, @"None"},
            };

        /// <summary>
        /// Set by CancelCapture on the UI thread and read by the background loop only after each
        /// capture returns and once at the end, so a cancel takes effect only when the capture in
        /// progress comes back.
        /// </summary>
        private bool cancelFlag;
        /// <summary>
        /// Set to false when StartCapture gets past its first checks and back to true only when the
        /// user declines deleting an existing folder; CancelCapture logs its "canceled" message
        /// only while this is false.
        /// </summary>
        private bool iscancelprogress = true;
        /// <summary>
        /// Set to true before each run and cleared after the first .dat file is written, so within
        /// a run only the first WriteNewGFCodeData call passes true to DataFileFormat.Write.
        /// </summary>
        private bool firstSample = true;
        /// <summary>
        /// The command type of the run, taken when StartCapture begins.
        /// </summary>
        private CommandType commandType;
        /// <summary>
        /// The background part of the last run, with its failure handling.
        /// </summary>
        private Task captureTask;

        /// <summary>
        /// The default image is shown until the first bitmap is saved, and RestartCommand reruns
        /// the full StartCapture checks rather than resuming a run.
        /// </summary>
        public CaptureSampleContent()
        {
            // Set before the XAML's binding reads it, as it raises no change.
            this.RestartCommand = new RelayCommand(this.StartCapture);
            InitializeComponent();
            this.CurrentImage = this.FindResource(@"defaultImage") as ImageSource;
        }

        public ICommand RestartCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Counts only good captures; a bad capture reuses the current number. It is reset by
        /// StartCapture and incremented on the background thread.
        /// </summary>
        public int SampleCount
        {
            get;
            set;
        }

        public System.Windows.Media.ImageSource CurrentImage
        {
            get
            {
                return (ImageSource)GetValue(CurrentImageProperty);
            }
            set
            {
                SetValue(CurrentImageProperty, value);
            }
        }

        /// <summary>
        /// Follows the command type of the run (taken by StartCapture), also when the panel has
        /// switched to another command since; any command type other than the two capture types
        /// throws NotSupportedException, as MaxCount and MessageString also do.
        /// </summary>
        public string BasePath
        {
            get
            {
                if (this.commandType == CommandType.CaptureSample)
                {
                    return TestConfig.Instance.FarFrrSamplePath;
                }

                if (this.commandType == CommandType.CaptureTemplate)
                {
                    return TestConfig.Instance.FarFrrTemplatePath;
                }

                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The number of good captures the loop waits for; bad captures don't count toward it.
        /// </summary>
        public int MaxCount
        {
            get
            {
                if (this.commandType == CommandType.CaptureSample)
                {
                    return FRRFARViewModel.ResourceViewModelInstance.MaxSampleNumber;
                }

                if (this.commandType == CommandType.CaptureTemplate)
                {
                    return FRRFARViewModel.ResourceViewModelInstance.MaxTemplateNumber;
                }

                throw new NotSupportedException();
            }
        }

        public string MessageString
        {
            get
            {
                if (this.commandType == CommandType.CaptureSample)
                {
                    return @"sample";
                }

                if (this.commandType == CommandType.CaptureTemplate)
                {
                    return @"template";
                }

                throw new NotSupportedException();
            }
        }

        public bool CanRestart
        {
            get { return (bool)GetValue(CanRestartProperty); }
            set { SetValue(CanRestartProperty, value); }
        }

        /// <summary>
        /// Sample-mode capture with its own begin/end session. It returns null when begin fails,
        /// when no sample comes back, or when the status is neither success nor 0x80098008; the
        /// caller treats null as fatal and stops the run.
        /// </summary>
        private CaptureSampleResult SampleCapture()
        {
            var errorCode = Fingerprint.Instance.CaptureSampleBegine();
            if (errorCode != WinBioErrorCode.Ok)
            {
                LogEntry.Instance.WriteScreenMessage(
                   string.Format("Start capture {0} failed, ErrorCode: {1}", this.MessageString, errorCode.ToString()),
                   LogLevel.LOG_ERROR);
                return null;
            }
            try
            {
                var sample = Fingerprint.Instance.CaptureSample();

                if (sample == null)
                {
                    return null;
                }

                if (sample.OperationStatus != WinBioErrorCode.Ok &&
                    sample.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE)
                {
                    return null;
                }

            }
            finally
            {
                // Runs whenever begin succeeded, even if CaptureSample throws, so each begun
                // session is ended before the next capture.
                Fingerprint.Instance.CaptureSampleEnd();
            }

            // The data is fetched only after CaptureSampleEnd, once per successful capture.
            return Fingerprint.Instance.FetchSampleData();
        }

        /// <summary>
        /// Must run on the UI thread because it uses FindResource and MessageBox. Each early exit
        /// re-enables restart and posts the completion message with BeginInvoke, so listeners
        /// receive it after this method has returned.
        /// </summary>
        private void StartCapture()
        {
            // A run left a moment ago may still wait for its last capture to come back; a new run
            // starts only after it has ended, so that two runs never share the unit.
            if (this.captureTask != null && !this.captureTask.IsCompleted)
            {
                LogEntry.Instance.WriteScreenMessage(
                    string.Format("Capture {0} is still ending, please restart it.", this.MessageString), LogLevel.LOG_WARN);
                return;
            }
            this.commandType = FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType;
            CanRestart = false;
            this.CurrentImage = this.FindResource(@"defaultImage") as ImageSource;

            // The per-subject folder that SaveSample writes into, built from BasePath and
            // CurrentFolderInfo.
            string checkPath = Path.Combine(this.BasePath, FRRFARViewModel.ResourceViewModelInstance.CurrentFolderInfo);
            iscancelprogress = false;

            // Check Sensor Template Is Full
            if (DynamicParamsActivity.IsEnrollFull)
            {
                LogEntry.Instance.WriteScreenMessage(
                    @"System Templates Is Registe Full!",
                    LogLevel.LOG_ERROR);
                this.CanRestart = true;

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Messenger.Default.Send(new FRRFARTestCompleteMessage { Type = (int)FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType });
                }));
                return;
            }

            // An existing folder is deleted recursively so that a new run doesn't mix with old
            // files, and so WriteOldBranchData's FileMode.CreateNew doesn't throw IOException on a
            // leftover name. Answering No aborts the run without touching the files.
            if (Directory.Exists(checkPath))
            {
                if (MessageBox.Show(
                    string.Format(
                    "{0} is captured, are you want to delete it?",
                    FRRFARViewModel.ResourceViewModelInstance.CurrentFolderInfo),
                    @"Question", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    iscancelprogress = true;
                    LogEntry.Instance.WriteScreenMessage(
                        string.Format(
                         "The {0} exists capture progress canceled!",
                        MessageString),
                        LogLevel.LOG_INFO);

                    this.CanRestart = true;

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Messenger.Default.Send(new FRRFARTestCompleteMessage { Type = (int)FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType });
                    }));

                    return;
                }

                Directory.Delete(checkPath, true);
            }

            // The template limit is pushed to the device before any capture starts; if that fails,
            // nothing is captured.
            if (FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType == CommandType.CaptureTemplate)
            {
                ParametersSettingActivity.Instance.TemplateMaxNum = FRRFARViewModel.ResourceViewModelInstance.MaxTemplateNumber;
                if (ParametersSettingActivity.Instance.Start() == false)
                {
                    LogEntry.Instance.WriteScreenMessage(
                      @"Set max template max number failed!",
                      LogLevel.LOG_ERROR);
                    this.CanRestart = true;

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Messenger.Default.Send(
                            new FRRFARTestCompleteMessage
                            {
                                Type = (int)FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType
                            });
                    }));
                    return;
                }
            }

            LogEntry.Instance.WriteScreenMessage(
                               string.Format(
                                "Start capture {0}, please place you finger on sensor....",
                               this.MessageString),
                               LogLevel.LOG_WARN);

            // Both are reset before the background task starts, so a cancel left over from an
            // earlier run cannot stop this one.
            this.SampleCount = 0;
            this.cancelFlag = false;

            // In template mode the single session is begun here on the UI thread and ended in the
            // background task's finally block.
            if (FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType == CommandType.CaptureTemplate)
            {
                // Start Begin method control driver to start capture.
                var errorCode = Fingerprint.Instance.CaptureSampleBegine();

                if (errorCode != WinBioErrorCode.Ok)
                {
                    LogEntry.Instance.WriteScreenMessage(
                        string.Format("Start capture {0} failed, ErrorCode: {1}", this.MessageString, errorCode.ToString()),
                        LogLevel.LOG_ERROR);
                    CanRestart = true;

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Messenger.Default.Send(
                            new FRRFARTestCompleteMessage
                            {
                                Type = (int)FRRFARViewModel.ResourceViewModelInstance.CurrentCommandType
                            });
                    }));

                    return;
                }
            }


            // Records a (number, bad) pair for each accepted capture, in order. Template mode
            // replays it after the session, calling FetchSampleData once per entry. For example,
            // good, bad, good gives (1,false), (1,true), (2,false).
            var listCapture = new List<Tuple<int, bool>>();
            firstSample = true;
            // Capturing runs on a thread-pool task so the UI stays responsive; UI state is changed
            // only through the dispatcher.
            this.captureTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    var isBad = false;
                    // The loop ends when MaxCount good captures are counted, on a null sample, on
                    // cancel, or on a status that is not one of the three tolerated ones.
                    while (this.SampleCount < this.MaxCount)
                    {
                        CaptureSampleResult sample = null;
                        if (this.commandType == CommandType.CaptureTemplate)
                        {
                            sample = Fingerprint.Instance.CaptureSample();
                        }
                        else
                        {
                            sample = SampleCapture();
                        }

                        // A missing sample ends the run instead of retrying, and the data already
                        // saved is kept.
                        if (sample == null)
                        {
                            LogEntry.Instance.WriteScreenMessage(
                                @"Application encountered an error!",
                                LogLevel.LOG_INFO);
                            break;
                        }

                        // The capture that was in progress when cancel was requested is thrown
                        // away: it is neither counted nor recorded.
                        if (this.cancelFlag)
                        {
                            break;
                        }

                        if (sample.OperationStatus == WinBioErrorCode.Ok ||
                            sample.OperationStatus == WinBioErrorCode.WINBIO_E_BAD_CAPTURE)
                        {
                            // 0x80098008 is treated as a bad capture: it is saved with the bad
                            // suffix but doesn't advance SampleCount.
                            if (sample.OperationStatus == WinBioErrorCode.WINBIO_E_BAD_CAPTURE)
                            {
                                isBad = true;
                                if (this.commandType == CommandType.CaptureTemplate)
                                {
                                    LogEntry.Instance.WriteScreenMessage(
                                        @"Bad capture, you should recapture image.",
                                        LogLevel.LOG_WARN);
                                }
                            }
                            else
                            {
                                isBad = false;
                            }

                            if (isBad != true)
                            {
                                SampleCount++;
                            }

                            listCapture.Add(new Tuple<int, bool>(SampleCount, isBad));
                            // Sample mode can save at once because SampleCapture has already ended
                            // the session and fetched the data.
                            if (this.commandType == CommandType.CaptureSample)
                            {
                                SaveSample(sample, isBad, SampleCount);
                            }

                            if (isBad != true &&
                                this.commandType == CommandType.CaptureTemplate)
                            {
                                LogEntry.Instance.WriteScreenMessage(
                                    string.Format("Frame Capture OK, Swipe Count: {0}.", SampleCount),
                                    LogLevel.LOG_INFO);
                            }
                        }
                        else
                        {
                            LogEntry.Instance.WriteScreenMessage(
                                string.Format("Error occurred: {0}, sample failed!", sample.OperationStatus),
                                LogLevel.LOG_WARN);
                        }

                        // Any status other than success, 0x80098008 or 0x80098026 ends the loop.
                        // 0x80098026 logs a warning and retries. It only reaches here in template
                        // mode, because SampleCapture returns null for it.
                        if (sample.OperationStatus != WinBioErrorCode.Ok &&
                            sample.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE &&
                            (int)sample.OperationStatus != unchecked((int)0x80098026) )
                        {
                            break;
                        }
                        // Short pause between captures.
                        Thread.Sleep(50);
                    }
                }
                finally
                {
                    // Ends the template session even if the loop throws.
                    if (this.commandType == CommandType.CaptureTemplate)
                    {
                        Fingerprint.Instance.CaptureSampleEnd();
                    }
                }

                // Runs after the session has ended, fetching in capture order and saving each
                // entry under its recorded number and bad flag. Captures taken before a cancel are
                // still saved.
                if (this.commandType == CommandType.CaptureTemplate)
                {
                    LogEntry.Instance.WriteScreenMessage(@"Start Fetch Capture Data From Driver.", LogLevel.LOG_INFO);
                    foreach (var sampleInfo in listCapture)
                    {
                        var sample = Fingerprint.Instance.FetchSampleData();
                        SaveSample(sample, sampleInfo.Item2, sampleInfo.Item1);
                    }
                }

                // Called after all saving is done, in both modes and on both the cancel and the
                // complete path.
                Fingerprint.Instance.DisableExportData();
                if (this.cancelFlag)
                {
                    LogEntry.Instance.WriteScreenMessage(
                       string.Format("Capture {0} is Canceled", this.MessageString), LogLevel.LOG_WARN);
                }
                else
                {
                    LogEntry.Instance.WriteScreenMessage(
                        string.Format("Capture {0} Complete, Total Sample: {1}", this.MessageString, this.SampleCount), LogLevel.LOG_COMPLETED);
                }

                // Invoke is synchronous, so CanRestart is already true before the completion
                // message is queued.
                Application.Current.Dispatcher.Invoke(() => { return this.CanRestart = true; });

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Messenger.Default.Send(new FRRFARTestCompleteMessage { Type = (int)this.commandType });
                }));

                return;
            }).ContinueWith(task =>
            {
                // A capture or save that throws ends the run as well: it is logged, the unit leaves
                // capture, and restart and the completion message follow as on the other exits.
                LogEntry.Instance.WriteScreenMessage(
                    string.Format("Capture {0} failed: {1}", this.MessageString, task.Exception.GetBaseException().Message), LogLevel.LOG_ERROR);
                Fingerprint.Instance.DisableExportData();
                Application.Current.Dispatcher.Invoke(() => { return this.CanRestart = true; });
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Messenger.Default.Send(new FRRFARTestCompleteMessage { Type = (int)this.commandType });
                }));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Can be called from Leave at any time. It sets the flag at once and opens a system-pool
        /// session on a separate task without waiting for it. The "canceled" message is logged only
        /// while a run is in progress and has not reached MaxCount.
        /// </summary>
        public void CancelCapture()
        {
            this.cancelFlag = true;
            Task.Factory.StartNew(() =>
            {
                Fingerprint.Instance.OpenSession(WinBioPoolType.WINBIO_POOL_SYSTEM);
            });
            if (iscancelprogress != true && this.SampleCount != this.MaxCount)
            {
                LogEntry.Instance.WriteScreenMessage(
                    String.Format(
                     "Capture {0} progress canceld!",
                    MessageString),
                    LogLevel.LOG_WARN);
            }
        }


        /// <summary>
        /// File names come from the folder and the zero-padded capture number. For folder S01 and
        /// number 3, a good capture writes S01_03.bmp and S01_03.dat, and a bad one writes
        /// S01_03.bad.bmp and S01_03.dat.bad. Numbers above 99 simply get more digits. A null
        /// sample or null image data is logged and nothing is written.
        /// </summary>
        private void SaveSample(CaptureSampleResult sample, Boolean bad,  int sampleCount)
        {
            if (sample == null || sample.ImageData == null)
            {
                LogEntry.Instance.WriteScreenMessage(
                    @"No Capture Data Sample!",
                    LogLevel.LOG_INFO);
                return;
            }

            if (bad == false)
            {
                LogEntry.Instance.WriteScreenMessage(
                    String.Format(
                    "Capture Fetch OK, Swipe Count: {0} (Quality: {1}, Coverage: {2})",
                    sampleCount,
                    sample.Quality,
                    sample.Coverage),
                    LogLevel.LOG_INFO);
            }
            else
            {
                LogEntry.Instance.WriteScreenMessage(
                    String.Format(
                    "Bad Capture Fetch OK, Swipe Count: {0} , Quality: {1}, Coverage: {2}",
                    sampleCount,
                    sample.Quality,
                    sample.Coverage),
                    LogLevel.LOG_WARN);
            }

            var folder = FRRFARViewModel.ResourceViewModelInstance.CurrentFolderInfo;
            var bmppath = Path.Combine(this.BasePath, folder, string.Format("{0}_{1}.{2}bmp", folder, sampleCount.ToString("00"), bad == true ?  "bad." : ""));
            var datapath = Path.Combine(this.BasePath, folder, string.Format("{0}_{1}.dat{2}", folder, sampleCount.ToString("00"), bad == true?  ".bad" : ""));
            // Bad captures share the number of the last good capture, so the number is raised
            // until the .dat.bad name is free. For example, a first bad capture after good capture
            // 3 becomes 03, a second becomes 04, and one before any good capture becomes 00. Only
            // the .dat path is checked; the .bmp path moves in step with it.
            if (bad == true)
            {
                // 如果存在则加一直到创建不重复文件位置
                var baseCount = sampleCount;
                while (File.Exists(datapath))
                {
                    baseCount =baseCount + 1;
                    bmppath = Path.Combine(this.BasePath, folder, string.Format("{0}_{1}.{2}bmp", folder, baseCount.ToString("00"), bad == true ? "bad." : ""));
                    datapath = Path.Combine(this.BasePath, folder, string.Format("{0}_{1}.dat{2}", folder, baseCount.ToString("00"), bad == true ? ".bad" : ""));
                }
            }

            // The directory is created on demand because the folder may have been deleted in
            // StartCapture or never have existed.
            var path = Path.GetDirectoryName(bmppath);

            if (Directory.Exists(path) != true)
            {
                Directory.CreateDirectory(path);
            }
            // The device setting chooses between the block-based format and the plain sequential
            // layout.
            if (Fingerprint.Instance.IsNeedPreProcessor == true)
            {
                WriteNewGFCodeData(datapath, sample);
            }
            else
            {
               WriteOldBranchData(datapath, sample);
            }
            // Cleared only after a successful write, so if the first write throws, the next file
            // is still treated as the first.
            firstSample = false;

            if (FRRFARViewModel.ResourceViewModelInstance.CanExportBitmap)
            {
                // The bitmap is written on the background thread; only the display is marshalled
                // to the UI thread.
                sample.Picture.Save(bmppath, System.Drawing.Imaging.ImageFormat.Bmp);

                // 使用UI线程显示图片
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (File.Exists(bmppath))
                    {
                        // The file is read fully into memory so it isn't kept locked; the stream
                        // is closed by the CurrentImage callback when the next image replaces this
                        // one.
                        Stream memoryStream = new MemoryStream(File.ReadAllBytes(bmppath));
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = memoryStream;
                        bitmap.EndInit();
                        this.CurrentImage = bitmap;
                    }
                    else
                    {
                        // If the bitmap file is missing when the UI thread runs, the default image
                        // is shown instead of the previous capture.
                        this.CurrentImage = this.FindResource(@"defaultImage") as ImageSource;
                    }
                }));
            }
        }


        /// <summary>
        /// Writes width and height as Int16, then the image bytes, then coverage and quality as
        /// UInt32, followed by the optional raw, broken-pointer and anti-fake blocks. Nothing marks
        /// the lengths or boundaries of the blocks, so a reader must know each size from the width,
        /// height and settings. BinaryWriter writes little-endian values, and CreateNew throws if
        /// the file already exists.
        /// </summary>
        private void WriteOldBranchData(string datapath, CaptureSampleResult sample)
        {
            // 写驱动原始的数据到Dat文件
            using (var stream = new FileStream(datapath, FileMode.CreateNew, FileAccess.Write))
            {
                using (var bw = new BinaryWriter(stream))
                {
                    bw.Write((Int16)sample.Width);
                    bw.Write((Int16)sample.Height);
                    bw.Write(sample.ImageData);
                    bw.Write((UInt32)sample.Coverage);
                    bw.Write((UInt32)sample.Quality);

                    // 如果有raw数据那么要导出
                    if (sample.RawData != null &&
                        Fingerprint.Instance.OutputRawData)
                    {
                        bw.Write(sample.RawData);
                    }

                    if (sample.BrokenPointerData != null)
                    {
                        bw.Write(sample.BrokenPointerData);
                    }

                    if (sample.AntiFake != null)
                    {
                        bw.Write(sample.AntiFake);
                    }
                }
            }
        }

        /// <summary>
        /// Header fields are truncated to UInt16, and four typed blocks are written, each with its
        /// length. Each of the four arrays is read for Length here, so a null ImageData, BaseData,
        /// RawData or SampleHeader throws NullReferenceException before anything is written.
        /// </summary>
        private void WriteNewGFCodeData(string datapath, CaptureSampleResult sample)
        {
            var dataFileForamt = new DataFileFormat()
            {
                Coverage = sample.Coverage,
                Height = sample.Height,
                Width = sample.Width,
                Quality = sample.Quality,
                SensorType = (UInt16)Fingerprint.Instance.SensorType,
                DataBlocks =
                {
                    new DataBlock()
                    {
                        Type = DataBlockType.Image,
                        Content =  sample.ImageData,                     
                        Length =  sample.ImageData.Length
                    },
                    new DataBlock()
                    {
                        Type = DataBlockType.Base ,
                        Content = sample.BaseData,                      
                        Length =  sample.BaseData.Length
                    },
                    new DataBlock()
                    {
                        Type = DataBlockType.Raw,
                        Content = sample.RawData,                     
                        Length =  sample.RawData.Length
                    },
                    new DataBlock()
                    {
                        Type = DataBlockType.SampleHeader,
                        Content = sample.SampleHeader,                    
                        Length =   sample.SampleHeader.Length
                    }
                }
            };

            // The current firstSample value is passed through; SaveSample clears it after this
            // returns.
            dataFileForamt.Write(datapath, this.firstSample);
        }

        /// <summary>
        /// Sets CanRestart at once, without waiting for the background task, which may still be
        /// finishing its last capture and saves.
        /// </summary>
        public void Leave()
        {
            this.CancelCapture();
            this.CanRestart = true;
        }

        /// <summary>
        /// The state argument is ignored; each Enter starts a full run with all of StartCapture's
        /// checks.
        /// </summary>
        public void Enter(object state = null)
        {
            this.StartCapture();
        }
    }
}
