/*
 * Holds the single shared configuration of the test tool: which test steps run and which show in
 * the UI, support flags for optional features, the expected chip ID and interrupt-register reset
 * value for each sensor, and fixed log, sample and config paths. The private constructor selects
 * every step not marked must-execute and turns FlatEnd off. LoadCustomSetting then reads
 * config.xml to hide steps or turn off GPIO and calibration-parameter support. ProcessLoadConfig
 * and ProcessSaveConfig move the run selections to and from a testSelected XML node. Setters raise
 * PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Resources;
using System.Xml;
using WinBioNET;
using Torlanex.Warpper;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;


/// <summary>
///  测试测试项目中的配置即相关的参数
/// </summary>
namespace Torlanex.TestCore
{
    /// <summary>
    /// The setters below reach the visibility map through Singleton&lt;TestConfig&gt;.Instance
    /// rather than through this, so they always act on the shared instance.
    /// </summary>
    public class TestConfig : Singleton<TestConfig>, INotifyPropertyChanged
    {
        /// <summary>
        /// 所有控件窗口中允许存储的字符串的最大值
        /// </summary>
        public const int MAX_PATH = 260;

        public const int MinTemplateSampleCount = 8;

        public const int MinCaptureSampleCount = 15;

        #region
        /// <summary>
        /// Raised only through RaisePropertyChanged, whose string argument must match the property
        /// name exactly or bindings will not refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region private field
        /// <summary>
        /// 芯片是否为SGX的环境
        /// </summary>
        private bool? isSgxEnv;

       
        /// <summary>
        /// 是否支持相似度的功能
        /// </summary>
        private bool isSupportFRR;

        /// <summary>
        /// 是否支持GPIO的配置,有的客户的配置表中的GPIO需要有产品部审批才能够修改,因此这里
        /// 增加了相应的限制,可以通过配置文件config.xml来限制这部分参数的显示与否
        /// </summary>
        private bool isSupportGPIO;

        /// <summary>
        /// 是否支持Calibrate Parameter的配置
        /// </summary>
        private bool isSupportCaliParameter;

        /// <summary>
        /// 是否支持预处理算法的配置
        /// </summary>
        private bool isSupportPreprocessor;
        #endregion

        #region public attribute
        /// <summary>
        /// 芯片是否为SGX,该配置会决定界面上的展示
        /// </summary>
        public bool? IsSGXEnvironment
        {
            get
            {
                return isSgxEnv;
            }
            // The value is a nullable bool, so null is a third state separate from false and
            // readers must handle it.
            internal set
            {
                this.isSgxEnv = value;
                RaisePropertyChanged("IsSGXEnvironment");
            }
        }

       

        /// <summary>
        /// 是否支持相似度FRR的测试
        /// </summary>
        public bool IsSupportFRR
        {
            get
            {
                return isSupportFRR;
            }
            internal set
            {
                isSupportFRR = value;
                this.RaisePropertyChanged("IsSupportFRR");
            }
        }

        /// <summary>
        /// 是否支持GPIO的配置
        /// </summary>
        public bool IsSupportGPIO
        {
            get
            {
                return isSupportGPIO;
            }
            // Turning support off also hides the GPIO step. Turning it back on does not restore
            // visibility, so the step stays hidden until something writes true into
            // ActivityVisibilityMap.
            internal set
            {
                isSupportGPIO = value;

                this.RaisePropertyChanged("IsSupportGPIO");

                if (!isSupportGPIO)
                {
                    Singleton<TestConfig>.Instance.ActivityVisibilityMap[ControlType.GPIO] = false;
                }
            }
        }

        /// <summary>
        /// 是否支持校准参数调节
        /// </summary>
        public bool IsSupportCaliParameter
        {
            get
            {
                return isSupportCaliParameter;
            }
            // Works like IsSupportGPIO: false hides the CalibrateParameter step, and true leaves
            // the visibility map untouched.
            internal set
            {
                isSupportCaliParameter = value;
                this.RaisePropertyChanged("IsSupportCaliParameter");

                if (!isSupportCaliParameter)
                {
                    Singleton<TestConfig>.Instance.ActivityVisibilityMap[ControlType.CalibrateParameter] = false;
                }
            }
        }

        /// <summary>
        /// 是否支持预处理算法
        /// </summary>
        public bool IsSupportPreprocessor
        {
            get
            {
                return isSupportPreprocessor;
            }
            // Unlike the other support flags, this setter is public and does not touch the
            // visibility or execute maps.
            set
            {               
                isSupportPreprocessor = value;
                this.RaisePropertyChanged("IsSupportPreprocessor");
            }
        }

        /// <summary>
        /// 动态配置参数
        /// </summary>
        public DynamicParamsReceiveData DynamicParams
        {
            get; internal set;
        }

        /// <summary>
        /// These paths are joined with a literal backslash, so they assume Windows path syntax and
        /// sit directly in the start-up directory.
        /// </summary>
        public readonly string StartupPath     = System.Windows.Forms.Application.StartupPath;
        public readonly string CustomLogFile   = Application.StartupPath + "\\customer.log";
        public readonly string DebugLogFile    = Application.StartupPath + "\\debug.log";
        public readonly string UnitTestLogFile = Application.StartupPath + "\\unittest.log";

        public readonly string FarFrrSamplePath      = System.IO.Path.Combine(Application.StartupPath, @"frrfartest\sample");
        /// <summary>
        /// The root path keeps a trailing separator, while the sample and template paths do not.
        /// </summary>
        public readonly string FarFrrRootPath        = System.IO.Path.Combine(Application.StartupPath, @"frrfartest\");
        public readonly string FarFrrTemplatePath    = System.IO.Path.Combine(Application.StartupPath, @"frrfartest\template");

        /// <summary>
        /// Located next to the assembly, not under StartupPath; the two directories can differ when
        /// the assembly is loaded from elsewhere.
        /// </summary>
        public readonly string AppConfig           = Path.GetDirectoryName(typeof(TestConfig).Assembly.Location)+"\\config.xml";

        #region image quality settings

        /// <summary>
        /// 图片最小的质量值
        /// </summary>
        public int MinImageQualityValue { get; internal set; } = 25;

        /// <summary>
        /// 图片最小的有效覆盖率值
        /// </summary>
        public int MinImageCoverageValue { get; internal set; } = 65;
        #endregion 
        #region 芯片的寄存器配置
        /// <summary>
        /// Indexing a sensor that has no entry throws KeyNotFoundException. Some sensors share a
        /// value (SENSOR_PROXIMITY_SIMPLE with CHIP7607, OCT_5211 with CHIP7607R), so the chip ID
        /// alone cannot tell those pairs apart.
        /// </summary>
        public Dictionary<SensorType, uint> ChipIDexpectedValueMap = new Dictionary<SensorType, uint>()
        {
            {SensorType.G3213_A,0x220200 },
            {SensorType.G3312_A,0x220700 },
            {SensorType.G3213_B,0x220800 },
            {SensorType.G3312_B,0x220500 },
            {SensorType.SENSOR_PROXIMITY_SIMPLE,0x220C00 },
            {SensorType.OCT_5111,0x220D00 },
            {SensorType.CHIP7607,0x220C00 },
            {SensorType.OCT_5211,0x220F00 },
            {SensorType.CHIP7607R,0x220F00 },
        };

        /// <summary>
        /// Uses the same sensor keys as ChipIDexpectedValueMap, so a new sensor type needs an entry
        /// in both maps.
        /// </summary>
        public Dictionary<SensorType, ushort> ResetValueOfIntRegMap = new Dictionary<SensorType, ushort>()
        {
            {SensorType.G3213_A,0x0100 },
            {SensorType.G3312_A,0x0400 },
            {SensorType.G3213_B,0x0400 },
            {SensorType.G3312_B,0x0400 },
            {SensorType.SENSOR_PROXIMITY_SIMPLE,0x0400 },
            {SensorType.OCT_5111,0x0800 },
            {SensorType.CHIP7607,0x0400 },
            {SensorType.OCT_5211,0x0800 },
            {SensorType.CHIP7607R,0x0800 }
        };
        #endregion

        /// <summary>
        /// Keyed by product ID. An ID that is absent has no entry at all, which is different from
        /// an explicit false like the last entry, so lookups need ContainsKey or TryGetValue.
        /// </summary>
        public Dictionary<int, bool> IsSupportGPIOForUnifiedCodeMap = new Dictionary<int, bool>()
        {
            { 21249,true},      //vendor ID:2632  Hybird Fingerprint model
            { 21377,true},      //vendor ID:2632  
            { 21381,true},      //vendor ID:2632
            { 21397,true},      //vendor ID:2632
            { 21388,true},      //vendor ID:2632
            { 22592,false}      //vendor ID:779  1304 TT EDP
        };

        /// <summary>
        /// ProductID 与客户的对应关系
        /// </summary>
        Dictionary<CustomerType, List<int>> CustomerProductIdMap = new Dictionary<CustomerType, List<int>>()
        {
            { CustomerType.Dell ,new List<int>(){ 21377, 21381, 21397, 21249, 21388}},
            { CustomerType.HP , new List<int>()},
            { CustomerType.BRIVERIA , new List<int>()},
            { CustomerType.Galvorio , new List<int>()},
        };
        /// <summary>
        /// Lists only one sensor, marked false. Other sensors have no entry.
        /// </summary>
        public Dictionary<SensorType, bool> IsSupportCaliParameterForUnifiedCodeMap = new Dictionary<SensorType, bool>()
        {
            { SensorType.SENSOR_PROXIMITY_SIMPLE,false},     
        };

        /// <summary>
        /// A missing key means the step runs. The constructor fills this with every step that is
        /// not must-execute.
        /// </summary>
        public Dictionary<ControlType, bool> ActivityNeedExecuteMap = new Dictionary<ControlType, bool>();
        /// <summary>
        /// Starts empty, so every step is visible until config.xml or a support-flag setter writes
        /// false for it.
        /// </summary>
        public Dictionary<ControlType, bool> ActivityVisibilityMap= new Dictionary<ControlType, bool>();
        #endregion

        #region 构造函数和析构函数
        /// <summary>
        /// Reads the static CurrentProcutDefine, so that field must be set before the instance is
        /// first created. Setting it later does not add the extra product IDs.
        /// </summary>
        private TestConfig()
        {
            WinBioNET.Extension.ForEach<ControlType>(System.Enum.GetValues(typeof(ControlType)), (type) =>
            {

                // Must-execute steps are left out because GetIsNeedExecute returns true for them
                // whatever the map says.
                if (!IsMustExecuteControlType(type))
                {
                    ActivityNeedExecuteMap.Add(type, true);
                }

            });
            // The indexer adds or overwrites the entry, so FlatEnd is off by default.
            ActivityNeedExecuteMap[ControlType.FlatEnd] = false;

            if (TestConfig.CurrentProcutDefine == CustomerType.Valbevia)
            {
                CustomerProductIdMap.Add(CustomerType.Valbevia, new List<int>() { 21892, 22352 });
            }
        }
        #endregion

        #region 工具方法
        /// <summary>
        /// The null-conditional call skips raising when there are no subscribers.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region
        /// <summary>
        /// 产品定义的客户
        /// </summary>
        public static CustomerType CurrentProcutDefine = CustomerType.Unknown;

        /// <summary>
        /// 当前使用的model是哪个客户
        /// </summary>
        public CustomerType Customer
        {
            get
            {
                // A negative product ID is treated as unknown before any lookup.
                if (Singleton<Fingerprint>.Instance.ProductId < 0)
                {
                    return CustomerType.Unknown;
                }

                // Returns the first customer whose list contains the ID. For example, product ID
                // 21381 matches the first entry's list, and an ID found in no list gives Unknown.
                // Customers with empty lists never match.
                foreach(CustomerType type in CustomerProductIdMap.Keys)
                {
                    if (CustomerProductIdMap[type].Contains(Singleton<Fingerprint>.Instance.ProductId))
                    {
                        return type;
                    }
                }
                return CustomerType.Unknown;
            }
        }

        public bool GetIsActivityVisibility(ControlType type)
        {
            // A step with no entry counts as visible. Only an explicit false hides it.
            return (!ActivityVisibilityMap.ContainsKey(type) || ActivityVisibilityMap[type]);
        }

        public bool IsMustExecuteControlType(ControlType type)
        {
            // A step is must-execute when its enum value carries MustExecuteAttribute.
            return type.GetAttibute<MustExecuteAttribute>() != null;
        }

        public bool GetIsNeedExecute(ControlType type)
        {
            // Must-execute steps always run, even if a loaded selection wrote false for them.
            if (IsMustExecuteControlType(type)) return true;
            return (!ActivityNeedExecuteMap.ContainsKey(type) || ActivityNeedExecuteMap[type]);
        }

        /// <summary>
        /// The parentNode must already contain a testSelected child. Only the per-step elements
        /// under it are created here, and each one holds "True" or "False" from bool.ToString.
        /// </summary>
        public void ProcessSaveConfig(XmlNode parentNode, TestType testType)
        {
            IList<ControlType> actKeys = EnumExtension.GetValuesFromTestType(testType);

            XmlNode testSelectedNode = parentNode.SelectSingleNode("testSelected");
         
            foreach (ControlType type in actKeys)
            {
                var node = testSelectedNode.FindElement(type.ToString());

                if (node != null)
                {
                    // Assumes an existing step element already carries a value attribute.
                    node.Attributes["value"].Value = GetIsNeedExecute(type).ToString();
                }
                else
                {
                    // The element is created with an empty value attribute, which is filled in on
                    // the next line.
                    node = testSelectedNode.AppendElement(type.ToString(), new string[] { "value" });
                    node.Attributes["value"].Value = GetIsNeedExecute(type).ToString();
                }
            }
        }

        /// <summary>
        /// 执行客户定制化的需求
        /// </summary>
        public void LoadCustomSetting()
        {
            // If config.xml is missing, every default set by the constructor stays as it is.
            if (!System.IO.File.Exists(this.AppConfig))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(this.AppConfig);
                // Each configuration/add element gives a step name in key and a bool in value.
                XmlNodeList nodelist = doc.SelectNodes("configuration/add");
                foreach (XmlNode node in nodelist)
                {
                    // This inner catch means one bad entry, such as a missing attribute or a value
                    // that is not a bool, is logged and skipped while the rest are still applied.
                    try
                    {
                        ControlType controlType;
                        // Keys that are not ControlType names are ignored silently. Enum.TryParse
                        // also accepts numeric strings, so a key like "3" maps to that enum value.
                        if (System.Enum.TryParse(node.Attributes["key"].Value, out controlType))
                        {
                            bool value = bool.Parse(node.Attributes["value"].Value);
                            // GPIO and CalibrateParameter go through their properties, so they
                            // update the support flag as well as hiding the step when false. Every
                            // other key writes straight into the visibility map.
                            if (controlType == ControlType.GPIO)
                            {
                                this.IsSupportGPIO = value;
                            }
                            else if (controlType == ControlType.CalibrateParameter)
                            {
                                this.IsSupportCaliParameter = value;
                            }
                            else
                            {
                                this.ActivityVisibilityMap[controlType] = value;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches a missing or malformed file, in which case none of its entries are
                // applied.
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reads only the steps that belong to testType. A missing element or an unparsable value
        /// leaves that step's current selection unchanged. bool.TryParse ignores case, so it reads
        /// back the "True" and "False" written by ProcessSaveConfig.
        /// </summary>
        public void ProcessLoadConfig(XmlNode parentNode, TestType testType)
        {
            IList<ControlType> actKeys = EnumExtension.GetValuesFromTestType(testType);

            XmlNode testSelectedNode = parentNode.SelectSingleNode("testSelected");
           
            foreach (ControlType type in actKeys)
            {
                var node = testSelectedNode.FindElement(type.ToString());
                bool isSelected;
                if (node != null && bool.TryParse(node.Attributes["value"].Value, out isSelected))
                {
                    this.ActivityNeedExecuteMap[type] = isSelected;
                }
            }
        }
        #endregion

    }
}
