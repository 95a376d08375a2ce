/*
 * Kinds of trigger carried by the TCP listener model, for mandanten, article and archive
 * databases, catalogs and manual index rebuilds.
 */
namespace bnNETElasticSearchManagementService.Model.TcpListener.Enums
{
    /// <summary>
    /// Values are numbered from zero by position, so inserting a member shifts every later number.
    /// </summary>
    public enum TriggerType
    {
        // Mandanten
        MandantHinzugefuegt,
        MandantEntfernt,
        DatenbankPfadGeaendert,
        DatacverGeaendert,

        // Artikeldatenbank
        ArtikeldatenbankHinzugefuegt,
        ArtikeldatenbankGeaendert,
        ArtikeldatenbankEntfernt,

        // Archivdatenbank
        ArchivdatenbankHinzugefuegt,
        ArchivdatenbankAngehaengt,
        ArchivdatenbankGetrennt,
        ArchivdatenbankEntfernt,

        // Kataloge
        KatalogHinzugefuegt,
        KatalogEntfernt,

        // Sonstiges
        ManuellerIndexNeuaufbau,
    }
}
