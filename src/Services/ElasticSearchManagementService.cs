/*
 * Keeps a local Elasticsearch, Logstash and Kibana setup in line with deployment packages, and
 * records its connection details in the ALVEDORUser database. CheckAsync asks IVersionService
 * which components changed, downloads each changed package as a zip, and hands it to
 * IDeploymentService while stopping and starting the affected services. It then rebuilds Logstash
 * pipelines and creates indices through ILogstashPipelineService and IIndexService. The
 * initial-deployment flags from the first version checks steer every later step of the same run.
 * After deployment it writes host and trigger port values, switches aliases once reindexing is
 * done, handles an Elasticsearch outage, and cleans up per-database Artikel data and old indices.
 */
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Helper;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Services.Contracts;
using Alvedor.bnNETServiceBasics.IniReader;
using Alvedor.bnNETServiceBasics.Settings.Contracts;
using Alvedor.ElasticSearch.Library.Model.Dto.Documents;
using Alvedor.ElasticSearch.Library.Model.Enums;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;
using Newtonsoft.Json;
using NLog;
using Quartz;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ILogger = ALVEDOR.Logging.ILogger;

namespace bnNETElasticSearchManagementService.Services
{
	internal class ElasticSearchManagementService : IElasticSearchManagementService
	{
		/// <summary>
		/// Negative, so the cutoff passed to RemoveArtikelDeletedRowsOlderThan lies in the past: a
		/// run at noon removes rows older than noon two days earlier.
		/// </summary>
		private const int DeletionOffsetInDays = -2;

		#region fields
		readonly ILogger _logger;
		readonly IDownloadService _downloadService;
		readonly IDeploymentService _deploymentService;
		readonly ILogstashPipelineService _logstashPipelineService;
		readonly ISqlService _sqlService;
		readonly IElasticSearchService _elasticSearchService;
		readonly BnControlIniReader _bnControlIniReader;
		readonly IVersionService _versionService;
		readonly IIndexService _indexService;
		readonly IMandantenService _mandantenService;
		/// <summary>
		/// Plain strings read once in the constructor, so later changes to the settings objects are
		/// not seen by this instance.
		/// </summary>
		readonly string _elasticSearchPort;
		readonly string _triggerListenerPort;
		readonly string _logstashCpuAffinity;
		readonly string _appPath;
		#endregion

		/// <summary>
		/// Stores the collaborators and copies the port, Logstash core and application path values
		/// out of the settings objects.
		/// </summary>
		public ElasticSearchManagementService(ILogger logger,
											  IDownloadService downloadService,
											  IDeploymentService deploymentService,
											  ILogstashPipelineService logstashPipelineService,
											  ISqlService sqlService,
											  IElasticSearchService elasticSearchService,
											  BnControlIniReader bnContrlIniReader,
											  IVersionService versionService,
											  IIndexService indexService,
											  IMandantenService mandantenService,
											  ElasticSearchSettings elasticSearchSettings,
											  IBasicServiceSettings basicServiceSettings)
		{
			_logger = logger;
			_downloadService = downloadService;
			_deploymentService = deploymentService;
			_logstashPipelineService = logstashPipelineService;
			_sqlService = sqlService;
			_elasticSearchService = elasticSearchService;
			_bnControlIniReader = bnContrlIniReader;
			_versionService = versionService;
			_indexService = indexService;
			_mandantenService = mandantenService;
			_elasticSearchPort = elasticSearchSettings.ElasticSearchPort.Value;
			_triggerListenerPort = elasticSearchSettings.TriggerListenerPort.Value;
			_logstashCpuAffinity = elasticSearchSettings.LogstashProcessorCores.Value;
			_appPath = basicServiceSettings.BnWinPath.Value;
		}

		#region methods

		/// <summary>
		/// Runs the update checks in a fixed order. The tools, elasticsearch, logstash and kibana
		/// checks set the initialDeployment flags, and later blocks read those flags, so the later
		/// blocks must stay after those calls.
		/// </summary>
		public async Task CheckAsync()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}()");

			// Without the deployment config no component is checked and none of the later
			// maintenance steps run either.
			if (!_versionService.DeploymentConfigExists())
			{
				_logger.LogWarning("Die Datei ElasticSearchDeploymentConfig.json existiert nicht. Keine Installation oder Update möglich.");

				return;
			}

			// The out values give the version used for the zip name and whether this is the first
			// deployment of tools.
			if (_versionService.VersionChanged("tools", out var versionTools, out var initialDeploymentTools))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: tools");

				var downloadPath = await _downloadService.DownloadFileAsync("tools", BuildZipFilename(versionTools)).ConfigureAwait(false);

				// On a first deployment the services are not stopped before deploying or started
				// after it.
				if (!initialDeploymentTools)
				{
					_deploymentService.TryStopService("logstash");
					_deploymentService.TryStopService("kibana");
				}

				_deploymentService.DeployTools(downloadPath);

				if (!initialDeploymentTools)
				{
					_deploymentService.TryStartService("logstash");
					_deploymentService.TryStartService("kibana");
				}

				_versionService.SetNewLocalVersion("tools");
			}

			// Elasticsearch is stopped even on a first deployment, but it is started again only on
			// an update. A first deployment leaves the later initial configuration to
			// ConfigureInitiallyAsync.
			if (_versionService.VersionChanged("elasticsearch", out var versionElasticsearch, out var initialDeploymentElasticsearch))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: elasticsearch");

				var downloadPath = await _downloadService.DownloadFileAsync("elasticsearch", BuildZipFilename(versionElasticsearch)).ConfigureAwait(false);

				_deploymentService.TryStopService("elasticsearch");

				// The initial flag is passed on so the deployment service can treat a first
				// install differently from an update.
				_deploymentService.DeployElasticSearch(downloadPath, initialDeploymentElasticsearch);

				if (!initialDeploymentElasticsearch)
					_deploymentService.TryStartService("elasticsearch");

				_versionService.SetNewLocalVersion("elasticsearch");
			}

			// Stops Logstash in every case but starts it again only when this is not its first
			// deployment.
			if (_versionService.VersionChanged("logstash", out var versionLogstash, out var initialDeploymentLogstash))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: logstash");

				var downloadPath = await _downloadService.DownloadFileAsync("logstash", BuildZipFilename(versionLogstash)).ConfigureAwait(false);

				_deploymentService.TryStopService("logstash");

				_deploymentService.DeployLogstash(downloadPath);

				if (!initialDeploymentLogstash)
					_deploymentService.TryStartService("logstash");

				_versionService.SetNewLocalVersion("logstash");
			}

			// Same stop, deploy and conditional start pattern as Logstash, applied to Kibana.
			if (_versionService.VersionChanged("kibana", out var versionKibana, out var initialDeploymentKibana))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: kibana");

				var downloadPath = await _downloadService.DownloadFileAsync("kibana", BuildZipFilename(versionKibana)).ConfigureAwait(false);

				_deploymentService.TryStopService("kibana");

				_deploymentService.DeployKibana(downloadPath);

				if (!initialDeploymentKibana)
					_deploymentService.TryStartService("kibana");

				_versionService.SetNewLocalVersion("kibana");
			}

			// The configs package has no initial flag of its own. After the files are filled, each
			// service is restarted only if it was not just deployed for the first time.
			if (_versionService.VersionChanged("configs", out var versionConfigs, out _))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: configs");

				var downloadPath = await _downloadService.DownloadFileAsync("configs", BuildZipFilename(versionConfigs)).ConfigureAwait(false);

				_deploymentService.DeployConfig(downloadPath);

				_deploymentService.FillElasticSearchConfigFiles();
				_deploymentService.FillLogstashConfigFiles();
				_deploymentService.FillKibanaConfigFiles();

				if (!initialDeploymentElasticsearch)
					_deploymentService.TryRestartService("elasticsearch");

				if (!initialDeploymentLogstash)
					_deploymentService.TryRestartService("logstash");

				if (!initialDeploymentKibana)
					_deploymentService.TryRestartService("kibana");

				_versionService.SetNewLocalVersion("configs");
			}

			// After deploying templates they are pushed to a running cluster only when
			// Elasticsearch already existed. On a first install ConfigureInitiallyAsync below
			// takes over.
			if (_versionService.VersionChanged("templates", out var versionTemplates, out _))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: templates");

				var downloadPath = await _downloadService.DownloadFileAsync("templates", BuildZipFilename(versionTemplates)).ConfigureAwait(false);

				_deploymentService.DeployTemplates(downloadPath);

				if (!initialDeploymentElasticsearch)
				{
					// Each PutIndexTemplateAsync result tells whether that template changed. Only
					// changed templates get a new index and a rebuilt pipeline.
					var changedAktivitaetenTemplate = await _elasticSearchService.PutIndexTemplateAsync(Index.Aktivitaeten, "Aktivitaeten.json").ConfigureAwait(false);
					var changedArtikelTemplate = await _elasticSearchService.PutIndexTemplateAsync(Index.Artikel, "Artikel.json").ConfigureAwait(false);
					var changedArchivTemplate = await _elasticSearchService.PutIndexTemplateAsync(Index.Archiv, "Archiv.json").ConfigureAwait(false);
					var changedAdressenTemplate = await _elasticSearchService.PutIndexTemplateAsync(Index.Adressen, "Adressen.json").ConfigureAwait(false);

					// Logstash stays stopped while indices are created and pipelines rewritten,
					// and is started once after all four checks.
					_deploymentService.TryStopService("logstash");

					if (changedAktivitaetenTemplate)
					{
						// CreateIndexAsync returns the new index name, and the pipeline is rebuilt
						// to write into it. The alias is switched to the new index later in
						// CheckReindexAndUpdateAlias.
						var indexNameAktivitaeten = await _indexService.CreateIndexAsync(Index.Aktivitaeten);
						await _logstashPipelineService.RebuildPipelineAktivitaetenAsync(true, indexNameAktivitaeten).ConfigureAwait(false);
					}

					if (changedArtikelTemplate)
					{
						var indexNameArtikel = await _indexService.CreateIndexAsync(Index.Artikel);
						await _logstashPipelineService.RebuildPipelineArtikelAsync(true, indexNameArtikel).ConfigureAwait(false);
					}

					if (changedArchivTemplate)
					{
						var indexNameArchiv = await _indexService.CreateIndexAsync(Index.Archiv);
						await _logstashPipelineService.RebuildPipelineArchivAsync(true, indexNameArchiv).ConfigureAwait(false);
					}

					if (changedAdressenTemplate)
					{
						var indexNameAdressen = await _indexService.CreateIndexAsync(Index.Adressen);
						await _logstashPipelineService.RebuildPipelineAdressenAsync(true, indexNameAdressen).ConfigureAwait(false);
					}

					_deploymentService.TryStartService("logstash");
				}

				_versionService.SetNewLocalVersion("templates");
			}

			// Runs after the templates block, so on a first install the deployed template files
			// already exist when the cluster is configured.
			if (initialDeploymentElasticsearch)
			{
				await _elasticSearchService.ConfigureInitiallyAsync().ConfigureAwait(false);
			}

			// The queries package only affects the Archiv pipeline, which is rebuilt with an empty
			// index name while Logstash is stopped.
			if (_versionService.VersionChanged("queries", out var versionQueries, out _))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: queries");

				var downloadPath = await _downloadService.DownloadFileAsync("queries", BuildZipFilename(versionQueries)).ConfigureAwait(false);

				_deploymentService.DeployQueries(downloadPath);

				if (!initialDeploymentLogstash)
				{
					_deploymentService.TryStopService("logstash");

					// Only an update of the queries means, that we need a new Archiv pipeline file
					await _logstashPipelineService.RebuildPipelineArchivAsync(true, "").ConfigureAwait(false);

					_deploymentService.TryStartService("logstash");
				}

				_versionService.SetNewLocalVersion("queries");
			}

			// New static pipeline files mean every pipeline is rebuilt, each pointing at a freshly
			// created index for its alias.
			if (_versionService.VersionChanged("pipelines", out var versionPipelines, out _))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Version Change detected for: pipelines");

				var pipelinesZipDownloadPath = await _downloadService.DownloadFileAsync("pipelines", BuildZipFilename(versionPipelines)).ConfigureAwait(false);

				_deploymentService.DeployLogstashStaticPipelineFiles(pipelinesZipDownloadPath);

				// On a first Logstash deployment this is skipped, because the block below rebuilds
				// all pipelines anyway.
				if (!initialDeploymentLogstash)
				{
					_deploymentService.TryStopService("logstash");

					var aktivitaetenIndexName = await _indexService.CreateIndexAsync(Index.Aktivitaeten);
					var adressenIndexName = await _indexService.CreateIndexAsync(Index.Adressen);
					var artikelIndexName = await _indexService.CreateIndexAsync(Index.Artikel);
					var archivIndexName = await _indexService.CreateIndexAsync(Index.Archiv);

					await _logstashPipelineService.RebuildPipelinesAsync(true, aktivitaetenIndexName, adressenIndexName, artikelIndexName, archivIndexName).ConfigureAwait(false);

					_deploymentService.TryStartService("logstash");
				}

				_versionService.SetNewLocalVersion("pipelines");
			}

			// The first Logstash deployment gets all four pipelines built with empty index names,
			// whether or not the pipelines package changed.
			if (initialDeploymentLogstash)
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): Initiales Logstash-Deployment erkannt. Baue Pipelines auf...");

				_deploymentService.TryStopService("logstash");

				await _logstashPipelineService.RebuildPipelinesAsync(true, "", "", "", "").ConfigureAwait(false);

				_deploymentService.TryStartService("logstash");
			}

			// The host is written when the stored value is missing, differs from this machine, or
			// Elasticsearch was just installed.
			if ((await ElasticHostNotExistsOrChanged().ConfigureAwait(false)) || initialDeploymentElasticsearch)
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): ElasticHostNotExistsOrChanged: True, InitialDeploymentElasticsearch: {initialDeploymentElasticsearch}");

				await SetElasticHost().ConfigureAwait(false);
			}

			// Same rule for the trigger listener port: missing, different or first install leads
			// to a write.
			if (await TriggerListenerPortNotExistsOrChanged().ConfigureAwait(false) || initialDeploymentElasticsearch)
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAsync)}(): TriggerListenerPortNotExistsOrChanged: True, InitialDeploymentElasticsearch: {initialDeploymentElasticsearch}");

				await SetElasticTriggerListeningPort().ConfigureAwait(false);
			}

			// Checked once per alias on every run, so a reindex started earlier gets its alias
			// switched as soon as it finishes.
			await CheckReindexAndUpdateAlias<DtoAktivitaet>(Index.Aktivitaeten).ConfigureAwait(false);
			await CheckReindexAndUpdateAlias<DtoAdresse>(Index.Adressen).ConfigureAwait(false);
			await CheckReindexAndUpdateAlias<DtoArtikel>(Index.Artikel).ConfigureAwait(false);
			await CheckReindexAndUpdateAlias<DtoArchiv>(Index.Archiv).ConfigureAwait(false);

			// Runs after the alias checks, so those checks still run even if Logstash is stopped
			// here.
			await HandleElasticsearchOutage().ConfigureAwait(false);

			// Connection data for the Artikel cleanup below comes from bnSettings.xml under the
			// application path.
			var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);

			// Old deleted-row entries are removed before the trigger that fills that table is
			// enabled again.
			await RemoveAllObsoleteArtikelDeletedRows(uniqueDbs).ConfigureAwait(false);

			await EnableArtikelDeletedTriggerIfDisabled(uniqueDbs).ConfigureAwait(false);

			// Each alias gets DeleteObsoleteIndicesAsync with the same second argument of 2.
			await _indexService.DeleteObsoleteIndicesAsync(Index.Aktivitaeten, 2).ConfigureAwait(false);
			await _indexService.DeleteObsoleteIndicesAsync(Index.Adressen, 2).ConfigureAwait(false);
			await _indexService.DeleteObsoleteIndicesAsync(Index.Artikel, 2).ConfigureAwait(false);
			await _indexService.DeleteObsoleteIndicesAsync(Index.Archiv, 2).ConfigureAwait(false);
		}

		/// <summary>
		/// Forwards to the deployment service and adds only a trace log.
		/// </summary>
		public void CheckAndUpdateResourceSettings()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAndUpdateResourceSettings)}()");

			_deploymentService.CheckAndUpdateResourceSettingsForServices();
		}

		/// <summary>
		/// Writes the unique database list only when the field is empty or whitespace, so an
		/// existing value is never overwritten. Example: a stored "[]" is left as it is.
		/// </summary>
		public async Task CheckAndUpdateUniqueDbInLogGrunddatenAsync()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAndUpdateUniqueDbInLogGrunddatenAsync)}()");

			// The database name comes from section SQLConnect, key ALVEDORUser of the control ini,
			// with an empty string when the key is missing.
			var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);
			var uniqueDbsSerialized = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticUniqueDbsFeldname).ConfigureAwait(false);

			// The dictionary from bnSettings.xml is stored as JSON text in the same field that was
			// read.
			if (string.IsNullOrWhiteSpace(uniqueDbsSerialized))
			{
				var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);
				uniqueDbsSerialized = JsonConvert.SerializeObject(uniqueDbs);
				await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticUniqueDbsFeldname, uniqueDbsSerialized).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Each of the four indexing target fields is filled independently. Only empty or
		/// whitespace fields get the target the Logstash pipeline service currently reports.
		/// </summary>
		public async Task CheckAndUpdateIndexingTargetsInLogGrunddatenAsync()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAndUpdateIndexingTargetsInLogGrunddatenAsync)}()");

			var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);

			var indexingTargetAdressen = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetAdressenFeldname).ConfigureAwait(false);
			var indexingTargetAktivitaeten = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetAktivitaetenFeldname).ConfigureAwait(false);
			var indexingTargetArchiv = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetArchivFeldname).ConfigureAwait(false);
			var indexingTargetArtikel = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetArtikelFeldname).ConfigureAwait(false);

			if (string.IsNullOrWhiteSpace(indexingTargetAdressen))
			{
				var target = _logstashPipelineService.GetIndexingTarget(Index.Adressen);
				await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetAdressenFeldname, target).ConfigureAwait(false);
			}

			if (string.IsNullOrWhiteSpace(indexingTargetAktivitaeten))
			{
				var target = _logstashPipelineService.GetIndexingTarget(Index.Aktivitaeten);
				await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetAktivitaetenFeldname, target).ConfigureAwait(false);
			}

			if (string.IsNullOrWhiteSpace(indexingTargetArchiv))
			{
				var target = _logstashPipelineService.GetIndexingTarget(Index.Archiv);
				await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetArchivFeldname, target).ConfigureAwait(false);
			}

			if (string.IsNullOrWhiteSpace(indexingTargetArtikel))
			{
				var target = _logstashPipelineService.GetIndexingTarget(Index.Artikel);
				await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticIndexingTargetArtikelFeldname, target).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Watermarks are pushed only when the Elasticsearch service is running. Otherwise a
		/// warning is logged and nothing is sent.
		/// </summary>
		public async Task CheckAndUpdateWatermarksAsync()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(CheckAndUpdateWatermarksAsync)}()");

			var serviceRunning = _deploymentService.ServiceRunning("elasticsearch");

			if (!serviceRunning)
			{
				_logger.LogWarning("Elasticsearch-Service is not running. Cannot check and update watermarks.");

				return;
			}

			await _elasticSearchService.PutDiskWatermarksAsync().ConfigureAwait(false);
		}

		#endregion

		#region private methods

		/// <summary>
		/// Acts only when Elasticsearch is down and Logstash is up. If both are down, or
		/// Elasticsearch is up, nothing happens.
		/// </summary>
		private async Task HandleElasticsearchOutage()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(HandleElasticsearchOutage)}()");

			// detect Outage
			var serviceRunning = _deploymentService.ServiceRunning("elasticsearch");
			if (!serviceRunning)
			{
				var logstashServiceRunning = _deploymentService.ServiceRunning("logstash");
				if (logstashServiceRunning)
				{
					_logger.LogDebug("Elasticsearch-Service not running, waiting 10s");
					// The 10 second wait gives a briefly restarting Elasticsearch a chance to come
					// back before Logstash is stopped.
					await Task.Delay(10000).ConfigureAwait(false);

					var serviceRunningAfterWaiting = _deploymentService.ServiceRunning("elasticsearch");
					if (serviceRunningAfterWaiting)
					{
						_logger.LogDebug("Elasticsearch-Service alive again after 10s");
						return;
					}
					else
					{
						_logger.LogDebug("Elasticsearch-Service still not running afer 10s, therefore also terminating Logstash...");
						// Logstash is only stopped here. Nothing in this class starts it again
						// when Elasticsearch recovers, apart from later deployment steps that call
						// TryStartService.
						_deploymentService.TryStopService("logstash");
					}
				}
			}
		}

		/// <summary>
		/// When a pending reindex for the alias is complete, the alias is moved. Only Artikel has a
		/// second path that can also move the alias while documents without a Mandant assignment
		/// remain.
		/// </summary>
		private async Task CheckReindexAndUpdateAlias<TDocument>(Index aliasName) where TDocument : DtoDocument
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(CheckReindexAndUpdateAlias)}({aliasName})");

			if (await _indexService.IsPendingReindexCompleteAsync<TDocument>(aliasName).ConfigureAwait(false))
			{
				_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckReindexAndUpdateAlias)}: PendingReindexComplete for Index: {aliasName}");

				await _indexService.CreateOrUpdateAliasAsync(aliasName).ConfigureAwait(false);
			}
			else
			{
				// For aliases other than Artikel an incomplete reindex ends the check here.
				if (aliasName == Index.Artikel)
				{
					_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckReindexAndUpdateAlias)}: No PendingReindexComplete for {aliasName}. Checking for invalid documents.");

					var countInvalidDocuments = await _indexService.CountInvalidDocumentsAsync<TDocument>(aliasName).ConfigureAwait(false);

					if (countInvalidDocuments > 0)
					{
						_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckReindexAndUpdateAlias)}: {countInvalidDocuments} ungueltige Datensaetze ohne Mandanten-Zuordnung gefunden fuer Index: {aliasName}");

						var currentGesamtCount = await _indexService.CountAsync<TDocument>(aliasName).ConfigureAwait(false);
						// The alias is only considered when valid documents exist. Example: 100
						// total and 30 invalid gives true with 70 valid, while 30 total and 30
						// invalid gives false.
						var checkSearchOrIndexTarget = currentGesamtCount > countInvalidDocuments;

						// The second check passes the valid count, total minus invalid, and a one
						// day age to IsNonSearchIndexOlderThanAsync.
						if (checkSearchOrIndexTarget)
							checkSearchOrIndexTarget = await _indexService.IsNonSearchIndexOlderThanAsync<TDocument>(aliasName, TimeSpan.FromDays(1), currentGesamtCount - countInvalidDocuments).ConfigureAwait(false);

						// The alias is moved only when both the count check and the age check
						// hold.
						if (checkSearchOrIndexTarget)
						{
							_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckReindexAndUpdateAlias)}: NonSearchTargetIndex {aliasName} is older than one day and has enough documents for the alias to be updated.");

							await _indexService.CreateOrUpdateAliasAsync(aliasName).ConfigureAwait(false);
						}
						else
						{
							_logger.LogDebug($"{nameof(ElasticSearchManagementService)}.{nameof(CheckReindexAndUpdateAlias)}: SearchTarget is either equal to IndexingTarget for {aliasName} or it is still indexing. Alias does not need to be updated.");
						}
					}
				}
			}
		}


		/// <summary>
		/// Returns true when no host is stored or the stored host differs from
		/// Environment.MachineName, compared case-insensitively with the current culture.
		/// </summary>
		private async Task<bool> ElasticHostNotExistsOrChanged()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(ElasticHostNotExistsOrChanged)}()");

			var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);
			var server = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticHostFeldname).ConfigureAwait(false);

			return string.IsNullOrEmpty(server) || !string.Equals(server, Environment.MachineName, StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// A null configured port is replaced by ElasticConfig.TriggerListenerDefaultPort before
		/// comparing, and a missing stored value counts as changed.
		/// </summary>
		private async Task<bool> TriggerListenerPortNotExistsOrChanged()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(TriggerListenerPortNotExistsOrChanged)}()");

			var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);
			var triggerListenerPort = await _sqlService.ReadLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.TriggerListenerPortFeldname).ConfigureAwait(false);

			return string.IsNullOrEmpty(triggerListenerPort) || !string.Equals(triggerListenerPort, _triggerListenerPort ?? ElasticConfig.TriggerListenerDefaultPort, StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Stores this machine name, or ElasticConfig.ElasticHost if the name is empty, together
		/// with the configured Elasticsearch port. The last two arguments are passed as empty
		/// strings.
		/// </summary>
		private async Task SetElasticHost()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(SetElasticHost)}()");

			var hostname = Environment.MachineName;
			var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);

			await _sqlService.WriteConfigToDatabaseAsync(alvedorUserDb, string.IsNullOrEmpty(hostname) ? ElasticConfig.ElasticHost : hostname, _elasticSearchPort, "", "").ConfigureAwait(false);
		}

		/// <summary>
		/// Writes the configured trigger listener port, or the default port when the setting is
		/// null or empty.
		/// </summary>
		private async Task SetElasticTriggerListeningPort()
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(SetElasticTriggerListeningPort)}()");

			var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);

			await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.TriggerListenerPortFeldname, string.IsNullOrEmpty(_triggerListenerPort) ? ElasticConfig.TriggerListenerDefaultPort : _triggerListenerPort).ConfigureAwait(false);
		}

		/// <summary>
		/// Goes through each Artikel-group connection in uniqueDbs and enables the Artikel deleted
		/// trigger only where the database reports it as disabled.
		/// </summary>
		private async Task EnableArtikelDeletedTriggerIfDisabled(Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs)
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(EnableArtikelDeletedTriggerIfDisabled)}()");

			foreach (var dbStringArt in uniqueDbs.GetByDbGruppe(DBGruppe.Artikel))
			{
				var triggerDisabled = await _sqlService.ArtikelDeletedTriggerDisabledAsync(dbStringArt.AsAlvedorConnectionString).ConfigureAwait(false);

				if (triggerDisabled)
					await _sqlService.EnableArtikelDeletedTriggerAsync(dbStringArt.AsAlvedorConnectionString).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// For each Artikel-group connection, deletes Artikel deleted rows older than
		/// DeletionOffsetInDays relative to the local time of this call.
		/// </summary>
		private async Task RemoveAllObsoleteArtikelDeletedRows(Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs)
		{
			_logger.LogTrace($"{nameof(ElasticSearchManagementService)}.{nameof(RemoveAllObsoleteArtikelDeletedRows)}()");

			foreach (var dbStringArt in uniqueDbs.GetByDbGruppe(DBGruppe.Artikel))
			{
				await _sqlService.RemoveArtikelDeletedRowsOlderThan(dbStringArt.AsAlvedorConnectionString, DateTime.Now.AddDays(DeletionOffsetInDays)).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Example: version "1.2.3" gives "Version_1.2.3.zip". A null version gives "Version_.zip",
		/// since string concatenation treats null as empty.
		/// </summary>
		private string BuildZipFilename(string version)
		{
			return "Version_" + version + ".zip";
		}

		#endregion
	}
}
