/*
 * Names of services, index aliases and files. Several must match text written elsewhere: the
 * Logstash templates reference mssql-jdbc.jar directly, and Logstash loads pipeline parts only
 * through a *.conf pattern.
 */
namespace bnNETElasticSearchManagementService.Helper.Konstanten
{
    /// <summary>
    /// Konstanten von Datei-/Dienstnamen
    /// </summary>
    internal static class Names
    {
        #region Dienste
        internal const string ElasticsearchService = "elasticsearch";
        internal const string LogstashService = "logstash";
        internal const string KibanaService = "kibana";
        #endregion

        #region Aliasse
        /// <summary>
        /// Alias names; per ILogstashPipelineService, pipelines normally get the alias, and a
        /// temporary index name only while reindexing.
        /// </summary>
        internal const string AktivitaetenIndex = "aktivitaeten";
        internal const string AdressenIndex = "adressen";
        internal const string ArtikelIndex = "artikel";
        internal const string ArchivIndex = "archiv";
        #endregion

        #region Dateien
        // Tools
        internal const string NssmFile = "nssm.exe";
        /// <summary>
        /// Versioned driver and auth library names, beside the unversioned name the templates use.
        /// </summary>
        internal const string JdbcDriverFile = "mssql-jdbc-12.4.0.jre8.jar";
        /// <summary>
        /// Equals the jar path written into every jdbc block of the pipeline templates.
        /// </summary>
        internal const string JdbcDriverFileNew = "mssql-jdbc.jar";
        internal const string JdbcAuthDllFile = "mssql-jdbc_auth-12.4.0.x64.dll";

        // Config
        internal const string JvmOptionsFile = "jvm.options";
        /// <summary>
        /// The .conf extension is required, as path.config in each pipeline entry only matches
        /// *.conf.
        /// </summary>
        internal const string InputConfFile = "input.conf";
        internal const string FilterConfFile = "filter.conf";
        internal const string FilterMandantenConfFile = "filter.mandanten.conf";
        internal const string OutputConfFile = "output.conf";
        /// <summary>
        /// Logstash reads its pipeline list from this file; the Pipeline templates are YAML entries
        /// for it.
        /// </summary>
        internal const string PipelinesYmlFile = "pipelines.yml";
        internal const string LogstashYmlFile = "logstash.yml";
        internal const string ElasticsearchYmlFile = "elasticsearch.yml";
        internal const string KibanaYmlFile = "kibana.yml";
        internal const string ElasticsearchServiceBat = "elasticsearch-service.bat";
        internal const string ElasticsearchKeystoreBat = "elasticsearch-keystore.bat";
        internal const string DeploymentConfigFile = "ElasticSearchDeploymentConfig.json";
        internal const string LocalVersionFile = "versions.json.config";

        // Templates
        internal const string AktivitaetenTemplateFile = "Aktivitaeten.json";
        internal const string AdressenTemplateFile = "Adressen.json";
        internal const string ArtikelTemplateFile = "Artikel.json";
        internal const string ArchivTemplateFile = "Archiv.json";

        //Sonstige
        internal const string BnSettingsXmlFile = "bnSettings.xml";
        #endregion
    }
}
