/*
 * Monitoring snapshot: whether Elasticsearch and Logstash run, plus available and total disk
 * space.
 */
namespace bnNETElasticSearchManagementService.Model
{
    public class DtoMonitoringInfo
    {
        public bool ElasticSearchRunning { get; set; }
        public bool LogstashRunning { get; set; }
        public long DiskSpaceAvailable { get; set; }
        public long DiskSpaceTotal { get; set; }
    }
}
