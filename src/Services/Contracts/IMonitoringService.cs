/*
 * Declares a single synchronous, parameterless Check operation with no result.
 */
namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface IMonitoringService
    {
        void Check();
    }
}
