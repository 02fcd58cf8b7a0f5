/*
 * Holds the data an FRR/FAR run hands out: a completion message with the test type and counts, and
 * a per-image row for the preprocessor CSV. From copies quality, coverage and the preprocessor
 * return from an import reply. GetFieldName maps a property name to its DisplayName for CSV
 * headers.
 */
using System;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// FRR/FAR测试消息
    /// </summary>
    public class FRRFARTestCompleteMessage
    {
        /// <summary>
        /// Set from the activity's ControlType cast to int.
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Stays -1 when the run produced no result, the value FrrFarBaseActivity uses for that
        /// case.
        /// </summary>
        public int FailCount { get; set; }

        public int TotalCount { get; set; }
    }

    public class FRRFARCommonResult
    {
        /// <summary>
        /// These are the only two Type values the report writers accept, and their Trace.Assert
        /// calls check for one of them.
        /// </summary>
        public static readonly string TemplateType = "template";
        public static readonly string SampleType = "sample";

        /// <summary>
        /// 样本ID
        /// </summary>
        [System.ComponentModel.DisplayName("ImageID")]
        public string FileName { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// 手指名称
        /// </summary>
        [System.ComponentModel.DisplayName("Finger")]
        public string FingerName { get; set; }

        public bool IsSuccess { get; set; }

        public int PreProcessorRet { get; set; }

        /// <summary>
        /// 质量值
        /// </summary>
        public ushort Quality { get; set; }

        /// <summary>
        /// 覆盖值
        /// </summary>
        [System.ComponentModel.DisplayName("ValidArea")]
        public ushort Coverage { get; set; }

        /// <summary>
        /// A null reply yields an empty row with IsSuccess false. A non-null reply also leaves
        /// IsSuccess false, and callers set it along with Type, FingerName and FileName.
        /// </summary>
        public static FRRFARCommonResult From(ImportPicAsTemplateReceiveData receiveData)
        {
            if (receiveData == null)
            {
                return new FRRFARCommonResult() { IsSuccess = false };
            }

            return new FRRFARCommonResult()
            {
                Coverage = receiveData.Coverage,
                Quality = receiveData.Quality,
                PreProcessorRet = receiveData.PreProcessorRet
            };
        }

        /// <summary>
        /// Finds a public instance property by name and returns its DisplayName, or the name
        /// unchanged if it has none. "Coverage" gives "ValidArea" and "Quality" gives "Quality". A
        /// name with no such property on this class, like "FeatureNum", comes back as is.
        /// </summary>
        public string GetFieldName(string fieldName)
        {
            var property = this.GetType().GetProperty(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null)
            {
                return fieldName;
            }

            var attrutes = property.GetCustomAttributes(typeof(System.ComponentModel.DisplayNameAttribute), true);
            if (attrutes == null || attrutes.Length == 0)
            {
                return fieldName;
            }

            return ((System.ComponentModel.DisplayNameAttribute)attrutes[0]).DisplayName;
        }
    }
}
