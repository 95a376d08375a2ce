/*
 * Downloads one file from the online update server into a matching folder under the temp directory
 * and returns its local path. The server root comes from the OnlineUpdateUrl app setting, with a
 * built-in default when that setting is missing or blank.
 */
using bnNETElasticSearchManagementService.Factories.Contracts;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services
{

    class DownloadService : IDownloadService
    {
        private const string ElasticSearchOnlineDirectory = "Alvedor.ElasticSearch";
        private const string RootUrl = "https://onlineupdate.example/_Alvedor.ElasticSearch";

        private readonly ILogger _logger;
        private readonly string _rootUrl;

        private readonly IHttpClientFactory _httpClientFactory;

        public DownloadService(ILogger logger,
                               IHttpClientFactory httpClientFactory)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _rootUrl = ConfigurationManager.AppSettings["OnlineUpdateUrl"];
            if (string.IsNullOrWhiteSpace(_rootUrl))
                _rootUrl = RootUrl;
        }

        /// <summary>
        /// Example: remotePath "/tools/" and filename "t.zip" become &lt;root&gt;/tools/t.zip,
        /// saved as &lt;temp&gt;\&lt;ElasticSearchOnlineDirectory&gt;\tools\t.zip. An empty
        /// remotePath uses the root directly. A null remotePath throws at Trim.
        /// </summary>
        public async Task<string> DownloadFileAsync(string remotePath, string filename)
        {
            _logger.LogTrace($"{nameof(DownloadService)}.{nameof(DownloadFileAsync)}({filename}, {remotePath})");

            using var httpClient = _httpClientFactory.CreateHttpClient();

            remotePath = remotePath.Trim('/');

            var url = !string.IsNullOrEmpty(remotePath) ? $"{_rootUrl}/{remotePath}/{filename}" : $"{_rootUrl}/{filename}";

            using var response = await httpClient.GetAsync(url).ConfigureAwait(false);

            // A non-success status ends the call with InvalidOperationException carrying the
            // reason phrase, before anything touches the disk.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(response.ReasonPhrase);

            var downloadZiel = !string.IsNullOrEmpty(remotePath) ? Path.Combine(Path.GetTempPath(), ElasticSearchOnlineDirectory, remotePath)
                                                                 : Path.Combine(Path.GetTempPath(), ElasticSearchOnlineDirectory);
            
            if (!Directory.Exists(downloadZiel)) Directory.CreateDirectory(downloadZiel);

            var fullFilename = Path.Combine(downloadZiel, filename);

            // An earlier download with the same name is deleted, so the file is replaced by the
            // content of this response.
            if (File.Exists(fullFilename)) File.Delete(fullFilename);

            if (response.Content != null)
            {
                using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var fileStream = new FileStream(fullFilename, FileMode.Create);
                await stream.CopyToAsync(fileStream).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidOperationException("Es wurde kein Content gefunden.");
            }

            return fullFilename;
        }
    }

}
