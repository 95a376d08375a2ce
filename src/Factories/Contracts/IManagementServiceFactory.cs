/*
 * Builds a library IManagementService set up with the given password.
 */
using Alvedor.ElasticSearch.Library.Services.Contracts;

namespace bnNETElasticSearchManagementService.Factories.Contracts
{
    internal interface IManagementServiceFactory
    {
        IManagementService CreateManagementService(string password);
    }
}
