/*
 * Topshelf service control that schedules the service's jobs in Quartz. Start gets a scheduler,
 * sets the injected job factory, registers three jobs with their triggers, lets the console-data
 * and update controls add their own jobs, and then starts the scheduler. Stop shuts that same
 * scheduler down, so it relies on Start having set _sched first. All jobs are grouped under the
 * service name.
 */
using System;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using Alvedor.bnNETServiceBasics.Infrastructure;
using Alvedor.bnNETServiceBasics.Settings.Contracts;
using ALVEDOR.Logging;
using Quartz;
using Quartz.Spi;
using Topshelf;

namespace bnNETElasticSearchManagementService.Inftrastructure
{
    internal class ServiceControl : Topshelf.ServiceControl
    {
        private readonly ILogger _logger;
        private readonly IJobFactory _jobFactory;
        private IScheduler _sched;
        private readonly ISchedulerFactory _schedulerFactory;
        private readonly IWindowsServiceSettings _windowsServiceSettings;
        private readonly ServiceConsoleDataServiceControl _serviceConsoleDataServiceControl;
        private readonly UpdateServiceControl _updateServiceControl;
        private readonly int _checkIntervallInMinutes;

        public ServiceControl(
            ILogger logger,
            IJobFactory jobFactory,
            IWindowsServiceSettings windowsServiceSettings,
            ServiceConsoleDataServiceControl serviceConsoleDataServiceControl,
            UpdateServiceControl updateServiceControl,
            ISchedulerFactory schedulerFactory,
            ElasticSearchSettings elasticSearchSettings)
        {
            _logger = logger;
            _jobFactory = jobFactory;
            _schedulerFactory = schedulerFactory;
            _windowsServiceSettings = windowsServiceSettings;
            _serviceConsoleDataServiceControl = serviceConsoleDataServiceControl;
            _updateServiceControl = updateServiceControl;
            // The interval is parsed when the object is built, so a non-integer setting throws
            // FormatException before Start runs.
            _checkIntervallInMinutes = int.Parse(elasticSearchSettings.CheckIntervalInMinutes.Value);
        }

        public bool Start(HostControl hostControl)
        {
            _logger.LogTrace($"{nameof(ServiceControl)}.{nameof(Start)}({hostControl})");
            _logger.LogInfo(_windowsServiceSettings.ServiceName + " wird gestartet...");
            // .Result blocks until the scheduler is available, which keeps Start synchronous as
            // Topshelf expects.
            _sched = _schedulerFactory.GetScheduler().Result;
            // Setting the job factory before any job is scheduled means every job instance is
            // created through the injected factory.
            _sched.JobFactory = _jobFactory;

            IJobDetail managementJob = JobBuilder.Create<ElasticSearchPeriodicManagementJob>().
                WithIdentity("ElasticSearchPeriodicManagementJob", _windowsServiceSettings.ServiceName)
                .Build();

            // The first run comes five minutes after start, then one every interval; an interval
            // of 5 minutes becomes 300 seconds. After a misfire, missed runs are skipped and the
            // job waits for the next regular time.
            ITrigger managementTrigger = TriggerBuilder
                .Create()
                .StartAt(DateTimeOffset.Now.AddMinutes(5))
                .WithSimpleSchedule(x => x
                    // Verzoegerung berechnen in Sekunden
                    .WithIntervalInSeconds((int)TimeSpan.FromMinutes(_checkIntervallInMinutes).TotalSeconds)
                    .WithMisfireHandlingInstructionNextWithRemainingCount() 
                    .RepeatForever())
                .Build();

            _sched.ScheduleJob(managementJob, managementTrigger);

            IJobDetail settingsJob = JobBuilder.Create<ElasticSearchOneTimeUpdateSettingsJob>().
                WithIdentity("ElasticSearchOneTimeUpdateSettingsJob", _windowsServiceSettings.ServiceName)
                .Build();

            // Fires once, one minute after start. Repeat count 0 means no repeats, and a missed
            // fire runs as soon as the scheduler can.
            ITrigger settingsTrigger = TriggerBuilder
                .Create()
                .StartAt(DateTimeOffset.Now.AddMinutes(1))
                .WithSimpleSchedule(x => x
                    .WithRepeatCount(0)
                    .WithMisfireHandlingInstructionFireNow())
                .Build();

            _sched.ScheduleJob(settingsJob, settingsTrigger);


            IJobDetail monitoringJob = JobBuilder.Create<ElasticSearchPeriodicMonitoringJob>().
                WithIdentity("ElasticSearchPeriodicMonitoringJob", _windowsServiceSettings.ServiceName)
                .Build();

            // Runs every 60 seconds starting one minute after start, with the same skip-missed
            // handling as the management job.
            ITrigger monitoringTrigger = TriggerBuilder
                .Create()
                .StartAt(DateTimeOffset.Now.AddMinutes(1))
                .WithSimpleSchedule(x => x
                    // Verzoegerung berechnen in Sekunden
                    .WithIntervalInSeconds((int)TimeSpan.FromMinutes(1).TotalSeconds)
                    .WithMisfireHandlingInstructionNextWithRemainingCount()
                    .RepeatForever())
                .Build();

            _sched.ScheduleJob(monitoringJob, monitoringTrigger);

            _serviceConsoleDataServiceControl.Schedule(_sched, _windowsServiceSettings.ServiceName);
            // Wait blocks until the update jobs are registered, so the scheduler starts with every
            // job already in place.
            _updateServiceControl.ScheduleAsync(_sched, _windowsServiceSettings.ServiceName).Wait();
            _sched.Start();

            // Returning true tells Topshelf the service started; failures before this point
            // surface as exceptions.
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            _logger.LogTrace($"{nameof(ServiceControl)}.{nameof(Stop)}({hostControl})");
            _logger.LogInfo(_windowsServiceSettings.ServiceName + " wird beendet...");
            // Shutdown with no argument does not wait for running jobs to finish.
            _sched.Shutdown();
            return true;
        }
    }
}
