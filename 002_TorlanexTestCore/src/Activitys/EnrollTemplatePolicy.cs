namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// 注册模板策略
    /// </summary>
    public enum EnrollTemplatePolicy
    {
        /// <summary>
        /// 12个模板
        /// </summary>
        Template12,

        /// <summary>
        /// 20个模板
        /// </summary>
        Template20
    }
}
