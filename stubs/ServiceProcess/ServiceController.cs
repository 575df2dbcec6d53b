/*
 * Stand-in for the Windows service control manager behind System.ServiceProcess.ServiceController
 * (Mono's throws NotImplementedException): not the real library. The services are files in the
 * folder named by SERVICES_DIR, else "services" in the temp folder, one file a service named as
 * the service: its first line the status (Running or Stopped), its second the security descriptor
 * in SDDL, which stubs/bin/sc reads and writes.
 */
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : ComponentModel.Component
    {
        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                var status = ReadLines()[0].Trim();
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
                return new ServiceController[0];
            return Directory.GetFiles(Folder)
                .Select(f => new ServiceController { ServiceName = Path.GetFileName(f) })
                .ToArray();
        }

        private static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("SERVICES_DIR") ??
                       Path.Combine(Path.GetTempPath(), "services");
            }
        }

        private string ServiceFile
        {
            get { return Path.Combine(Folder, ServiceName); }
        }

        private string[] ReadLines()
        {
            if (!System.IO.File.Exists(ServiceFile))
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            return System.IO.File.ReadAllLines(ServiceFile).Concat(new[] { "", "" }).ToArray();
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            var lines = ReadLines();
            System.IO.File.WriteAllLines(ServiceFile, new[] { status.ToString(), lines[1] });
        }
    }
}
