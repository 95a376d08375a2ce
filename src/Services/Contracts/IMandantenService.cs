/*
 * Declares an internal asynchronous contract that takes the pfadBnSettingsXml argument and yields
 * Mandant objects or string-keyed groups of DtoUniqueConnectionString.
 */
namespace bnNETElasticSearchManagementService.Services.Contracts
{
    using Model;
    using Model.BnSettings;

    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal interface IMandantenService
    {
        Task<IEnumerable<Mandant>> GetMandantenAsync(string pfadBnSettingsXml);

        Task<Dictionary<string, IEnumerable<DtoUniqueConnectionString>>> GetUniqueDbsAsync(string pfadBnSettingsXml);
    }
}
