/*
 * Lowercase names for the database groups, kept as constants so each group name is spelled the
 * same way wherever it is used.
 */
namespace bnNETElasticSearchManagementService.Config
{
    internal static class DBGruppe
    {
        internal const string Adressen = "adressen";
        internal const string Aktivitaeten = "aktivitaetenmanagement";
        internal const string Referenzen = "referenzdaten";
        internal const string Archiv = "archivdaten";
        internal const string Artikel = "artikel";
        internal const string ArchivBlobs = "archiv_blobs";
    }
}
