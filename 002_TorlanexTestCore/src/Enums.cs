using System.Runtime;
using System.Windows;
using WinBioNET;
using WinBioNET.Enums;

namespace Torlanex.TestCore
{
    /// <summary>
    /// TEE平台
    /// </summary>
    public enum TEEPlatform
    {
        /// <summary>
        /// TEE_INTEL
        /// </summary>
        Sgx,
        /// <summary>
        /// TEE_AMD
        /// </summary>
        Amd,
        /// <summary>
        /// TEE_KUNLUN_QCOM
        /// </summary>
        Qsee,
        /// <summary>
        /// TEE_VBS
        /// </summary>
        Vbs,
        /// <summary>
        /// TEE_KUNLUN_MTK
        /// </summary>
        Nordalia
    }

    /// <summary>
    /// INI节点类型
    /// </summary>
    public enum IniNodeType
    {
        /// <summary>
        /// 分区
        /// </summary>
        Section = 0,
        /// <summary>
        /// 参数
        /// </summary>
        Parameter = 1,
        /// <summary>
        /// 注释
        /// </summary>
        Comment = 2
    }

    /// <summary>
    /// 玻璃类型
    /// </summary>
    public enum CoverType
    {
        /// <summary>
        /// Coating
        /// </summary>
        Coating = 0x01,
        /// <summary>
        /// Glass
        /// </summary>
        Glass = 0x02
    }
}
