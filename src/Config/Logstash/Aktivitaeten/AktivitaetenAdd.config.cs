/*
 * Templates for the aktivitaeten_add Logstash pipeline: a pipelines.yml entry, jdbc inputs, a
 * mandanten filter and an Elasticsearch output. Literal braces are doubled as {{ and }} so the
 * strings survive composite formatting. Every input stamps its events with the type passed in, and
 * the filter and the document id both key on that type, so the same value must reach all of them.
 */
namespace bnNETElasticSearchManagementService.Config.Logstash.Aktivitaeten
{
    /// <summary>
    /// Zusammensetzung der Pipeline-Konfigurationsdateien für Aktivitäten Add
    /// </summary>
    internal static class AktivitaetenAdd
    {
        /// <summary>
        /// {0} is the base folder that also holds drivers and pipelines; path.config takes every
        /// .conf file in the add folder, so the input, filter and output parts placed there run as
        /// one pipeline.
        /// </summary>
        internal const string Pipeline = @"
- pipeline.id: aktivitaeten_add
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\aktivitaeten\\\\add\\\\*.conf""
";
        /// <summary>
        /// Three incremental inputs: use_column_value keeps the highest editdate read in a state
        /// file per query and type, and clean_run false keeps it across restarts. {3} is inserted
        /// as a whole line of each block; {4} and {5} take user and password.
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
    statement_filepath => ""{0}\\\\pipelines\\\\aktivitaeten\\\\queries\\\\aktivitaeten.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\aktivitaeten\\\\.logstash_jdbc_last_run_aktivitaeten_{2}""
  }}

  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\aktivitaeten\\\\queries\\\\infoEintraege.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\aktivitaeten\\\\.logstash_jdbc_last_run_infoEintraege_{2}""
  }}

  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\aktivitaeten\\\\queries\\\\adressen.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\aktivitaeten\\\\.logstash_jdbc_last_run_adressen_{2}""
  }}
";
        /// <summary>
        /// Full reload run daily at 01:00 UTC: clean_run true with record_last_run false keeps no
        /// state, so every run reads all rows. Argument order differs from Input: user and password
        /// are {3} and {4}, and there is no free line.
        /// </summary>
        internal const string InputNightly =
@"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{3}""
    jdbc_password => ""{4}""
    schedule => ""0 1 * * * UTC""
    statement_filepath => ""{0}\\\\pipelines\\\\aktivitaeten\\\\queries\\\\aktivitaeten_nightly.sql""
    clean_run => true
    record_last_run => false
    type => ""{2}""
  }}

  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{3}""
    jdbc_password => ""{4}""
    schedule => ""0 1 * * * UTC""
    statement_filepath => ""{0}\\\\pipelines\\\\aktivitaeten\\\\queries\\\\infoEintraege_nightly.sql""
    clean_run => true
    record_last_run => false
    type => ""{2}""
  }}

  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{3}""
    jdbc_password => ""{4}""
    schedule => ""0 1 * * * UTC""
    statement_filepath => ""{0}\\\\pipelines\\\\aktivitaeten\\\\queries\\\\adressen_nightly.sql""
    clean_run => true
    record_last_run => false
    type => ""{2}""
  }}
";
        /// <summary>
        /// {1} is pasted into a Ruby array literal and must be valid element text; e.g. {1} = 1,2
        /// on an event whose type equals {0} gives mandanten [1, 2].
        /// </summary>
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
        /// With update plus doc_as_upsert, rows from the three queries sharing type and
        /// aktivitaetenid merge into one document. Placeholders: user {0}, password {1}, index {2},
        /// port {3}.
        /// </summary>
        internal const string Output =
@"
  elasticsearch {{
    hosts => [ ""http://localhost:{3}"" ]
    index => ""{2}""
    document_id => ""%{{type}}_%{{aktivitaetenid}}""
    action => ""update""
    doc_as_upsert => true
    data_stream => ""false""
    user => ""{0}""
    password => ""{1}""
  }}
";
    }
}
