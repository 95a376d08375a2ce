/*
 * Local folder names used as path segments. The Logstash templates spell pipelines, drivers,
 * queries, add and delete literally, so renaming these values alone splits the two.
 */
namespace bnNETElasticSearchManagementService.Helper.Konstanten
{
    /// <summary>
    /// Verzeichnisnamen
    /// </summary>
    internal static class Folder
    {
        internal const string Elasticsearch = "elasticsearch";
        internal const string Logstash = "logstash";
        internal const string Kibana = "kibana";

        internal const string AddOn = "AddOn";
        internal const string Bin = "bin";
        internal const string Config = "config";
        internal const string Drivers = "drivers";
        internal const string Jdk = "jdk";
        internal const string Logs = "logs";
        internal const string Pipelines = "pipelines";
        internal const string Templates = "templates";
        internal const string Tools = "tools";
        internal const string Queries = "queries";
        internal const string AddPipeline = "add";
        internal const string DeletePipeline = "delete";
        /// <summary>
        /// Underscore-prefixed name keeps the templates folder apart from data folders like add and
        /// delete.
        /// </summary>
        internal const string PipelineTemplates = "_templates";

        internal const string NightlyDeleteTemplate = "nightly_delete";
    }
}
