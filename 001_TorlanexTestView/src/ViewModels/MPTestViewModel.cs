/*
 * Backs the production test screen: check boxes choose which factory checks run, timeouts feed
 * those checks, and a single command starts or cancels a run. Every test toggle writes straight
 * into the shared TestConfig ActivityNeedExecuteMap, and the performance, flatness and calibration
 * tests exclude one another. The constructor feeds progress messages into the two counters, builds
 * StartCommand around the shared Dispatcher and installs the static Activity.TimeoutFunc, which
 * reads the clamped timeouts. Options and timeouts persist to XML only in MP test mode, while
 * check box states are reloaded from TestConfig.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.Warpper;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace Torlanex.TestView.ViewModels
{
    /// <summary>
    /// 显示ProgressBar的ViewModel类
    /// </summary>
    public class MPTestViewModel : ViewModelBase
    {
        public CommonModel CommonModel { get; } = CommonModel.Instance;

        /// <summary>
        /// 需要完成的Activity数量
        /// </summary>
        private int totalCount;

        /// <summary>
        /// Set only by the progress message handler in the constructor, together with
        /// CurrentExecuteActivityCount.
        /// </summary>
        public int TotalActivityCount
        {
            get { return totalCount; }
            private set
            {
                totalCount = value;
                RaisePropertyChanged(() => TotalActivityCount);
            }
        }

        /// <summary>
        /// 当前完成Activity数量
        /// </summary>
        private int currentCount;

        public int CurrentExecuteActivityCount
        {
            get { return currentCount; }
            private set
            {
                currentCount = value;
                RaisePropertyChanged(() => CurrentExecuteActivityCount);
            }
        }

        /// <summary>
        /// The getter always returns true and the setter discards its value. Assigning anything
        /// only raises a change notification, so bindings on this property re-evaluate.
        /// </summary>
        public bool TestItemVisibilityChanged
        {
            get
            {
                return true;
            }
            set
            {
                RaisePropertyChanged(() => TestItemVisibilityChanged);
            }
        }

        private bool isPerfTest;

        public bool IsPerformanceTest
        {
            get => isPerfTest;
            set
            {
                isPerfTest = value;
                RaisePropertyChanged(() => IsPerformanceTest);
                // There is no equality check, so every assignment writes the choice straight
                // through to the shared execution map.
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.Performance] = value;
                // Only a true value clears flatness and calibration. Their setters then run with
                // false, so the clearing does not bounce back. Checking performance leaves the
                // performance entry true and the flatness and calibration entries false.
                if (value)
                {
                    IsFlatEndTest = false;
                    IsCaliParameterTest = false;
                }
            }
        }

        private bool isFlatEndTest;

        public bool IsFlatEndTest
        {
            get => isFlatEndTest;
            set
            {
                isFlatEndTest = value;
                RaisePropertyChanged(() => IsFlatEndTest);
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.FlatEnd] = value;
                // Mirrors IsPerformanceTest: checking flatness clears performance and calibration,
                // both in the properties and in the map.
                if (value)
                {
                    IsPerformanceTest = false;
                    IsCaliParameterTest = false;
                }
            }
        }

        private bool isSPITest;

        /// <summary>
        /// The SPI, reset, open/short and GPIO toggles are independent: each only mirrors its value
        /// into its map entry.
        /// </summary>
        public bool IsSPITest
        {
            get => isSPITest;
            set
            {
                isSPITest = value;
                RaisePropertyChanged(() => IsSPITest);
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.SPI] = value;
            }
        }

        private bool isResetTest;

        public bool IsResetTest
        {
            get => isResetTest;
            set
            {
                isResetTest = value;
                RaisePropertyChanged(() => IsResetTest);
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.Reset] = value;
            }
        }

        private bool isOpenShortTest;

        public bool IsOpenShortTest
        {
            get => isOpenShortTest;
            set
            {
                isOpenShortTest = value;
                RaisePropertyChanged(() => IsOpenShortTest);
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.PixelOpenShort] = value;
            }
        }

        private bool isGPIOTest;

        public bool IsGPIOTest
        {
            get => isGPIOTest;
            set
            {
                isGPIOTest = value;
                RaisePropertyChanged(() => IsGPIOTest);
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.GPIO] = value;
            }
        }

        private bool isCaliParameterTest;

        public bool IsCaliParameterTest
        {
            get => isCaliParameterTest;
            set
            {
                isCaliParameterTest = value;
                RaisePropertyChanged(() => IsCaliParameterTest);
                Singleton<TestConfig>.Instance.ActivityNeedExecuteMap[ControlType.CalibrateParameter] = value;
                // This is the third member of the exclusive group: checking calibration clears
                // performance and flatness.
                if (value)
                {
                    IsPerformanceTest = false;
                    IsFlatEndTest = false;
                }
            }
        }

        private bool enableOutputDebugLog = true;

        public bool EnableOutputDebugLog
        {
            get => enableOutputDebugLog;
            set
            {
                enableOutputDebugLog = value;
                RaisePropertyChanged("EnableOutputDebugLog");
            }
        }

        private bool enableOutputCustomLog = true;

        public bool EnableOutputCustomLog
        {
            get => enableOutputCustomLog;
            set
            {
                enableOutputCustomLog = value;
                RaisePropertyChanged("EnableOutputCustomLog");
            }
        }

        private bool autoExecute;

        public bool AutoExecute
        {
            get => autoExecute;
            set
            {
                autoExecute = value;
                RaisePropertyChanged("AutoExecute");
            }
        }

        private bool autoClose;

        public bool AutoClose
        {
            get => autoClose;
            set
            {
                autoClose = value;
                RaisePropertyChanged("AutoClose");
            }
        }

        private int perfTimeout = 5;

        public int PerformanceTimeout
        {
            get => perfTimeout;
            set
            {
                // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 75 becomes
                // 59. The change is raised with the clamped value so the bound field shows it.
                if (value < 1)
                {
                    perfTimeout = 1;
                }
                else if (value > 59)
                {
                    perfTimeout = 59;
                }
                else
                {
                    perfTimeout = value;
                }

                RaisePropertyChanged(() => PerformanceTimeout);
            }
        }

        private int flatEndTimeout = 20;

        public int FlatEndTimeout
        {
            get => flatEndTimeout;
            set
            {
                // The flatness, calibration and reset timeouts clamp the same way to 1 to 20, so
                // 25 becomes 20. Here the default is also the upper bound.
                if (value < 1)
                {
                    flatEndTimeout = 1;
                }
                else if (value > 20)
                {
                    flatEndTimeout = 20;
                }
                else
                {
                    flatEndTimeout = value;
                }

                RaisePropertyChanged(() => FlatEndTimeout);
            }
        }

        private int caliParameterTimeout = 10;

        public int CaliParameterTimeout
        {
            get => caliParameterTimeout;
            set
            {
                if (value<1)
                {
                    caliParameterTimeout = 1;
                }
                else if (value>20)
                {
                    caliParameterTimeout = 20;
                }
                else
                {
                    caliParameterTimeout = value;
                }

                RaisePropertyChanged(() => CaliParameterTimeout);
            }
        }

        private int resetTimeout = 10;

        public int ResetTimeout
        {
            get => resetTimeout;
            set
            {
                if (value < 1)
                {
                    resetTimeout = 1;
                }
                else if (value > 20)
                {
                    resetTimeout = 20;
                }
                else
                {
                    resetTimeout = value;
                }

                RaisePropertyChanged(() => ResetTimeout);
            }
        }

        public ICommand StartCommand { private set; get; }

        public MPTestViewModel()
        {
            // Each progress report replaces both counters.
            Messenger.Default.Register<InvokeProgressReportMessage>(this, msg =>
            {
                TotalActivityCount = msg.Total;
                CurrentExecuteActivityCount = msg.Current;
            });

            // One command both starts and cancels, depending on Dispatcher.Status. Stop (idle) clears
            // the previous report, runs the activities and logs a result read from ErrorFlag right
            // after Invoke returns, true only for Undefine (no flag set). Start (running) cancels the
            // run and logs a null result, and any other status does nothing.
            StartCommand = new RelayCommand(() =>
            {
                if (Singleton<Dispatcher>.Instance.Status == RunStatus.Stop)
                {
                    Messenger.Default.Send(ClearReportMessage.Empty);
                    Singleton<Dispatcher>.Instance.Invoke();
                    Singleton<LogEntry>.Instance.WriteCustomResult(Singleton<Dispatcher>.Instance.ErrorFlag == ErrorFlag.Undefine);
                }
                else if (Singleton<Dispatcher>.Instance.Status == RunStatus.Start)
                {
                    Singleton<Dispatcher>.Instance.Cancel();
                    Singleton<LogEntry>.Instance.WriteCustomResult(null);
                }
            });

            // Activity.TimeoutFunc is static, so the most recently constructed instance supplies
            // the timeouts for all activities. The lambda reads the properties on every call, so
            // an edited timeout applies the next time an activity asks. Control types without
            // their own timeout get 0.
            Activity.TimeoutFunc = (type) =>
            {
                switch (type)
                {
                    case ControlType.Performance:
                        return PerformanceTimeout;
                    case ControlType.FlatEnd:
                        return FlatEndTimeout;
                    case ControlType.Reset:
                        return ResetTimeout;
                    case ControlType.CalibrateParameter:
                        return CaliParameterTimeout;
                    default:
                        return 0;
                }
            };
        }

        /// <summary>
        /// Same MainVM lookup as the FRR/FAR model; it yields null whenever that resource is not an
        /// MPTestViewModel.
        /// </summary>
        public static MPTestViewModel ResourceViewModelInstance => Application.Current.TryFindResource("MainVM") as MPTestViewModel;

        /// <summary>
        /// Finds or creates each option element and stores its value in the value attribute, so
        /// repeated saves update in place. The test check boxes are not written here, because their
        /// state lives in the shared TestConfig map.
        /// </summary>
        public void ProcessSaveConfig(XmlNode parentNode)
        {
            if (Singleton<Dispatcher>.Instance.IsMPTestMode)
            {
                XmlNode node = parentNode.FindElement("AutoExecute");
                if (node == null)
                {
                    node = parentNode.AppendElement("AutoExecute", "value");
                }
                node.Attributes["value"].Value = AutoExecute.ToString();

                node = parentNode.FindElement("AutoClose");
                if (node == null)
                {
                    node = parentNode.AppendElement("AutoClose", "value");
                }
                node.Attributes["value"].Value = AutoClose.ToString();

                node = parentNode.FindElement("EnableOutputCustomLog");
                if (node == null)
                {
                    node = parentNode.AppendElement("EnableOutputCustomLog", "value");
                }
                node.Attributes["value"].Value = EnableOutputCustomLog.ToString();

                node = parentNode.FindElement("PerformanceTimeout");
                if (node == null)
                {
                    node = parentNode.AppendElement("PerformanceTimeout", "value");
                }
                node.Attributes["value"].Value = PerformanceTimeout.ToString();

                node = parentNode.FindElement("FlatEndTimeout");
                if (node == null)
                {
                    node = parentNode.AppendElement("FlatEndTimeout", "value");
                }
                node.Attributes["value"].Value = FlatEndTimeout.ToString();

                node = parentNode.FindElement("ResetTimeout");
                if (node == null)
                {
                    node = parentNode.AppendElement("ResetTimeout", "value");
                }
                node.Attributes["value"].Value = ResetTimeout.ToString();

                node = parentNode.FindElement("CaliParameterTimeout");
                if (node == null)
                {
                    node = parentNode.AppendElement("CaliParameterTimeout", "value");
                }
                node.Attributes["value"].Value = CaliParameterTimeout.ToString();
            }
        }

        /// <summary>
        /// Missing or unparsable entries keep their current values. Timeouts pass through the
        /// clamping setters, so a stored 0 loads as 1.
        /// </summary>
        public void ProcessLoadConfig(XmlNode parentNode)
        {
            if (Singleton<Dispatcher>.Instance.IsMPTestMode)
            {
                XmlNode node = parentNode.FindElement("AutoExecute");
                if (node != null && bool.TryParse(node.Attributes["value"].Value, out bool autoExecute))
                {
                    AutoExecute = autoExecute;
                }

                node = parentNode.FindElement("AutoClose");
                if (node != null && bool.TryParse(node.Attributes["value"].Value, out bool autoClose))
                {
                    AutoClose = autoClose;
                }

                node = parentNode.FindElement("EnableOutputCustomLog");
                if (node != null && bool.TryParse(node.Attributes["value"].Value, out bool enableOutputCustomLog))
                {
                    EnableOutputCustomLog = enableOutputCustomLog;
                }

                node = parentNode.FindElement("PerformanceTimeout");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int perfTimeout))
                {
                    PerformanceTimeout = perfTimeout;
                }

                node = parentNode.FindElement("FlatEndTimeout");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int flatEndTimeout))
                {
                    FlatEndTimeout = flatEndTimeout;
                }

                node = parentNode.FindElement("ResetTimeout");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int resetTimeout))
                {
                    ResetTimeout = resetTimeout;
                }

                node = parentNode.FindElement("CaliParameterTimeout");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int caliParameterTimeout))
                {
                    CaliParameterTimeout = caliParameterTimeout;
                }

                // Check boxes are refreshed from TestConfig, not from this XML. Setting one
                // exclusive test true clears the others, so when several of flatness, performance
                // and calibration read back true, the first one assigned true stays checked.
                IsFlatEndTest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.FlatEnd);
                IsPerformanceTest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.Performance);
                IsSPITest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.SPI);
                IsResetTest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.Reset);
                IsOpenShortTest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.PixelOpenShort);
                IsGPIOTest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.GPIO);
                IsCaliParameterTest = Singleton<TestConfig>.Instance.GetIsNeedExecute(ControlType.CalibrateParameter);
            }
        }
    }

    /// <summary>
    /// Carries no data, so receivers react to its type alone. StartCommand sends the shared Empty
    /// instance before each run.
    /// </summary>
    public class ClearReportMessage { public static ClearReportMessage Empty = new ClearReportMessage(); }
}
