using Alvedor.ElasticSearch.Library.Model.Enums;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface ILogstashPipelineService
    {
        /// <summary>
        /// Baut alle Pipelines neu zusammen und legt diese zusammen mit den Input/Filter/Output ab.
        /// Scheduler legt fest, ob alle Pipelines oder nur ein Teil der statischen Pipelines (z.B. Artikel-Delete) hinzugefügt wird.
        /// Index-Unterstützung wird an allen Stellen hinzugefügt, sodass die Bezeichung des Ziel-IndexNames aktuell und temporär mitgegeben werden kann.
        /// </summary>
        Task RebuildPipelinesAsync(bool scheduler = true, string aktivitaetenIndexName = "", string adressenIndexName = "", string artikelIndexName = "", string archivIndexName = "");
        /// <summary>
        /// Pipeline-Neuaufbau für die Aktivitäten.
        /// </summary>
        /// <param name="scheduler">True: Statt feste Intervalle zum Zeitpunkt 0 bis 5 werden Jobs als Scheduler hinterlegt.</param>
        /// <param name="indexName">Im Regelfall wird hier nur der Alias übergeben, für Reindexing-Fall wird temporärer Indexname aus indexing_target_table gelesen und übergeben.</param>
        Task RebuildPipelineAktivitaetenAsync(bool scheduler = true, string indexName = "");
        /// <summary>
        /// Pipeline-Neuaufbau für die Adressen.
        /// </summary>
        /// <param name="scheduler">True: Statt feste Intervalle zum Zeitpunkt 0 bis 5 werden Jobs als Scheduler hinterlegt.</param>
        /// <param name="indexName">Im Regelfall wird hier nur der Alias übergeben, für Reindexing-Fall wird temporärer Indexname aus indexing_target_table gelesen und übergeben.</param>
        Task RebuildPipelineAdressenAsync(bool scheduler = true, string indexName = "");
        /// <summary>
        /// Pipeline-Neuaufbau für die Artikel.
        /// </summary>
        /// <param name="scheduler">True: Statt feste Intervalle zum Zeitpunkt 0 bis 5 werden Jobs als Scheduler hinterlegt.</param>
        /// <param name="indexName">Im Regelfall wird hier nur der Alias übergeben, für Reindexing-Fall wird temporärer Indexname aus indexing_target_table gelesen und übergeben.</param>
        Task RebuildPipelineArtikelAsync(bool scheduler = true, string indexName = "");
        /// <summary>
        /// Pipeline-Neuaufbau für die Archivdatenbank.
        /// </summary>
        /// <param name="scheduler">True: Statt feste Intervalle zum Zeitpunkt 0 bis 5 werden Jobs als Scheduler hinterlegt.</param>
        /// <param name="indexName">Im Regelfall wird hier nur der Alias übergeben, für Reindexing-Fall wird temporärer Indexname aus indexing_target_table gelesen und übergeben.</param>
        Task RebuildPipelineArchivAsync(bool scheduler = true, string indexName = "");

        /// <summary>
        /// Kopiert statische (nicht veränderliche Dateien wie delete-Pipelines) in den Config-Ordner von Logstash.
        /// </summary>
        void FillAndCopyStaticPipelineTemplates();
        /// <summary>
        /// Ermittelt anhand des Aliasnamen den Indizes, der aktuell in der Tabelle indexing_target_table in logsDB registriert wurde.
        /// </summary>
        /// <param name="aliasName"></param>
        string GetIndexingTarget(Index aliasName);
    }
}
