/*
 * Reads the Mandant entries from a bnSettings XML file and keeps those listed in the user
 * database, or else a "default" or first entry. It then collects each entry's SQL connection
 * strings per database group and merges them into distinct server/database targets, each tagged
 * with the uppercase Mandant ids that use it. GetUniqueDbsAsync drives the flow. GetMandantenAsync
 * filters the XML entries, and GetConnectionStringsForMandantenAsync gathers connection strings
 * from the XML paths and ISqlService, with article databases found through the ini DATACVER value.
 * BuildUniqueConnectionStringsWithMandanten and PatchMandanten then deduplicate each group.
 */
using bnNETElasticSearchManagementService.Comparer;
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Helper;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Model.BnSettings;
using bnNETElasticSearchManagementService.Services.Contracts;
using Alvedor.bnNETServiceBasics.IniReader;
using ALVEDOR.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace bnNETElasticSearchManagementService.Services
{
    internal class MandantenService : IMandantenService
    {
        /// <summary>
        /// Compared against lowercased Ids, so it must stay lowercase to match.
        /// </summary>
        private const string DefaultMandant = "default";

        private readonly ILogger _logger;
        private readonly ISqlService _sqlService;
        private readonly BnControlIniReader _bnControlIniReader;
        private readonly UniqueDbComparer _uniqueDbComparer;

        public MandantenService(ILogger logger,
            ISqlService sqlService,
            BnControlIniReader bnControlIniReader,
            UniqueDbComparer uniqueDbComparer)

        {
            _logger = logger;
            _sqlService = sqlService;
            _bnControlIniReader = bnControlIniReader;
            _uniqueDbComparer = uniqueDbComparer;
        }

        public async Task<IEnumerable<Mandant>> GetMandantenAsync(string pfadBnSettingsXml)
        {
            _logger.LogTrace("MandantenService.GetMandantenAsync(" + pfadBnSettingsXml + ")", pfadBnSettingsXml);

            var bnSettings = GetBnSettings(pfadBnSettingsXml);

            // This guard also guarantees that the FirstOrDefault fallbacks below return an entry
            // rather than null.
            if (!bnSettings.Mandanten.Any()) throw new Exception("bnSettings.xml fehlerhaft. Keine Einträge gefunden.");

            // A missing ini key yields an empty string, which is still passed on to the SQL query.
            string alvedorUserDb = _bnControlIniReader.GetValue("SQLConnect", "ALVEDORUser", string.Empty);

            IEnumerable<string> mandantenFromDb = await _sqlService.GetMandantenAsync(alvedorUserDb).ConfigureAwait(false);
            List<string> mandantenInDb = mandantenFromDb.ToList();

            IEnumerable<Mandant> mandanten;
            // List.Contains is case-sensitive and only the XML side is lowercased. An Id "ABC"
            // matches a database name "abc" but not "ABC". If the database returns names but none
            // match, the result is empty and no fallback applies.
            if (mandantenInDb.Any())
            {
                mandanten = bnSettings.Mandanten.Where(m => mandantenInDb.Contains(m.Id.ToLower()));
            }
            else
            {
                // The fallback applies only when the database lists no Mandanten. It prefers an
                // entry whose Id is "default" in any casing, otherwise the first XML entry.
                if (bnSettings.Mandanten.Any(m => m.Id.ToLower() == DefaultMandant))
                    mandanten = new[] { bnSettings.Mandanten.FirstOrDefault(m => m.Id.ToLower() == DefaultMandant) };
                else
                {
                    mandanten = new[] { bnSettings.Mandanten.FirstOrDefault() };
                }
            }

            return mandanten;
        }

        public async Task<Dictionary<string, IEnumerable<DtoUniqueConnectionString>>> GetUniqueDbsAsync(string pfadBnSettingsXml)
        {
            _logger.LogTrace("MandantenService.GetUniqueDbsAsync(" + pfadBnSettingsXml, pfadBnSettingsXml);

            IEnumerable<Mandant> mandanten = await GetMandantenAsync(pfadBnSettingsXml).ConfigureAwait(false);
            DtoUniqueDbCollection dbs = await GetConnectionStringsForMandantenAsync(mandanten);
            return BuildUniqueConnectionStringsWithMandanten(dbs);
        }

        /// <summary>
        /// Builds one entry per database group. Only the article group passes mitKatalogen, so the
        /// other groups get an empty catalog dictionary.
        /// </summary>
        private Dictionary<string, IEnumerable<DtoUniqueConnectionString>> BuildUniqueConnectionStringsWithMandanten(DtoUniqueDbCollection dbs) => new()
        {
            {
                DBGruppe.Aktivitaeten,
                PatchMandanten(dbs.Aktivitaeten)
            },
            {
                DBGruppe.Adressen,
                PatchMandanten(dbs.Adressen)
            },
            {
                DBGruppe.Artikel,
                PatchMandanten(dbs.Artikel, true)
            },
            {
                DBGruppe.Referenzen,
                PatchMandanten(dbs.Referenzen)
            },
            {
                DBGruppe.Archiv,
                PatchMandanten(dbs.Archiv)
            },
            {
                DBGruppe.ArchivBlobs,
                PatchMandanten(dbs.ArchivBlobs)
            }
        };

        /// <summary>
        /// For each representative chosen by the comparer, this collects every key whose connection
        /// has the same server and database, ignoring case, as uppercase, distinct Mandant ids. For
        /// example, keys "a" and "b" both pointing at server S, database D yield one entry with
        /// Mandaten "A","B". For articles, the catalog dictionaries of those matches are merged
        /// with DistinctByKey.
        /// </summary>
        private IEnumerable<DtoUniqueConnectionString> PatchMandanten(IReadOnlyCollection<KeyValuePair<string, DtoUniqueConnectionString>> dbsWithMandanten, bool mitKatalogen = false) => dbsWithMandanten
            .DistinctValues(_uniqueDbComparer)
            .Select(c => new DtoUniqueConnectionString()
            {
                SqlServer = c.SqlServer,
                Database = c.Database,
                User = c.User,
                Password = c.Password,
                Mandaten = dbsWithMandanten
                    .Where(m =>
                        string.Equals(m.Value.SqlServer, c.SqlServer, StringComparison.CurrentCultureIgnoreCase)
                        && string.Equals(m.Value.Database, c.Database, StringComparison.CurrentCultureIgnoreCase))
                    .Select(m => m.Key.ToUpper())
                    .Distinct(),
                Kataloge = mitKatalogen
                    ? dbsWithMandanten
                        .Where(k =>
                            string.Equals(k.Value.SqlServer, c.SqlServer, StringComparison.CurrentCultureIgnoreCase)
                            && string.Equals(k.Value.Database, c.Database, StringComparison.CurrentCultureIgnoreCase))
                        .SelectMany(a =>
                            a.Value.Kataloge)
                        .DistinctByKey()
                    : new Dictionary<string, List<string>>()
            });

        /// <summary>
        /// Returns one collection of Mandant-keyed connection strings per database group. The same
        /// key may appear many times within a group, and PatchMandanten merges these later.
        /// </summary>
        private async Task<DtoUniqueDbCollection> GetConnectionStringsForMandantenAsync(IEnumerable<Mandant> mandanten)
        {
            _logger.LogTrace($"{nameof(MandantenService)}.{nameof(GetConnectionStringsForMandantenAsync)}({mandanten})");

            var dbs = new DtoUniqueDbCollection();

            foreach (Mandant mandant in mandanten)
            {
                // Keys are lowercase here and are uppercased only when they become Mandaten or
                // catalog keys.
                string mandantKuerzel = mandant.Id.ToLower();

                foreach (DbFamilieSection dbGruppe in mandant.DbFamilien)
                {
                    // Only paths beginning with "SQL:=" (case-sensitive) are treated as SQL
                    // connections; other families are skipped.
                    if (string.IsNullOrWhiteSpace(dbGruppe.Pfad) || dbGruppe.Pfad.StartsWith("SQL:=") == false) continue;

                    DtoUniqueConnectionString uniqueConnStr = SqlHelper.GetUniqueConnectionString(dbGruppe.Pfad);
                    _logger.LogInfo("MandantenService.GetUniqueDbsAsync(uniqueConnStr: " + uniqueConnStr.AsAlvedorConnectionString + ")");
                    // Families of any other DatenbankGruppe value are parsed and logged but not
                    // collected.
                    switch (dbGruppe.DatenbankGruppe)
                    {
                        case DatenbankGruppe.Adressen:
                            dbs.Adressen.Add(mandantKuerzel, uniqueConnStr);
                            break;
                        case DatenbankGruppe.Aktivitaetenmanagement:
                            dbs.Aktivitaeten.Add(mandantKuerzel, uniqueConnStr);
                            break;
                        case DatenbankGruppe.Archivdaten:
                            dbs.Archiv.Add(mandantKuerzel, uniqueConnStr);
                            // The archive path is also used to query the archive blob databases.
                            // Each blob connection is added under the same Mandant key.
                            IEnumerable<string> uniqueArchivBlobsForOneMandant = await _sqlService.GetArchiveConnectionStringsAsync(dbGruppe.Pfad).ConfigureAwait(false);
                            dbs.ArchivBlobs.AddRange(uniqueArchivBlobsForOneMandant.Select(b => new KeyValuePair<string, DtoUniqueConnectionString>(mandantKuerzel, SqlHelper.GetUniqueConnectionString(b))));
                            break;
                        case DatenbankGruppe.Referenzdaten:
                            dbs.Referenzen.Add(mandantKuerzel, uniqueConnStr);
                            break;
                    }
                }

                // Without a DATACVER value, this Mandant contributes no article databases, though
                // its other groups have already been added above.
                string datacver = GetDatacver(mandantKuerzel);
                if (string.IsNullOrEmpty(datacver))
                {
                    _logger.LogWarning("Fehlerhafte DATACVER-Konfiguration in bnContrl.ini. Für mind. einen Mandanten ist keine DATACVER definiert.");
                    continue;
                }

                // Article databases come from the catalog groups of the DATACVER database, not
                // from the XML families.
                IEnumerable<string> artikelDbsForOneMandant = await _sqlService.GetKataloggruppenConnectionStringsAsync(datacver).ConfigureAwait(false);
                var artikelDbsToAdd = artikelDbsForOneMandant.Select(k => new KeyValuePair<string, DtoUniqueConnectionString>(mandantKuerzel, SqlHelper.GetUniqueConnectionString(k))).ToList();

                Dictionary<string, List<string>> artikelBnwinaKatalogeForOneMandant = await _sqlService.GetZulaessigeKatalogeFuerMandantAsync(datacver).ConfigureAwait(false);

                foreach (KeyValuePair<string, DtoUniqueConnectionString> db in artikelDbsToAdd)
                {
                    // FirstOrDefault on a dictionary yields a default pair with a null Value when
                    // nothing matches, so the ?? gives such a database an empty catalog list.
                    // Matching compares the dictionary key with the database's clean string,
                    // ignoring case.
                    List<string> listeKataloge = artikelBnwinaKatalogeForOneMandant.FirstOrDefault(k => string.Equals(k.Key, db.Value.AsCleanDbString, StringComparison.CurrentCultureIgnoreCase)).Value ?? new List<string>();

                    // The uppercase Mandant key is what PatchMandanten later merges on with
                    // DistinctByKey across Mandanten sharing the database.
                    db.Value.Kataloge.Add(mandantKuerzel.ToUpper(), listeKataloge);
                }

                // Added only after the catalogs are attached to each connection.
                dbs.Artikel.AddRange(artikelDbsToAdd);
            }

            return dbs;
        }

        private string GetDatacver(string mandant)
        {
            _logger.LogTrace("MandantenService.GetDatacver()");
            // A Mandant-specific key such as DATACVER_abc takes precedence, and the general
            // DATACVER is the fallback. An empty result means neither is set.
            string datacver = _bnControlIniReader.GetValue("SQLConnect", "DATACVER_" + mandant, string.Empty);
            if (string.IsNullOrEmpty(datacver))
            {
                datacver = _bnControlIniReader.GetValue("SQLConnect", "DATACVER", string.Empty);
            }

            return datacver;
        }

        private BnSettings GetBnSettings(string pfadBnSettingsXml)
        {
            _logger.LogTrace("MandantenService.GetBnSettings(" + pfadBnSettingsXml + ")");
            var serializer = new XmlSerializer(typeof(BnSettings));

            // File.OpenRead throws if the file is missing. The using declaration closes the stream
            // when the method returns.
            using var stream = File.OpenRead(pfadBnSettingsXml);
            var xmlContent = (BnSettings)serializer.Deserialize(stream);

            // Deserialize throws on malformed XML itself, so this check covers only a null result.
            if (xmlContent == null)
                throw new Exception("bnSettings konnten nicht ermittelt werden.");

            return xmlContent;
        }
    }
}
