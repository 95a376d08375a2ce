/*
 * Declares one asynchronous ProcessTrigger operation taking a DtoTrigger from the TcpListener
 * model.
 */
namespace bnNETElasticSearchManagementService.Services.Contracts
{
    using bnNETElasticSearchManagementService.Model.TcpListener;

    using System.Threading.Tasks;

    internal interface ITriggerService
    {
        Task ProcessTrigger(DtoTrigger trigger);
    }
}
