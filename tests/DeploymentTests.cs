/*
 * Exercises the deployment check end to end against a Site. One CheckAsync call, with older local
 * versions and all services running, is expected to write the Elasticsearch, Logstash and Kibana
 * configs, create two generations of every index, switch the aliases and record the new state in
 * SQL and versions.json.config. The same test then calls CheckAsync again to show nothing changes,
 * stops elasticsearch to see logstash stopped, and removes the deployment config to see the check
 * return before any SQL work. A second test drives IVersionService directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using bnNETElasticSearchManagementService.Services.Contracts;
using Xunit;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;

namespace Tests
{
    public class DeploymentTests
    {
        [Fact]
        public async Task CheckAsync_deploys_the_newer_packages_once_and_returns_at_once_without_deployment_config()
        {
            using var site = new Site();
            // elasticsearch is written as 1.0.0 and every other mapping as 0.9.0; the count of
            // major-1 entries asserted after the first check then shows the 0.9.0 ones were
            // raised.
            site.WriteLocalVersions(component => component == "elasticsearch" ? "1.0.0" : "0.9.0");
            site.InstallPipelineFiles();
            foreach (var service in new[] { "elasticsearch", "logstash", "kibana" })
                site.SetService(service, "Running");
            var management = site.Resolve<IElasticSearchManagementService>();
            var sql = site.Resolve<ISqlService>();

            await management.CheckAsync();

            Assert.Contains($"path.data: \"{site.Root}/data\"", site.Read("elasticsearch", "config", "elasticsearch.yml"));
            Assert.Contains($"http.port: {site.SqlPort}", site.Read("elasticsearch", "config", "elasticsearch.yml"));
            Assert.Equal("-Xms2g\n-Xmx2g\n", site.Read("elasticsearch", "config", "jvm.options"));
            Assert.Equal("-Xms1g\n-Xmx1g\n", site.Read("logstash", "config", "jvm.options"));
            // Expected workers are half the processor count, at least one: 8 processors give 4,
            // and 1 processor gives 0 and so 1.
            Assert.Contains($"pipeline.workers: {Math.Max(Environment.ProcessorCount / 2, 1)}", site.Read("logstash", "config", "logstash.yml"));
            Assert.Contains($"server.port: 5601", site.Read("kibana", "config", "kibana.yml"));
            Assert.Contains($"http://localhost:{site.SqlPort}", site.Read("kibana", "config", "kibana.yml"));
            var pipelines = site.Read("logstash", "config", "pipelines.yml");
            foreach (var index in Enum.GetValues<Index>())
            {
                var alias = index.ToString().ToLower();
                Assert.Equal(1L, await site.Resolve<IIndexService>().GetTemplateV2VersionAsync(index));
                // Each index is expected twice, as generations _1 and _2, with the alias and the
                // add pipeline's output both on the newer _2.
                Assert.Equal(new[] { alias + "_1", alias + "_2" }, site.Cluster.Indices[index].Select(i => i.Name));
                Assert.Equal(alias + "_2", site.Cluster.Aliases[index].Name);
                Assert.Contains($"index => \"{alias}_2\"", site.Read("logstash", "pipelines", alias, "add", "output.conf"));
                Assert.Contains($"pipeline.id: {alias}_add", pipelines);
                Assert.Contains($"pipeline.id: {alias}_delete", pipelines);
            }
            Assert.Equal("Running", site.ServiceState("logstash"));
            Assert.Equal(Environment.MachineName, await sql.ReadLogGrunddatenFeldAsync(site.Db("ALVEDOR"), "ElasticServer"));
            Assert.Equal(site.TriggerPort, await sql.ReadLogGrunddatenFeldAsync(site.Db("ALVEDOR"), "ElasticTriggerListenerPort"));
            Assert.Equal("A2", site.Sql("BNWINA", "SELECT Schluessel FROM artikel_deleted"));
            Assert.False(await sql.ArtikelDeletedTriggerDisabledAsync(site.Db("BNWINA")));
            var versionsPath = Path.Combine(AppContext.BaseDirectory, "versions.json.config");
            // Counts occurrences by splitting, where n occurrences give n + 1 pieces, so 8 means
            // eight entries at major 1. The indented text WriteLocalVersions writes has a space
            // after the colon and never matches, so the count only sees the file as the check
            // rewrote it.
            Assert.Equal(8, File.ReadAllText(versionsPath).Split("\"Major\":1,").Length - 1);

            // Snapshot of the versions file, every index name, pipelines.yml and the archiv add
            // input; an equal snapshot after a second check shows the deployment ran only once.
            string State() => File.ReadAllText(versionsPath) + string.Join(",", site.Cluster.Indices.Values.SelectMany(i => i).Select(i => i.Name))
                              + site.Read("logstash", "config", "pipelines.yml") + site.Read("logstash", "pipelines", "archiv", "add", "input.conf");
            var before = State();
            await management.CheckAsync();
            Assert.Equal(before, State());

            // Elasticsearch down while Logstash runs: after ten seconds Logstash is stopped too.
            site.SetService("elasticsearch", "Stopped");
            await management.CheckAsync();
            Assert.Equal("Stopped", site.ServiceState("logstash"));

            // Without the deployment config nothing after the check runs, not even the SQL steps.
            File.Delete(Path.Combine(site.BnWin, "AddOn", "ElasticSearchDeploymentConfig.json"));
            site.StopSql();
            await management.CheckAsync();
        }

        [Fact]
        public void VersionService_marks_a_first_install_ignores_unlisted_components_and_records_the_shipped_version()
        {
            using var site = new Site();
            var deploymentConfig = Path.Combine(site.BnWin, "AddOn", "ElasticSearchDeploymentConfig.json");
            // Renames kibana to kibana-alt in the deployment config; both the old and the new name
            // are then expected to report no change.
            File.WriteAllText(deploymentConfig, File.ReadAllText(deploymentConfig).Replace("\"kibana\"", "\"kibana-alt\""));
            var versions = site.Resolve<IVersionService>();

            // tools is expected as changed on a first install: version carries the shipped 1.0.0
            // and initial is true.
            Assert.True(versions.VersionChanged("tools", out var version, out var initial));
            Assert.Equal("1.0.0", version);
            Assert.True(initial);
            Assert.False(versions.VersionChanged("kibana", out version, out initial));
            Assert.False(versions.VersionChanged("kibana-alt", out version, out initial));
            // An unchanged result is expected to leave version empty and initial false.
            Assert.Equal("", version);
            Assert.False(initial);

            // Recording tools clears its change but leaves logstash changed, so only the named
            // component is written.
            versions.SetNewLocalVersion("tools");
            Assert.False(versions.VersionChanged("tools", out _, out _));
            Assert.True(versions.VersionChanged("logstash", out _, out _));
        }
    }
}
