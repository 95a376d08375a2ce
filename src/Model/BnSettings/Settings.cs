using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace bnNETElasticSearchManagementService.Model.BnSettings
{
    /// <summary>
    /// XML layout of the per-client settings, with one mandant element per client.
    /// </summary>
    [XmlRoot("mandanten")]
    public class BnSettings
    {
        [XmlElement("mandant")]
        public List<Mandant> Mandanten { get; set; }
    }

    public class DbFamilieSection
    {
        [XmlAttribute("name")]
        public DatenbankGruppe DatenbankGruppe { get; set; }

        [XmlAttribute("pfad")]
        public string Pfad { get; set; }
    }

    public class LohndatenSection
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        /// <summary>
        /// Washes a , against a . to match the Invariant Culture Settings,
        /// so you can use this to convert the string to a double or decimal.
        /// </summary>
        public decimal ParsedValue { get => decimal.Parse(Value.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture); }
    }
    
    public class Mandant
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlArray("dbfamilie")]
        [XmlArrayItem("section")]
        public List<DbFamilieSection> DbFamilien { get; set; }

        [XmlArray("lohndaten")]
        [XmlArrayItem("section")]
        public List<LohndatenSection> Lohndaten { get; set; }
    }
}
