/*
 * Holds the connection status and sensor details shown across the tool as one shared instance,
 * created when the type is first used. Construction subscribes to BasicSensorInfoMessage, which
 * copies the version strings and sensor geometry into bindable properties. Outside the designer it
 * then starts ConnectUnit, which retries on a worker task every 30 seconds and sets
 * IsGetBasicComplete after its first attempt. Only once that flag is set does a second task
 * subscribe to UnitLostMessage, so that a lost unit triggers a fresh connect. Changes to the
 * dispatcher's CanInvoke flag drive StatusMessage.
 */
using Torlanex.TestCore;
using Torlanex.TestView.Pages;
using Torlanex.Warpper;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Torlanex.TestView.ViewModels
{
    public class CommonModel : ObservableObject
    {
        private CommonModel()
        {
            // Each message refreshes every field. A missing version key clears that version to an
            // empty string rather than keeping the previous value.
            Messenger.Default.Register<BasicSensorInfoMessage>(this, (msg) =>
            {
                #region 驱动版本
                // The driver version comes from the Fingerprint singleton, not from the message.
                DriverVersion = Torlanex.Warpper.Singleton<Torlanex.Warpper.Fingerprint>.Instance.DriverVersion.ToString();
                #endregion

                if (msg.BasicSensorInfo.ContainsKey(ControlType.AlgorithmVersion))
                {
                    AlgorithmVersion = ((VersionReceiveData)(msg.BasicSensorInfo[ControlType.AlgorithmVersion])).Version;
                }
                else
                {
                    AlgorithmVersion = "";
                }
                if (msg.BasicSensorInfo.ContainsKey(ControlType.InternalVersion))
                {
                    InternalVersion = ((VersionReceiveData)(msg.BasicSensorInfo[ControlType.InternalVersion])).Version;
                }
                else
                {
                    InternalVersion = "";
                }
                if (msg.BasicSensorInfo.ContainsKey(ControlType.FirmwareVersion))
                {
                    FirmwareVersion = ((VersionReceiveData)(msg.BasicSensorInfo[ControlType.FirmwareVersion])).Version;
                }
                else
                {
                    FirmwareVersion = "";
                }
                // Geometry comes from the SensorInfo entry. Without it only SensorType is reset to
                // UNKNOWN, and row, column and frame size keep their previous values.
                if (msg.BasicSensorInfo.ContainsKey(ControlType.SensorInfo))
                {
                    SensorInfoReceiveData sensorData = ((SensorInfoReceiveData)(msg.BasicSensorInfo[ControlType.SensorInfo]));
                    SensorType = sensorData.Type;
                    SensorColumn = sensorData.SensorCol;
                    SensorRow = sensorData.SensorRow;
                    FrameSize = sensorData.FrameSize;
                }
                else
                {
                    SensorType = Warpper.SensorType.UNKNOWN;
                }
            });

            // In the designer no connection is attempted, so the properties keep their defaults.
            if (!ViewModelBase.IsInDesignModeStatic)
            {
                ConnectUnit();
            }
            // Mirrors CanInvoke into the status text, overwriting ConnectUnit's "Fetching..."
            // whenever the flag changes.
            Singleton<Dispatcher>.Instance.PropertyChanged += (se, e) =>
             {
                 if (e.PropertyName.Equals("CanInvoke"))
                 {
                     if (Singleton<Dispatcher>.Instance.CanInvoke)
                     {
                         this.StatusMessage = "Ready";
                     }
                     else
                     {
                         this.StatusMessage = "Failed!";
                     }
                 }
             };
            // Polls once a second until the first connection attempt has run, so UnitLostMessage
            // is ignored before that point. After registration, each such message starts another
            // ConnectUnit loop.
            Task.Factory.StartNew(() =>
            {
                while (!IsGetBasicComplete)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                Messenger.Default.Register<UnitLostMessage>(this, (msg) =>
                {
                    ConnectUnit();
                });
            });
        }

        /// <summary>
        /// Created eagerly by the static initializer, so the constructor and the first ConnectUnit
        /// run the first time CommonModel is touched.
        /// </summary>
        private static CommonModel instance = new CommonModel();
        public static CommonModel Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Runs on a pool task, so the caller never waits for the connection.
        /// </summary>
        private void ConnectUnit()
        {
            Task.Factory.StartNew(() =>
            {
                // The loop is skipped entirely if the dispatcher can already invoke. It also ends
                // as soon as the session is valid, after flagging the test items to refresh their
                // visibility.
                while (!Singleton<Dispatcher>.Instance.CanInvoke)
                {
                    StatusMessage = "Fetching...";
                    Singleton<Dispatcher>.Instance.InvokeBasic();
                    // Set after the first InvokeBasic regardless of its result; no shown code
                    // resets it.
                    IsGetBasicComplete = true;
                    if (!Singleton<Fingerprint>.Instance.Session.IsValid)
                    {
                        Singleton<LogEntry>.Instance.WriteScreenMessage("Will Retry After 30 Seconds...", LogLevel.Error);
                    }
                    else
                    {
                        // Only the MP page has test items; in FRR/FAR mode MainVM is no MPTestViewModel.
                        if (MPTestViewModel.ResourceViewModelInstance is MPTestViewModel mpViewModel)
                        {
                            mpViewModel.TestItemVisibilityChanged = true;
                        }
                        break;
                    }
                    // While the session stays invalid, attempts are spaced by 30 seconds plus the
                    // time InvokeBasic takes. For example, a unit ready 45 seconds after start is
                    // found on the third attempt, roughly 60 seconds in.
                    System.Threading.Thread.Sleep(30 * 1000);
                }
                // Also when the dispatcher could already invoke and the loop never ran.
                IsGetBasicComplete = true;
                // Sent at the end of every ConnectUnit run, even when the loop body never ran.
                Messenger.Default.Send(ClearReportMessage.Empty);
            });
        }
        private bool isGetBasicComplete = false;
        /// <summary>
        /// The private setter means only ConnectUnit changes this flag, and the constructor's task
        /// waits on it.
        /// </summary>
        public bool IsGetBasicComplete
        {
            get
            {
                return isGetBasicComplete;
            }
            private set
            {
                this.isGetBasicComplete = value;
                RaisePropertyChanged(() => IsGetBasicComplete);
            }
        }
        public const string MAIN_VIEW_MODEL_KEY = "MainVM";

        private Warpper.SensorType sensorType = Warpper.SensorType.UNKNOWN;
        public Warpper.SensorType SensorType
        {
            get { return sensorType; }
            set
            {
                sensorType = value;
                RaisePropertyChanged(() => SensorType);
            }
        }
        /// <summary>
        /// SensorRow, SensorColumn and FrameSize stay 0 until a SensorInfo entry arrives.
        /// </summary>
        private int row = 0;
        public int SensorRow
        {
            get
            {
                return row;
            }
            set
            {
                row = value;
                RaisePropertyChanged(() => SensorRow);
            }
        }

        private int col = 0;
        public int SensorColumn
        {
            get
            {
                return col;
            }
            set
            {
                col = value;
                RaisePropertyChanged(() => SensorColumn);
            }
        }

        private int framesize = 0;
        public int FrameSize
        {
            get
            {
                return framesize;
            }
            set
            {
                framesize = value;
                RaisePropertyChanged(() => FrameSize);
            }
        }

        /// <summary>
        /// The version strings stay null until the first BasicSensorInfoMessage sets them.
        /// </summary>
        private string driverVersion = null;
        public string DriverVersion
        {
            get
            {
                return driverVersion;
            }
            set
            {
                driverVersion = value;
                RaisePropertyChanged(() => DriverVersion);
            }
        }

        private string fwVersion = null;

        public string FirmwareVersion
        {
            get
            {
                return fwVersion;
            }
            set
            {
                fwVersion = value;
                RaisePropertyChanged(() => FirmwareVersion);
            }
        }

        private string interVer = null;
        public string InternalVersion
        {
            get
            {
                return interVer;
            }
            set
            {
                interVer = value;
                RaisePropertyChanged(() => InternalVersion);
            }
        }

        private string algVersion = null;
        public string AlgorithmVersion
        {
            get
            {
                return algVersion;
            }
            set
            {
                algVersion = value;
                RaisePropertyChanged(() => AlgorithmVersion);
            }
        }
        /// <summary>
        /// Shows "Ready" before any connection attempt has started.
        /// </summary>
        private string statusMessage = "Ready";
        public string StatusMessage
        {
            get
            {
                return statusMessage;
            }
            set
            {
                statusMessage = value;
                RaisePropertyChanged(() => StatusMessage);
            }
        }
        public string AppVersion
        {
            get
            {
                // Read from the entry assembly's version on every get; no change notification is
                // raised.
                return Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
        }

        public TestType CurrentTestType
        {
            get
            {
                // Reads the static Dispatcher.TestType each time, with no change notification.
                return Dispatcher.TestType;
            }
        }
    }
}
