using Alvedor.ElasticSearch.Library.Model.Enums;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface IElasticSearchService
    {
        /// <summary>
        /// Richtet zum Deploymentzeitpunkt die Indizes und IndexLifecycleManagement-Policy ein.
        /// </summary>
        Task ConfigureInitiallyAsync();

        /// <summary>
        /// Legt IndexTemplate an.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="templateFileName"></param>
        Task<bool> PutIndexTemplateAsync(Index index, string templateFileName);
        /// <summary>
        /// Sets the disk watermarks on the cluster.
        /// </summary>
        Task PutDiskWatermarksAsync();
    }
}
