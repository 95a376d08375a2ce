/*
 * Installs and maintains an Elasticsearch, Logstash and Kibana setup under one base directory on
 * Windows. The deploy methods unzip archives into fixed subfolders of that directory.
 * Elasticsearch is then registered as a service through its own batch script, while nssm.exe is
 * copied into the Logstash and Kibana bin folders to register those two. The fill methods
 * overwrite the extracted config templates in place with values from the settings, so they must
 * run after the matching archive is extracted. Service helpers wrap ServiceController, and a check
 * method compares the configured RAM and CPU affinity with the current state, restarting a service
 * only when something differs.
 */
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Helper;
using bnNETElasticSearchManagementService.Helper.Konstanten;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace bnNETElasticSearchManagementService.Services
{
    class DeploymentService : IDeploymentService
    {

        /// <summary>
        /// Worker count used when no processor count is available; kept as a string because it is
        /// written straight into logstash.yml.
        /// </summary>
        private const string FallbackWorkerCount = "2";

        private readonly ILogger _logger;
        private readonly string _elasticSearchDirectory;
        private readonly string _elasticSearchIndexPath;
        private readonly string _elasticSearchRam;
        private readonly string _logstashRam;
        private readonly string _elasticSearchPort;
        private readonly string _kibanaPort;
        /// <summary>
        /// Value for the Logstash service's AppAffinity property; an empty string means no affinity
        /// is sent when the service is installed.
        /// </summary>
        private readonly string _logstashCpuAffinity;
        private readonly ILogstashPipelineService _logstashPipelineService;

        /// <summary>
        /// Upper bound for each wait on a service status change; when it elapses, WaitForStatus
        /// throws and the Try methods return false.
        /// </summary>
        private readonly TimeSpan _serviceTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Each setting's Value is read once here, and the fields keep those strings for the
        /// lifetime of this instance.
        /// </summary>
        public DeploymentService(ILogger logger,
                                 DtoElasticSearchDirectoryContainer elasticSearchDirectoryContainer,
                                 ILogstashPipelineService logstashPipelineService,
                                 ElasticSearchSettings elasticSearchSettings)
        {
            _logger = logger;
            _elasticSearchDirectory = elasticSearchDirectoryContainer.ElasticSearchDirectory;
            _logstashPipelineService = logstashPipelineService;
            _elasticSearchIndexPath = elasticSearchSettings.ElasticSearchIndexPath.Value;
            _elasticSearchPort = elasticSearchSettings.ElasticSearchPort.Value;
            _kibanaPort = elasticSearchSettings.KibanaPort.Value;
            _elasticSearchRam = elasticSearchSettings.ElasticSearchRam.Value;
            _logstashRam = elasticSearchSettings.LogstashRam.Value;
            _logstashCpuAffinity = elasticSearchSettings.LogstashProcessorCores.Value;
        }

        /// <summary>
        /// Extracts over the existing elasticsearch folder, overwriting files, and then registers
        /// the Windows service. Pass initialDeployment as false on updates so that the previously
        /// registered service is removed before it is reinstalled.
        /// </summary>
        public void DeployElasticSearch(string pathToUnzip, bool initialDeployment)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployElasticSearch)}({pathToUnzip}, {initialDeployment})");

            Extract(pathToUnzip, Path.Combine(_elasticSearchDirectory, @"elasticsearch"));

            InstallOrUpdateElasticSearch(initialDeployment);
        }

        /// <summary>
        /// Extraction only: the Logstash service is registered in DeployTools and its config is
        /// filled by FillLogstashConfigFiles.
        /// </summary>
        public void DeployLogstash(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployLogstash)}({pathToUnzip})");

            Extract(pathToUnzip, Path.Combine(_elasticSearchDirectory, @"logstash"));
        }

        public void DeployKibana(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployKibana)}({pathToUnzip})");

            Extract(pathToUnzip, Path.Combine(_elasticSearchDirectory, @"kibana"));
        }

        /// <summary>
        /// Extracts into the base directory itself, so the archive's own folder layout decides
        /// which product folders its files land in.
        /// </summary>
        public void DeployConfig(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployConfig)}({pathToUnzip})");

            Extract(pathToUnzip, _elasticSearchDirectory);
        }

        /// <summary>
        /// Extracts, with overwrite, into the same pipelines folder as DeployQueries and then hands
        /// over to the pipeline service.
        /// </summary>
        public void DeployLogstashStaticPipelineFiles(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployLogstashStaticPipelineFiles)}({pathToUnzip})");

            Extract(pathToUnzip, Path.Combine(_elasticSearchDirectory, "logstash", "pipelines"));

            _logstashPipelineService.FillAndCopyStaticPipelineTemplates();
        }

        public void DeployQueries(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployQueries)}({pathToUnzip})");

            Extract(pathToUnzip, Path.Combine(_elasticSearchDirectory, "logstash", "pipelines"));
        }

        /// <summary>
        /// Index templates go into elasticsearch\config\templates; existing files with the same
        /// names are overwritten.
        /// </summary>
        public void DeployTemplates(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployTemplates)}({pathToUnzip})");

            Extract(pathToUnzip, Path.Combine(_elasticSearchDirectory, "elasticsearch", "config", "templates"));
        }

        /// <summary>
        /// The tools archive goes to a temp folder rather than the install tree; Extract passes
        /// this rooted path through Path.Combine unchanged. The JDBC files and nssm.exe are copied
        /// into place from there. Each nssm copy must exist before NssmInstallService runs for that
        /// service, because that method throws FileNotFoundException otherwise.
        /// </summary>
        public void DeployTools(string pathToUnzip)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployTools)}({pathToUnzip})");

            var tempToolsPath = Path.Combine(Path.GetTempPath(), "Alvedor.ElasticSearch", "tools");

            Extract(pathToUnzip, tempToolsPath);

            DeployJdbcDriver(tempToolsPath);
            DeployJdbcAuthDll(tempToolsPath);
            DeployNssm(tempToolsPath, "logstash");
            // Logstash is registered with start type Verzoegert and the configured CPU affinity;
            // Kibana gets Manuell and no affinity.
            NssmInstallService("logstash", NssmServiceStartType.Verzoegert, _logstashCpuAffinity);

            DeployNssm(tempToolsPath, "kibana");
            NssmInstallService("kibana", NssmServiceStartType.Manuell);

        }

        /// <summary>
        /// Re-registers a service from scratch. A failed stop, for example when the service is not
        /// running, is only logged. NssmRemoveService throws if nssm.exe is missing, which ends the
        /// sequence before the reinstall and the restart.
        /// </summary>
        public void UpdateNssmForService(string serviceName, string serviceStartType = NssmServiceStartType.Automatisch, string cpuAffinity = "")
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(UpdateNssmForService)}({serviceName}, {serviceStartType})");

            TryStopService(serviceName);
            NssmRemoveService(serviceName);
            NssmInstallService(serviceName, serviceStartType, cpuAffinity);
            TryStartService(serviceName);
        }

        /// <summary>
        /// Returns false instead of throwing when Start or the wait fails, for example when the
        /// service does not exist or does not reach Running within the timeout; the exception is
        /// logged as a warning.
        /// </summary>
        public bool TryStartService(string serviceName)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(TryStartService)}({serviceName})");

            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, _serviceTimeout);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works the same way as TryStartService; because Stop also throws for a service that is
        /// not running, false does not necessarily mean the service is still running.
        /// </summary>
        public bool TryStopService(string serviceName)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(TryStopService)}({serviceName})");

            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, _serviceTimeout);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The stop result is ignored, so a service that was already stopped still gets started;
        /// only the start outcome is returned.
        /// </summary>
        public bool TryRestartService(string serviceName)
        {
            TryStopService(serviceName);
            return TryStartService(serviceName);
        }

        /// <summary>
        /// Reads the status once without waiting. For a service that does not exist, Status throws;
        /// the exception is logged and the method reports false.
        /// </summary>
        public bool ServiceRunning(string serviceName)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(ServiceRunning)}({serviceName})");

            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reconciles configured resources with the installed services. Example: if the Logstash
        /// RAM differs but the affinity matches, Logstash is stopped once, jvm.options is
        /// rewritten, and Logstash is started once.
        /// </summary>
        public void CheckAndUpdateResourceSettingsForServices()
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(CheckAndUpdateResourceSettingsForServices)}()");

            // Dienste nur überwachen, wenn sie installiert sind
            if (!File.Exists(Path.Combine(_elasticSearchDirectory, "elasticsearch", "config", "jvm.options"))
                || !File.Exists(Path.Combine(_elasticSearchDirectory, "logstash", "config", "jvm.options"))
                || !File.Exists(Path.Combine(_elasticSearchDirectory, "logstash", "bin", "nssm.exe")))
            {
                // Kibana is not part of this guard and is never restarted by this method.
                return;
            }

            // The new heap value is written while the service is stopped and takes effect on the
            // following start; a failed stop or start is only logged and does not prevent the
            // write.
            if (JvmOptionsHelper.HasRamChanged(_elasticSearchDirectory, "elasticsearch", _elasticSearchRam))
            {
                // Dienst muss neu gestartet werden, wenn sich der verfügbare RAM-Wert ändert
                TryStopService("elasticsearch");
                JvmOptionsHelper.SetRamValue(_elasticSearchDirectory, "elasticsearch", _elasticSearchRam);
                TryStartService("elasticsearch");
            }

            // Transformieren Dienst muss neugestartet werden, wenn sich der verfügbare RAM-Wert oder die zugeordneten CPU-Kerne ändern
            var ramChanged = JvmOptionsHelper.HasRamChanged(_elasticSearchDirectory, "logstash", _logstashRam);
            // Both checks run before anything is stopped, so Logstash restarts at most once even
            // when RAM and affinity both changed. The guard above has already confirmed the
            // logstash nssm.exe, so this call does not hit its FileNotFoundException.
            var coreChanged = HasNssmPropertyValueChanged("logstash", "AppAffinity", _logstashCpuAffinity);

            if (ramChanged || coreChanged)
            {
                TryStopService("logstash");
            }

            if (ramChanged)
                JvmOptionsHelper.SetRamValue(_elasticSearchDirectory, "logstash", _logstashRam);
            if (coreChanged)
                NssmEditService("logstash", "AppAffinity", _logstashCpuAffinity);

            if (ramChanged || coreChanged)
            {
                TryStartService("logstash");
            }
        }

        /// <summary>
        /// Asks nssm for the current value of a property and compares it with newPropertyValue
        /// after cleanup. It also returns true, meaning changed, when the process could not be
        /// started. Example: output "3" followed by a line break, compared with a configured "3",
        /// gives false.
        /// </summary>
        private bool HasNssmPropertyValueChanged(string serviceName, string propertyName, string newPropertyValue)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(HasNssmPropertyValueChanged)}({serviceName}, {propertyName}, {newPropertyValue})");

            var nssm = Path.Combine(_elasticSearchDirectory, serviceName, "bin", "nssm.exe");

            if (!File.Exists(nssm))
                throw new FileNotFoundException("nssm.exe wurde noch nicht korrekt deployed. Bitte kopieren Sie diese manuell und versuchen Sie es erneut.");

            var psi = new ProcessStartInfo(nssm, $"get {serviceName} {propertyName}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(psi))
            using (var output = process?.StandardOutput)
            {
                if (process == null)
                    return true;

                // Get the output produced by nssm.exe and clean it up. Extra \0 characters need to be removed
                // since these characters are not visible (might break string comparison) and trim away any
                // leading and trailing whitespace.
                var result = output.ReadToEnd().Replace("\0", string.Empty).Trim();

                // The output is read to the end before WaitForExit so that nssm cannot block on a
                // full output pipe.
                process.WaitForExit();

                // The comparison is ordinal and case-sensitive, so any formatting difference
                // counts as a change and triggers an update.
                return result != newPropertyValue;
            }
        }

        /// <summary>
        /// Each config file is a composite format template. string.Format fills {0} and {1} with
        /// the index path, after the Escape extension, and the port, and the result overwrites the
        /// file.
        /// </summary>
        public void FillElasticSearchConfigFiles()
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(FillElasticSearchConfigFiles)}()");

            // Fill ElasticSearch Config
            var filePath = Path.Combine(_elasticSearchDirectory, "elasticsearch", "config", "elasticsearch.yml");
            var template = File.ReadAllText(filePath);
            // Literal braces in the template must be written as {{ or }}, or string.Format throws
            // FormatException. Once a file is filled it has no placeholders left, so later calls
            // cannot change the values until the template is extracted again.
            File.WriteAllText(filePath, string.Format(template, _elasticSearchIndexPath.Escape(), _elasticSearchPort));

            // Fill Jvm Options
            var ramFilePath = Path.Combine(_elasticSearchDirectory, "elasticsearch", "config", "jvm.options");
            var ramTemplate = File.ReadAllText(ramFilePath);
            // jvm.options takes a single value, {0}, which is the Elasticsearch RAM setting.
            File.WriteAllText(ramFilePath, string.Format(ramTemplate, _elasticSearchRam));
        }

        public void FillLogstashConfigFiles()
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(FillLogstashConfigFiles)}()");

            // Fill Logstash Config (sets the number of parallel logstash pipelines that can run on a single virtual core to the optimum)
            var logstashPath = Path.Combine(_elasticSearchDirectory, "logstash", "config", "logstash.yml");
            var logstashTemplate = File.ReadAllText(logstashPath);
            // The worker count from GetPipelineWorkerCount fills {0}; the same template rules as
            // the Elasticsearch files apply here.
            File.WriteAllText(logstashPath, string.Format(logstashTemplate, GetPipelineWorkerCount()));

            // Fill Logstash Jvm Options
            var ramFilePath = Path.Combine(_elasticSearchDirectory, "logstash", "config", "jvm.options");
            var ramTemplate = File.ReadAllText(ramFilePath);
            File.WriteAllText(ramFilePath, string.Format(ramTemplate, _logstashRam));
        }

        public void FillKibanaConfigFiles()
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(FillKibanaConfigFiles)}()");

            var kibanaPath = Path.Combine(_elasticSearchDirectory, "kibana", "config", "kibana.yml");
            var kibanaTemplate = File.ReadAllText(kibanaPath);
            // Four arguments fill {0} to {3} in this order: system user name, password value,
            // Elasticsearch port, Kibana port. The placeholder order in the template must match.
            File.WriteAllText(kibanaPath,
                              string.Format(kibanaTemplate, ElasticConfig.KibanaSystemUser, @"<KIBANA_SYSTEM_PASSWORD>", _elasticSearchPort, _kibanaPort));
        }

        /// <summary>
        /// Overwrites any existing nssm.exe in &lt;base&gt;\&lt;serviceName&gt;\bin and creates
        /// that folder if needed; File.Copy throws if the extracted tools lack nssm.exe.
        /// </summary>
        private void DeployNssm(string sourcePath, string serviceName)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployNssm)}({sourcePath}, {serviceName})");

            var targetPath = Path.Combine(_elasticSearchDirectory, serviceName, @"bin");

            if (!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);

            File.Copy(Path.Combine(sourcePath, @"nssm.exe"),
                      Path.Combine(targetPath, @"nssm.exe"),
                      true);
        }

        /// <summary>
        /// Copied under the fixed name mssql-jdbc.jar; the source name in the tools archive must
        /// match exactly, or File.Copy throws FileNotFoundException.
        /// </summary>
        private void DeployJdbcDriver(string sourcePath)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployJdbcDriver)}({sourcePath})");

            var targetPath = Path.Combine(_elasticSearchDirectory, "logstash", "drivers");

            if (!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);

            File.Copy(Path.Combine(sourcePath, @"mssql-jdbc-12.4.0.jre8.jar"),
                      Path.Combine(targetPath,@"mssql-jdbc.jar"),
                      true);
        }

        /// <summary>
        /// The auth library is placed in logstash\jdk\bin under its original name and overwrites an
        /// existing copy.
        /// </summary>
        private void DeployJdbcAuthDll(string sourcePath)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(DeployJdbcAuthDll)}({sourcePath})");

            var targetPath = Path.Combine(_elasticSearchDirectory, "logstash", "jdk", "bin");

            if (!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);

            File.Copy(Path.Combine(sourcePath, @"mssql-jdbc_auth-12.4.0.x64.dll"),
                      Path.Combine(targetPath, @"mssql-jdbc_auth-12.4.0.x64.dll"),
                      true);
        }

        /// <summary>
        /// On updates, the old service is removed first through the script's remove command, and
        /// the call waits for it so that install does not race it. The SERVICE_* and ES_START_TYPE
        /// variables are set only on this process; the batch child inherits them, so they must be
        /// set before Process.Start, and they stay set afterwards.
        /// </summary>
        private void InstallOrUpdateElasticSearch(bool initialDeployment)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(InstallOrUpdateElasticSearch)}({initialDeployment})");

            var cmdFile = Path.Combine(_elasticSearchDirectory, "elasticsearch", "bin", "elasticsearch-service.bat");

            // "Alte" ElasticSearch Dienstbeschreibung entfernen (wurde nicht von ALVEDOR erzeugt)
            if (!initialDeployment)
            {
                // Process.Start may return null, in which case the null-conditional call skips
                // waiting.
                using var processDel = Process.Start(cmdFile, @"remove -s elasticsearch");
                processDel?.WaitForExit();
            }

            // "Korrekte" ElasticSearch Dienstbeschreibung erzeugen
            Environment.SetEnvironmentVariable(@"SERVICE_ID", @"elasticsearch", EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable(@"SERVICE_DISPLAY_NAME", @"ALVEDOR " + "elasticsearch".Capitalize(), EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable(@"SERVICE_DESCRIPTION", @"ALVEDOR " + "elasticsearch".Capitalize() + @" (Bestandteil von ALVEDOR.ElasticSearch)",
                                               EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable(@"ES_START_TYPE", @"auto", EnvironmentVariableTarget.Process);

            using var processInst = Process.Start(cmdFile, @"install -s");
            processInst?.WaitForExit();
        }

        /// <summary>
        /// Runs nssm install and then each nssm set in turn, waiting for every process so the
        /// service exists before its properties are edited. The service command points at
        /// &lt;base&gt;\&lt;serviceName&gt;\bin\&lt;serviceName&gt;.bat, but only the presence of
        /// nssm.exe is checked. Exit codes are not inspected, so a failed step does not stop the
        /// following ones.
        /// </summary>
        private void NssmInstallService(string serviceName, string startType = NssmServiceStartType.Automatisch, string cpuAffinity = "")
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(NssmInstallService)}({serviceName}, {startType})");

            var nssm = Path.Combine(_elasticSearchDirectory, serviceName, "bin", "nssm.exe");
            var serviceCmd = Path.Combine(_elasticSearchDirectory, serviceName, "bin", serviceName + @".bat");

            if (!File.Exists(nssm))
                throw new FileNotFoundException("nssm.exe wurde noch nicht korrekt deployed. Bitte kopieren Sie diese manuell und versuchen Sie es erneut.");

            // Neuen Windows-Dienst für serviceName anlegen
            using (Process installProcess = Process.Start(nssm, $@"install {serviceName} ""{serviceCmd}"""))
            {
                installProcess?.WaitForExit();

                using (Process startTypeProcess = Process.Start(nssm, $@"set {serviceName} Start {startType}"))
                {
                    startTypeProcess?.WaitForExit();

                    using (Process displayNameProcess = Process.Start(nssm, $@"set {serviceName} DisplayName ""ALVEDOR {serviceName.Capitalize()}"""))
                    {
                        displayNameProcess?.WaitForExit();

                        using (Process descriptionProcess = Process.Start(nssm, $@"set {serviceName} Description ""ALVEDOR {serviceName.Capitalize()} (Bestandteil von ALVEDOR.ElasticSearch)"""))
                        {
                            descriptionProcess?.WaitForExit();

                            // With the default empty cpuAffinity, no AppAffinity command is sent
                            // at all.
                            if (!string.IsNullOrEmpty(cpuAffinity))
                            {
                                using (Process affinityProcess = Process.Start(nssm, $@"set {serviceName} AppAffinity {cpuAffinity}"))
                                {
                                    affinityProcess?.WaitForExit();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets one property on an existing service; the caller in this class stops Logstash first,
        /// so the change applies on the next start.
        /// </summary>
        private void NssmEditService(string serviceName, string propertyName, string value)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(NssmEditService)}({serviceName}, {propertyName}, {value})");

            var nssm = Path.Combine(_elasticSearchDirectory, serviceName, "bin", "nssm.exe");

            if (!File.Exists(nssm))
                throw new FileNotFoundException("nssm.exe wurde noch nicht korrekt deployed. Bitte kopieren Sie diese manuell und versuchen Sie es erneut.");

            using (Process process = Process.Start(nssm, $@"set {serviceName} {propertyName} {value}"))
            {
                process?.WaitForExit();
            }
        }

        private void NssmRemoveService(string serviceName)
        {
            _logger.LogTrace($"{nameof(DeploymentService)}.{nameof(NssmRemoveService)}({serviceName})");

            var nssm = Path.Combine(_elasticSearchDirectory, serviceName, "bin", "nssm.exe");

            if (!File.Exists(nssm))
                throw new FileNotFoundException("nssm.exe wurde nicht gefunden. Bitte kopieren Sie diese manuell und versuchen Sie es erneut.");

            // The confirm argument lets nssm remove the service without prompting.
            using (Process process = Process.Start(nssm, $@"remove {serviceName} confirm"))
            {
                process?.WaitForExit();
            }
        }

        /// <summary>
        /// Extracts with overwrite enabled. When destinationFolder is rooted, Path.Combine returns
        /// it unchanged, so callers can pass full paths.
        /// </summary>
        private void Extract(string zipPath,
                             string destinationFolder)
        {
            ZipHelper.ExtractToDirectory(zipPath, Path.Combine(_elasticSearchDirectory, destinationFolder), true);
        }

        /// <summary>
        /// Example: 8 logical processors give "4", 3 give "1" by integer division, and 1 gives 0
        /// from the division and therefore "1". The result is at least 1 for any positive count.
        /// </summary>
        private string GetPipelineWorkerCount()
        {
            var processorCount = Environment.ProcessorCount;

            // Wenn Umgebungsvariable "NUMBER_OF_PROCESSORS" nicht gesetzt ist, wird auf die Standardeinstellung für Logstash zurückgegriffen
            if (processorCount == 0) return FallbackWorkerCount; //https://www.elastic.co/guide/en/logstash/current/logstash-settings-file.html

            // Wenn mehr als ein virtueller Kern vorhanden ist, sollten je ein virtueller Thread pro zugeordnetem vCPU-Kern konfiguriert werden
            var vCPUserCore = processorCount / 2;

            return vCPUserCore == 0 ? processorCount.ToString() : vCPUserCore.ToString();
        }
    }
}
