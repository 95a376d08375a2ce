/*
 * Starts the service control as the host would and inspects the Quartz scheduler: three jobs in
 * the group named after ServiceName, the management job repeating at the configured seven minutes,
 * the settings job firing once and monitoring every minute; Stop is expected to shut the scheduler
 * down.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using bnNETElasticSearchManagementService.Inftrastructure;
using Quartz;
using Quartz.Impl.Matchers;
using Xunit;

namespace Tests
{
    public class ServiceHostTests
    {
        [Fact]
        public async Task Start_schedules_the_three_jobs_in_the_service_group_and_Stop_shuts_the_scheduler_down()
        {
            using var site = new Site();
            var control = site.Resolve<ServiceControl>();

            Assert.True(control.Start(null));

            var scheduler = await site.Resolve<ISchedulerFactory>().GetScheduler();
            var jobs = (await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("TestService"))).Select(k => k.Name).OrderBy(n => n);
            Assert.Equal(new[] { "ElasticSearchOneTimeUpdateSettingsJob", "ElasticSearchPeriodicManagementJob", "ElasticSearchPeriodicMonitoringJob" }, jobs);
            async Task<ISimpleTrigger> Trigger(string job) => (ISimpleTrigger)(await scheduler.GetTriggersOfJob(new JobKey(job, "TestService"))).Single();
            Assert.Equal(TimeSpan.FromMinutes(7), (await Trigger("ElasticSearchPeriodicManagementJob")).RepeatInterval);
            Assert.Equal(0, (await Trigger("ElasticSearchOneTimeUpdateSettingsJob")).RepeatCount);
            Assert.Equal(TimeSpan.FromMinutes(1), (await Trigger("ElasticSearchPeriodicMonitoringJob")).RepeatInterval);
            Assert.True(scheduler.IsStarted);

            Assert.True(control.Stop(null));
            // Shutdown may finish after Stop returns, so IsShutdown is polled for up to five
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => scheduler.IsShutdown, 5000));
        }
    }
}
