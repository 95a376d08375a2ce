/*
 * Runs the scheduled jobs and the trigger path against a Site. The first test starts the periodic
 * management job without a deployment config and then talks to its TCP trigger listener as a
 * client, checking the JSON answer and the renewed artikel index and pipeline. The second calls
 * ITriggerService directly for each trigger type. The last two run the one-time settings job,
 * expected to rewrite RAM, CPU affinity, SQL fields and watermarks, and the monitoring job, which
 * writes a JSON info file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using bnNETElasticSearchManagementService.Inftrastructure;
using bnNETElasticSearchManagementService.Model.TcpListener;
using bnNETElasticSearchManagementService.Model.TcpListener.Enums;
using bnNETElasticSearchManagementService.Services.Contracts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        [Fact]
        public async Task A_trigger_sent_to_the_listener_is_answered_and_renews_the_artikel_index_and_pipeline()
        {
            using var site = new Site();
            site.InstallPipelineFiles();
            site.SetService("logstash", "Running");
            // Without the deployment config the job skips deployment; the test relies only on it
            // having opened the trigger listener on Site.TriggerPort.
            File.Delete(Path.Combine(site.BnWin, "AddOn", "ElasticSearchDeploymentConfig.json"));
            await site.Resolve<ElasticSearchPeriodicManagementJob>().Execute(null);

            JObject Send(string trigger)
            {
                TcpClient client = null;
                // The listener may not accept yet, so connecting is retried for up to five
                // seconds; a refused connection throws SocketException and counts as not yet.
                Assert.True(SpinWait.SpinUntil(() => { try { client = new TcpClient("127.0.0.1", int.Parse(site.TriggerPort)); return true; } catch (SocketException) { return false; } }, 5000));
                using var connection = client;
                client.GetStream().Write(Encoding.UTF8.GetBytes(trigger));
                // ReadToEnd returns only when the listener closes the connection, so the whole
                // answer is read; the client never shuts down its sending side, so the listener
                // has to tell the message ended from what it read.
                return JObject.Parse(new StreamReader(client.GetStream()).ReadToEnd());
            }

            // A trigger longer than one read is read whole, and the answer follows the work.
            var answer = Send("{\"TriggerType\":\"ArtikeldatenbankGeaendert\",\"Payload\":{\"Content\":\"" + new string('x', 1100) + "\"}}");

            // Both sides are cast to int to compare the enum with the number the JSON answer
            // carries.
            Assert.Equal((int)ResponseCode.Success, (int)answer["Code"]);
            var output = Path.Combine(site.EsDir, "logstash", "pipelines", "artikel", "add", "output.conf");
            Assert.Equal("Running", site.ServiceState("logstash"));
            Assert.Contains("index => \"artikel_1\"", File.ReadAllText(output));
            // Assert.Single expects exactly one artikel index, named _1, so no other generation
            // exists.
            Assert.Equal("artikel_1", Assert.Single(site.Cluster.Indices[Alvedor.ElasticSearch.Library.Model.Enums.Index.Artikel]).Name);

            // A malformed or unknown trigger is answered as an error, and the listener goes on.
            Assert.Equal((int)ResponseCode.Error, (int)Send("{\"TriggerType\":\"Unbekannt\"}")["Code"]);
            // A numeric TriggerType of 99 is expected to be answered with Error like an unknown
            // name; logstash still running afterwards shows the failed triggers stopped nothing.
            Assert.Equal((int)ResponseCode.Error, (int)Send("{\"TriggerType\":99}")["Code"]);
            Assert.Equal("Running", site.ServiceState("logstash"));
        }

        [Fact]
        public async Task TriggerService_renews_the_indices_that_each_trigger_type_names()
        {
            using var site = new Site();
            site.InstallPipelineFiles();
            site.SetService("logstash", "Running");
            var triggers = site.Resolve<ITriggerService>();
            // All index names across the cluster, joined in its order, so each step's assertion
            // shows exactly which generations exist.
            string Indices() => string.Join(",", site.Cluster.Indices.Values.SelectMany(i => i).Select(i => i.Name));

            await triggers.ProcessTrigger(new DtoTrigger { TriggerType = TriggerType.MandantHinzugefuegt });
            // MandantHinzugefuegt is expected to create no index yet add the archiv pipeline to
            // pipelines.yml.
            Assert.Equal("", Indices());
            Assert.Contains("pipeline.id: archiv_add", site.Read("logstash", "config", "pipelines.yml"));

            await triggers.ProcessTrigger(new DtoTrigger { TriggerType = TriggerType.ManuellerIndexNeuaufbau });
            // A manual rebuild creates generation _1 of all four indices.
            Assert.Equal("aktivitaeten_1,adressen_1,artikel_1,archiv_1", Indices());

            await triggers.ProcessTrigger(new DtoTrigger { TriggerType = TriggerType.DatenbankPfadGeaendert, Payload = new DtoPayload { DatenbankFamilie = "adressen" } });
            // A changed database path names one family in the payload: only adressen gets a new
            // generation _2, _1 stays, and its add output points at _2.
            Assert.Equal("aktivitaeten_1,adressen_1,adressen_2,artikel_1,archiv_1", Indices());
            Assert.Contains("index => \"adressen_2\"", site.Read("logstash", "pipelines", "adressen", "add", "output.conf"));

            // Called directly, an out-of-range type throws ArgumentOutOfRangeException, while the
            // listener answers the same case with Error.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => triggers.ProcessTrigger(new DtoTrigger { TriggerType = (TriggerType)99 }));
            Assert.Equal("Running", site.ServiceState("logstash"));
        }

        [Fact]
        public async Task The_one_time_job_sets_RAM_unique_dbs_indexing_targets_and_watermarks()
        {
            using var site = new Site();
            foreach (var service in new[] { "elasticsearch", "logstash" })
            {
                Directory.CreateDirectory(Path.Combine(site.EsDir, service, "config"));
                // Both services start with 4g, unlike the 2g and 1g Site configures, so the job
                // has RAM to change.
                File.WriteAllText(Path.Combine(site.EsDir, service, "config", "jvm.options"), "-Xms4g\n-Xmx4g\n");
                site.SetService(service, "Running");
            }
            Directory.CreateDirectory(Path.Combine(site.EsDir, "logstash", "bin"));
            // nssm.exe is placed in logstash/bin; after the job the logstash.AppAffinity state
            // file is expected to hold All.
            File.Copy(Path.Combine(Site.Repo, "stubs", "packages", "tools", "nssm.exe"), Path.Combine(site.EsDir, "logstash", "bin", "nssm.exe"));
            Directory.CreateDirectory(Path.Combine(site.EsDir, "logstash", "pipelines", "aktivitaeten", "add"));
            // An existing add output writing to aktivitaeten_5 is what the job is expected to copy
            // into ElasticIndexTargetAktivitaeten.
            File.WriteAllText(Path.Combine(site.EsDir, "logstash", "pipelines", "aktivitaeten", "add", "output.conf"), "output {\n  elasticsearch {\n    index => \"aktivitaeten_5\"\n  }\n}");
            var sql = site.Resolve<ISqlService>();
            var alvedor = site.Db("ALVEDOR");
            // A target already stored for artikel is expected to stay artikel_3 after the job.
            await sql.WriteLogGrunddatenFeldAsync(alvedor, "ElasticIndexTargetArtikel", "artikel_3");
            var job = site.Resolve<ElasticSearchOneTimeUpdateSettingsJob>();

            await job.Execute(null);

            Assert.Equal("-Xms2g\n-Xmx2g\n", site.Read("elasticsearch", "config", "jvm.options"));
            Assert.Equal("-Xms1g\n-Xmx1g\n", site.Read("logstash", "config", "jvm.options"));
            Assert.Equal("All", File.ReadAllText(Path.Combine(ServiceController.StateFolder, "logstash.AppAffinity")).Trim());
            Assert.Equal("Running", site.ServiceState("logstash"));
            // BNWINS_NORD is expected among the unique databases the job writes from the sample
            // data.
            Assert.Contains("BNWINS_NORD", await sql.ReadLogGrunddatenFeldAsync(alvedor, "ElasticUniqueDbs"));
            Assert.Equal("aktivitaeten_5", await sql.ReadLogGrunddatenFeldAsync(alvedor, "ElasticIndexTargetAktivitaeten"));
            Assert.Equal("artikel_3", await sql.ReadLogGrunddatenFeldAsync(alvedor, "ElasticIndexTargetArtikel"));
            // 91% is the High value of WatermarkConfig in Site's AdditionalSettings.
            Assert.Equal("91%", site.Cluster.Watermarks.High);

            // A set ElasticUniqueDbs stays, the watermarks wait while elasticsearch is stopped,
            // and logstash with unchanged settings is not restarted.
            await sql.WriteLogGrunddatenFeldAsync(alvedor, "ElasticUniqueDbs", "{}");
            // Cleared so that any watermark write on the second run would show.
            site.Cluster.Watermarks = null;
            site.SetService("elasticsearch", "Stopped");
            site.SetService("logstash", "Stopped");
            await job.Execute(null);
            Assert.Equal("Stopped", site.ServiceState("logstash"));
            Assert.Equal("{}", await sql.ReadLogGrunddatenFeldAsync(alvedor, "ElasticUniqueDbs"));
            Assert.Null(site.Cluster.Watermarks);
        }

        [Fact]
        public async Task The_monitoring_job_reports_the_service_states_and_the_disk_space()
        {
            using var site = new Site();
            site.SetService("elasticsearch", "Running");
            site.SetService("logstash", "Stopped");

            await site.Resolve<ElasticSearchPeriodicMonitoringJob>().Execute(null);

            // The info file is named after the ServiceName Site sets and lies in the test binary
            // folder.
            var info = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TestService.info")));
            Assert.True((bool)info["ElasticSearchRunning"]);
            Assert.False((bool)info["LogstashRunning"]);
            Assert.True((long)info["DiskSpaceAvailable"] > 0);
            Assert.True((long)info["DiskSpaceTotal"] >= (long)info["DiskSpaceAvailable"]);
        }
    }
}
