/*
 * Database groups with their XML text. XmlEnum fixes the serialized name, so members can be
 * renamed without changing stored XML, and XmlSerializer rejects XML text that matches no entry.
 */
using System.Xml.Serialization;

namespace bnNETElasticSearchManagementService.Model.BnSettings
{
    /// <summary>
    /// Auflistung der Datenbanken
    /// </summary>
    public enum DatenbankGruppe
    {
        [XmlEnum("Adressen")]
        Adressen,

        [XmlEnum("Projekt")]
        Projekt,

        [XmlEnum("Regie")]
        Regie,

        [XmlEnum("Journal")]
        Journal,

        [XmlEnum("Grunddaten")]
        Grunddaten,

        [XmlEnum("Bestelldaten")]
        Bestelldaten,

        [XmlEnum("Barverkauf")]
        Barverkauf,

        [XmlEnum("BarverkaufProtokoll")]
        BarverkaufProtokoll,

        [XmlEnum("Wartung")]
        Wartung,

        [XmlEnum("Geschichte")]
        Geschichte,

        [XmlEnum("Termindaten")]
        Termindaten,

        [XmlEnum("Archivdaten")]
        Archivdaten,

        [XmlEnum("Preisspiegel")]
        Preisspiegel,

        [XmlEnum("Hauptlager")]
        Hauptlager,

        [XmlEnum("HauptlagerProtokoll")]
        HauptlagerProtokoll,

        [XmlEnum("Referenzdaten")]
        Referenzdaten,

        [XmlEnum("Personal")]
        Personal,

        [XmlEnum("Bautagebuch")]
        Bautagebuch,

        [XmlEnum("Geraete")]
        Geraete,

        [XmlEnum("Eingangsrechnungsbuch")]
        Eingangsrechnungsbuch,

        [XmlEnum("Aktivitaetenmanagement")]
        Aktivitaetenmanagement,

        [XmlEnum("Montageauftragsjournal")]
        Montageauftragsjournal,

        [XmlEnum("Artikelverzeichnis")]
        Artikelverzeichnis,

        [XmlEnum("Benutzerdaten")]
        Benutzerdaten,

        [XmlEnum("Katalogssteuerdatei")]
        Katalogssteuerdatei,

        /// <summary>
        /// The only entry whose XML text differs from the member name: the XML uses SQL in upper
        /// case.
        /// </summary>
        [XmlEnum("ArtikeldatenbankSQL")]
        ArtikeldatenbankSql
    }
}
