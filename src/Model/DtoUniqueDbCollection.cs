/*
 * Groups unique connection strings by kind under string keys; the constructor creates every
 * collection empty.
 */
using System.Collections.Generic;

namespace bnNETElasticSearchManagementService.Model
{
    internal class DtoUniqueDbCollection
    {
        public DtoUniqueDbCollection()
        {
            Aktivitaeten = new Dictionary<string, DtoUniqueConnectionString>();
            Adressen = new Dictionary<string, DtoUniqueConnectionString>();
            Referenzen = new Dictionary<string, DtoUniqueConnectionString>();
            Archiv = new Dictionary<string, DtoUniqueConnectionString>();
            // Artikel and ArchivBlobs are lists of pairs rather than dictionaries, so the same key
            // may occur more than once. The four dictionaries throw when Add gets a key they
            // already hold, while assigning through the indexer overwrites the existing entry.
            Artikel = new List<KeyValuePair<string, DtoUniqueConnectionString>>();
            ArchivBlobs = new List<KeyValuePair<string, DtoUniqueConnectionString>>();
        }

        internal Dictionary<string, DtoUniqueConnectionString> Aktivitaeten { get; set; }
        internal Dictionary<string, DtoUniqueConnectionString> Adressen { get; set; }
        internal Dictionary<string, DtoUniqueConnectionString> Referenzen { get; set; }
        internal Dictionary<string, DtoUniqueConnectionString> Archiv { get; set; }
        
        internal List<KeyValuePair<string, DtoUniqueConnectionString>> Artikel { get; set; }
        internal List<KeyValuePair<string, DtoUniqueConnectionString>> ArchivBlobs { get; set; }
    }
}
