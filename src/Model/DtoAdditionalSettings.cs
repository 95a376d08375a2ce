/*
 * Holds extra settings, carrying only a disk watermark configuration.
 */
using Alvedor.ElasticSearch.Library.Model.Dto.Config;

namespace bnNETElasticSearchManagementService.Model
{
    public class DtoAdditionalSettings
    {
        public DtoDiskWatermarkConfig WatermarkConfig { get; set; }
    }
}
