/*
 * Remote folder segments, kept apart from Folder because layouts differ, e.g. Configs is configs
 * while Folder.Config is config.
 */
namespace bnNETElasticSearchManagementService.Helper.Konstanten
{
    /// <summary>
    /// Verzeichnisnamen
    /// </summary>
    internal static class RemotePath
    {
        internal const string ElasticSearch = "elasticsearch";
        internal const string Logstash = "logstash";
        internal const string Kibana = "kibana";
        internal const string Configs = "configs";
        internal const string Pipelines = "pipelines";
        internal const string Queries = "queries";
        internal const string Templates = "templates";
        internal const string Tools = "tools";
    }
}
