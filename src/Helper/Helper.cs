/*
 * Static helpers used by the service. They read and rewrite heap sizes in jvm.options, build
 * Logstash schedule lines that spread inputs across minutes, turn pipe-separated connection
 * strings into SQL Server connection strings and DTOs, extract zip archives while rejecting
 * entries that resolve outside the target, and remove duplicates from collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using bnNETElasticSearchManagementService.Comparer;
using bnNETElasticSearchManagementService.Model;

namespace bnNETElasticSearchManagementService.Helper
{
    internal static class JvmOptionsHelper
    {
        private const string XmxParamValue = "-Xmx";
        private const string XmsParamValue = "-Xms";

        /// <summary>
        /// Compares the -Xmx value in the file with newRamValue by number and unit letter, ignoring
        /// case. "2g" against "2G" gives false, while "2048m" against "2g" gives true because units
        /// are not converted. A missing or malformed old value counts as changed, but newRamValue
        /// must be digits plus one unit letter or int.Parse throws.
        /// </summary>
        internal static bool HasRamChanged(string elasticSearchRootDir, string serviceName, string newRamValue)
        {
            var oldRamValue = GetRamValue(elasticSearchRootDir, serviceName);
            if (string.IsNullOrEmpty(oldRamValue) || !Regex.IsMatch(oldRamValue, @"^\d+[bBkKmMgG]$")) return true;
            var oldInt = int.Parse(oldRamValue.Substring(0, oldRamValue.Length - 1));
            var newInt = int.Parse(newRamValue.Substring(0, newRamValue.Length - 1));
            var lastCharOld = char.ToLower(oldRamValue.Last());
            var lastCharNew = char.ToLower(newRamValue.Last());
            return oldInt != newInt || lastCharOld != lastCharNew;
        }


        /// <summary>
        /// Every line starting with -Xmx or -Xms is rewritten with the same value, so the minimum
        /// and maximum heap end up equal. All other lines are written back unchanged.
        /// </summary>
        internal static void SetRamValue(string elasticSearchRootDir, string serviceName , string newRamValue)
        {
            var path = Path.Combine(elasticSearchRootDir, serviceName, "config", "jvm.options");
            var lines = File.ReadAllLines(path);

            lines = lines.Select(line =>
            {
                if (line.StartsWith(XmxParamValue)) return XmxParamValue + newRamValue;
                if (line.StartsWith(XmsParamValue)) return XmsParamValue + newRamValue;
                return line;
            }).ToArray();

            File.WriteAllLines(path, lines);
        }

        private static string GetRamValue(string elasticSearchRootDir, string serviceName)
        {
            var lines = File.ReadAllLines(Path.Combine(elasticSearchRootDir, serviceName, "config", "jvm.options"));
            // Only the first -Xmx line is read; -Xms values play no part in HasRamChanged.
            return ExtractValue(lines.FirstOrDefault(l => l.StartsWith(XmxParamValue)));
        }

        private static string ExtractValue(string line)
        {
            // "-Xmx" and "-Xms" are the same length, so cutting that many characters leaves the
            // size text. A missing line gives an empty string.
            return string.IsNullOrEmpty(line) ? string.Empty : line.Substring(XmxParamValue.Length).TrimEnd();
        }
    }

    public static class SchedulingHelper
    {
        private const string SchedulerTemplate = "schedule => \"{0}\"";

        public static IEnumerable<string> GenerateSchedulers(string schedulerPattern, int inputCount)
        {
            // An empty or whitespace-only pattern throws ArgumentNullException rather than
            // producing lines.
            if (string.IsNullOrWhiteSpace(schedulerPattern))
            {
                throw new ArgumentNullException(nameof(schedulerPattern), "SchedulerPattern darf nicht null sein.");
            }

            var patternParts = schedulerPattern.Split(' ');
            var everyMinutes = patternParts.FirstOrDefault();
            // The unchanged lines are built first so every early return below can hand them back.
            var schedulers = Enumerable.Repeat(GenerateScheduler(schedulerPattern), inputCount).ToList();

            if (string.IsNullOrEmpty(everyMinutes) ||
                patternParts.Length < 2 ||
                !everyMinutes.Contains("/"))
            {
                return schedulers;
            }

            var lastPart = string.Join(" ", patternParts.Skip(1));
            // The interval is the text after the last "/"; if it is not an integer, the unchanged
            // lines are returned.
            var divider = everyMinutes.Split('/').Last();
            if (!int.TryParse(divider, out var everyMinuteCount)) return schedulers;

            var result = new List<string>();
            //z.B 11 Eingaenge / 4
            var partitionCount = (int)(Math.Floor(((decimal)inputCount - 1) / everyMinuteCount) + 1);

            var remainder = inputCount % everyMinuteCount;
            // odd is how many offsets get the full partitionCount lines; the rest get one fewer.
            // With a zero remainder all N offsets are full, so 8 inputs over 4 minutes give 2
            // each.
            var odd = remainder == 0 ? everyMinuteCount : remainder;

            //15 / 4 = 3.75
            //Math.Floor(15 - 1)  / 4   = 3.5
            //Math.Floor(3.5) = 3
            //3 + 1 =  4
            //Wir haben nen Teil bis zur naechsten minute verschoben aber werden alle laufen
            //tag mit plus eins

            var counter = 0;
            for (var i = 0; i < everyMinuteCount; i++)
            {
                //Ist counter also unsere Anzahld er Elemente pro Slot kleiner sind als odd (ungerade - mit Überhang) sind dann 4 Elemente
                //sonder direkt 3
                //Durch unser ungeraden Minuten('s) schieben sich alle einen Counter nach vorn
                var increment = counter < odd ? partitionCount : partitionCount - 1;
                for (var j = 0; j < increment; j++)
                {
                    // Offset i makes the job fire at minutes i, i+N, i+2N and so on, while the
                    // remaining fields are kept as given.
                    var newScheduler = string.Format("{0}-59/{1} {2}", i, everyMinuteCount, lastPart);
                    result.Add(string.Format(SchedulerTemplate, newScheduler));
                }

                counter++;
            }

            return result;
        }

        internal static string GenerateScheduler(string schedulerPattern)
        {
            return string.Format(SchedulerTemplate, schedulerPattern);
        }
    }

    internal static class SqlHelper
    {
        //Default ist immer bnwin2000_admin
        private const string SqlUserBnwinAdmin = "bnwin2000_admin";
        private const string SqlPasswordBnwinAdmin = "<sql-admin-password>";


        /// <summary>
        /// Fields are split on "|": index 1 is the server, 2 the database, 4 the user and 5 the
        /// password. Fewer than six fields fall back to the admin credentials, and fewer than three
        /// throw. Integrated security is chosen only when both user and password are empty, so it
        /// needs six or more fields.
        /// </summary>
        private static (string sqlServer, string database, string user, string password, bool isIntegratedSecurity)
            GetSqlConnectionParams(string alvedorConnectionString)
        {
            var splitted = alvedorConnectionString.Split('|');
            string sqlServer = splitted[1];
            string database = splitted[2];
            string user;
            string password;

            if (splitted.Length < 6)
            {
                user = SqlUserBnwinAdmin;
                password = SqlPasswordBnwinAdmin;
            }
            else
            {
                user = splitted[4];
                password = splitted[5];
            }

            bool isIntegratedSecurity = string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password);
            return (sqlServer, database, user, password, isIntegratedSecurity);
        }

        /// <summary>
        /// With overrideIfNotAdmin, any user other than the admin, compared ignoring case, is
        /// replaced by the admin credentials. Values are inserted into the connection string as
        /// they are.
        /// </summary>
        internal static string GetSqlConnectionString(string alvedorConnectionString, bool overrideIfNotAdmin = false)
        {
            var (sqlServer, database, user, password, isIntegratedSecurity) = GetSqlConnectionParams(alvedorConnectionString);
            // isIntegratedSecurity was computed before this override, so integrated security still
            // wins even when overriding.
            if (overrideIfNotAdmin && !string.Equals(user, SqlUserBnwinAdmin, StringComparison.CurrentCultureIgnoreCase))
            {
                user = SqlUserBnwinAdmin;
                password = SqlPasswordBnwinAdmin;
            }

            if (isIntegratedSecurity)
            {
                return $"data source={sqlServer};initial catalog={database};persist security info=True;Integrated Security=SSPI;MultipleActiveResultSets=True";
            }

            return $"data source={sqlServer};initial catalog={database};persist security info=True;user id={user};password={password};MultipleActiveResultSets=True";
        }

        /// <summary>
        /// The DTO keeps the credentials but not the integrated-security flag. UniqueDbComparer
        /// compares only server and database.
        /// </summary>
        internal static DtoUniqueConnectionString GetUniqueConnectionString(string alvedorConnectionString)
        {
            var (sqlServer, database, user, password, isIntegratedSecurity) = GetSqlConnectionParams(alvedorConnectionString);
            return new DtoUniqueConnectionString
            {
                SqlServer = sqlServer,
                Database = database,
                User = user,
                Password = password
            };
        }
    }

    internal static class ZipHelper
    {
        /// <summary>
        /// With overwrite off, extraction is left to the library call. With it on, entries are
        /// written one by one and existing files are replaced.
        /// </summary>
        internal static void ExtractToDirectory(string sourceZipFilePath, string destinationDirectoryName, bool overwrite = true)
        {
            using var archive = ZipFile.Open(sourceZipFilePath, ZipArchiveMode.Read);
            if (!overwrite)
            {
                archive.ExtractToDirectory(destinationDirectoryName);
                return;
            }

            // CreateDirectory also returns the directory if it already exists, which gives the
            // full path to check entries against.
            var di = Directory.CreateDirectory(destinationDirectoryName);
            // The separator at the end keeps a sibling folder that begins with the same name outside.
            var destinationDirectoryFullPath = Path.TrimEndingDirectorySeparator(di.FullName) + Path.DirectorySeparatorChar;

            foreach (var file in archive.Entries)
            {
                // GetFullPath resolves ".." segments, so an entry like "../x" ends up outside the
                // prefix and is rejected below.
                var completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryFullPath, file.FullName));

                if (!completeFileName.StartsWith(destinationDirectoryFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(
                        "Trying to extract file outside of destination directory. See this link for more info: https://snyk.io/research/zip-slip-vulnerability");
                }

                // GetDirectoryName returns null for a root path, and that case is rejected.
                var folder = Path.GetDirectoryName(completeFileName);
                if (string.IsNullOrEmpty(folder))
                {
                    throw new IOException("Der Pfad zum Verzeichnis in das extrahiert werden soll ist ungueltig.");
                }

                // An entry with an empty Name is a directory entry, so only the folder is created.
                if (string.IsNullOrEmpty(file.Name))
                {
                    Directory.CreateDirectory(folder);
                    continue;
                }

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                file.ExtractToFile(completeFileName, true);
            }
        }
    }

    internal static class EnumerableExtension
    {
        /// <summary>
        /// Dictionary keys are ignored; values equal by server and database collapse to the first
        /// one met.
        /// </summary>
        internal static IEnumerable<DtoUniqueConnectionString> DistinctValues
            (this IEnumerable<KeyValuePair<string, DtoUniqueConnectionString>> list, UniqueDbComparer uniqueDbComparer)
        {
            return list.Select(d => d.Value).Distinct(uniqueDbComparer);
        }

        /// <summary>
        /// Throws KeyNotFoundException if the group is not in the dictionary, and returns a new
        /// list each call.
        /// </summary>
        internal static List<DtoUniqueConnectionString> GetByDbGruppe(this IReadOnlyDictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs,
            string dbGruppe)
        {
            return uniqueDbs[dbGruppe].ToList();
        }


        /// <summary>
        /// For each key the first pair wins and later duplicates are dropped, so ToDictionary
        /// cannot fail on a repeated key.
        /// </summary>
        internal static Dictionary<TKey, TValue> DistinctByKey<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> list)
        {
            var grouped = list.GroupBy(x => x.Key).Select(g => g.First());
            return grouped.ToDictionary(x => x.Key, y => y.Value);
        }
    }
}
