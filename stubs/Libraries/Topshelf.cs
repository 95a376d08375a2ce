// Stand-in for Topshelf, Topshelf.Autofac and Topshelf.NLog (not served by any registry): hosts the
// service in the console. Run builds the service, calls its start, waits for Ctrl+C or SIGTERM,
// then calls its stop. There is no Windows service manager here, so the install settings are kept
// only for the log.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using NLog;

namespace Topshelf
{
    public interface HostControl
    {
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public class HostConfigurator
    {
        internal IContainer Container;
        internal LogFactory LogFactory = LogManager.LogFactory;
        internal Func<HostControl, bool> Start;
        internal Func<HostControl, bool> Stop;
        internal string ServiceName;
        internal string DisplayName;
        internal string Description;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>(this);
            configure(service);
            Start = c => service.Started(service.Instance(), c);
            Stop = c => service.Stopped(service.Instance(), c);
        }

        /// <summary>
        /// These three do nothing here; in Topshelf they set the account, start mode and shutdown
        /// handling used when the service is installed and run by the service manager.
        /// </summary>
        public void RunAsLocalSystem() { }
        public void StartAutomaticallyDelayed() { }
        public void EnableShutdown() { }
        public void SetDescription(string description) => Description = description;
        public void SetDisplayName(string displayName) => DisplayName = displayName;
        public void SetServiceName(string serviceName) => ServiceName = serviceName;
    }

    public class ServiceConfigurator<T> where T : class
    {
        private T _instance;

        internal ServiceConfigurator(HostConfigurator host) => Host = host;

        internal HostConfigurator Host { get; }
        internal Func<T> Factory;
        internal Func<T, HostControl, bool> Started;
        internal Func<T, HostControl, bool> Stopped;

        internal T Instance() => _instance ??= Factory();

        public void WhenStarted(Func<T, HostControl, bool> start) => Started = start;
        public void WhenStopped(Func<T, HostControl, bool> stop) => Stopped = stop;
    }

    public static class HostFactory
    {
        private class ConsoleHostControl : HostControl
        {
        }

        /// <summary>
        /// Command-line verbs such as install or uninstall, which Topshelf parses, are not read
        /// here: every call runs the service in the console until Ctrl+C or SIGTERM.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            var log = host.LogFactory.GetLogger("Topshelf");
            var hostControl = new ConsoleHostControl();
            var stopped = new ManualResetEventSlim();

            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); });

            log.Info($"{host.DisplayName} ({host.ServiceName}) laeuft in der Konsole: {host.Description}. Beenden mit Strg+C.");
            if (!host.Start(hostControl))
                return;
            stopped.Wait();
            host.Stop(hostControl);
            log.Info($"{host.ServiceName} beendet.");
        }
    }

    public static class NLogConfiguratorExtensions
    {
        public static void UseNLog(this HostConfigurator configurator, LogFactory logFactory) => configurator.LogFactory = logFactory;
    }
}

namespace Topshelf.Autofac
{
    public static class AutofacConfiguratorExtensions
    {
        public static void UseAutofacContainer(this HostConfigurator configurator, IContainer container) => configurator.Container = container;

        public static void ConstructUsingAutofacContainer<T>(this ServiceConfigurator<T> configurator) where T : class =>
            configurator.Factory = () => configurator.Host.Container.Resolve<T>();
    }
}
