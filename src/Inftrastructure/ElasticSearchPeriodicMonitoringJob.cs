/*
 * Quartz job that runs the monitoring service's synchronous Check and reports completion with an
 * already completed task; DisallowConcurrentExecution blocks overlapping runs.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using Alvedor.bnNETServiceBasics.Infrastructure.Contracts;
using Quartz;

namespace bnNETElasticSearchManagementService.Inftrastructure
{
    [DisallowConcurrentExecution]
    internal class ElasticSearchPeriodicMonitoringJob : IAlvedorJob
    {
        private readonly ILogger _logger;
        private readonly IMonitoringService _monitoringService;
        public ILifetimeScope LifetimeScope { get; set; }

        public ElasticSearchPeriodicMonitoringJob(ILogger logger, IMonitoringService monitoringService)
        {
            _logger = logger;
            _monitoringService = monitoringService;
        }
        
        /// <summary>
        /// The method is not async, so an exception from Check leaves Execute as a direct throw
        /// rather than as a faulted task; it is logged with any inner exception before being
        /// rethrown.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            _logger.LogTrace($"{nameof(ElasticSearchPeriodicMonitoringJob)}.{nameof(Execute)}({context})");

            try
            {
                _monitoringService.Check();
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                if (e.InnerException != null)
                    _logger.LogError(e.InnerException, "InnerException: " + e.InnerException.Message);

                throw;
            }
        }
    }
}
