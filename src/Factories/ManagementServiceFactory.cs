/*
 * Creates management services for the local Elasticsearch node. The host and user come from
 * ElasticConfig and the port from settings, and only the password varies per call.
 */
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Factories.Contracts;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using Alvedor.ElasticSearch.Library.Services;
using Alvedor.ElasticSearch.Library.Services.Contracts;

namespace bnNETElasticSearchManagementService.Factories
{
    internal class ManagementServiceFactory : IManagementServiceFactory
    {
        private readonly string _elasticSearchPort;

        public ManagementServiceFactory(ElasticSearchSettings elasticSearchSettings)
        {
            // The port is read once when the factory is built, and every service it creates uses
            // that value.
            _elasticSearchPort = elasticSearchSettings.ElasticSearchPort.Value;
        }

        public IManagementService CreateManagementService(string password)
        {
            return new ManagementService(ElasticConfig.ElasticHost, _elasticSearchPort, ElasticConfig.ElasticUser, password);
        }
    }
}
