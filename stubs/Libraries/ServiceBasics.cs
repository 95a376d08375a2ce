// Stand-in for the maker's service framework Alvedor.bnNETServiceBasics (not served by any registry):
// settings read from appSettings, bnContrl.ini, the Autofac job factory for Quartz, and plain
// stand-ins for the service console and the self-updater, which are hosts that aren't here.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALVEDOR.Logging;
using Alvedor.bnNETServiceBasics.Infrastructure;
using Alvedor.bnNETServiceBasics.Infrastructure.Contracts;
using Alvedor.bnNETServiceBasics.IniReader;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Service;
using Alvedor.bnNETServiceBasics.Settings;
using Alvedor.bnNETServiceBasics.Settings.Contracts;
using Autofac;
using Quartz;
using Quartz.Spi;

namespace Alvedor.bnNETServiceBasics.Logging.Contracts
{
    public interface IServiceBasicsLogger : ILogger
    {
    }
}

namespace Alvedor.bnNETServiceBasics.Settings
{
    /// <summary>A setting read from appSettings under its name.</summary>
    public class NameableConfigSettingString
    {
        private readonly IServiceBasicsLogger _logger;
        private string _name;

        public NameableConfigSettingString(IServiceBasicsLogger logger)
        {
            _logger = logger;
        }

        public bool IsObligatory { get; set; }
        public string Value { get; set; }

        public void SetName(string name) => _name = name;

        public virtual void HandleMyConfiguration()
        {
            Value = ConfigurationManager.AppSettings[_name] ?? string.Empty;
            if (IsObligatory && string.IsNullOrWhiteSpace(Value))
                _logger.LogError($"Die obligatorische Einstellung {_name} ist nicht gesetzt.");
        }
    }
}

namespace Alvedor.bnNETServiceBasics.Settings.Contracts
{
    public interface IWindowsServiceSettings
    {
        string ServiceName { get; }
        string ServiceDisplayName { get; }
        string ServiceDescription { get; }
    }

    public interface IBasicServiceSettings
    {
        NameableConfigSettingString BnWinPath { get; }
    }

    internal class ServiceSettings : IWindowsServiceSettings, IBasicServiceSettings
    {
        public ServiceSettings(string serviceName, IServiceBasicsLogger logger)
        {
            ServiceName = serviceName;
            BnWinPath = new NameableConfigSettingString(logger) { IsObligatory = true };
            BnWinPath.SetName(nameof(BnWinPath));
            BnWinPath.HandleMyConfiguration();
        }

        public string ServiceName { get; }
        public string ServiceDisplayName => ConfigurationManager.AppSettings[nameof(ServiceDisplayName)];
        public string ServiceDescription => ConfigurationManager.AppSettings[nameof(ServiceDescription)];
        public NameableConfigSettingString BnWinPath { get; }
    }
}

namespace Alvedor.bnNETServiceBasics.IniReader
{
    /// <summary>Reads bnContrl.ini in the BnWinPath folder.</summary>
    public class BnControlIniReader
    {
        private readonly string _path;

        public BnControlIniReader(IBasicServiceSettings basicServiceSettings)
        {
            _path = Path.Combine(basicServiceSettings.BnWinPath.Value, "bnContrl.ini");
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(_path))
                return defaultValue;

            var inSection = false;
            foreach (var line in File.ReadLines(_path).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                    inSection = string.Equals(line.Trim('[', ']'), section, StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.Contains('=') && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }

            return defaultValue;
        }
    }
}

namespace Alvedor.bnNETServiceBasics.Infrastructure.Contracts
{
    public interface IAlvedorJob : IJob
    {
        ILifetimeScope LifetimeScope { get; set; }
    }
}

namespace Alvedor.bnNETServiceBasics.Infrastructure
{
    /// <summary>Builds each job in a lifetime scope of its own, disposed when the job is returned.</summary>
    public class AutofacJobFactory : IJobFactory
    {
        private readonly ILifetimeScope _scope;

        public AutofacJobFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            var scope = _scope.BeginLifetimeScope();
            var job = (IAlvedorJob)scope.Resolve(bundle.JobDetail.JobType);
            job.LifetimeScope = scope;
            return job;
        }

        public void ReturnJob(IJob job) => (job as IAlvedorJob)?.LifetimeScope?.Dispose();
    }

    /// <summary>Stand-in for the service console's data schedule: the service console isn't here.</summary>
    public class ServiceConsoleDataServiceControl
    {
        private readonly ILogger _logger;

        public ServiceConsoleDataServiceControl(ILogger logger) => _logger = logger;

        public void Schedule(IScheduler scheduler, string serviceName) =>
            _logger.LogInfo($"Servicekonsole: kein Abgleich fuer {serviceName} (Stand-in, keine Servicekonsole vorhanden).");
    }

    /// <summary>Stand-in for the self-updater's schedule: the update host isn't here.</summary>
    public class UpdateServiceControl
    {
        private readonly ILogger _logger;

        public UpdateServiceControl(ILogger logger) => _logger = logger;

        public Task ScheduleAsync(IScheduler scheduler, string serviceName)
        {
            _logger.LogInfo($"Updater: keine Selbstaktualisierung fuer {serviceName} (Stand-in, kein Update-Host vorhanden).");
            return Task.CompletedTask;
        }
    }
}

namespace Alvedor.bnNETServiceBasics.Service
{
    /// <summary>Stand-in for the service console's info field: logs the text and keeps the newest in a file.</summary>
    public class ServiceInfoWriteService
    {
        private readonly ILogger _logger;
        private readonly string _path;

        public ServiceInfoWriteService(ILogger logger, IWindowsServiceSettings windowsServiceSettings)
        {
            _logger = logger;
            _path = Path.Combine(AppContext.BaseDirectory, windowsServiceSettings.ServiceName + ".info");
        }

        public void SetInfoText(string text)
        {
            _logger.LogInfo("Service-Info: " + text);
            File.WriteAllText(_path, text);
        }
    }
}

namespace Alvedor.bnNETServiceBasics.Extensions
{
    public static class ContainerExtensions
    {
        public static void RegisterBasicAlvedorServiceInternals(this ContainerBuilder builder, string serviceName)
        {
            builder.Register(_ => new NLogLogger(serviceName)).As<ILogger>().As<IServiceBasicsLogger>().SingleInstance();
            builder.Register(c => new ServiceSettings(serviceName, c.Resolve<IServiceBasicsLogger>()))
                .As<IWindowsServiceSettings>().As<IBasicServiceSettings>().SingleInstance();
            builder.RegisterType<BnControlIniReader>().SingleInstance();
            builder.RegisterType<AutofacJobFactory>().As<IJobFactory>().SingleInstance();
        }

        public static void RegisterUpdaterDependencies(this ContainerBuilder builder) =>
            builder.RegisterType<UpdateServiceControl>().SingleInstance();

        /// <summary>The service console's database adapters are not here: nothing to prepare.</summary>
        public static void PrepareServiceConsoleDatabaseAdapterSetForExplicitMandantUsage(this ContainerBuilder builder)
        {
        }

        public static void RegisterServiceConsoleDependencies(this ContainerBuilder builder)
        {
            builder.RegisterType<ServiceConsoleDataServiceControl>().SingleInstance();
            builder.RegisterType<ServiceInfoWriteService>().SingleInstance();
        }

        public static IWindowsServiceSettings ResolveWindowsServiceSettings(this IContainer container) =>
            container.Resolve<IWindowsServiceSettings>();
    }
}
