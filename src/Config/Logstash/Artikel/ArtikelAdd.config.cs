/*
 * Templates for the artikel_add pipeline. The filter parts build a mandanten array per event and
 * must be emitted in order: FilterMandantenBegin, one FilterMandanten per type with
 * FilterMandantenKataloge blocks inside, then FilterMandantenEnd.
 */
namespace bnNETElasticSearchManagementService.Config.Logstash.Artikel
{
    /// <summary>
    /// Zusammensetzung der Pipeline-Konfigurationsdateien für Artikel (Add)
    /// </summary>
    internal static class ArtikelAdd
    {
        internal const string Pipeline = @"
- pipeline.id: artikel_add
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\artikel\\\\add\\\\*.conf""
";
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
    statement_filepath => ""{0}\\\\pipelines\\\\artikel\\\\queries\\\\artikel.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\artikel\\\\.logstash_jdbc_last_run_artikel_{2}""
  }}

";
        /// <summary>
        /// {6} is the event type for reference rows and also names the state file together with
        /// {2}.
        /// </summary>
        internal const string InputReferenzen =
@"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\artikel\\\\queries\\\\referenzen.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{6}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\artikel\\\\.logstash_jdbc_last_run_referenzen_{6}_{2}""
  }}

";
        /// <summary>
        /// Without this empty start array, the append in FilterMandantenKataloge would find nil and
        /// raise.
        /// </summary>
        internal const string FilterMandantenBegin =
@"
  # Create mandanten array
  ruby {{
    code => 'event.set(""mandanten"", [])'
  }}
";
        internal const string FilterMandanten =
@"
  # Add Mandanten Array
  if [type] == ""{0}"" {{
    {1}
  }}
";
        /// <summary>
        /// An event whose bereich is in the list {1} gets {0} appended; several blocks can add
        /// several values to one event.
        /// </summary>
        internal const string FilterMandantenKataloge =
@"
    # Add Katalogseinschraenkung
    if [bereich] and [bereich] in [{1}] {{
      ruby {{
        code => '
          tempMandanten = event.get(""mandanten"") << {0}
          event.set(""mandanten"", tempMandanten)
        '
      }}
    }}
";
        /// <summary>
        /// Events whose bereich matched no catalog block leave here, so they are never indexed.
        /// </summary>
        internal const string FilterMandantenEnd =
@"
  # Drop event if mandanten array is empty because then its not a valid document
  ruby {{
    code => '
      if event.get(""mandanten"").empty?
        event.cancel
      end
    '
  }}
";
        internal const string Output =
@"
  elasticsearch {{
    hosts => [ ""http://localhost:{3}"" ]
    index => ""{2}""
    document_id => ""%{{type}}_%{{schluessel}}""
    action => ""update""
    doc_as_upsert => true
    data_stream => ""false""
    user => ""{0}""
    password => ""{1}""
  }}
";
    }
}
