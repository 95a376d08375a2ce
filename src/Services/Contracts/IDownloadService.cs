using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface IDownloadService
    {
        /// <summary>
        /// Öffnet HTTP-Verbindung zum Fileserver
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="filename"></param>
        /// <returns>Pfad auf heruntergeladene ZIP-Datei</returns>
        Task<string> DownloadFileAsync(string remotePath, string filename);
    }
}
