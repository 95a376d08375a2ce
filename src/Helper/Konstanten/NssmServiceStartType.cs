namespace bnNETElasticSearchManagementService.Helper.Konstanten
{
    /// <summary>
    /// NSSM Service Start Type
    /// </summary>
    internal static class NssmServiceStartType
    {
        /// <summary>
        /// Values passed to NSSM as the service start type; Automatisch is the default of
        /// UpdateNssmForService.
        /// </summary>
        internal const string Automatisch = "SERVICE_AUTO_START";
        internal const string Verzoegert = "SERVICE_DELAYED_AUTO_START";
        internal const string Manuell = "SERVICE_DEMAND_START";
    }
}
