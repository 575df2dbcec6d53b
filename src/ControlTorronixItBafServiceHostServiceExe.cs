using System;
using System.ServiceProcess;
//This file does not use log messages to the installer log
namespace TechToolCustomActions
{
    class ControlTorronixItBafServiceHostServiceExe
    {
        public const string ServiceHostServiceName = "TorronixTechToolServiceController";

        public static void KillTorronixItBafServiceHostServiceExe()
        {
            using ServiceController sc = new ServiceController();

            sc.ServiceName = ServiceHostServiceName;
            if (sc.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    // Stop the service if the current status is running.
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public static void StartTorronixItBafServiceHostServiceExe()
        {
            using ServiceController sc = new ServiceController();

            sc.ServiceName = ServiceHostServiceName;
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    // Start the service if the current status is stopped.
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
