/*
 * Logstash configuration templates for the address pipelines, filled in with string.Format.
 * Doubled braces in the templates stand for literal braces in the output. Each template numbers
 * its placeholders differently, so every call must pass its arguments in the order that template
 * expects.
 */
using System;

namespace bnNETElasticSearchManagementService.Config.Logstash.Adressen
{
    internal static class AdressenAdd
    {
        /// <summary>
        /// Placeholder 0 is the root directory; the pipeline loads every .conf file under
        /// pipelines\adressen\add.
        /// </summary>
        internal const string Pipeline = @"
- pipeline.id: adressen_add
  pipeline.batch.size: 1000
  pipeline.batch.delay: 10
  pipeline.ecs_compatibility: disabled
  path.config: ""{0}\\\\pipelines\\\\adressen\\\\add\\\\*.conf""
";

        /// <summary>
        /// Placeholders: 0 root directory, 1 JDBC connection string, 2 type tag, 3 a raw line
        /// inserted as is (for example a schedule entry), 4 user, 5 password. Each input tracks
        /// editdate as a timestamp and stores its last value in its own metadata file per type, so
        /// the address and contact queries resume independently.
        /// </summary>
        internal const string Input = @"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\adressen\\\\queries\\\\adressen.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\adressen\\\\.logstash_jdbc_last_run_adressen_{2}""
  }}

  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{4}""
    jdbc_password => ""{5}""
    {3}
    statement_filepath => ""{0}\\\\pipelines\\\\adressen\\\\queries\\\\kontakte.sql""
    clean_run => false
    use_column_value => true
    tracking_column => ""editdate""
    tracking_column_type => ""timestamp""
    type => ""{2}""
    last_run_metadata_path => ""{0}\\\\pipelines\\\\adressen\\\\.logstash_jdbc_last_run_kontakte_{2}""
  }}
";

        /// <summary>
        /// Unlike Input, this template has no raw-line slot, so user and password move to
        /// placeholders 3 and 4. It runs daily at 01:00 UTC, and clean_run with record_last_run off
        /// rereads the full query every time.
        /// </summary>
        internal const string InputNightly = @"
  jdbc {{
    jdbc_driver_library => ""{0}\\\\drivers\\\\mssql-jdbc.jar""
    jdbc_driver_class => ""com.microsoft.sqlserver.jdbc.SQLServerDriver""
    jdbc_connection_string => ""{1}""
    jdbc_default_timezone => ""Europe/Berlin""
    jdbc_user => ""{3}""
    jdbc_password => ""{4}""
    schedule => ""0 1 * * * UTC""
    statement_filepath => ""{0}\\\\pipelines\\\\adressen\\\\queries\\\\adressen_nightly.sql""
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
    statement_filepath => ""{0}\\\\pipelines\\\\adressen\\\\queries\\\\kontakte_nightly.sql""
    clean_run => true
    record_last_run => false
    type => ""{2}""
  }}
";

        /// <summary>
        /// Placeholder 0 is the type tag to match, and 1 is the inside of a Ruby array literal, so
        /// it must already be comma-separated and quoted as Ruby expects.
        /// </summary>
        internal const string FilterMandanten = @"
  # Add Mandanten Array
  if [type] == ""{0}"" {{
    ruby {{
      code => 'event.set(""mandanten"", [{1}])'
    }}
  }}
";

        /// <summary>
        /// Placeholders: 0 user, 1 password, 2 index, 3 port. The document id joins type and
        /// adrnrges, so the same record from two types stays separate, and update with
        /// doc_as_upsert creates a missing document or merges into an existing one.
        /// </summary>
        internal const string Output = @"
  elasticsearch {{
    hosts => [ ""http://localhost:{3}"" ]
    index => ""{2}""
    document_id => ""%{{type}}_%{{adrnrges}}""
    action => ""update""
    doc_as_upsert => true
    data_stream => ""false""
    user => ""{0}""
    password => ""{1}""
  }}
";
    }
}
