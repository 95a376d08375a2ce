/*
 * Templates for the artikel_delete pipeline: an input reading queued deletions, a filter that
 * skips articles re-added since then, and an Elasticsearch delete output.
 */
namespace bnNETElasticSearchManagementService.Config.Logstash.Artikel
{
    /// <summary>
    /// Zusammensetzung der Pipeline-Konfigurationsdateien für Artikel (Delete)
    /// </summary>
    internal static class ArtikelDelete
    {
        internal const string Pipeline = @"
- pipeline.id: artikel_delete
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\artikel\\\\delete\\\\*.conf""
";
        /// <summary>
        /// Tracks loeschdatum rather than editdate; user and password are {3} and {4}.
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
    statement_filepath => ""{0}\\\\pipelines\\\\artikel\\\\queries\\\\delete.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""loeschdatum""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\artikel\\\\.logstash_jdbc_last_run_delete_{2}""
  }}

";
        /// <summary>
        /// {0} is the type, {1} the base folder, {2} the connection string, {3} and {4} user and
        /// password. The lookup puts the article's current row into loeschdatum_check; if it exists
        /// and its editdate is not older than loeschdatum, the event is dropped. Example: deleted
        /// at 10:00, re-imported at 10:05, so 10:05 &gt;= 10:00 and the document stays.
        /// </summary>
        internal const string FilterMandanten =
@"
  # Add Mandanten Array
  if [type] == ""{0}"" {{

    # Pruefen ob seit dem Enqueuen in die Loesch-Tabelle, bereits der Artikel neu hinzugefuegt wurde (z.B. durch DATANORM-Einlesen)
    jdbc_streaming {{
        jdbc_driver_library => ""{1}\\\\drivers\\\\mssql-jdbc.jar""
        jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
        jdbc_connection_string => ""{2}""
        jdbc_user => ""{3}""
        jdbc_password => ""{4}""
        statement => ""SELECT schluessel, CONVERT(datetime, COALESCE(AendDatum, CreateDate), 21) as editdate FROM ARTSATZB WHERE Schluessel = :schluessel""
        parameters => {{ ""schluessel"" => ""%{{schluessel}}""}}
        target => ""loeschdatum_check""
    }}

    # Eintrag aus Loeschtabelle entfernen -> auskommentiert, passiert nun zyklisch via Dienst
    #jdbc_streaming {{
    #    jdbc_driver_library => ""{1}\\\\drivers\\\\mssql-jdbc.jar""
    #    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    #    jdbc_connection_string => ""{2}""
    #    jdbc_user => ""{3}""
    #    jdbc_password => ""{4}""
    #    statement => ""DELETE FROM artikel_deleted WHERE Schluessel = :schluessel""
    #    parameters => {{ ""schluessel"" => ""%{{schluessel}}""}}
    #    target => ""deleted_table""
    #}}

    if ([loeschdatum_check][0][schluessel] and [loeschdatum_check][0][schluessel] != """" and [loeschdatum_check][0][editdate] >= [loeschdatum]) {{
        drop {{}}
    }}
  }}
";
        /// <summary>
        /// Uses the same type_schluessel id as ArtikelAdd, so the delete hits the added document.
        /// </summary>
        internal const string Output =
@"
  elasticsearch {{
    hosts => [ ""http://localhost:{3}"" ]
    index => ""{2}""
    document_id => ""%{{type}}_%{{schluessel}}""
    action => ""delete""
    data_stream => ""false""
    user => ""{0}""
    password => ""{1}""
  }}
";
    }
}
