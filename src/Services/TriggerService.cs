/*
 * Reacts to one DtoTrigger by creating indices through IIndexService and rebuilding Logstash
 * pipelines through ILogstashPipelineService, choosing the work by the trigger's TriggerType and,
 * for two types, by its payload. The logstash service is stopped before any work and started again
 * in a finally block, so it is restarted after success, after an exception from any awaited call
 * and after the unknown-type exception. Where an index is created, the name CreateIndexAsync
 * returns is handed to the matching rebuild call; the other types pass an empty name. Every
 * rebuild call passes true as its first argument.
 */
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Model.TcpListener;
using bnNETElasticSearchManagementService.Model.TcpListener.Enums;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using Alvedor.ElasticSearch.Library.Model.Enums;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using System;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services
{
    internal class TriggerService : ITriggerService
    {
        private readonly ILogger _logger;
        private readonly ILogstashPipelineService _logstashPipelineService;
        private readonly IIndexService _indexService;
        private readonly IDeploymentService _deploymentService;

        public TriggerService(ILogger logger, ILogstashPipelineService logstashPipelineService, IIndexService indexService, IDeploymentService deploymentService)
        {
            _logger = logger;
            _logstashPipelineService = logstashPipelineService;
            _indexService = indexService;
            _deploymentService = deploymentService;
        }
        /// <summary>
        /// A null trigger fails with NullReferenceException in the trace call, before logstash is
        /// stopped.
        /// </summary>
        public async Task ProcessTrigger(DtoTrigger trigger)
        {
            _logger.LogTrace($"TriggerService.ProcessTrigger({trigger.TriggerType})");

            // The stop call sits outside the try, so if it throws, the finally block is never
            // entered and no start is attempted.
            _deploymentService.TryStopService("logstash");

            try
            {
                switch (trigger.TriggerType)
                {
                    case TriggerType.MandantHinzugefuegt:
                        // No index is created here; all pipelines are rebuilt with four empty
                        // index names.
                        await _logstashPipelineService.RebuildPipelinesAsync(true, "", "", "", "").ConfigureAwait(false);
                        break;
                    case TriggerType.MandantEntfernt:
                        // All four indices are created in a fixed order, and then a single rebuild
                        // receives all their names. If a later creation throws, the earlier
                        // indices already exist and no pipeline is rebuilt.
                        string aktivitaetenIndexName = await _indexService.CreateIndexAsync(Index.Aktivitaeten).ConfigureAwait(false);
                        string adressenIndexName = await _indexService.CreateIndexAsync(Index.Adressen).ConfigureAwait(false);
                        string artikelIndexName = await _indexService.CreateIndexAsync(Index.Artikel).ConfigureAwait(false);
                        string archivIndexName = await _indexService.CreateIndexAsync(Index.Archiv).ConfigureAwait(false);
                        await _logstashPipelineService.RebuildPipelinesAsync(true, aktivitaetenIndexName, adressenIndexName, artikelIndexName, archivIndexName).ConfigureAwait(false);
                        break;
                    case TriggerType.DatenbankPfadGeaendert:
                        // Payload is read without a null check here, unlike the manual rebuild
                        // below. A null payload throws inside the try, so logstash is still
                        // restarted. A DatenbankFamilie that matches none of the four cases does
                        // nothing, because this switch has no default.
                        switch (trigger.Payload.DatenbankFamilie)
                        {
                            case DBGruppe.Aktivitaeten:
                                string indexNameAktivitaeten = await _indexService.CreateIndexAsync(Index.Aktivitaeten).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineAktivitaetenAsync(true, indexNameAktivitaeten).ConfigureAwait(false);
                                break;
                            case DBGruppe.Adressen:
                                string indexNameAdressen = await _indexService.CreateIndexAsync(Index.Adressen).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineAdressenAsync(true, indexNameAdressen).ConfigureAwait(false);
                                break;
                            // The Referenzen family maps to the Artikel index and pipeline.
                            case DBGruppe.Referenzen:
                                string indexNameArtikel = await _indexService.CreateIndexAsync(Index.Artikel).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineArtikelAsync(true, indexNameArtikel).ConfigureAwait(false);
                                break;
                            case DBGruppe.Archiv:
                                string indexNameArchiv = await _indexService.CreateIndexAsync(Index.Archiv).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineArchivAsync(true, indexNameArchiv).ConfigureAwait(false);
                                break;
                        }
                        break;
                    case TriggerType.DatacverGeaendert:
                        string indexName = await _indexService.CreateIndexAsync(Index.Artikel).ConfigureAwait(false);
                        await _logstashPipelineService.RebuildPipelineArtikelAsync(true, indexName).ConfigureAwait(false);
                        break;
                    // Only the Geaendert variant creates a new Artikel index; adding or removing
                    // an article database rebuilds the Artikel pipeline with an empty index name.
                    case TriggerType.ArtikeldatenbankHinzugefuegt:
                        await _logstashPipelineService.RebuildPipelineArtikelAsync(true, "").ConfigureAwait(false);
                        break;
                    case TriggerType.ArtikeldatenbankGeaendert:
                        string indexNameArtikelDbGeaendert = await _indexService.CreateIndexAsync(Index.Artikel).ConfigureAwait(false);
                        await _logstashPipelineService.RebuildPipelineArtikelAsync(true, indexNameArtikelDbGeaendert).ConfigureAwait(false);
                        break;
                    case TriggerType.ArtikeldatenbankEntfernt:
                        await _logstashPipelineService.RebuildPipelineArtikelAsync(true, "").ConfigureAwait(false);
                        break;
                    // Attaching and adding an archive database share one body; detaching and
                    // removing below do the same rebuild with an empty name.
                    case TriggerType.ArchivdatenbankHinzugefuegt:
                    case TriggerType.ArchivdatenbankAngehaengt:
                        await _logstashPipelineService.RebuildPipelineArchivAsync(true, "").ConfigureAwait(false);
                        break;
                    case TriggerType.ArchivdatenbankGetrennt:
                        await _logstashPipelineService.RebuildPipelineArchivAsync(true, "").ConfigureAwait(false);
                        break;
                    case TriggerType.ArchivdatenbankEntfernt:
                        await _logstashPipelineService.RebuildPipelineArchivAsync(true, "").ConfigureAwait(false);
                        break;
                    case TriggerType.KatalogHinzugefuegt:
                        await _logstashPipelineService.RebuildPipelineArtikelAsync(true, "").ConfigureAwait(false);
                        break;
                    case TriggerType.KatalogEntfernt:
                        await _logstashPipelineService.RebuildPipelineArtikelAsync(true, "").ConfigureAwait(false);
                        break;
                    case TriggerType.ManuellerIndexNeuaufbau:
                        // The ?. turns a missing payload into null, which reaches the default
                        // branch and rebuilds all four indices and pipelines.
                        Index? idx = trigger.Payload?.Index;
                        switch (idx)
                        {
                            case Index.Aktivitaeten:
                                string indexNameAktivitaeten = await _indexService.CreateIndexAsync(Index.Aktivitaeten).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineAktivitaetenAsync(true, indexNameAktivitaeten).ConfigureAwait(false);
                                break;
                            case Index.Adressen:
                                string indexNameAdressen = await _indexService.CreateIndexAsync(Index.Adressen).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineAdressenAsync(true, indexNameAdressen).ConfigureAwait(false);
                                break;
                            case Index.Artikel:
                                string indexNameArtikel = await _indexService.CreateIndexAsync(Index.Artikel).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineArtikelAsync(true, indexNameArtikel).ConfigureAwait(false);
                                break;
                            case Index.Archiv:
                                string indexNameArchiv = await _indexService.CreateIndexAsync(Index.Archiv).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelineArchivAsync(true, indexNameArchiv).ConfigureAwait(false);
                                break;
                            // Handles both a null index and any Index value not listed above,
                            // creating the four indices in the same order as the MandantEntfernt
                            // case.
                            default:
                                string aktivitaetenIxName = await _indexService.CreateIndexAsync(Index.Aktivitaeten).ConfigureAwait(false);
                                string adressenIxName = await _indexService.CreateIndexAsync(Index.Adressen).ConfigureAwait(false);
                                string artikelIxName = await _indexService.CreateIndexAsync(Index.Artikel).ConfigureAwait(false);
                                string archivIxName = await _indexService.CreateIndexAsync(Index.Archiv).ConfigureAwait(false);
                                await _logstashPipelineService.RebuildPipelinesAsync(true, aktivitaetenIxName, adressenIxName, artikelIxName, archivIxName).ConfigureAwait(false);
                                break;
                        }
                        break;
                    default:
                        // Logstash was stopped already; the finally block below starts it again, as it
                        // does after an exception from any of the awaited calls above.
                        throw new ArgumentOutOfRangeException(nameof(trigger), "Der angegebene TriggerType existiert nicht.");
                }
            }
            finally
            {
                // Runs on every path out of the try, including the ArgumentOutOfRangeException for
                // an unknown trigger type.
                _deploymentService.TryStartService("logstash");
            }
        }
    }
}
