/*
 * Gathers whether the elasticsearch and logstash Windows services are running and how much space
 * the index drive has, and hands this as JSON to the service console info text. Check is the only
 * entry point; it calls the two probes and then writes one DtoMonitoringInfo. Nothing is kept
 * between calls.
 */
using Alvedor.bnNETServiceBasics.Service;
using ALVEDOR.Logging;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Services.Contracts;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.IO;

namespace bnNETElasticSearchManagementService.Services
{
    internal class MonitoringService : IMonitoringService
    {
        private readonly ILogger _logger;
        private readonly IDeploymentService _deploymentService;
        /// <summary>
        /// Only the drive root of this path is used, to find the disk the indices live on.
        /// </summary>
        private readonly string _elasticSearchIndexPath;
        private readonly ServiceInfoWriteService _serviceInfoWriteService;


        public MonitoringService(
            ILogger logger,
            IDeploymentService deploymentService,
            ServiceInfoWriteService serviceInfoWriteService,
            ElasticSearchSettings elasticSearchSettings)
        {
            _logger = logger;
            _deploymentService = deploymentService;
            _serviceInfoWriteService = serviceInfoWriteService;
            _elasticSearchIndexPath = elasticSearchSettings.ElasticSearchIndexPath.Value;
        }

        public void Check()
        {
            _logger.LogTrace($"{nameof(MonitoringService)}.{nameof(Check)}()");
            (bool elasticSearchRunning, bool logstashRunning) = CheckServices();
            (long diskSpaceAvailable, long diskSpaceTotal) = CheckDiskSpace();
            NotifyServiceConsole(new DtoMonitoringInfo()
            {
                ElasticSearchRunning = elasticSearchRunning,
                LogstashRunning = logstashRunning,
                DiskSpaceAvailable = diskSpaceAvailable,
                DiskSpaceTotal = diskSpaceTotal,
            });
        }

        private void NotifyServiceConsole(DtoMonitoringInfo monitoringInfo)
        {
            var json = JsonConvert.SerializeObject(monitoringInfo);

            _logger.LogTrace($"{nameof(MonitoringService)}.{nameof(NotifyServiceConsole)}({json})");
            // Each call replaces the info text with the newest snapshot as JSON.
            _serviceInfoWriteService.SetInfoText(json);
        }

        /// <summary>
        /// Returns free and total bytes of the drive that holds the index path, or (0, 0) when the
        /// path is empty or no drive matches. Example: "D:\\es\\data" gives root "D:\\", which is
        /// compared case-insensitively with DriveInfo.Name "D:\\". A relative path yields an empty
        /// root, which matches no drive. TotalFreeSpace counts all free space on the volume,
        /// ignoring per-user quotas.
        /// </summary>
        private (long diskSpaceAvailable, long diskSpaceTotal) CheckDiskSpace()
        {
            _logger.LogTrace($"{nameof(MonitoringService)}.{nameof(CheckDiskSpace)}()");

            if (string.IsNullOrEmpty(_elasticSearchIndexPath))
                return (0, 0);

            var driveLetter = Path.GetPathRoot(_elasticSearchIndexPath);
            var disk = DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, driveLetter, StringComparison.CurrentCultureIgnoreCase));
            if (disk == null)
                return (0, 0);

            return (disk.TotalFreeSpace, disk.TotalSize);
        }

        /// <summary>
        /// Asks the deployment service for each service by name. A stopped service is logged as an
        /// error but not thrown, so Check always finishes and reports false.
        /// </summary>
        private (bool elasticSearchRunning, bool logstashRunning) CheckServices()
        {
            _logger.LogTrace($"{nameof(MonitoringService)}.{nameof(CheckServices)}()");

            bool elasticsearchRunning;
            if (_deploymentService.ServiceRunning("elasticsearch"))
            {
                _logger.LogInfo("Elasticsearch-Service running as expected.");
                elasticsearchRunning = true;
            }
            else
            {
                _logger.LogError("Elasticsearch-Service not currently running.");
                elasticsearchRunning = false;
            }

            bool logstashRunning;
            if (_deploymentService.ServiceRunning("logstash"))
            {
                _logger.LogInfo("Logstash-Service running as expected.");
                logstashRunning = true;
            }
            else
            {
                _logger.LogError("Logstash-Service not currently running.");
                logstashRunning = false;
            }

            return (elasticsearchRunning, logstashRunning);
        }
    }
}
