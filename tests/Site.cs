// Test helper: a site on this machine for one test, joined as Program joins it: the sample host
// data of stubs/sample, a SQL Server stand-in with the sample seeds, the online-update stand-in
// serving stubs/packages, an Elasticsearch directory and the settings that point at them.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using Alvedor.ElasticSearch.Library.Services;
using Autofac;
using Newtonsoft.Json.Linq;
using Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One site per test: its temporary Root holds the bnwin copy, the ElasticSearch folder, SQL
    /// data, index and queue paths. The service state folder, versions.json.config and AppSettings
    /// are process-wide and overwritten by each new Site, which is why the assembly turns test
    /// parallelization off.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binary folder to the first folder with stubs/sample;
        /// past the drive root Path.GetDirectoryName gives null and the recursion ends in an
        /// exception.
        /// </summary>
        public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
        private static readonly int UpdatePort = StartUpdateServer();

        private readonly TcpListener _sql;

        public Site()
        {
            Root = Directory.CreateTempSubdirectory("site").FullName;
            BnWin = Path.Combine(Root, "bnwin");
            EsDir = Path.Combine(Root, "ElasticSearch");
            var sqlData = Path.Combine(Root, "sql");
            // Started with port 0; the port actually given is read back from the listener's
            // endpoint.
            _sql = TdsServer.Start(0, sqlData);
            SqlPort = ((IPEndPoint)_sql.LocalEndpoint).Port.ToString();
            // SqlPort must be known before copying, as CopyDirectory rewrites the sample's SQL
            // address to it.
            CopyDirectory(Path.Combine(Repo, "stubs", "sample"), BnWin);
            CopyDirectory(Path.Combine(Repo, "stubs", "sample", "sql"), sqlData);
            // Service states of an earlier test are wiped so only this test's SetService calls
            // count.
            if (Directory.Exists(ServiceController.StateFolder))
                Directory.Delete(ServiceController.StateFolder, true);
            Directory.CreateDirectory(ServiceController.StateFolder);
            // Resets the versions file beside the binary to the shipped one, since tests rewrite
            // it.
            File.Copy(Path.Combine(Repo, "src", "versions.json.config"), Path.Combine(AppContext.BaseDirectory, "versions.json.config"), true);

            var settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only once loaded; clearing the collection's non-public
            // IsReadOnly flag lets the test set values in this process.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings["ServiceName"] = "TestService";
            settings["BnWinPath"] = BnWin;
            settings["ElasticSearchDirectory"] = EsDir;
            settings["OnlineUpdateUrl"] = $"http://127.0.0.1:{UpdatePort}/_Alvedor.ElasticSearch";
            settings["ElasticSearchIndexPath"] = Path.Combine(Root, "data");
            settings["LogstashQueuePath"] = Path.Combine(Root, "queue");
            settings["CheckIntervallInMinutes"] = "7";
            settings["ElasticSearchPort"] = SqlPort;
            settings["TriggerListenerPort"] = TriggerPort = FreePort().ToString();
            settings["ElasticSearchRam"] = "2g";
            settings["LogstashRam"] = "1g";
            settings["AdditionalSettings"] = "{\"WatermarkConfig\":{\"Low\":\"81%\",\"High\":\"91%\",\"FloodStage\":\"96%\"}}";
            // Built after every setting is in place, and disposed with the Site.
            Container = bnNETElasticSearchManagementService.Program.BuildContainer();
        }

        public string Root { get; }
        public string BnWin { get; }
        public string EsDir { get; }
        public string SqlPort { get; }
        public string TriggerPort { get; }
        public IContainer Container { get; }
        public Cluster Cluster => Cluster.Get("localhost", SqlPort);

        /// <summary>
        /// The short four-field form, which the SQL helper turns into a login as bnwin2000_admin.
        /// </summary>
        public string Db(string name) => $"SQL:=|127.0.0.1,{SqlPort}|{name}|S";

        public T Resolve<T>() => Container.Resolve<T>();

        /// <summary>Runs SQL on a database of the SQL Server stand-in; returns the first column of the first row.</summary>
        public object Sql(string database, string sql)
        {
            using var connection = new SqlConnection($"data source=127.0.0.1,{SqlPort};initial catalog={database};user id=sa;password=x");
            connection.Open();
            // ExecuteScalar gives null when no row comes back.
            return new SqlCommand(sql, connection).ExecuteScalar();
        }

        /// <summary>
        /// A service's state is a plain file named after it in the state folder; ServiceState trims
        /// it so a trailing newline does not matter.
        /// </summary>
        public void SetService(string name, string state) => File.WriteAllText(Path.Combine(ServiceController.StateFolder, name), state);

        public string ServiceState(string name) => File.ReadAllText(Path.Combine(ServiceController.StateFolder, name)).Trim();

        /// <summary>Lays the logstash files that an earlier install left: pipeline templates, queries and config folder.</summary>
        public void InstallPipelineFiles()
        {
            // Templates and queries land in the same pipelines tree, files of the second copy
            // overwriting those of the first at equal paths.
            CopyDirectory(Path.Combine(Repo, "stubs", "packages", "pipelines"), Path.Combine(EsDir, "logstash", "pipelines"));
            CopyDirectory(Path.Combine(Repo, "stubs", "packages", "queries"), Path.Combine(EsDir, "logstash", "pipelines"));
            Directory.CreateDirectory(Path.Combine(EsDir, "logstash", "config"));
        }

        public string Read(params string[] path) => File.ReadAllText(Path.Combine(EsDir, Path.Combine(path)));

        public void WriteLocalVersions(Func<string, string> versionOf)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "versions.json.config");
            var config = JObject.Parse(File.ReadAllText(path));
            foreach (var mapping in config["VersionMappings"])
            {
                // Each version must be three dot-separated integers, or int.Parse or the index
                // throws.
                var version = versionOf((string)mapping["Name"]).Split('.');
                mapping["Version"] = new JObject { ["Major"] = int.Parse(version[0]), ["Minor"] = int.Parse(version[1]), ["Revision"] = int.Parse(version[2]) };
            }
            File.WriteAllText(path, config.ToString());
        }

        public void StopSql()
        {
            _sql.Stop();
            // Clears pooled connections so later opens do not reuse ones made to the stopped
            // listener.
            SqlConnection.ClearAllPools();
        }

        public void Dispose()
        {
            Container.Dispose();
            StopSql();
        }

        public void CopyDirectory(string source, string target)
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.WriteAllText(copy, File.ReadAllText(file).Replace("127.0.0.1,14330", "127.0.0.1," + SqlPort));
            }
        }

        /// <summary>
        /// Asks the system for a free loopback port by binding to port 0, reading the port given
        /// and releasing it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int StartUpdateServer()
        {
            var port = FreePort();
            UpdateServer.Start(port, Path.Combine(Repo, "stubs", "packages"));
            return port;
        }

        private static string FindRepo(string folder) =>
            Directory.Exists(Path.Combine(folder, "stubs", "sample")) ? folder : FindRepo(Path.GetDirectoryName(folder));
    }
}
