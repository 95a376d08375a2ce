/*
 * Declares one parameterless, void StartListening operation for implementations to supply.
 */
namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface ITcpListenerService
    {
        void StartListening();
    }
}
