using bnNETElasticSearchManagementService.Model;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface IElasticSearchManagementService
    {
        /// <summary>
        /// Erstellt Indizes, Pipelines und startet bei Bedarf Jobs neu
        /// </summary>
        Task CheckAsync();
        void CheckAndUpdateResourceSettings();
        Task CheckAndUpdateUniqueDbInLogGrunddatenAsync();
        Task CheckAndUpdateIndexingTargetsInLogGrunddatenAsync();
        Task CheckAndUpdateWatermarksAsync();
    }
}
