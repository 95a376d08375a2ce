/*
 * Quartz job that runs a fixed sequence of maintenance steps through the injected management
 * service: resource settings first, synchronously, then the unique-DB, indexing-target and
 * watermark updates, each awaited before the next one starts. An exception from any step stops the
 * steps after it. The exception is logged together with its inner exception and then rethrown, so
 * Quartz records the run as failed. DisallowConcurrentExecution keeps Quartz from starting a
 * second run of this job while one is still executing.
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
    internal class ElasticSearchOneTimeUpdateSettingsJob : IAlvedorJob
    {
        private readonly ILogger _logger;
        private readonly IElasticSearchManagementService _elasticSearchManagementService;
        public ILifetimeScope LifetimeScope { get; set; }

        public ElasticSearchOneTimeUpdateSettingsJob(ILogger logger, IElasticSearchManagementService elasticSearchManagementService)
        {
            _logger = logger;
            _elasticSearchManagementService = elasticSearchManagementService;
        }
        
        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogTrace($"{nameof(ElasticSearchOneTimeUpdateSettingsJob)}.{nameof(Execute)}({context})");

            try
            {
                // The order matters: if this synchronous call throws, none of the three awaited
                // updates below runs.
                _elasticSearchManagementService.CheckAndUpdateResourceSettings();
                await _elasticSearchManagementService.CheckAndUpdateUniqueDbInLogGrunddatenAsync().ConfigureAwait(false);
                await _elasticSearchManagementService.CheckAndUpdateIndexingTargetsInLogGrunddatenAsync().ConfigureAwait(false);
                await _elasticSearchManagementService.CheckAndUpdateWatermarksAsync().ConfigureAwait(false);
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
