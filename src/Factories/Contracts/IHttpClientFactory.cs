/*
 * Supplies HttpClient instances; whether new or shared depends on implementations.
 */
using System.Net.Http;

namespace bnNETElasticSearchManagementService.Factories.Contracts
{
    internal interface IHttpClientFactory
    {
        HttpClient CreateHttpClient();
    }
}
