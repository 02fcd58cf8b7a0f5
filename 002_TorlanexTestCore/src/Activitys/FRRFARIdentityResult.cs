namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// The Class is used to encary FRR and FAR test result
    /// </summary>
    public class FRRFARIdentityResult : FRRFARCommonResult
    {
        /// <summary>
        /// Gets or sets the feature num.
        /// </summary>
        /// <value>The feature num.</value>
        public ushort FeatureNum { get; set; }
        /// <summary>
        /// Gets or sets the last overlap ratio.
        /// </summary>
        /// <value>The last overlap ratio.</value>
        public ushort LastOverlapRatio { get; set; }
        /// <summary>
        /// Gets or sets the overlap ratio.
        /// </summary>
        /// <value>The overlap ratio.</value>
        public ushort OverlapRatio { get; set; }
        /// <summary>
        /// Gets or sets the recog socre.
        /// </summary>
        /// <value>The recog socre.</value>
        public short RecogSocre { get; set; }
        /// <summary>
        /// Gets or sets the update value.
        /// </summary>
        /// <value>The update value.</value>
        public short UpdateValue { get; set; }
        /// <summary>
        /// Gets or sets the index of the replace.
        /// </summary>
        /// <value>The index of the replace.</value> 
        [System.ComponentModel.DisplayName("nReplaceIndexValue")]
        public short ReplaceIndexValue { get; set; }
        /// <summary>
        /// Gets or sets the cache template num.
        /// </summary>
        /// <value>The cache template num.</value>
        public short CacheTemplateNum { get; set; }
        /// <summary>
        /// Gets or sets the extra template num.
        /// </summary>
        /// <value>The extra template num.</value>
        public short ExtraTemplateNum { get; set; }
        /// <summary>
        /// Transforms the FRR FAR recive data to FRRFARIdentityResult.
        /// </summary>
        /// <param name="receiveData">The recive data.</param>
        /// <returns>FRRFARIdentityResult.</returns>
        public static FRRFARIdentityResult From(FrrFarReceiveData receiveData)
        {
            if (receiveData == null)
                return new FRRFARIdentityResult() { IsSuccess = false };
            return new FRRFARIdentityResult()
            {
                Coverage = receiveData.Coverage,
                Quality = receiveData.Quality,
                PreProcessorRet = receiveData.PreProcessorRet,
                FeatureNum = receiveData.FeatureNum,
                CacheTemplateNum = receiveData.CacheTemplateNum,
                ExtraTemplateNum = receiveData.ExtraTemplateNum,
                LastOverlapRatio = receiveData.LastOverlapRatio,
                OverlapRatio = receiveData.OverlapRatio,
                RecogSocre = receiveData.RecogSocre,
                ReplaceIndexValue = receiveData.ReplaceIndexValue,
                UpdateValue = receiveData.UpdateValue
            };
        }
    }
}
