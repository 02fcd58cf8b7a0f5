/*
 * Holds the settings and live state of the FRR/FAR sample collection screen: which finger is
 * sampled, the running sample number and an optional environment number, from which it builds the
 * folder name for the next sample. Changing any of those three also raises CurrentFolderInfo, so
 * the shown name follows the inputs. The constructor subscribes to test-complete messages and sets
 * the sample number one past the highest number found among existing sample folders. A
 * ProcessLoadConfig call made after construction replaces that number when the XML holds a
 * readable value. ProcessSaveConfig and ProcessLoadConfig persist the same six settings, and only
 * while the dispatcher is in FRR/FAR test mode.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.TestView;
using Torlanex.TestView.RightContent;
using Torlanex.Warpper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Documents;
using System.Xml;
using WinBioNET.Enums;

namespace Torlanex.TestView.ViewModels
{
    public class FRRFARViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved once when the type loads, beneath the Windows Forms startup folder of the
        /// running executable.
        /// </summary>
        public static readonly string BackupDatabaseFolder = System.Windows.Forms.Application.StartupPath + @"\backup_database";

        #region property

        public CommonModel CommonModel { get; } = CommonModel.Instance;
        public FRRFARCommands Commands { get; } = Singleton<FRRFARCommands>.Instance;

        /// <summary>
        /// Only these six fingers are offered. The list is shared by every instance, its first
        /// entry is the default selection, and ProcessLoadConfig matches stored subtype numbers
        /// against it.
        /// </summary>
        private static List<SubTypeItem> supportSubTypes = new List<SubTypeItem>
        {
            new SubTypeItem { Description = "Left Thumb", SubType = WinBioBiometricSubType.WINBIO_FINGER_LEFT_THUMB },
            new SubTypeItem { Description = "Left Index Finger", SubType = WinBioBiometricSubType.WINBIO_FINGER_LEFT_INDEX },
            new SubTypeItem { Description = "Left Middle Finger", SubType = WinBioBiometricSubType.WINBIO_FINGER_LEFT_MIDDLE },
            new SubTypeItem { Description = "Right Thumb", SubType = WinBioBiometricSubType.WINBIO_FINGER_RIGHT_THUMB },
            new SubTypeItem { Description = "Right Index Finger", SubType = WinBioBiometricSubType.WINBIO_FINGER_RIGHT_INDEX },
            new SubTypeItem { Description = "Right Middle Finger", SubType = WinBioBiometricSubType.WINBIO_FINGER_RIGHT_MIDDLE },
        };
        private SubTypeItem subType = supportSubTypes[0];
        public SubTypeItem SubType
        {
            get => subType;
            set
            {
                subType = value;
                RaisePropertyChanged(() => SubType);
                RaisePropertyChanged(() => CurrentFolderInfo);
            }
        }
        public IList<SubTypeItem> SupportSubTypes { get => supportSubTypes; }
        private int sampleNumber;
        public int SampleNumber
        {
            get => sampleNumber;
            set
            {
                sampleNumber = value;
                RaisePropertyChanged(() => SampleNumber);
                RaisePropertyChanged(() => CurrentFolderInfo);
            }
        }

        private int envNum;
        public int EnviromentNumber
        {
            get => envNum;
            set
            {
                envNum = value;
                RaisePropertyChanged(() => EnviromentNumber);
                RaisePropertyChanged(() => CurrentFolderInfo);
            }
        }

        private bool enableEnvNUm;
        public bool EnableEnvNumber
        {
            get => enableEnvNUm;
            set
            {
                enableEnvNUm = value;
                RaisePropertyChanged(() => EnableEnvNumber);
                RaisePropertyChanged(() => CurrentFolderInfo);
            }
        }

        /// <summary>
        /// Builds torlanex_, then the sample number padded to five digits, an underscore, R or L
        /// with a finger number, and, only when EnableEnvNumber is on, an underscore and the
        /// environment number padded to two digits. Example: sample 12, a right-hand subtype whose
        /// enum value is 2 and environment 3 give torlanex_00012_R2_03; with the environment off
        /// the name is torlanex_00012_R2.
        /// </summary>
        public string CurrentFolderInfo
        {
            get
            {
                string info = "";

                // Right-hand subtypes use their enum value as the finger number, and left-hand
                // ones use that value minus five. A subtype outside both ranges makes the getter
                // throw, and the exception surfaces wherever the name is read or bound.
                if (SubType.SubType >= WinBioBiometricSubType.WINBIO_FINGER_RIGHT_THUMB && SubType.SubType <= WinBioBiometricSubType.WINBIO_FINGER_RIGHT_LITTLE)
                {
                    info = string.Format("R{0}", ((int)SubType.SubType).ToString("0"));
                }
                else if (SubType.SubType >= WinBioBiometricSubType.WINBIO_FINGER_LEFT_THUMB && SubType.SubType <= WinBioBiometricSubType.WINBIO_FINGER_LEFT_LITTLE)
                {
                    info = string.Format("L{0}", ((int)SubType.SubType - 5).ToString("0"));
                }
                else
                {
                    throw new NotSupportedException(SubType.ToString());
                }

                return string.Format("torlanex_{0}_{1}{2}", SampleNumber.ToString("00000"), info, EnableEnvNumber ? string.Format("_{0}", EnviromentNumber.ToString("00")) : "");
            }
        }

        private int maxTmpNum = 8;
        public int MaxTemplateNumber
        {
            get => maxTmpNum;
            set
            {
                // A value outside 8 to 50 is dropped and the old value kept. The change is still
                // raised so that a bound input reverts to the kept value; for example, setting 60
                // leaves the default 8.
                if (value >= TestConfig.MinTemplateSampleCount && value <= 50)
                {
                    maxTmpNum = value;
                }
                RaisePropertyChanged(() => MaxTemplateNumber);
            }
        }

        private int maxSmpNum = 30;
        public int MaxSampleNumber
        {
            get => maxSmpNum;
            set
            {
                // Same rule with the range 15 to 90: a value of 100 is ignored and the default 30
                // stays.
                if (value >= TestConfig.MinCaptureSampleCount && value <= 90)
                {
                    maxSmpNum = value;
                }
                RaisePropertyChanged(() => MaxSampleNumber);
            }
        }

        private bool isRightPanelExpand;
        public bool IsRightPanelExpand
        {
            get => isRightPanelExpand;
            set
            {
                isRightPanelExpand = value;
                RaisePropertyChanged(() => IsRightPanelExpand);
            }
        }

        private UIElement rightContent;
        public UIElement RightContent
        {
            get => rightContent;
            set
            {
                rightContent = value;
                RaisePropertyChanged(() => RightContent);
            }
        }

        private CommandType commandType;
        public CommandType CurrentCommandType
        {
            get => commandType;
            set
            {
                // Returns early on an unchanged value so the factory is not asked to rebuild the
                // right-hand content. Otherwise the new content replaces RightContent, which
                // raises its own change.
                if (CurrentCommandType == value)
                    return;
                commandType = value;
                RaisePropertyChanged(() => CurrentCommandType);
                RightContent = Singleton<RightContentFactory>.Instance.GetContent(commandType);
            }
        }

        public FrameworkElement RightPanel { get; set; }

        #endregion property

        #region UIProperty

        private bool flatButtonEnable = true;
        public bool FlatButtonEnable
        {
            get => flatButtonEnable;
            set
            {
                flatButtonEnable = value;
                RaisePropertyChanged(() => FlatButtonEnable);
            }
        }

        private bool canExportBitmap = true;
        public bool CanExportBitmap
        {
            get => canExportBitmap;
            set
            {
                canExportBitmap = value;
                RaisePropertyChanged(() => CanExportBitmap);
            }
        }

        private int exportFileFormat = (int)ExportFormat.NewFormat;
        public int ExportFileFormat
        {
            get => exportFileFormat;
            set
            {
                exportFileFormat = value;
                RaisePropertyChanged(() => ExportFileFormat);
            }
        }

        #endregion UIProperty

        public Action<string> SaveLogToFileAction { get; set; }
        public Action<FlowDocument> LoadLogToViewAction { get; set; }

        public FRRFARViewModel()
        {
            // A capture's end (Type is its CommandType) re-enables the flat buttons. The end of a
            // FAR or FRR run (Type is ControlType.FARFRR) closes the right panel and saves the log
            // to frrlog.log when the current command is FRR, otherwise to farlog.log, in the
            // TestConfig startup folder. Other completion types are ignored.
            Messenger.Default.Register<FRRFARTestCompleteMessage>(this, e =>
            {
                if (e.Type == (int)CommandType.CaptureSample || e.Type == (int)CommandType.CaptureTemplate)
                {
                    FlatButtonEnable = true;
                }
                else if (e.Type == (int)ControlType.FARFRR)
                {
                    Commands.RightPanleExpandOrClose(false);
                    string info = CurrentCommandType == CommandType.FRR ? "frrlog.log" : "farlog.log";
                    string filePath = Path.Combine(Singleton<TestConfig>.Instance.StartupPath, info);
                    // The view must assign SaveLogToFileAction before any FAR/FRR completion
                    // arrives, because it is called here without a check.
                    SaveLogToFileAction(filePath);
                }
            });

            // Seeds SampleNumber from the folders already on disk; if the sample root does not
            // exist, it stays 0.
            CheckSampleNumber();
        }

        /// <summary>
        /// 获取某message目录对应的sample number. 排除ENV
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private int GetSampleNumber(string folder)
        {
            // Strips the sample root and one separator so only the folder name remains. This
            // assumes the path starts with FarFrrSamplePath, which holds for paths that
            // Directory.GetDirectories returns for that root.
            string data = folder.Remove(0, Singleton<TestConfig>.Instance.FarFrrSamplePath.Length + 1);
            string[] messages = data.Split('_');
            // Takes the second underscore-separated token, so the finger and environment parts
            // after it are ignored: torlanex_00012_R2_03 yields 12. A name with fewer than two
            // tokens or a non-numeric second token counts as 0.
            if (messages.Length >= 2)
            {
                if (int.TryParse(messages[1], out int sn))
                {
                    return sn;
                }
            }
            return 0;
        }

        /// <summary>
        /// Sets SampleNumber one past the highest number among the root's subfolders. An empty root
        /// gives 1, and folders numbered 00003 and 00007 give 8.
        /// </summary>
        private void CheckSampleNumber()
        {
            if (Directory.Exists(Singleton<TestConfig>.Instance.FarFrrSamplePath))
            {
                string[] folders = Directory.GetDirectories(Singleton<TestConfig>.Instance.FarFrrSamplePath);
                int max = 0;
                foreach (var folder in folders)
                {
                    int number = GetSampleNumber(folder);
                    if (number > max)
                    {
                        max = number;
                    }
                }
                SampleNumber = max + 1;
            }
        }

        /// <summary>
        /// Looks up the application resource keyed MainVM and yields null when it is missing or of
        /// another type. Only one of this and MPTestViewModel.ResourceViewModelInstance can
        /// therefore be non-null at a time.
        /// </summary>
        public static FRRFARViewModel ResourceViewModelInstance => Application.Current.TryFindResource("MainVM") as FRRFARViewModel;

        /// <summary>
        /// Writes each setting as a child element holding its value in a value attribute, and
        /// creates the element only when FindElement returns none. Existing elements are
        /// overwritten in place, so repeated saves do not duplicate them. Booleans are written as
        /// True or False and the finger as its integer subtype, which are forms that
        /// ProcessLoadConfig parses back.
        /// </summary>
        public void ProcessSaveConfig(XmlNode parentNode)
        {
            if (Singleton<Dispatcher>.Instance.IsFRRFARTestMode)
            {
                XmlNode node = parentNode.FindElement("MaxSampleNumber");
                if (node == null)
                {
                    node = parentNode.AppendElement("MaxSampleNumber", "value");
                }
                node.Attributes["value"].Value = MaxSampleNumber.ToString();

                node = parentNode.FindElement("MaxTemplateNumber");
                if (node == null)
                {
                    node = parentNode.AppendElement("MaxTemplateNumber", "value");
                }
                node.Attributes["value"].Value = MaxTemplateNumber.ToString();

                node = parentNode.FindElement("EnableEnvNumber");
                if (node == null)
                {
                    node = parentNode.AppendElement("EnableEnvNumber", "value");
                }
                node.Attributes["value"].Value = EnableEnvNumber.ToString();

                node = parentNode.FindElement("EnviromentNumber");
                if (node == null)
                {
                    node = parentNode.AppendElement("EnviromentNumber", "value");
                }
                node.Attributes["value"].Value = EnviromentNumber.ToString();

                node = parentNode.FindElement("SampleNumber");
                if (node == null)
                {
                    node = parentNode.AppendElement("SampleNumber", "value");
                }
                node.Attributes["value"].Value = SampleNumber.ToString();

                node = parentNode.FindElement("SubType");
                if (node == null)
                {
                    node = parentNode.AppendElement("SubType", "value");
                }
                node.Attributes["value"].Value = ((int)SubType.SubType).ToString();
            }
        }

        /// <summary>
        /// Skips any element that is missing or does not parse, so the current value stays. Values
        /// pass through the property setters, so the range rules apply: a stored MaxSampleNumber of
        /// 100 is ignored. A SampleNumber read here replaces the one computed from the folders.
        /// </summary>
        public void ProcessLoadConfig(XmlNode parentNode)
        {
            if (Singleton<Dispatcher>.Instance.IsFRRFARTestMode)
            {
                XmlNode node = parentNode.FindElement("MaxSampleNumber");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int maxSmpNum))
                {
                    MaxSampleNumber = maxSmpNum;
                }

                node = parentNode.FindElement("MaxTemplateNumber");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int maxTmpNum))
                {
                    MaxTemplateNumber = maxTmpNum;
                }

                node = parentNode.FindElement("EnableEnvNumber");
                if (node != null && bool.TryParse(node.Attributes["value"].Value, out bool enbleEnvNum))
                {
                    EnableEnvNumber = enbleEnvNum;
                }

                node = parentNode.FindElement("EnviromentNumber");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int evnNum))
                {
                    EnviromentNumber = evnNum;
                }

                node = parentNode.FindElement("SampleNumber");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int sampleNum))
                {
                    SampleNumber = sampleNum;
                }

                node = parentNode.FindElement("SubType");
                if (node != null && int.TryParse(node.Attributes["value"].Value, out int subtype))
                {
                    var m_subtype = (WinBioBiometricSubType)subtype;
                    // A stored subtype that is not in the supported list leaves the current finger
                    // selected.
                    foreach (var one in supportSubTypes)
                    {
                        if (one.SubType == m_subtype)
                        {
                            SubType = one;
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pairs a display name with a WinBio finger subtype. ToString returns the name, so list
    /// controls without a template or display path show it, and the NotSupportedException in
    /// CurrentFolderInfo carries it as its message.
    /// </summary>
    public class SubTypeItem
    {
        public string Description { get; set; }
        public WinBioBiometricSubType SubType { get; set; }

        public override string ToString()
        {
            return Description;
        }
    }
}
