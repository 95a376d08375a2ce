/*
 * Checks helper rules on their own: schedule spreading, the jvm.options RAM comparison, reading an
 * add pipeline's index, building SQL connection strings, refusing zip entries that leave their
 * folder, and case-insensitive database identity. Only GetIndexingTarget needs a Site; the others
 * work on plain values or temporary folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using bnNETElasticSearchManagementService.Comparer;
using bnNETElasticSearchManagementService.Helper;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Services.Contracts;
using Xunit;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;

namespace Tests
{
    public class RuleTests
    {
        [Fact]
        public void SchedulingHelper_spreads_the_inputs_over_the_minutes_and_wraps_every_pattern()
        {
            var spread = SchedulingHelper.GenerateSchedulers("*/4 6-19 * * *", 11).ToList();
            Assert.Equal(new[] { 3, 3, 3, 2 }, Enumerable.Range(0, 4).Select(i => spread.Count(s => s == $"schedule => \"{i}-59/4 6-19 * * *\"")));
            Assert.Equal(new[] { "schedule => \"0 6-19 * * *\"", "schedule => \"0 6-19 * * *\"" }, SchedulingHelper.GenerateSchedulers("0 6-19 * * *", 2));
            // A non-numeric step is left as written.
            Assert.Equal(new[] { "schedule => \"*/x 6 * * *\"" }, SchedulingHelper.GenerateSchedulers("*/x 6 * * *", 1));
            // A blank pattern is expected to throw ArgumentNullException rather than give lines.
            Assert.Throws<ArgumentNullException>(() => SchedulingHelper.GenerateSchedulers(" ", 1));
        }

        [Fact]
        public void JvmOptionsHelper_compares_the_RAM_ignoring_the_unit_case_and_takes_a_malformed_value_as_changed()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            // The helper is given the root and the service name and reads
            // <root>/<service>/config/jvm.options, so the file is laid out that way.
            var options = Path.Combine(root, "logstash", "config", "jvm.options");
            Directory.CreateDirectory(Path.GetDirectoryName(options));
            File.WriteAllText(options, "-Xms4g\n-Xmx4g\n");

            // 4g against 4G counts as equal; 4m differs in unit and counts as changed.
            Assert.False(JvmOptionsHelper.HasRamChanged(root, "logstash", "4G"));
            Assert.True(JvmOptionsHelper.HasRamChanged(root, "logstash", "4m"));
            // -Xmx4gb is not a well-formed RAM value, and such a file is expected to count as
            // changed.
            File.WriteAllText(options, "-Xmx4gb\n");
            Assert.True(JvmOptionsHelper.HasRamChanged(root, "logstash", "4g"));
        }

        [Fact]
        public void GetIndexingTarget_reads_the_index_of_the_add_pipelines_output()
        {
            using var site = new Site();
            var output = Path.Combine(site.EsDir, "logstash", "pipelines", "adressen", "add", "output.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllText(output, "output {\n  elasticsearch {\n    hosts => [ \"http://localhost:9200\" ]\n    index => \"adressen_3\"\n  }\n}");
            var pipelines = site.Resolve<ILogstashPipelineService>();

            Assert.Equal("adressen_3", pipelines.GetIndexingTarget(Index.Adressen));
            // Archiv has no output.conf in this Site, giving an empty target rather than an
            // exception.
            Assert.Equal("", pipelines.GetIndexingTarget(Index.Archiv));
        }

        [Fact]
        public void SqlHelper_takes_the_admin_under_six_parts_and_integrated_security_without_credentials()
        {
            // The four-field form without user and password is expected to use bnwin2000_admin.
            Assert.Contains("initial catalog=DB;persist security info=True;user id=bnwin2000_admin;", SqlHelper.GetSqlConnectionString("SQL:=|SRV|DB|S"));
            Assert.Contains("user id=u;password=p;", SqlHelper.GetSqlConnectionString("SQL:=|SRV|DB|S|u|p|"));
            // The second argument true forces the admin user even when the string carries its own
            // credentials.
            Assert.Contains("user id=bnwin2000_admin;", SqlHelper.GetSqlConnectionString("SQL:=|SRV|DB|S|u|p|", true));
            // Empty user and password fields give integrated security.
            Assert.Contains("Integrated Security=SSPI", SqlHelper.GetSqlConnectionString("SQL:=|SRV|DB|S|||"));
        }

        [Fact]
        public void ZipHelper_refuses_an_entry_outside_its_target()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            var zip = Path.Combine(root, "evil.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntry("../outside.txt");
            var sibling = Path.Combine(root, "sibling.zip");
            using (var archive = ZipFile.Open(sibling, ZipArchiveMode.Create))
                archive.CreateEntry("../target2/outside.txt");

            Assert.Throws<IOException>(() => ZipHelper.ExtractToDirectory(zip, Path.Combine(root, "target")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.Throws<IOException>(() => ZipHelper.ExtractToDirectory(sibling, Path.Combine(root, "target")));
            Assert.False(File.Exists(Path.Combine(root, "target2", "outside.txt")));
        }

        [Fact]
        public void UniqueDbComparer_takes_server_and_database_in_any_case_as_one()
        {
            // Backslash server names and database names that differ only in case.
            var dbs = new[] { new DtoUniqueConnectionString { SqlServer = "SRV\\SQL", Database = "DB" }, new DtoUniqueConnectionString { SqlServer = "srv\\sql", Database = "db" } };

            Assert.Single(dbs.Distinct(new UniqueDbComparer()));
        }
    }
}
