/*
 * Templates for the archiv_delete pipeline: a scheduled jdbc input reading delete rows and an
 * Elasticsearch output that removes the matching documents.
 */
namespace bnNETElasticSearchManagementService.Config.Logstash.Archiv
{
    /// <summary>
    /// Zusammensetzung der Pipeline-Konfigurationsdateien für Archiv (Delete)
    /// </summary>
    internal static class ArchivDelete
    {
        internal const string Pipeline = @"
- pipeline.id: archiv_delete
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\archiv\\\\delete\\\\*.conf""
";
        /// <summary>
        /// Polls every 10 minutes between 06:00 and 19:59; user and password are {3} and {4},
        /// unlike the add inputs.
        /// </summary>
        internal const string Input =
@"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{3}""
    jdbc_password => ""{4}""
    schedule => "" */10 6-19 * * *"" 
    statement_filepath => ""{0}\\\\pipelines\\\\archiv\\\\queries\\\\delete.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\archiv\\\\.logstash_jdbc_last_run_delete_{2}""
  }}

";
        /// <summary>
        /// The id scheme equals ArchivAdd, so a delete only hits a document whose type matches.
        /// </summary>
        internal const string Output =
@"
  elasticsearch {{
    hosts => [ ""http://localhost:{3}"" ]
    index => ""{2}""
    document_id => ""%{{type}}_%{{archivfileid}}""
    action => ""delete""
    data_stream => ""false""
    user => ""{0}""
    password => ""{1}""
  }}
";
    }
}
