/*
 * Hosts the management process as a Windows service through Topshelf, with its dependencies
 * supplied by one Autofac container. Main builds the container first, because the service name,
 * display name, description and the logger factory passed to Topshelf are all resolved from it
 * before the host is configured. Topshelf then constructs ServiceControl from that same container
 * and forwards start and stop to it. BuildContainer takes the Elasticsearch port and install
 * directory from optional app settings, using built-in defaults when they are blank, and registers
 * the settings models, factories, services, Quartz jobs and library components.
 */
using System.Configuration;
using bnNETElasticSearchManagementService.Comparer;
using bnNETElasticSearchManagementService.Config;
using bnNETElasticSearchManagementService.Factories;
using bnNETElasticSearchManagementService.Factories.Contracts;
using bnNETElasticSearchManagementService.Inftrastructure;
using bnNETElasticSearchManagementService.Model;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Services;
using bnNETElasticSearchManagementService.Services.Contracts;
using Autofac;
using Alvedor.bnNETServiceBasics.Extensions;
using Alvedor.bnNETServiceBasics.Settings;
using Alvedor.bnNETServiceBasics.Settings.Contracts;
using Alvedor.ElasticSearch.Library.Services;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using ALVEDOR.Logging;
using ALVEDOR.Logging.Contracts;
using Quartz;
using Quartz.Impl;
using Topshelf;
using Topshelf.Autofac;
using ServiceControl = bnNETElasticSearchManagementService.Inftrastructure.ServiceControl;

namespace bnNETElasticSearchManagementService {
    internal class Program {
        /// <summary>
        /// Default install directory, used only when the ElasticSearchDirectory app setting is
        /// missing, empty or whitespace.
        /// </summary>
        private const string ElasticSearchDirectory = @"C:\Program Files\ALVEDOR\ElasticSearch";

        static void Main(string[] args)
        {
            // The container has to exist before HostFactory.Run, since the service settings and
            // the NLog factory used during host configuration are resolved from it.
            var container = BuildContainer();
            var windowsServiceSettings = container.ResolveWindowsServiceSettings();

            HostFactory.Run(cfg =>
            {
                cfg.UseNLog(container.Resolve<ILogger>().GetLogFactory());
                cfg.UseAutofacContainer(container);

                cfg.Service<ServiceControl>(svc =>
                {
                    svc.ConstructUsingAutofacContainer();
                    // Start and stop are forwarded, together with Topshelf's host control, to the
                    // ServiceControl instance built from the container.
                    svc.WhenStarted((s, c) => s.Start(c));
                    svc.WhenStopped((s, c) => s.Stop(c));
                });

                cfg.RunAsLocalSystem();

                // Registers the service as automatic with delayed start, so at boot it starts
                // after the regular automatic services.
                cfg.StartAutomaticallyDelayed();

                cfg.SetDescription(windowsServiceSettings.ServiceDescription);
                cfg.SetDisplayName(windowsServiceSettings.ServiceDisplayName);
                cfg.SetServiceName(windowsServiceSettings.ServiceName);

                // Lets the service receive system shutdown notifications in addition to normal
                // stop requests.
                cfg.EnableShutdown();
            });
        }

        internal static IContainer BuildContainer() {
            ContainerBuilder b = new ContainerBuilder();

            // A single instance, so the ServiceControl that Topshelf builds through the container
            // is the one shared by every other consumer of it.
            b.RegisterType<ServiceControl>().SingleInstance();

            // A value such as "" or "   " counts as unset and falls back to
            // ElasticConfig.ElasticPort; the port remains a string when passed to IndexService.
            var elasticSearchPort = ConfigurationManager.AppSettings["ElasticSearchPort"];
            if (string.IsNullOrWhiteSpace(elasticSearchPort))
                elasticSearchPort = ElasticConfig.ElasticPort;
            // The lambda runs on first resolution only, because of SingleInstance, combining the
            // port chosen above with the host and user from ElasticConfig.
            b.Register(_ => new IndexService(ElasticConfig.ElasticHost, elasticSearchPort, ElasticConfig.ElasticUser, "<elastic-password>", "")).As<IIndexService>().SingleInstance();

            // The chosen path is captured by the registration below, which has no SingleInstance,
            // so each resolution creates a new container object holding the same path.
            var elasticSearchDirectory = ConfigurationManager.AppSettings["ElasticSearchDirectory"];
            if (string.IsNullOrWhiteSpace(elasticSearchDirectory))
                elasticSearchDirectory = ElasticSearchDirectory;

            //DtoElasticSearchDirectoryContainer
            b.Register(_ => new DtoElasticSearchDirectoryContainer(elasticSearchDirectory));

            // bnNETElasticSearchManagementService.Model.ElasticSearchSettings
            b.RegisterType<ElasticSearchIndexPath>().SingleInstance();
            // The settings models are single instances, so every service resolving one of them
            // shares the same object and sees the same values.
            b.RegisterType<LogstashQueuePath>().SingleInstance();
            b.RegisterType<CheckIntervallInMinutes>().SingleInstance();
            b.RegisterType<ElasticSearchPort>().SingleInstance();
            b.RegisterType<KibanaPort>().SingleInstance();
            b.RegisterType<TriggerListenerPort>().SingleInstance();
            b.RegisterType<ElasticSearchRam>().SingleInstance();
            b.RegisterType<LogstashRam>().SingleInstance();
            b.RegisterType<LogstashProcessorCores>().SingleInstance();
            b.RegisterType<ElasticSearchProcessorUsage>().SingleInstance();
            b.RegisterType<SchedulerAktivitaeten>().SingleInstance();
            b.RegisterType<SchedulerAdressen>().SingleInstance();
            b.RegisterType<SchedulerArchiv>().SingleInstance();
            b.RegisterType<SchedulerArtikel>().SingleInstance();
            b.RegisterType<AdditionalSettings>().SingleInstance();
            b.RegisterType<ElasticSearchSettings>().SingleInstance();


            // bnNETElasticSearchManagementService.Factories.Contracts
            b.RegisterType<ManagementServiceFactory>().As<IManagementServiceFactory>().SingleInstance();
            b.RegisterType<HttpClientFactory>().As<IHttpClientFactory>().SingleInstance();

            // bnNETElasticSearchManagementService.Services.Contracts
            b.RegisterType<ElasticSearchManagementService>().As<IElasticSearchManagementService>().SingleInstance();
            b.RegisterType<DownloadService>().As<IDownloadService>().SingleInstance();
            b.RegisterType<DeploymentService>().As<IDeploymentService>().SingleInstance();
            b.RegisterType<ElasticSearchService>().As<IElasticSearchService>().SingleInstance();
            b.RegisterType<LogstashPipelineService>().As<ILogstashPipelineService>().SingleInstance();
            b.RegisterType<SqlService>().As<ISqlService>().SingleInstance();
            b.RegisterType<MandantenService>().As<IMandantenService>().SingleInstance();
            b.RegisterType<VersionService>().As<IVersionService>().SingleInstance();
            b.RegisterType<TcpListenerService>().As<ITcpListenerService>().SingleInstance();
            b.RegisterType<TriggerService>().As<ITriggerService>().SingleInstance();
            b.RegisterType<MonitoringService>().As<IMonitoringService>().SingleInstance();

            // Quartz Types
            b.RegisterType<StdSchedulerFactory>().As<ISchedulerFactory>();

            // bnNETElasticSearchManagementService.Inftrastructure
            b.RegisterType<ElasticSearchPeriodicManagementJob>();
            // The jobs, like the Quartz scheduler factory and the comparer, keep Autofac's default
            // per-dependency lifetime, so each resolution creates a fresh instance.
            b.RegisterType<ElasticSearchPeriodicMonitoringJob>();
            b.RegisterType<ElasticSearchOneTimeUpdateSettingsJob>();

            // Comparer
            b.RegisterType<UniqueDbComparer>();

            // Passes the ServiceName app setting to the library's base service registrations.
            b.RegisterBasicAlvedorServiceInternals(ConfigurationManager.AppSettings["ServiceName"]);
            b.RegisterUpdaterDependencies();

            b.PrepareServiceConsoleDatabaseAdapterSetForExplicitMandantUsage();
            b.RegisterServiceConsoleDependencies();

            // The builder is used once; any registration added after this point would need a new
            // builder and container.
            return b.Build();
        }
    }
}
