/*
 * Declares internal asynchronous database operations that take a connection string as their first
 * argument. They cover key-value reads and writes, config writes and string-list queries, plus
 * ArtikelDeleted row cleanup and trigger handling.
 */
namespace bnNETElasticSearchManagementService.Services.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal interface ISqlService
    {
        Task WriteLogGrunddatenFeldAsync(string alvedorConnectionString, string key, string value);

        Task<string> ReadLogGrunddatenFeldAsync(string alvedorConnectionString, string key);

        /// <summary>
        /// Only server is required; port, user and password default to empty strings, so callers
        /// may pass just a server.
        /// </summary>
        Task WriteConfigToDatabaseAsync(string alvedorConnectionString, string server, string port = "", string user = "", string password = "");

        Task<IEnumerable<string>> GetMandantenAsync(string alvedorConnectionString);

        Task<IEnumerable<string>> GetArchiveConnectionStringsAsync(string alvedorConnectionString);

        Task<IEnumerable<string>> GetKataloggruppenConnectionStringsAsync(string alvedorConnectionString);

        Task<Dictionary<string, List<string>>> GetZulaessigeKatalogeFuerMandantAsync(string alvedorConnectionString);

        /// <summary>
        /// Unlike most members, this one takes a bnwina connection string plus a DateTime cutoff
        /// and returns an int.
        /// </summary>
        Task<int> RemoveArtikelDeletedRowsOlderThan(string alvedorConnectionStringBnwina, DateTime date);
        
        /// <summary>
        /// Paired with EnableArtikelDeletedTriggerAsync; both take the bnwina connection string in
        /// the alvedor parameter role.
        /// </summary>
        Task<bool> ArtikelDeletedTriggerDisabledAsync(string bnwinaAsAlvedorConnectionString);
        
        Task EnableArtikelDeletedTriggerAsync(string bnwinaAsAlvedorConnectionString);
    }
}
