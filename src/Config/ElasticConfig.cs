/*
 * Fixed connection values for the local Elasticsearch and Kibana nodes, plus the names of setting
 * fields and some default values. Every value is a string, ports and the check interval included,
 * so callers must parse them where a number is needed.
 */
namespace bnNETElasticSearchManagementService.Config
{
    internal static class ElasticConfig
    {
        internal const string ElasticHost = "localhost";
        internal const string ElasticPort = "9200";
        internal const string ElasticUser = "elastic";
        internal const string ElasticBootstrapPassword = "<elastic-bootstrap-password>";
        internal const string ElasticPassword = "<elastic-password>";
        internal const string KibanaSystemUser = "kibana_system";
        internal const string KibanaSystemPassword = "<elastic-password>";
        internal const string KibanaPort = "5601";


        /// <summary>
        /// Constants ending in Feldname are setting keys to look a value up by, not the values
        /// themselves.
        /// </summary>
        internal const string ElasticHostFeldname = "ElasticServer";

        internal const string TriggerListenerPortFeldname = "ElasticTriggerListenerPort";
        
        /// <summary>
        /// A default port, kept as text like the other values here.
        /// </summary>
        internal const string TriggerListenerDefaultPort = "55555";
        internal const string ElasticUniqueDbsFeldname = "ElasticUniqueDbs";
        internal const string ElasticIndexingTargetAdressenFeldname = "ElasticIndexTargetAdressen";
        internal const string ElasticIndexingTargetAktivitaetenFeldname = "ElasticIndexTargetAktivitaeten";
        internal const string ElasticIndexingTargetArchivFeldname = "ElasticIndexTargetArchiv";
        internal const string ElasticIndexingTargetArtikelFeldname = "ElasticIndexTargetArtikel";

        /// <summary>
        /// A minute count kept as text; ServiceControl parses its interval setting with int.Parse,
        /// so that setting must hold a plain whole number.
        /// </summary>
        internal const string DefaultCheckIntervalInMinutes = "5";
    }
}
