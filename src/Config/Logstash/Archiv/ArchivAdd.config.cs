/*
 * Templates for the archiv_add Logstash pipeline: a pipelines.yml entry with a disk queue,
 * incremental jdbc inputs for archive rows, relations and OCR text, a mandanten filter and an
 * upserting Elasticsearch output. Braces are doubled for composite formatting.
 */
namespace bnNETElasticSearchManagementService.Config.Logstash.Archiv
{
    /// <summary>
    /// Zusammensetzung der Pipeline-Konfigurationsdateien für Archiv (Add)
    /// </summary>
    internal static class ArchivAdd
    {
        /// <summary>
        /// {1} is the queue directory; the persisted queue holds up to 20gb in 512mb pages, and
        /// queue.drain true makes shutdown wait until the queue is empty.
        /// </summary>
        internal const string Pipeline = @"
- pipeline.id: archiv_add
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  queue.type: persisted
  queue.max_bytes: 20gb
  queue.page_capacity: 512mb
  queue.drain: true
  path.queue: ""{1}""
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\archiv\\\\add\\\\*.conf""
";
        /// <summary>
        /// Both inputs track editdate in their own state file per type; {3} is a free line, {4} and
        /// {5} take user and password.
        /// </summary>
        internal const string Input =
@"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\archiv\\\\queries\\\\archiv.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\archiv\\\\.logstash_jdbc_last_run_archiv_{2}""
  }}

  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\archiv\\\\queries\\\\relations.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\archiv\\\\.logstash_jdbc_last_run_relations_{2}""
  }}

";
        /// <summary>
        /// {6} picks the query file ocr_{6}.sql and also becomes the event type, so the output id
        /// prefix for these events is {6}.
        /// </summary>
        internal const string InputBlob =
@"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\archiv\\\\queries\\\\ocr_{6}.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{6}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\archiv\\\\.logstash_jdbc_last_run_ocr_{2}""
  }}

";
        internal const string FilterMandanten =
@"
  # Add Mandanten Array
  if [type] == ""{0}"" {{
    ruby {{
      code => 'event.set(""mandanten"", [{1}])'
    }}
  }}
";
        /// <summary>
        /// The id type_archivfileid lets relation and OCR rows update the same document as the
        /// archive row.
        /// </summary>
        internal const string Output =
@"
  elasticsearch {{
    hosts => [ ""http://localhost:{3}"" ]
    index => ""{2}""
    document_id => ""%{{type}}_%{{archivfileid}}""
    action => ""update""
    doc_as_upsert => true
    data_stream => ""false""
    user => ""{0}""
    password => ""{1}""
  }}
";
    }
}
