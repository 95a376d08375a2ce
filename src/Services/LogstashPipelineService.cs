/*
 * Generates Logstash pipeline configuration on disk for the aktivitaeten, adressen, artikel and
 * archiv indices, using the unique SQL Server databases loaded from bnSettings.xml by the
 * Mandanten service, and stores those databases and each index target in log fields through the
 * SQL service. A rebuild first reads the current target from the existing add/output.conf, then
 * loads the databases, writes them and the target to the database, and calls PutPipeline for each
 * add or delete folder. PutPipeline clears the folder and registers the pipeline in pipelines.yml
 * when it is absent. It then builds input.conf, filter.mandanten.conf and output.conf by writing a
 * start block, letting index-specific delegates append blocks per database, and appending an end
 * block. The nightly delete pipelines for aktivitaeten and adressen are filled from fixed
 * templates instead. pipelines.yml is shared by every pipeline, and only the full rebuild empties
 * it first.
 */
using bnNETElasticSearchManagementService.Comparer;
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Config.Logstash;
using bnNETElasticSearchManagementService.Config.Logstash.Adressen;
using bnNETElasticSearchManagementService.Config.Logstash.Aktivitaeten;
using bnNETElasticSearchManagementService.Config.Logstash.Archiv;
using bnNETElasticSearchManagementService.Config.Logstash.Artikel;
using bnNETElasticSearchManagementService.Helper;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Services.Contracts;
using Alvedor.bnNETServiceBasics.IniReader;
using Alvedor.bnNETServiceBasics.Settings.Contracts;
using Alvedor.ElasticSearch.Library.Model.Enums;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;
using ALVEDOR.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services
{
    /// <summary>
    /// Holds no mutable state beyond the files it writes, so every method works from the paths and
    /// patterns fixed in the constructor plus what is currently on disk.
    /// </summary>
    internal class LogstashPipelineService : ILogstashPipelineService
    {
        /// <summary>
        /// Fills the third slot of the JDBC URL pattern only when the DTO's IntegratedSecurity flag
        /// is set; otherwise that slot is empty and the URL ends after
        /// trustServerCertificate=true;.
        /// </summary>
        private const string IntegratedSecurityOn = "integratedSecurity=true;";
        /// <summary>
        /// Slots are {0} server, {1} database name and {2} the optional integrated-security suffix,
        /// filled by BuildSqlConnectionString for every input and delete filter block.
        /// </summary>
        private const string SqlServerConnectionStringDatabasePattern = "jdbc:sqlserver://{0};databasename={1};trustServerCertificate=true;{2}";
        /// <summary>
        /// Glob matched in the index folder, which is the parent of the add and delete folders,
        /// when PutPipeline detects a changed index target.
        /// </summary>
        private const string JdbcLastRunFilesPattern = ".logstash_jdbc_last_run_*";

        private const string DefaultSchedulerAktivitaeten = "*/5 6-19 * * *";
        private const string DefaultSchedulerAdressen = "*/2 6-19 * * *";
        private const string DefaultSchedulerArchiv = "*/15 6-19 * * *";
        private const string DefaultSchedulerArtikel = "*/30 6-19 * * *";
        /// <summary>
        /// Fixed schedule for the nightly delete pipelines, not configurable: every 15 minutes
        /// during hours 3 and 4, UTC. It fills slot {4} of the nightly input.conf template.
        /// </summary>
        private const string SchedulerDeleteTemplate = "*/15 3-4 * * * UTC";

        /// <summary>
        /// Padding element appended to single-entry Katalog lists in
        /// ArtikelAddMandantenFilterWriter.
        /// </summary>
        private const string DummyKatalog = "_____";

        /// <summary>
        /// Used only when the archiv add pipeline is registered, as slot {1} of its pipelines.yml
        /// entry.
        /// </summary>
        private readonly string _logstashQueuePath;
        /// <summary>
        /// Port placed in slot {3} of every output.conf and of the nightly delete input and output
        /// templates.
        /// </summary>
        private readonly string _elasticSearchPort;

        private readonly ILogger _logger;
        private readonly IMandantenService _mandantenService;
        private readonly ISqlService _sqlService;
        private readonly BnControlIniReader _bnControlIniReader;
        /// <summary>
        /// Equality used by Distinct in the archiv Mandanten filter and in
        /// GetKorrespondierendeBnwinsDbs.
        /// </summary>
        private readonly UniqueDbComparer _uniqueDbComparer;

        /// <summary>
        /// Folder from which bnSettings.xml is read on every rebuild.
        /// </summary>
        private readonly string _appPath;

        private readonly string _logstashDirectory;
        private readonly string _pipelinesPath;

        private readonly string _artikelAddPath;
        private readonly string _artikelDeletePath;

        private readonly string _archivAddPath;
        private readonly string _archivDeletePath;

        private readonly string _adressenAddPath;
        private readonly string _adressenDeletePath;

        private readonly string _aktivitaetenAddPath;
        private readonly string _aktivitaetenDeletePath;

        /// <summary>
        /// Shared registry that every pipeline writer appends to; ResetPipelines truncates it and
        /// PipelineExists searches it.
        /// </summary>
        private readonly string _pipelinesYamlPath;

        /// <summary>
        /// Resolved once in the constructor, so these patterns stay fixed for the lifetime of the
        /// instance.
        /// </summary>
        private readonly string _aktivitaetenSchedulerPattern;
        private readonly string _adressenSchedulerPattern;
        private readonly string _archivSchedulerPattern;
        private readonly string _artikelSchedulerPattern;

        /// <summary>
        /// Only computes paths and schedule patterns; it touches no files, so missing directories
        /// or templates surface only when a rebuild runs.
        /// </summary>
        public LogstashPipelineService(ElasticSearchSettings elasticSearchSettings, ILogger logger, IMandantenService mandantenService, IBasicServiceSettings basicServiceSettings,
                DtoElasticSearchDirectoryContainer elasticSearchDirectoryContainer, UniqueDbComparer uniqueDbComparer, BnControlIniReader bnControlIniReader, ISqlService sqlService) {
            _logstashQueuePath = elasticSearchSettings.LogstashQueuePath.Value;
            _elasticSearchPort = elasticSearchSettings.ElasticSearchPort.Value;

            _logger = logger;
            _mandantenService = mandantenService;
            _sqlService = sqlService;
            _bnControlIniReader = bnControlIniReader;
            _uniqueDbComparer = uniqueDbComparer;

            _appPath = basicServiceSettings.BnWinPath.Value;

            // With ElasticSearchDirectory C:\es, the artikel add folder becomes
            // C:\es\logstash\pipelines\artikel\add and the registry
            // C:\es\logstash\config\pipelines.yml.
            var elasticSearchPath = elasticSearchDirectoryContainer.ElasticSearchDirectory;
            _logstashDirectory = Path.Combine(elasticSearchPath, "logstash");
            _pipelinesPath = Path.Combine(_logstashDirectory, "pipelines");

            var basePipelineArtikelPath = Path.Combine(_pipelinesPath, "artikel");
            _artikelAddPath = Path.Combine(basePipelineArtikelPath, "add");
            _artikelDeletePath = Path.Combine(basePipelineArtikelPath, "delete");

            var basePipelineArchivPath = Path.Combine(_pipelinesPath, "archiv");
            _archivAddPath = Path.Combine(basePipelineArchivPath, "add");
            _archivDeletePath = Path.Combine(basePipelineArchivPath, "delete");
            
            var basePipelineAdressenPath = Path.Combine(_pipelinesPath, "adressen");
            _adressenAddPath = Path.Combine(basePipelineAdressenPath, "add");
            _adressenDeletePath = Path.Combine(basePipelineAdressenPath, "delete");

            var basePipelineAktivitaetenPath = Path.Combine(_pipelinesPath, "aktivitaeten");
            _aktivitaetenAddPath = Path.Combine(basePipelineAktivitaetenPath, "add");
            _aktivitaetenDeletePath = Path.Combine(basePipelineAktivitaetenPath, "delete");

            _pipelinesYamlPath = Path.Combine(_logstashDirectory, "config", "pipelines.yml");

            _aktivitaetenSchedulerPattern = string.IsNullOrWhiteSpace(elasticSearchSettings.SchedulerAktivitaeten.Value) ? DefaultSchedulerAktivitaeten : elasticSearchSettings.SchedulerAktivitaeten.Value;
            _adressenSchedulerPattern = string.IsNullOrWhiteSpace(elasticSearchSettings.SchedulerAdressen.Value) ? DefaultSchedulerAdressen : elasticSearchSettings.SchedulerAdressen.Value;
            _archivSchedulerPattern = string.IsNullOrWhiteSpace(elasticSearchSettings.SchedulerArchiv.Value) ? DefaultSchedulerArchiv : elasticSearchSettings.SchedulerArchiv.Value;
            _artikelSchedulerPattern = string.IsNullOrWhiteSpace(elasticSearchSettings.SchedulerArtikel.Value) ? DefaultSchedulerArtikel : elasticSearchSettings.SchedulerArtikel.Value;
        }

        /// <summary>
        /// Rebuilds all six index pipelines and both nightly delete pipelines. Index names passed
        /// in override the targets currently written in each add/output.conf.
        /// </summary>
        public async Task RebuildPipelinesAsync(bool scheduler = true, string aktivitaetenIndexName = "", string adressenIndexName = "", string artikelIndexName = "", string archivIndexName = "") {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(RebuildPipelinesAsync)}({scheduler}, {aktivitaetenIndexName}, {adressenIndexName}, {artikelIndexName}, {archivIndexName})");

            // Empties pipelines.yml so that it holds only the entries written in this run. Because
            // the file then exists but is empty, PipelineExists returns false for each name until
            // that pipeline's writer appends it.
            ResetPipelines();

            // Each target must be read here, before PutPipeline overwrites output.conf. When no
            // output.conf exists yet the name stays empty, and PutPipeline then writes the alias
            // name itself.
            if (string.IsNullOrEmpty(aktivitaetenIndexName))
                aktivitaetenIndexName = GetIndexingTarget(Index.Aktivitaeten);
            if (string.IsNullOrEmpty(adressenIndexName))
                adressenIndexName = GetIndexingTarget(Index.Adressen);
            if (string.IsNullOrEmpty(artikelIndexName))
                artikelIndexName = GetIndexingTarget(Index.Artikel);
            if (string.IsNullOrEmpty(archivIndexName))
                archivIndexName = GetIndexingTarget(Index.Archiv);

            // Loaded once and shared by every PutPipeline call below, so all pipelines see the
            // same database set.
            var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);
            await WriteUniqueDbsToLogGrunddaten(uniqueDbs).ConfigureAwait(false);
            // The stored target falls back to the alias name exactly as PutPipeline's output does,
            // so with no prior output.conf both the log field and output.conf say "aktivitaeten".
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetAktivitaetenFeldname, string.IsNullOrEmpty(aktivitaetenIndexName) ? "aktivitaeten" : aktivitaetenIndexName).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetAdressenFeldname, string.IsNullOrEmpty(adressenIndexName) ? "adressen" : adressenIndexName).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetArtikelFeldname, string.IsNullOrEmpty(artikelIndexName) ? "artikel" : artikelIndexName).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetArchivFeldname, string.IsNullOrEmpty(archivIndexName) ? "archiv" : archivIndexName).ConfigureAwait(false);

            // Add pipelines honour the scheduler flag; with false, the schedule slot of each input
            // block is formatted as an empty string.
            PutPipeline(_aktivitaetenAddPath, "aktivitaeten", "add", uniqueDbs,
                             AktivitaetenAddPipelineWriter,
                             AktivitaetenAddInputWriter,
                             AktivitaetenAddMandantenFilterWriter,
                             AktivitaetenAddOutputWriter,
                             scheduler, aktivitaetenIndexName);
            // Aktivitaeten and adressen get the static nightly delete pipeline rather than a
            // database-driven one.
            PutNightlyDeletePipeline(_aktivitaetenDeletePath, "aktivitaeten");

            PutPipeline(_adressenAddPath, "adressen", "add", uniqueDbs,
                             AdressenAddPipelineWriter,
                             AdressenAddInputWriter,
                             AdressenAddMandantenFilterWriter,
                             AdressenAddOutputWriter,
                             scheduler, adressenIndexName);
            
            PutNightlyDeletePipeline(_adressenDeletePath, "adressen");

            PutPipeline(_artikelAddPath, "artikel", "add", uniqueDbs,
                             ArtikelAddPipelineWriter,
                             ArtikelAddInputWriter,
                             ArtikelAddMandantenFilterWriter,
                             ArtikelAddOutputWriter,
                             scheduler, artikelIndexName);

            // The delete call runs after the add call has already written the new target to
            // artikel/add/output.conf, so its own GetIndexingTarget comparison matches and no
            // second jdbc cleanup happens. The add call has already cleared the shared artikel
            // folder.
            PutPipeline(_artikelDeletePath, "artikel", "delete", uniqueDbs,
                             ArtikelDeletePipelineWriter,
                             ArtikelDeleteInputWriter,
                             ArtikelDeleteMandantenFilterWriter,
                             ArtikelDeleteOutputWriter,
                             true, artikelIndexName);
            
            PutPipeline(_archivAddPath, "archiv", "add", uniqueDbs,
                             ArchivAddPipelineWriter,
                             ArchivAddInputWriter,
                             ArchivAddMandantenFilterWriter,
                             ArchivAddOutputWriter,
                             scheduler, archivIndexName);
            
            // With no Mandanten filter delegate, filter.mandanten.conf still gets written, holding
            // only the start and end blocks.
            PutPipeline(_archivDeletePath, "archiv", "delete", uniqueDbs,
                             ArchivDeletePipelineWriter,
                             ArchivDeleteInputWriter,
                             null,
                             ArchivDeleteOutputWriter,
                             true, archivIndexName);
        }

        /// <summary>
        /// Single-index rebuild; unlike the full rebuild it does not truncate pipelines.yml, so an
        /// existing entry is kept and PipelineExists prevents a duplicate.
        /// </summary>
        public async Task RebuildPipelineAktivitaetenAsync(bool scheduler = true, string indexName = "") {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(RebuildPipelineAktivitaetenAsync)}({scheduler}, {indexName})");

            if (string.IsNullOrEmpty(indexName))
                indexName = GetIndexingTarget(Index.Aktivitaeten);

            // The full database set is loaded and stored even though only the
            // aktivitaetenmanagement group is used below.
            var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);
            await WriteUniqueDbsToLogGrunddaten(uniqueDbs).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetAktivitaetenFeldname, string.IsNullOrEmpty(indexName) ? "aktivitaeten" : indexName).ConfigureAwait(false);

            PutPipeline(_aktivitaetenAddPath, "aktivitaeten", "add", uniqueDbs,
                             AktivitaetenAddPipelineWriter,
                             AktivitaetenAddInputWriter,
                             AktivitaetenAddMandantenFilterWriter,
                             AktivitaetenAddOutputWriter,
                             scheduler, indexName);
            // Recreated on every aktivitaeten rebuild, deleting and refilling the delete folder
            // from the templates.
            PutNightlyDeletePipeline(_aktivitaetenDeletePath, "aktivitaeten");
        }

        /// <summary>
        /// Same sequence as the aktivitaeten rebuild, using the adressen group, schedule pattern
        /// and log field.
        /// </summary>
        public async Task RebuildPipelineAdressenAsync(bool scheduler = true, string indexName = "") {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(RebuildPipelineAdressenAsync)}({scheduler}, {indexName})");

            if (string.IsNullOrEmpty(indexName))
                indexName = GetIndexingTarget(Index.Adressen);

            var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);
            await WriteUniqueDbsToLogGrunddaten(uniqueDbs).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetAdressenFeldname, string.IsNullOrEmpty(indexName) ? "adressen" : indexName).ConfigureAwait(false);

            PutPipeline(_adressenAddPath, "adressen", "add", uniqueDbs,
                             AdressenAddPipelineWriter,
                             AdressenAddInputWriter,
                             AdressenAddMandantenFilterWriter,
                             AdressenAddOutputWriter,
                             scheduler, indexName);

            PutNightlyDeletePipeline(_adressenDeletePath, "adressen");
        }

        /// <summary>
        /// Rebuilds artikel add and artikel delete; the delete pipeline always runs with a
        /// schedule, regardless of the flag.
        /// </summary>
        public async Task RebuildPipelineArtikelAsync(bool scheduler = true, string indexName = "") {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(RebuildPipelineArtikelAsync)}({scheduler}, {indexName})");

            if (string.IsNullOrEmpty(indexName))
                indexName = GetIndexingTarget(Index.Artikel);

            var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);
            await WriteUniqueDbsToLogGrunddaten(uniqueDbs).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetArtikelFeldname, string.IsNullOrEmpty(indexName) ? "artikel" : indexName).ConfigureAwait(false);

            PutPipeline(_artikelAddPath, "artikel", "add", uniqueDbs,
                             ArtikelAddPipelineWriter,
                             ArtikelAddInputWriter,
                             ArtikelAddMandantenFilterWriter,
                             ArtikelAddOutputWriter,
                             scheduler, indexName);

            PutPipeline(_artikelDeletePath, "artikel", "delete", uniqueDbs,
                             ArtikelDeletePipelineWriter,
                             ArtikelDeleteInputWriter,
                             ArtikelDeleteMandantenFilterWriter,
                             ArtikelDeleteOutputWriter,
                             true, indexName);
        }

        /// <summary>
        /// Rebuilds archiv add and archiv delete; the add input also regenerates the per-database
        /// OCR query files.
        /// </summary>
        public async Task RebuildPipelineArchivAsync(bool scheduler = true, string indexName = "") {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(RebuildPipelineArchivAsync)}({scheduler}, {indexName})");

            if (string.IsNullOrEmpty(indexName))
                indexName = GetIndexingTarget(Index.Archiv);

            var uniqueDbs = await _mandantenService.GetUniqueDbsAsync(Path.Combine(_appPath, "bnSettings.xml")).ConfigureAwait(false);
            await WriteUniqueDbsToLogGrunddaten(uniqueDbs).ConfigureAwait(false);
            await WriteIndexingTargetToLogGrunddaten(ElasticConfig.ElasticIndexingTargetArchivFeldname, string.IsNullOrEmpty(indexName) ? "archiv" : indexName).ConfigureAwait(false);

            PutPipeline(_archivAddPath, "archiv", "add", uniqueDbs,
                             ArchivAddPipelineWriter,
                             ArchivAddInputWriter,
                             ArchivAddMandantenFilterWriter,
                             ArchivAddOutputWriter,
                             scheduler, indexName);

            // As in the full rebuild, archiv delete has no Mandanten filter blocks.
            PutPipeline(_archivDeletePath, "archiv", "delete", uniqueDbs,
                             ArchivDeletePipelineWriter,
                             ArchivDeleteInputWriter,
                             null,
                             ArchivDeleteOutputWriter,
                             true, indexName);
        }

        /// <summary>
        /// Touches no database; it only recreates the two nightly delete pipelines. Their templates
        /// must exist under pipelines/_templates/nightly_delete.
        /// </summary>
        public void FillAndCopyStaticPipelineTemplates() {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(FillAndCopyStaticPipelineTemplates)}()");

            // copy static aktivitaeten templates
            PutNightlyDeletePipeline(_aktivitaetenDeletePath, "aktivitaeten");
            
            // copy static adressen templates
            PutNightlyDeletePipeline(_adressenDeletePath, "adressen");
        }

        /// <summary>
        /// Returns the current index target for an alias by reading its add/output.conf. It returns
        /// an empty string for an unmapped enum value, a missing file, no line starting with
        /// "index", or no quote on that line.
        /// </summary>
        public string GetIndexingTarget(Index aliasName) {
            var path = aliasName switch
            {
                Index.Aktivitaeten => Path.Combine(_aktivitaetenAddPath, "output.conf"),
                Index.Adressen => Path.Combine(_adressenAddPath, "output.conf"),
                Index.Artikel => Path.Combine(_artikelAddPath, "output.conf"),
                Index.Archiv => Path.Combine(_archivAddPath, "output.conf"),
                _ => string.Empty,
            };

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return string.Empty;

            var lines = File.ReadAllLines(path);
            // Prefix test on the trimmed line, so the first line beginning with "index", whatever
            // follows, is chosen.
            var indexLine = lines.FirstOrDefault(l => l.Trim().StartsWith("index"));
            if (string.IsNullOrEmpty(indexLine) || indexLine.IndexOf('"') == -1)
                return string.Empty;

            indexLine = indexLine.Trim();
            var beginningIndex = indexLine.IndexOf('"') + 1;
            // Takes everything after the first quote and drops the last character: for index =>
            // "artikel_2" the quote sits at 9, so Substring(10, 20 - 10 - 1) returns artikel_2.
            return indexLine.Substring(beginningIndex, indexLine.Length - beginningIndex - 1);
        }

        #region Write Pipeline

        /// <summary>
        /// Registration writers run only when PutPipeline finds the pipeline name missing from
        /// pipelines.yml.
        /// </summary>
        private void AktivitaetenAddPipelineWriter() {
            StandardPipelineWriter(AktivitaetenAdd.Pipeline);
        }

        /// <summary>
        /// Writes two input blocks for each aktivitaetenmanagement database: all regular blocks
        /// first, then all nightly blocks. Every regular block gets the same schedule derived from
        /// one pattern.
        /// </summary>
        private void AktivitaetenAddInputWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler = false) {
            var uniqueConnectionStringsAktivitaetenmanagement = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.aktivitaetenmanagement));

            // Each block receives the escaped Logstash directory, the JDBC URL, the cleaned
            // database name, the schedule and the credentials of that database, in template slot
            // order {0} to {5}.
            foreach (var uniqueDbConnectionString in uniqueConnectionStringsAktivitaetenmanagement) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(AktivitaetenAdd.Input, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, scheduler ? SchedulingHelper.GenerateScheduler(_aktivitaetenSchedulerPattern) : "", uniqueDbConnectionString.User, uniqueDbConnectionString.Password));
            }

            // Nightly blocks take no schedule slot, so credentials move up to {3} and {4}.
            foreach (var uniqueDbConnectionString in uniqueConnectionStringsAktivitaetenmanagement) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                        string.Format(AktivitaetenAdd.InputNightly, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, uniqueDbConnectionString.User, uniqueDbConnectionString.Password));
            }
        }

        /// <summary>
        /// One filter block per database maps its cleaned name to the quoted list of its Mandaten,
        /// e.g. Mandaten [A, B] gives "A","B".
        /// </summary>
        private void AktivitaetenAddMandantenFilterWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs) {
            var uniqueConnectionStringsAktivitaetenmanagement = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.aktivitaetenmanagement));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsAktivitaetenmanagement) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(AktivitaetenAdd.FilterMandanten, uniqueDbConnectionString.AsCleanDbString, BuildArrayString(uniqueDbConnectionString.Mandaten)));
            }
        }

        /// <summary>
        /// Output and registration writers for each index are thin wrappers over
        /// StandardOutputWriter and StandardPipelineWriter with that index's templates.
        /// </summary>
        private void AktivitaetenAddOutputWriter(string pipelineDirPath, string indexName) {
            StandardOutputWriter(pipelineDirPath, indexName, AktivitaetenAdd.Output);
        }

        private void AdressenAddPipelineWriter() {
            StandardPipelineWriter(AdressenAdd.Pipeline);
        }

        /// <summary>
        /// Same two-pass layout as the aktivitaeten input, over the adressen group and schedule
        /// pattern.
        /// </summary>
        private void AdressenAddInputWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler = false) {
            var uniqueConnectionStringsAdressmanagement = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.adressen));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsAdressmanagement) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(AdressenAdd.Input, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, scheduler ? SchedulingHelper.GenerateScheduler(_adressenSchedulerPattern) : "", uniqueDbConnectionString.User, uniqueDbConnectionString.Password));
            }

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsAdressmanagement) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                        string.Format(AdressenAdd.InputNightly, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, uniqueDbConnectionString.User, uniqueDbConnectionString.Password));
            }
        }

        /// <summary>
        /// One filter block per adressen database with its quoted Mandaten list.
        /// </summary>
        private void AdressenAddMandantenFilterWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs) {
            var uniqueConnectionStringsAdressmanagement = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.adressen));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsAdressmanagement) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(AdressenAdd.FilterMandanten, uniqueDbConnectionString.AsCleanDbString, BuildArrayString(uniqueDbConnectionString.Mandaten)));
            }
        }

        private void AdressenAddOutputWriter(string pipelineDirPath, string indexName) {
            StandardOutputWriter(pipelineDirPath, indexName, AdressenAdd.Output);
        }

        private void ArtikelAddPipelineWriter() {
            StandardPipelineWriter(ArtikelAdd.Pipeline);
        }

        /// <summary>
        /// Writes one block per artikel database, each followed by blocks for its corresponding
        /// referenzdaten databases. The corresponding databases are matched by shared Mandanten.
        /// </summary>
        private void ArtikelAddInputWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler = false) {
            var uniqueConnectionStringsArtikel = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.artikel));
            var uniqueConnectionStringsReferenzen = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.referenzdaten));

            // Counts every input block in advance so that each one gets its own schedule: 2
            // artikel DBs, the first matching 1 and the second 2 referenz DBs, give 5. This count
            // must equal the number consumed below, or the schedulers index throws.
            var inputCount = 0;
            uniqueConnectionStringsArtikel.ForEach(ucs => {
                inputCount++;
                var korrespondierendeDbs = GetKorrespondierendeBnwinsDbs(uniqueConnectionStringsReferenzen, ucs);
                inputCount += korrespondierendeDbs.Count(krb => krb != null);
            });
            // All schedules come from the one artikel pattern, asking SchedulingHelper for exactly
            // inputCount entries.
            var schedulers = SchedulingHelper.GenerateSchedulers(_artikelSchedulerPattern, inputCount).ToList();
            
            var currentScheduler = 0;
            // currentScheduler advances only when scheduler is true, so with the flag off the
            // schedules list is built but never read.
            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArtikel) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(ArtikelAdd.Input, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, scheduler ? schedulers[currentScheduler++] : "", uniqueDbConnectionString.User, uniqueDbConnectionString.Password));


                // The same lookup as in the counting pass, with nulls skipped in both places,
                // keeps the consumed count equal to inputCount.
                var korrespondierendeDbs = GetKorrespondierendeBnwinsDbs(uniqueConnectionStringsReferenzen, uniqueDbConnectionString);
                foreach (var korrespondierendeDb in korrespondierendeDbs) {
                    if (korrespondierendeDb is null)
                        continue;

                    File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                        string.Format(ArtikelAdd.InputReferenzen, _logstashDirectory.Escape(), BuildSqlConnectionString(korrespondierendeDb), korrespondierendeDb.AsCleanDbString, scheduler ? schedulers[currentScheduler++] : "", korrespondierendeDb.User, korrespondierendeDb.Password, uniqueDbConnectionString.AsCleanDbString));
                }
            }
        }

        /// <summary>
        /// Writes a begin block, then one block per artikel database carrying all of its Katalog
        /// mappings, then an end block, all into filter.mandanten.conf.
        /// </summary>
        private void ArtikelAddMandantenFilterWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs) {
            var uniqueConnectionStringsArtikel = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.artikel));

            File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                string.Format(ArtikelAdd.FilterMandantenBegin));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArtikel) {
                string kataloge = string.Empty;

                // The padding is added to the list inside the DTO itself; once a list holds two
                // entries the check no longer fires, so repeat runs do not pad again. The
                // serialized copy stored earlier by WriteUniqueDbsToLogGrunddaten does not contain
                // the padding.
                foreach (KeyValuePair<string, List<string>> katalog in uniqueDbConnectionString.Kataloge)
                {
                    // wenn nur ein Katalog im Array vorhanden ist muss ein Dummywert hinzugefuegt werden
                    // Grund: ruby hat ohne Dummy gelesen nur einen String geparst (unabhaengig von Kommas)
                    if (katalog.Value.Count == 1)
                        katalog.Value.Add(DummyKatalog);
                    
                    // For Katalog key K1 with values [x], padded to [x, _____], this appends the
                    // template filled with "K1" and "x","_____".
                    kataloge += string.Format(ArtikelAdd.FilterMandantenKataloge, "\"" + katalog.Key + "\"", BuildArrayString(katalog.Value));
                }

                File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(ArtikelAdd.FilterMandanten, uniqueDbConnectionString.AsCleanDbString, kataloge));
            }

            // The end block closes the structure opened by FilterMandantenBegin, so both must stay
            // paired around the loop.
            File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                string.Format(ArtikelAdd.FilterMandantenEnd));
        }

        private void ArtikelAddOutputWriter(string pipelineDirPath, string indexName) {
            StandardOutputWriter(pipelineDirPath, indexName, ArtikelAdd.Output);
        }

        private void ArtikelDeletePipelineWriter() {
            StandardPipelineWriter(ArtikelDelete.Pipeline);
        }

        /// <summary>
        /// Writes one delete input block per artikel database; its template has no schedule slot.
        /// </summary>
        private void ArtikelDeleteInputWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler = false) {
            var uniqueConnectionStringsArtikel = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.artikel));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArtikel) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(ArtikelDelete.Input, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, uniqueDbConnectionString.User, uniqueDbConnectionString.Password));
            }
        }

        /// <summary>
        /// Unlike the other filters, each artikel delete filter block carries the database's JDBC
        /// URL, Logstash directory and credentials in addition to its cleaned name.
        /// </summary>
        private void ArtikelDeleteMandantenFilterWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs) {
            var uniqueConnectionStringsArtikel = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.artikel));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArtikel) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(ArtikelDelete.FilterMandanten,
                        uniqueDbConnectionString.AsCleanDbString,
                        _logstashDirectory.Escape(),
                        BuildSqlConnectionString(uniqueDbConnectionString),
                        uniqueDbConnectionString.User,
                        uniqueDbConnectionString.Password));
            }
        }

        private void ArtikelDeleteOutputWriter(string pipelineDirPath, string indexName) {
            StandardOutputWriter(pipelineDirPath, indexName, ArtikelDelete.Output);
        }

        /// <summary>
        /// Unlike StandardPipelineWriter, the archiv registration also passes the Logstash queue
        /// path as slot {1}.
        /// </summary>
        private void ArchivAddPipelineWriter() {
            File.AppendAllText(_pipelinesYamlPath, string.Format(ArchivAdd.Pipeline, _logstashDirectory.Escape(), _logstashQueuePath.Escape()));
        }

        /// <summary>
        /// Writes one block per archivdaten database and one per archiv_blobs database, and
        /// regenerates an OCR query file for each archivdaten database.
        /// </summary>
        private void ArchivAddInputWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler = false) {
            var uniqueConnectionStringsArchivdaten = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.archivdaten));
            var uniqueConnectionStringsArchivBlobs = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.archiv_blobs));

            // queries sits at the index level, beside add and delete, so PutPipeline's cleanup of
            // the add folder leaves it intact.
            var queriesPath = Path.Combine(_pipelinesPath, "archiv", "queries");
            if (!Directory.Exists(queriesPath))
                Directory.CreateDirectory(queriesPath);

            // The template must already exist in queries; its {0} is replaced by the raw database
            // name below.
            var ocrTemplate = File.ReadAllText(Path.Combine(queriesPath, "ocr_template.sql"));

            var currentScheduler = 0;
            // One schedule per block, archivdaten first and blobs after, in the same order as they
            // are consumed below.
            var schedulersCount = uniqueConnectionStringsArchivdaten.Count + uniqueConnectionStringsArchivBlobs.Count;
            var schedulers = SchedulingHelper.GenerateSchedulers(_archivSchedulerPattern, schedulersCount).ToList();

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArchivdaten) {
                var safeArchivDataName = uniqueDbConnectionString.AsCleanDbString;

                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(ArchivAdd.Input, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), safeArchivDataName, scheduler ? schedulers[currentScheduler++] : "", uniqueDbConnectionString.User, uniqueDbConnectionString.Password));

                // Overwrites ocr_<cleaned name>.sql on every run, so the file always reflects the
                // current template.
                File.WriteAllText(
                    Path.Combine(queriesPath, $"ocr_{safeArchivDataName}.sql"),
                    string.Format(ocrTemplate, uniqueDbConnectionString.Database));
            }

            // Each blob block also names the archivdaten database that shares its first Mandant;
            // when none is found, GetKorrespondierendeBnwinsDb throws and the input.conf stays
            // partly written.
            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArchivBlobs) {
                var korrespondierendeBnwinsDb = GetKorrespondierendeBnwinsDb(uniqueConnectionStringsArchivdaten, uniqueDbConnectionString);
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(ArchivAdd.InputBlob, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, scheduler ? schedulers[currentScheduler++] : "", uniqueDbConnectionString.User, uniqueDbConnectionString.Password, korrespondierendeBnwinsDb));
            }
        }

        /// <summary>
        /// Filters are de-duplicated with the comparer, so archivdaten entries it considers equal
        /// yield one filter block, although the input writer emits a block for each.
        /// </summary>
        private void ArchivAddMandantenFilterWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs) {
            var uniqueConnectionStringsArchivdaten = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.archivdaten));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArchivdaten.Distinct(_uniqueDbComparer)) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(ArchivAdd.FilterMandanten, uniqueDbConnectionString.AsCleanDbString, BuildArrayString(uniqueDbConnectionString.Mandaten)));
            }
        }

        private void ArchivAddOutputWriter(string pipelineDirPath, string indexName) {
            StandardOutputWriter(pipelineDirPath, indexName, ArchivAdd.Output);
        }

        private void ArchivDeletePipelineWriter() {
            StandardPipelineWriter(ArchivDelete.Pipeline);
        }

        /// <summary>
        /// One archiv delete input block per archivdaten database, without a schedule slot.
        /// </summary>
        private void ArchivDeleteInputWriter(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler = false) {
            var uniqueConnectionStringsArchivdaten = uniqueDbs.GetByDbGruppe(nameof(UniqueDatabaseGroup.archivdaten));

            foreach (var uniqueDbConnectionString in uniqueConnectionStringsArchivdaten) {
                File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(ArchivDelete.Input, _logstashDirectory.Escape(), BuildSqlConnectionString(uniqueDbConnectionString), uniqueDbConnectionString.AsCleanDbString, uniqueDbConnectionString.User, uniqueDbConnectionString.Password));
            }
        }

        private void ArchivDeleteOutputWriter(string pipelineDirPath, string indexName) {
            StandardOutputWriter(pipelineDirPath, indexName, ArchivDelete.Output);
        }

        /// <summary>
        /// Registration entry with only the escaped Logstash directory as {0}.
        /// </summary>
        private void StandardPipelineWriter(string pipelinesYamlContents) {
            File.AppendAllText(_pipelinesYamlPath, string.Format(pipelinesYamlContents, _logstashDirectory.Escape()));
        }

        /// <summary>
        /// Output template slots: {0} Elastic user, {1} the password token, {2} index name, {3}
        /// port.
        /// </summary>
        private void StandardOutputWriter(string pipelineDirPath, string indexName, string outputConfContents) {
            File.AppendAllText(Path.Combine(pipelineDirPath, "output.conf"),
                string.Format(outputConfContents, ElasticConfig.ElasticUser, "<ELASTIC_PASSWORD>", indexName, _elasticSearchPort));
        }

        /// <summary>
        /// Rebuilds one add or delete folder. A null delegate skips its part while the start and
        /// end blocks are still written, so each file is always well-formed.
        /// </summary>
        private void PutPipeline(string pipelineDirPath, string index, string type, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs,
                PipelineCreateDelegate pipelineCreateDelegate,
                InputDelegate inputDelegate,
                MandantenFilterDelegate mandantenFilterDelegate,
                OutputDelegate outputDelegate,
                bool scheduler = false,
                string indexName = "") {
            // The jdbc-reset flag must be computed before the cleanup deletes output.conf, since
            // GetIndexingTarget reads the previous target from it. It is set only when index
            // parses as an Index value, an explicit name is given, and it differs from that
            // target.
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(PutPipeline)}({pipelineDirPath}, {index}, {type}, ..., {scheduler}, {indexName})");

            // checks if should remove last run jdbc for specific index
            bool shouldRemoveRunJdbcFiles = Enum.TryParse(index, true, out Index indexValue) && !string.IsNullOrEmpty(indexName) && !string.Equals(indexName, GetIndexingTarget(indexValue));

            // cleanup existing directory
            if (Directory.Exists(pipelineDirPath)) {
                // Every file except filter.conf (matched case-insensitively) is deleted, so a
                // filter.conf kept in add or delete survives rebuilds while generated files are
                // recreated.
                var pipelineDirInfo = new DirectoryInfo(pipelineDirPath);
                var filesInPipelineDir = pipelineDirInfo.GetFiles().Where(f => !string.Equals(f.Name, "filter.conf", StringComparison.CurrentCultureIgnoreCase));
                foreach (var pDirFile in filesInPipelineDir) {
                    pDirFile.Delete();
                }
            } else {
                Directory.CreateDirectory(pipelineDirPath);
            }

            // Names are formed as index_type, e.g. artikel_add; an existing entry is left
            // untouched and its writer is not called.
            if (!PipelineExists(_pipelinesYamlPath, index + "_" + type)) {
                pipelineCreateDelegate?.Invoke();
            }

            // write input.conf
            File.WriteAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(PipelineConf.InputStart));
            // Delegates only append, so they rely on the start block having been written here.
            // These PipelineConf blocks go through string.Format with no arguments, so any literal
            // brace in them must be doubled or a FormatException results.
            inputDelegate?.Invoke(pipelineDirPath, uniqueDbs, scheduler);
            File.AppendAllText(Path.Combine(pipelineDirPath, "input.conf"),
                    string.Format(PipelineConf.InputEnd));

            // build filter.mandanten.conf
            File.WriteAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(PipelineConf.FilterStart));
            // Filter delegates receive no schedule; only the database set decides their blocks.
            mandantenFilterDelegate?.Invoke(pipelineDirPath, uniqueDbs);
            File.AppendAllText(Path.Combine(pipelineDirPath, "filter.mandanten.conf"),
                    string.Format(PipelineConf.FilterEnd));

            // build output.conf
            File.WriteAllText(Path.Combine(pipelineDirPath, "output.conf"),
                    string.Format(PipelineConf.OutputStart));
            // With no explicit name the alias itself is written as the target, e.g. "archiv".
            outputDelegate?.Invoke(pipelineDirPath, string.IsNullOrEmpty(indexName) ? index : indexName);
            File.AppendAllText(Path.Combine(pipelineDirPath, "output.conf"),
                string.Format(PipelineConf.OutputEnd));

            // Logstash's jdbc input tracks its last run in such files; removing them from the
            // index folder makes the inputs start fresh for the new target. Both the add and
            // delete folders of an index share these files.
            if (shouldRemoveRunJdbcFiles) {
                // get runjdbc files and remove them
                var jdbcFiles = Directory.GetParent(pipelineDirPath).GetFiles(JdbcLastRunFilesPattern);
                foreach (var jdbcFile in jdbcFiles) {
                    jdbcFile.Delete();
                }
            }
        }

        /// <summary>
        /// Unlike PutPipeline, it deletes the whole folder recursively, so no hand-placed file
        /// survives. The three config files are then rebuilt from the shared templates.
        /// </summary>
        private void PutNightlyDeletePipeline(string pipelineDirPath, string index) {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(PutNightlyDeletePipeline)}({pipelineDirPath}, {index})");

            // cleanup existing directory
            if (Directory.Exists(pipelineDirPath))
                Directory.Delete(pipelineDirPath, true);

            // create directory
            Directory.CreateDirectory(pipelineDirPath);

            // register the delete pipeline in the pipelines.yml if it is not present
            if (!PipelineExists(_pipelinesYamlPath, index + "_delete")) {
                // Registered as index_delete with the escaped Logstash directory and the index
                // name.
                File.AppendAllText(_pipelinesYamlPath, string.Format(PipelineConf.NightlyDeletePipeline, _logstashDirectory.Escape(), index));
            }

            // copy static nightly delete files
            var nightlyDeleteDirectory = Path.Combine(_pipelinesPath, "_templates", "nightly_delete");

            // Input slots: {0} user, {1} password token, {2} index, {3} port, {4} the fixed delete
            // schedule.
            var inputConfTemplate = File.ReadAllText(Path.Combine(nightlyDeleteDirectory, "input.conf"));
            File.WriteAllText(Path.Combine(pipelineDirPath, "input.conf"),
                string.Format(inputConfTemplate, ElasticConfig.ElasticUser, "<ELASTIC_PASSWORD>", index, _elasticSearchPort, SchedulerDeleteTemplate));

            // Formatted with no arguments, so only doubled braces in the template are collapsed;
            // any {n} in it would throw.
            var filterConfTemplate = File.ReadAllText(Path.Combine(nightlyDeleteDirectory, "filter.conf"));
            File.WriteAllText(Path.Combine(pipelineDirPath, "filter.conf"),
                string.Format(filterConfTemplate));

            // The output template takes the same first four slots as the input, without the
            // schedule.
            var outputConfTemplate = File.ReadAllText(Path.Combine(nightlyDeleteDirectory, "output.conf"));
            File.WriteAllText(Path.Combine(pipelineDirPath, "output.conf"),
                string.Format(outputConfTemplate, ElasticConfig.ElasticUser, "<ELASTIC_PASSWORD>", index, _elasticSearchPort));
        }

        /// <summary>
        /// Plain substring search over the whole file, not a YAML parse; a missing file counts as
        /// not registered.
        /// </summary>
        private bool PipelineExists(string pipelinesYamlPath, string pipelineName) {
            return File.Exists(pipelinesYamlPath) && File.ReadAllText(pipelinesYamlPath).Contains(pipelineName);
        }

        /// <summary>
        /// Leaves an existing empty file rather than deleting it, so PipelineExists sees text and
        /// searches it.
        /// </summary>
        private void ResetPipelines() {
            File.WriteAllText(_pipelinesYamlPath, string.Empty);
        }

        /// <summary>
        /// Quotes each value and joins with commas: [A, B] gives "A","B", and an empty sequence
        /// gives an empty string.
        /// </summary>
        private string BuildArrayString(IEnumerable<string> values) {
            return string.Join(",", values.Select(v => "\"" + v + "\""));
        }

        private string BuildSqlConnectionString(DtoUniqueConnectionString connStr) {
            return string.Format(SqlServerConnectionStringDatabasePattern, connStr.SqlServer, connStr.Database, connStr.IntegratedSecurity ? IntegratedSecurityOn : string.Empty);
        }

        /// <summary>
        /// Matches a blob database to the archivdaten database that lists the blob's first Mandant,
        /// returning that match's cleaned name.
        /// </summary>
        private string GetKorrespondierendeBnwinsDb(List<DtoUniqueConnectionString> uniqueConnectionStringsBnwins, DtoUniqueConnectionString bnwinArchivDbConnStr) {
            var matchedBnwinsDb = uniqueConnectionStringsBnwins.FirstOrDefault(u => u.Mandaten.Contains(bnwinArchivDbConnStr.Mandaten.FirstOrDefault()));

            // Throws when no archivdaten database lists that Mandant, which aborts the whole
            // archiv input write.
            if (matchedBnwinsDb is null)
                throw new Exception("Uneindeutige Mandanten-DB-Zuordnung für Archiv-Blob-Datenbanken!");

            return matchedBnwinsDb.AsCleanDbString;
        }

        /// <summary>
        /// Builds one entry per Mandant of the artikel database: the first referenz database
        /// listing that Mandant, or null when none does.
        /// </summary>
        private IEnumerable<DtoUniqueConnectionString> GetKorrespondierendeBnwinsDbs(List<DtoUniqueConnectionString> uniqueConnectionStringsBnwins, DtoUniqueConnectionString bnwinaDbConnStr) {
            var matchedBnwinsDbs = bnwinaDbConnStr.Mandaten.Select(m => uniqueConnectionStringsBnwins.FirstOrDefault(u => u.Mandaten.Contains(m))).ToList();

            // Since the list has one entry per Mandant, it is empty only when the artikel database
            // lists no Mandaten.
            if (!matchedBnwinsDbs.Any())
                throw new Exception("Uneindeutige Mandanten-DB-Zuordnung für BNWINA-Datenbanken!");

            // Several Mandanten resolving to the same referenz database collapse to one entry, so
            // that database gets one input block.
            return matchedBnwinsDbs.Distinct(_uniqueDbComparer);
        }

        /// <summary>
        /// Stores the whole group-to-databases mapping as JSON in the ElasticUniqueDbsFeldname log
        /// field.
        /// </summary>
        private async Task WriteUniqueDbsToLogGrunddaten(Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs) {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(WriteUniqueDbsToLogGrunddaten)}()");
            
            // Both the unique databases and the index targets go into the database named by
            // ALVEDORUser in the SQLConnect section. If the key is missing, an empty name is
            // passed on.
            var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);

            // The JSON is written as produced by Newtonsoft defaults, with no custom settings.
            var uniqueDbsSerialized = JsonConvert.SerializeObject(uniqueDbs);
            await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, ElasticConfig.ElasticUniqueDbsFeldname, uniqueDbsSerialized).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores one index target under the given field name, in the same database as the unique
        /// databases.
        /// </summary>
        private async Task WriteIndexingTargetToLogGrunddaten(string feldname, string value) {
            _logger.LogTrace($"{nameof(LogstashPipelineService)}.{nameof(WriteIndexingTargetToLogGrunddaten)}()");

            var alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);

            await _sqlService.WriteLogGrunddatenFeldAsync(alvedorUserDb, feldname, value).ConfigureAwait(false);
        }

        /// <summary>
        /// Signatures of the per-index writers that PutPipeline calls in order: registration,
        /// input, Mandanten filter, output.
        /// </summary>
        private delegate void PipelineCreateDelegate();
        private delegate void InputDelegate(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs, bool scheduler);
        private delegate void MandantenFilterDelegate(string pipelineDirPath, Dictionary<string, IEnumerable<DtoUniqueConnectionString>> uniqueDbs);
        private delegate void OutputDelegate(string pipelineDirPath, string indexName);
        #endregion
    }
}
