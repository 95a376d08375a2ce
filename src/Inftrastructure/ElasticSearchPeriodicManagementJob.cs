/*
 * Quartz job that, on each run, starts the TCP listener service and then awaits the management
 * service's CheckAsync. The two calls run one after the other, so an exception from StartListening
 * skips the check for that run. Failures are logged with any inner exception and rethrown to
 * Quartz, and DisallowConcurrentExecution prevents overlapping runs of this job.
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
    internal class ElasticSearchPeriodicManagementJob : IAlvedorJob
    {
        private readonly ILogger _logger;
        private readonly IElasticSearchManagementService _elasticSearchManagementService;
        private readonly ITcpListenerService _tcpListenerService;
        public ILifetimeScope LifetimeScope { get; set; }

        public ElasticSearchPeriodicManagementJob(ILogger logger, IElasticSearchManagementService elasticSearchManagementService, ITcpListenerService tcpListenerService)
        {
            _logger = logger;
            _elasticSearchManagementService = elasticSearchManagementService;
            _tcpListenerService = tcpListenerService;
        }
        
        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogTrace($"{nameof(ElasticSearchPeriodicManagementJob)}.{nameof(Execute)}({context})");

            try
            {
                // StartListening is called on every execution rather than once at startup, so it
                // is reached again on each scheduled run, before the check.
                _tcpListenerService.StartListening();
                await _elasticSearchManagementService.CheckAsync();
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
