namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Names used with launchpad content.
    /// </summary>
    public static class FlpUtil
    {
        /// <summary>
        /// The marker of a launchpad transaction view in a target URL: a query parameter that
        /// <see cref="config.CfgUtil.EnhanceUrlTransaction"/> adds to the portal's transaction URLs.
        /// </summary>
        public const string EpFlpTransactionViewPrefix = "sap-nwbc-transaction-view=";
    }
}
