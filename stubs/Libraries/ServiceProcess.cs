// Stand-in for System.ServiceProcess.ServiceController: there is no Windows service manager here.
// Each installed service is a file in the folder "services" under the system temp folder, holding
// Running or Stopped; the nssm.exe and elasticsearch-service.bat stand-ins create and remove them.
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        public static readonly string StateFolder = Path.Combine(Path.GetTempPath(), "services");

        private readonly string _name;

        public ServiceController(string name) => _name = name;

        private string StateFile
        {
            get
            {
                var file = Path.Combine(StateFolder, _name);
                if (!File.Exists(file))
                    throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
                return file;
            }
        }

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(File.ReadAllText(StateFile).Trim());

        public void Start() => File.WriteAllText(StateFile, nameof(ServiceControllerStatus.Running));

        public void Stop() => File.WriteAllText(StateFile, nameof(ServiceControllerStatus.Stopped));

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException($"Service {_name} did not reach {desiredStatus}.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }
}
