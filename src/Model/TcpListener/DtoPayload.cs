/*
 * Payload carried by a TCP trigger: a database family name, an Index that may be null, and string
 * content.
 */
using System;
using Alvedor.ElasticSearch.Library.Model.Enums;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;

namespace bnNETElasticSearchManagementService.Model.TcpListener
{
    public class DtoPayload
    {
        public string DatenbankFamilie { get; set; }
        public Index? Index { get; set; }
        public string Content { get; set; }
    }
}
