/*
 * Stops or starts a Windows service by name and waits with no timeout for the target state; a
 * service in any other state, such as pending, is left alone. InvalidOperationException from Stop,
 * Start or the wait is swallowed, but Status is read outside the try, so a nonexistent service
 * throws to the caller.
 */
using System.ServiceProcess;

namespace TechToolCustomActions
{
  class ControllerServices
  {
    public static void StopService(string serviceName)
    {

      using var controller = new ServiceController {ServiceName = serviceName};

      if (controller.Status == ServiceControllerStatus.Running)
      {
        try
        {
          controller.Stop();
          controller.WaitForStatus(ServiceControllerStatus.Stopped);
        }
        catch (System.InvalidOperationException)
        {
        }
      }
    }
    public static void StartService(string serviceName)
    {

      using var controller = new ServiceController {ServiceName = serviceName};

      if (controller.Status == ServiceControllerStatus.Stopped)
      {
        try
        {
          controller.Start();
          controller.WaitForStatus(ServiceControllerStatus.Running);
        }
        catch (System.InvalidOperationException)
        {
        }
      }
    }
  }
}
