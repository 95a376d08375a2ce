/*
 * Builds HttpClient instances that carry a fixed Basic authorization header and a ten-minute
 * timeout. Each call returns a new client with its own headers.
 */
using System;
using System.Net.Http;
using System.Text;
using bnNETElasticSearchManagementService.Factories.Contracts;

namespace bnNETElasticSearchManagementService.Factories
{
    internal class HttpClientFactory : IHttpClientFactory
    {
        private const string OnlineUpdateUsername = "ALVEDOROnlineUpdate";
        private const string OnlineUpdatePassword = "<online-update-password>";

        public HttpClient CreateHttpClient()
        {
            var client = new HttpClient();
            // The ten-minute limit applies to every request made with this client.
            client.Timeout = TimeSpan.FromMinutes(10);
            client.DefaultRequestHeaders.Add( "Authorization", CreateBasicAuthString(OnlineUpdateUsername, OnlineUpdatePassword));
            return client;
        }

        /// <summary>
        /// Basic scheme: the word Basic followed by the Base64 of the UTF-8 bytes of
        /// "user:password".
        /// </summary>
        private string CreateBasicAuthString(string user, string password) =>
            "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    }
}
