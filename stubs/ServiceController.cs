// A plain stand-in for Windows' service control manager, compiled only where the OS is not Windows
// (Mono's ServiceController is not implemented there). It holds only what restartService calls.
// A service counts as installed when a file named "<service name>.service" exists in the working
// directory; that file holds the service's status word, Running or Stopped.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        StopPending,
        Running
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;
        private readonly string statusFilePath;

        public ServiceController(string name)
        {
            serviceName = name;
            statusFilePath = name + ".service";
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(statusFilePath))
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", serviceName));
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(statusFilePath).Trim());
            }
        }

        public void Stop()
        {
            File.WriteAllText(statusFilePath, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot start service {0}: it is not stopped.", serviceName));
            File.WriteAllText(statusFilePath, ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(string.Format("Service {0} did not reach {1} in time.", serviceName, desiredStatus));
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }
    }
}
