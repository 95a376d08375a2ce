/*
 * Runs the one-time setup of a local Elasticsearch Windows service and pushes index templates,
 * indices, aliases and disk watermarks to it. ConfigureInitiallyAsync is the main path: it opens
 * firewall ports, writes a bootstrap password into the keystore, starts the service, changes two
 * user passwords, and then calls the watermark and initial-config steps. The field
 * _managementService starts as a client built with the bootstrap password and is replaced by one
 * built with the new password once the first change succeeds. Fixed delays and CumulativeRetry
 * give the service time to come up between steps.
 */
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Factories.Contracts;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using Alvedor.ElasticSearch.Library.Model.Dto.Config;
using Alvedor.ElasticSearch.Library.Model.Enums;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services
{
    /// <summary>
    /// Reads settings once in the constructor, so a change to them later has no effect on an
    /// instance that already exists.
    /// </summary>
    internal class ElasticSearchService : IElasticSearchService
    {
        /// <summary>
        /// Pauses in milliseconds between steps; DelayLong is also the unit by which
        /// CumulativeRetry grows its wait.
        /// </summary>
        private const int DelayShort = 1000;
        private const int DelayNormal = 3000;
        private const int DelayMiddle = 5000;
        private const int DelayLong = 30000;
        private const int DelayExtraLong = 120000;

        /// <summary>
        /// Upper bound for each WaitForStatus call; if the status is not reached in time,
        /// ServiceController throws and the current step fails.
        /// </summary>
        private readonly TimeSpan _serviceTimeout = TimeSpan.FromMinutes(5);
        private readonly ILogger _logger;
        private readonly string _elasticSearchServiceDir;
        /// <summary>
        /// Ports stay strings here and are parsed only in PutFirewallRules, so a bad value skips
        /// the firewall rules instead of failing construction.
        /// </summary>
        private readonly string _elasticSearchPort;
        private readonly string _triggerListenerPort;
        private readonly string _additionalSettings;

        private readonly IIndexService _indexService;
        private readonly IManagementServiceFactory _managementServiceFactory;
        private IManagementService _managementService;

        public ElasticSearchService(
            ILogger logger,
            DtoElasticSearchDirectoryContainer elasticSearchDirectoryContainer,
            IManagementServiceFactory managementServiceFactory,
            IIndexService indexService,
            ElasticSearchSettings elasticSearchSettings)
        {
            _logger = logger;
            // The service's own folder lies one level below the configured directory; keystore
            // tool and templates are found relative to it.
            _elasticSearchServiceDir = Path.Combine(elasticSearchDirectoryContainer.ElasticSearchDirectory, "elasticsearch");
            _elasticSearchPort = elasticSearchSettings.ElasticSearchPort.Value;
            _triggerListenerPort = elasticSearchSettings.TriggerListenerPort.Value;
            _additionalSettings = elasticSearchSettings.AdditionalSettings.Value;

            _managementServiceFactory = managementServiceFactory;
            _indexService = indexService;
            // This first client uses the same password literal that SetBootstrapPassword writes to
            // the keystore, so it can log in before the real password is set.
            _managementService = _managementServiceFactory.CreateManagementService(
                password: "<BOOTSTRAP_PASSWORD>");
        }

        public async Task ConfigureInitiallyAsync()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(ConfigureInitiallyAsync)}()");

            // Keystore must be written before the service starts, because Elasticsearch reads
            // bootstrap.password only when it starts.
            PutFirewallRules();
            SetBootstrapPassword();

            await Task.Delay(DelayShort).ConfigureAwait(false);

            using var sc = new ServiceController("elasticsearch");
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, _serviceTimeout);

            // Waits two minutes after Running, since the Windows status can report Running before
            // the HTTP endpoint answers.
            await Task.Delay(DelayExtraLong).ConfigureAwait(false);
            // Each try waits the delay handed in by CumulativeRetry (30000, then 30000, then 60000
            // ms) before calling, so the first change happens about 2.5 minutes after start.
            await CumulativeRetry(async delay =>
            {
                await Task.Delay(delay).ConfigureAwait(false);
                await _managementService.ChangePasswordAsync(
                    user: ElasticConfig.ElasticUser,
                    password: "<ELASTIC_PASSWORD>").ConfigureAwait(false);
            }, errorMsg: "Fehler beim Aendern des Passworts fuer den Benutzer `elastic`").ConfigureAwait(false);

            await Task.Delay(DelayMiddle).ConfigureAwait(false);

            // After the elastic password has changed, the bootstrap client can no longer log in,
            // so a new client with the new password replaces it for all later calls.
            _managementService = _managementServiceFactory.CreateManagementService(
                password: "<ELASTIC_PASSWORD>");

            await Task.Delay(DelayMiddle).ConfigureAwait(false);
            // No retry here: if the kibana_system change fails, the exception ends the setup and
            // watermarks and initial config are not applied.
            await _managementService.ChangePasswordAsync(
                    user: ElasticConfig.KibanaSystemUser,
                    password: "<ELASTIC_PASSWORD>").ConfigureAwait(false);

            await Task.Delay(DelayNormal).ConfigureAwait(false);
            // Failures in the watermark step are logged inside it and do not stop the setup.
            await PutDiskWatermarksAsync().ConfigureAwait(false);

            await Task.Delay(DelayNormal).ConfigureAwait(false);
            await PutInitialConfig().ConfigureAwait(false);
        }

        /// <summary>
        /// Adds inbound TCP allow rules through netsh, one for the Elasticsearch port and one for
        /// the trigger listener port. If either port fails to parse, neither rule is added. Exit
        /// codes are logged only, so a failed netsh call does not stop the setup. Process.Start may
        /// return null, which the null-conditional calls allow for. The second rule is started only
        /// after the first process has exited.
        /// </summary>
        private void PutFirewallRules()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(PutFirewallRules)}()");

            if (!int.TryParse(_elasticSearchPort, out var elasticSearchPort) || !int.TryParse(_triggerListenerPort, out var triggerListenerPort))
            {
                _logger.LogWarning("Ungueltiger Port, Firewallregeln werden nicht angelegt.");
                return;
            }

            using (Process elasticSearchRuleProcess = Process.Start("cmd.exe", $"/c netsh advfirewall firewall add rule name=\"ALVEDOR ElasticSearch ({elasticSearchPort})\" dir=in action=allow localport={elasticSearchPort} protocol=TCP"))
            {
                elasticSearchRuleProcess?.WaitForExit();
                _logger.LogInfo($"Exitcode beim Anlagen der Firewallregel fuer Port {_elasticSearchPort}: {elasticSearchRuleProcess?.ExitCode}");
                using (Process triggerRuleProcess = Process.Start("cmd.exe", $"/c netsh advfirewall firewall add rule name=\"ALVEDOR ElasticSearch Trigger ({triggerListenerPort})\" dir=in action=allow localport={triggerListenerPort} protocol=TCP"))
                {
                    triggerRuleProcess?.WaitForExit();
                    _logger.LogInfo($"Exitcode beim Anlagen der Firewallregel fuer Port {_triggerListenerPort}: {triggerRuleProcess?.ExitCode}");
                }
            }
        }

        /// <summary>
        /// Restarts the service and then applies templates, indices and aliases, all inside one
        /// CumulativeRetry block. A failure anywhere repeats the whole block, including the
        /// restart. Templates are put first so that indices created after them take their settings,
        /// and aliases need the indices to exist. Templates whose version is already present are
        /// skipped on a repeat, because PutIndexTemplateAsync compares versions.
        /// </summary>
        private async Task PutInitialConfig()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(PutInitialConfig)}()");

            await CumulativeRetry(async delay =>
            {
                using var sc = new ServiceController("elasticsearch");
                // A running service is stopped and given a second before starting again; a stopped
                // one is only started.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, _serviceTimeout);
                    await Task.Delay(DelayShort).ConfigureAwait(false);
                }
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, _serviceTimeout);

                await Task.Delay(delay).ConfigureAwait(false);
                await PutIndexTemplatesAsync().ConfigureAwait(false);

                await Task.Delay(DelayMiddle).ConfigureAwait(false);
                await PutIndicesAsync().ConfigureAwait(false);

                await Task.Delay(DelayMiddle).ConfigureAwait(false);
                await PutAliasesAsync().ConfigureAwait(false);

            }, errorMsg: "Fehler beim initalen Konfigurieren von Elasticsearch").ConfigureAwait(false);

        }

        #region Index-Templates

        /// <summary>
        /// Setzt das Index-Template für den angegebenen <paramref name="index"/> in Elasticsearch,
        /// sofern lokal eine neuere Version verfügbar ist.
        /// </summary>
        /// <param name="index">Der Index, für den das Template gesetzt werden soll.</param>
        /// <param name="templateFileName">
        /// Dateiname des Templates, z.B. <c>"Aktivitaeten.json"</c>.
        /// </param>
        /// <returns>
        /// <see langword="true"/>, wenn das Template gesetzt (oder aktualisiert) wurde,
        /// andernfalls <see langword="false"/>.
        /// </returns>
        public async Task<bool> PutIndexTemplateAsync(Index index, string templateFileName)
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(PutIndexTemplateAsync)}({index}, {templateFileName})");

            var templatesFolder = Path.Combine(_elasticSearchServiceDir, "config", "templates");
            var template = File.ReadAllText(Path.Combine(templatesFolder, templateFileName));
            var templateJsonObj = JObject.Parse(template);
            // A template without a top-level "version" counts as version 0. Example: local 5 and
            // remote 4 puts the template, local 5 and remote 5 does not, and a missing remote
            // template (null) is always put. A missing file or invalid JSON throws before
            // Elasticsearch is contacted.
            long versionTemplateLocal = templateJsonObj["version"]?.Value<long>() ?? 0L;

            var versionTemplateRemote = await _indexService.GetTemplateV2VersionAsync(index).ConfigureAwait(false);
            if (versionTemplateRemote == null || versionTemplateLocal > versionTemplateRemote)
            {
                await _indexService.PutTemplateV2Async(index, template).ConfigureAwait(false);
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Does nothing when no watermark settings are found. It builds its own client with the new
        /// elastic password instead of using _managementService, so it works the same wherever it
        /// is called from. Any exception is logged and swallowed.
        /// </summary>
        public async Task PutDiskWatermarksAsync()
        {
            var watermarks = GetDiskWatermarksFromAdditionalSettings();
            if (watermarks == null)
                return;

            try
            {
                var managementService = _managementServiceFactory.CreateManagementService(
                    password: "<ELASTIC_PASSWORD>");

                await managementService.ChangeDiskWatermarksAsync(watermarks).ConfigureAwait(false);
                await Task.Delay(DelayShort).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Watermarks konnten nicht korrekt gesetzt werden.", watermarks);
            }
        }

        /// <summary>
        /// Returns null in three cases, each with its own log entry: the settings string is null or
        /// empty, the JSON cannot be deserialized, or it holds no WatermarkConfig. A JSON literal
        /// "null" deserializes to a null object and takes the third path.
        /// </summary>
        private DtoDiskWatermarkConfig? GetDiskWatermarksFromAdditionalSettings()
        {
            if (string.IsNullOrEmpty(_additionalSettings))
            {
                _logger.LogInfo("Keine AdditionalSettings vorhanden, Updaten der Watermarks wird uebersprungen.");
                return null;
            }

            DtoAdditionalSettings? settings;
            try
            {
                settings = JsonConvert.DeserializeObject<DtoAdditionalSettings>(_additionalSettings);

            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler beim Versuch die AdditionalSettings zu deserialisieren.");
                return null;
            }

            if (settings?.WatermarkConfig == null)
            {
                _logger.LogWarning("AdditionalSettings vorhanden, jedoch keine Einstellungen fuer Watermarks gefunden.");
                return null;
            }

            return settings.WatermarkConfig;
        }

        /// <summary>
        /// The four templates are put one after another, and the first exception stops the rest.
        /// </summary>
        private async Task PutIndexTemplatesAsync()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(PutIndexTemplatesAsync)}()");

            await PutIndexTemplateAsync(Index.Aktivitaeten, "Aktivitaeten.json")
                .ConfigureAwait(false);
            await PutIndexTemplateAsync(Index.Artikel, "Artikel.json")
                .ConfigureAwait(false);
            await PutIndexTemplateAsync(Index.Archiv, "Archiv.json")
                .ConfigureAwait(false);
            await PutIndexTemplateAsync(Index.Adressen, "Adressen.json")
                .ConfigureAwait(false);
        }

        #region Sonstiges

        /// <summary>
        /// Runs the keystore batch file with "add -f --stdin bootstrap.password" and feeds the
        /// value through redirected standard input. The -f flag overwrites an existing entry, so a
        /// second run does not stop at a prompt. The call waits until the tool exits, and its exit
        /// code is not read.
        /// </summary>
        private void SetBootstrapPassword()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(SetBootstrapPassword)}()");

            var filepath = Path.Combine(_elasticSearchServiceDir, "bin", "elasticsearch-keystore.bat");
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo(filepath, "add -f --stdin bootstrap.password")
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            process.Start();
            process.StandardInput.WriteLine("<BOOTSTRAP_PASSWORD>");
            process.StandardInput.Flush();
            process.WaitForExit();
        }

        /// <summary>
        /// All four creations start at once before WhenAll is returned, so they run concurrently. A
        /// failure in any one shows up as a faulted task when the caller awaits it.
        /// </summary>
        private Task PutIndicesAsync()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(PutIndicesAsync)}()");

            var aktsTask = _indexService.CreateIndexAsync(Index.Aktivitaeten);
            var articlesTask = _indexService.CreateIndexAsync(Index.Artikel);
            var archiveTask = _indexService.CreateIndexAsync(Index.Archiv);
            var addrsTask = _indexService.CreateIndexAsync(Index.Adressen);
            return Task.WhenAll(aktsTask, articlesTask, archiveTask, addrsTask);
        }

        private Task PutAliasesAsync()
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(PutAliasesAsync)}()");

            var aktsTask = _indexService.CreateOrUpdateAliasAsync(Index.Aktivitaeten);
            var articlesTask = _indexService.CreateOrUpdateAliasAsync(Index.Artikel);
            var archiveTask = _indexService.CreateOrUpdateAliasAsync(Index.Archiv);
            var addrsTask = _indexService.CreateOrUpdateAliasAsync(Index.Adressen);
            return Task.WhenAll(aktsTask, articlesTask, archiveTask, addrsTask);
        }

        /// <summary>
        /// Calls the function until it succeeds or maxTries failures have occurred, passing the
        /// wait time in milliseconds to the function, which does its own delaying. Trace with
        /// maxTries 3: the first try gets 30000; on failure count becomes 1 and delay 30000; the
        /// second try gets 30000; on failure count becomes 2 and delay 60000; the third try gets
        /// 60000; on its failure count becomes 3 and the exception is rethrown. A maxTries of 1 or
        /// less rethrows after the first failure. A null function returns without any call.
        /// </summary>
        private async Task CumulativeRetry(Func<int, Task> function, string errorMsg, int maxTries = 3)
        {
            _logger.LogTrace($"{nameof(ElasticSearchService)}.{nameof(CumulativeRetry)}({function?.Method?.Name}, {errorMsg}, {maxTries})");
            if (function == null)
                return;
            int delay = DelayLong;
            int count = 0;
            while (true)
            {
                try
                {
                    await function.Invoke(delay).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    // Delay grows linearly as 30000 times the failure count, and the new value is
                    // logged before the limit check, so the last warning shows a delay that is
                    // never used.
                    delay = DelayLong * ++count;
                    _logger.LogWarning(ex, $"{errorMsg}, Retrying: Versuch {count} von {maxTries} mit Delay: {delay}");
                    if (count >= maxTries)
                        throw;
                }
            }
        }
        #endregion
    }
}
