/*
 * Reads and writes rows of a SQL Server database through ADO.NET. Each public method opens its own
 * SqlConnection from the connection string returned by SqlHelper.GetSqlConnectionString, runs one
 * or a few commands and disposes everything through using blocks, so no connection or other state
 * is shared between calls except the injected logger. Settings live in logGrunddaten as
 * GrdFeld/GrdInhalt pairs, written by delete-then-insert and read back by key. Other methods list
 * values from logFirmen, Archive and KATALOG and skip NULL and empty ones. The artikel_deleted and
 * trigger methods catch every exception, log it as a warning and return a default value instead of
 * throwing.
 */
using bnNETElasticSearchManagementService.Helper;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services
{
    internal class SqlService : ISqlService
    {
        private readonly ILogger _logger;

        public SqlService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Replaces the four Elastic* settings in logGrunddaten. All four keys are always deleted
        /// first, and then a row is inserted only for each argument that is not null or empty, so a
        /// call with an empty port leaves no ElasticPort row at all rather than an empty one. The
        /// commands run one after another on one connection with no enclosing transaction, so an
        /// exception from an insert leaves the deletes and any earlier inserts in place.
        /// </summary>
        public async Task WriteConfigToDatabaseAsync(string alvedorConnectionString, string server, string port = "", string user = "", string password = "")
        {
            // The password is masked as *** in the trace, while the other arguments appear
            // verbatim.
            _logger.LogTrace($"SqlService.WriteConfigToDatabaseAsync({alvedorConnectionString}, {server}, {port}, {user}, ***)");

            // The using block disposes the connection even when a command throws, so the explicit
            // Close calls further down only take effect on the success path.
            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // The delete runs unconditionally, so WriteConfigToDatabaseAsync(cs, "") removes
                // all four settings and inserts nothing.
                using (SqlCommand deleteCmd = new SqlCommand("DELETE FROM logGrunddaten WHERE GrdFeld IN ('ElasticServer', 'ElasticPort', 'ElasticUser', 'ElasticPassword')", conn))
                {
                    await deleteCmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                    // Only null and "" are skipped; a whitespace-only value such as " " is stored
                    // as is.
                    if (!String.IsNullOrEmpty(server))
                    {
                        using (SqlCommand insertCmd = new SqlCommand("INSERT INTO logGrunddaten (GrdFeld, GrdInhalt) VALUES ('ElasticServer', @server)", conn))
                        {
                            //Verwenden Sie immer Parametersammlungen, um sichere Abfragen zu erhalten. 
                            //Dieser Code funktioniert mit der SqlCommand-Klasse. 
                            insertCmd.Parameters.Add("@server", SqlDbType.NVarChar);
                            insertCmd.Parameters["@server"].Value = server;

                            await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }

                    // The port is kept as text, because the column is written as NVarChar and the
                    // argument is a string.
                    if (!String.IsNullOrEmpty(port))
                    {
                        using (SqlCommand insertCmd = new SqlCommand("INSERT INTO logGrunddaten (GrdFeld, GrdInhalt) VALUES ('ElasticPort', @port)", conn))
                        {
                            insertCmd.Parameters.Add("@port", SqlDbType.NVarChar);
                            insertCmd.Parameters["@port"].Value = port;

                            await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }

                    if (!String.IsNullOrEmpty(user))
                    {
                        using (SqlCommand insertCmd = new SqlCommand("INSERT INTO logGrunddaten (GrdFeld, GrdInhalt) VALUES ('ElasticUser', @user)", conn))
                        {
                            insertCmd.Parameters.Add("@user", SqlDbType.NVarChar);
                            insertCmd.Parameters["@user"].Value = user;

                            await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }

                    if (!String.IsNullOrEmpty(password))
                    {
                        using (SqlCommand insertCmd = new SqlCommand("INSERT INTO logGrunddaten (GrdFeld, GrdInhalt) VALUES ('ElasticPassword', @password)", conn))
                        {
                            insertCmd.Parameters.Add("@password", SqlDbType.NVarChar);
                            insertCmd.Parameters["@password"].Value = password;

                            await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Upserts one key by deleting every existing row with that key and then inserting a single
        /// new row, so duplicate rows for the key collapse to one. Unlike
        /// WriteConfigToDatabaseAsync, an empty value is still inserted, although
        /// ReadLogGrunddatenFeldAsync later treats that empty value as missing.
        /// </summary>
        public async Task WriteLogGrunddatenFeldAsync(string alvedorConnectionString, string key, string value)
        {
            _logger.LogTrace($"SqlService.WriteLogGrunddatenFeldAsync({alvedorConnectionString}, {key}, {value})");

            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Each SqlCommand has its own parameter collection, so @key must be added again to
                // the insert command below.
                using (SqlCommand deleteCmd = new SqlCommand("DELETE FROM logGrunddaten WHERE GrdFeld = @key", conn))
                {
                    deleteCmd.Parameters.Add("@key", SqlDbType.NVarChar);
                    deleteCmd.Parameters["@key"].Value = key;
                    await deleteCmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                    using (SqlCommand insertCmd = new SqlCommand("INSERT INTO logGrunddaten (GrdFeld, GrdInhalt) VALUES (@key, @value)", conn))
                    {
                        insertCmd.Parameters.Add("@key", SqlDbType.NVarChar);
                        insertCmd.Parameters.Add("@value", SqlDbType.NVarChar);
                        insertCmd.Parameters["@key"].Value = key;
                        insertCmd.Parameters["@value"].Value = value;
                        await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the first GrdInhalt that is neither NULL nor empty among the rows matching the
        /// key. If there is no row, or every match is NULL or empty, it returns String.Empty, so a
        /// caller cannot tell a missing key from an empty one. The query has no ORDER BY, so when
        /// duplicates exist the server decides which one comes first.
        /// </summary>
        public async Task<string> ReadLogGrunddatenFeldAsync(string alvedorConnectionString, string key)
        {
            _logger.LogTrace($"SqlService.ReadLogGrunddatenFeldAsync({alvedorConnectionString}, {key})");

            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SqlCommand cmd = new SqlCommand(@"SELECT GrdInhalt FROM logGrunddaten WHERE GrdFeld = @key", conn))
                {
                    cmd.Parameters.Add("@key", SqlDbType.NVarChar);
                    cmd.Parameters["@key"].Value = key;

                    using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // NULL cells are skipped before GetString, because GetString throws on
                            // a database NULL.
                            if (await reader.IsDBNullAsync(0).ConfigureAwait(false)) { continue; }
                            string wert = reader.GetString(0);
                            if (!String.IsNullOrEmpty(wert))
                            {
                                // Returning here leaves the using blocks, which dispose the
                                // reader, the command and the connection.
                                return wert;
                            }
                        }
                        conn.Close();
                        return String.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every non-NULL, non-empty firmenKuerzel lowercased with the current culture, so
        /// "ABC" becomes "abc". There is no DISTINCT and no de-duplication, so repeated values
        /// appear once per row, and an empty table gives an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> GetMandantenAsync(string alvedorConnectionString)
        {
            _logger.LogTrace($"SqlService.GetMandantenAsync({alvedorConnectionString})");

            List<string> mandanten = new List<string>();
            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SqlCommand cmd = new SqlCommand(@"SELECT firmenKuerzel FROM logFirmen", conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            if (await reader.IsDBNullAsync(0).ConfigureAwait(false)) { continue; }
                            string mandant = reader.GetString(0);
                            if (!String.IsNullOrEmpty(mandant))
                            {
                                mandanten.Add(mandant.ToLower());
                            }
                        }
                        conn.Close();
                        return mandanten;
                    }
                }
            }
        }

        /// <summary>
        /// Lists the Pfad values of Archive rows whose Attribut is 0 or 1 and whose Pfad starts
        /// with SQL, where case sensitivity of the LIKE follows the column collation. Unlike the
        /// KATALOG list, the values are returned exactly as read, without lowercasing.
        /// </summary>
        public async Task<IEnumerable<string>> GetArchiveConnectionStringsAsync(string alvedorConnectionString)
        {
            _logger.LogTrace($"SqlService.GetArchiveConnectionStringsAsync({alvedorConnectionString})");

            List<string> archive = new List<string>();
            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SqlCommand cmd = new SqlCommand(@"SELECT Pfad FROM Archive WHERE Attribut IN (0,1) AND Pfad LIKE 'SQL%'", conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            if (await reader.IsDBNullAsync(0).ConfigureAwait(false)) { continue; }
                            string pfad = reader.GetString(0);
                            if (!String.IsNullOrEmpty(pfad))
                            {
                                archive.Add(pfad);
                            }
                        }
                        conn.Close();
                        return archive;
                    }
                }
            }
        }

        /// <summary>
        /// Lists the Pfad1 values from KATALOG that start with SQL, lowercased with the current
        /// culture; duplicates are kept and NULL or empty values are dropped.
        /// </summary>
        public async Task<IEnumerable<string>> GetKataloggruppenConnectionStringsAsync(string alvedorConnectionString)
        {
            _logger.LogTrace($"SqlService.GetKataloggruppenConnectionStringsAsync({alvedorConnectionString})");

            List<string> kataloggruppen = new List<string>();
            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SqlCommand cmd = new SqlCommand(@"SELECT Pfad1 FROM KATALOG WHERE Pfad1 LIKE 'SQL%' ", conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            if (await reader.IsDBNullAsync(0).ConfigureAwait(false)) { continue; }
                            string gruppe = reader.GetString(0);
                            if (!String.IsNullOrEmpty(gruppe))
                            {
                                kataloggruppen.Add(gruppe.ToLower());
                            }
                        }
                        conn.Close();
                        return kataloggruppen;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the value of SqlHelper.GetUniqueConnectionString(...).AsCleanDbString for each
        /// lowercased Pfad1 to the non-empty KatZ1..KatZ10 values of its row. Rows whose paths
        /// yield the same clean string are merged into one list, for example KatZ1 = "K1" in one
        /// row and KatZ2 = "K2" in another give key → ["K1", "K2"], with duplicates kept. A row
        /// with no non-empty KatZ column adds no entry.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetZulaessigeKatalogeFuerMandantAsync(string alvedorConnectionString)
        {
            _logger.LogTrace($"SqlService.GetZulaessigeKatalogeFuerMandantAsync({alvedorConnectionString})");

            Dictionary<string, List<string>> bnwinaKataloge = new Dictionary<string, List<string>>();

            using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionString, false)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SqlCommand cmd = new SqlCommand(@"SELECT Pfad1, KatZ1, KatZ2, KatZ3, KatZ4, KatZ5, KatZ6, KatZ7, KatZ8, KatZ9, KatZ10 FROM KATALOG WHERE Pfad1 LIKE 'SQL%' ", conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            if (await reader.IsDBNullAsync(0).ConfigureAwait(false)) { continue; }
                            // The path is lowercased before it reaches the helper, so the
                            // dictionary key is derived from the lowercase form.
                            string bnwinaPfad = reader.GetString(0)?.ToLower();
                            if (String.IsNullOrEmpty(bnwinaPfad)) { continue; }
                            string bnwinaCleanDbString = SqlHelper.GetUniqueConnectionString(bnwinaPfad).AsCleanDbString;


                            // Starting at 1 skips Pfad1 at index 0; with this SELECT, FieldCount
                            // is 11, so i runs over KatZ1 to KatZ10.
                            for (int i = 1; i < reader.FieldCount; i++)
                            {
                                if (await reader.IsDBNullAsync(i).ConfigureAwait(false)) { continue; }
                                string katalog = reader.GetString(i);
                                if (String.IsNullOrEmpty(katalog)) { continue; }

                                // The dictionary uses the default ordinal string comparison, so
                                // clean strings that differ only in case become separate keys.
                                if (bnwinaKataloge.ContainsKey(bnwinaCleanDbString))
                                    bnwinaKataloge[bnwinaCleanDbString].Add(katalog);
                                else
                                    bnwinaKataloge.Add(bnwinaCleanDbString, new List<string>() { katalog });
                            }
                        }
                        conn.Close();
                        return bnwinaKataloge;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes artikel_deleted rows whose Loeschdatum is strictly earlier than date and returns
        /// the count reported by ExecuteNonQueryAsync. Rows with a NULL Loeschdatum never match the
        /// comparison. Any exception, including a failure to open the connection, is logged as a
        /// warning, and the method then returns 0 when it happened before the delete finished.
        /// </summary>
        public async Task<int> RemoveArtikelDeletedRowsOlderThan(string alvedorConnectionStringBnwina, DateTime date)
        {
            // The :s format writes the date in the sortable ISO-style form, so the trace does not
            // depend on the current culture.
            _logger.LogTrace($"{nameof(SqlService)}.{nameof(RemoveArtikelDeletedRowsOlderThan)}({alvedorConnectionStringBnwina}, {date:s})");

            int affectedRows = 0;
            try
            {
                using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionStringBnwina, false)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    using (SqlCommand deleteCmd = new SqlCommand("DELETE FROM artikel_deleted WHERE Loeschdatum < @compareDate", conn))
                    {
                        // A SqlDbType.DateTime parameter cannot carry values before the year 1753,
                        // so such a date ends in the catch below and the method returns 0.
                        deleteCmd.Parameters.Add("@compareDate", SqlDbType.DateTime);
                        deleteCmd.Parameters["@compareDate"].Value = date;

                        affectedRows = await deleteCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, e.Message);
            }

            return affectedRows;
        }

        /// <summary>
        /// Reads is_disabled for the trigger named elastic_artikel_delete from sys.triggers. It
        /// returns false when no such trigger exists, when the column is NULL, or when any
        /// exception is caught, so false does not prove that the trigger exists and is enabled. If
        /// several rows match, the last one read wins.
        /// </summary>
        public async Task<bool> ArtikelDeletedTriggerDisabledAsync(string alvedorConnectionStringBnwina)
        {
            _logger.LogTrace($"SqlService.ArtikelDeletedTriggerDisabledAsync({alvedorConnectionStringBnwina})");

            bool disabled = false;
            try
            {
                // The trigger methods pass true as the helper's second argument, where every other
                // method here passes false.
                using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionStringBnwina, true)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    using (SqlCommand cmd = new SqlCommand(@"SELECT is_disabled FROM sys.triggers WHERE [name] = 'elastic_artikel_delete'", conn))
                    {
                        using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await reader.ReadAsync().ConfigureAwait(false))
                            {
                                if (await reader.IsDBNullAsync(0).ConfigureAwait(false)) { continue; }
                                disabled = reader.GetBoolean(0);
                            }
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, e.Message);
            }

            return disabled;
        }

        /// <summary>
        /// Enables elastic_artikel_delete on dbo.ARTSATZA. Any error, such as a missing table or
        /// trigger or a lack of rights, is only logged as a warning, so the caller gets no signal
        /// of whether the trigger was actually enabled.
        /// </summary>
        public async Task EnableArtikelDeletedTriggerAsync(string alvedorConnectionStringBnwina)
        {
            _logger.LogTrace($"SqlService.EnableArtikelDeletedTriggerAsync({alvedorConnectionStringBnwina})");

            try
            {
                using (SqlConnection conn = new SqlConnection(SqlHelper.GetSqlConnectionString(alvedorConnectionStringBnwina, true)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    using (SqlCommand enableCmd = new SqlCommand(@"ALTER TABLE [dbo].[ARTSATZA] ENABLE TRIGGER [elastic_artikel_delete]", conn))
                    {
                        await enableCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, e.Message);
            }
        }
    }
}
