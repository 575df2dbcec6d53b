/*
 * Adds an access control entry to each listed service's security descriptor by running sc.exe:
 * sdshow returns the SDDL text, the regexes split it at the start of the SACL, and sdset writes it
 * back with the permissions string inserted between. An error for one service is logged and the
 * loop moves on.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace TechToolCustomActions
{
  internal static class ServicePermissionInjector
  {
    public static void InjectPermissions(IList<string> services, string permissions, Session session)
    {
      foreach (var service in services)
      {
        try
        {
          session.Log($"Injection of permissions in services {service} - started ");
          if (!ServiceExist(service))
            continue;
          using var p = StartProcess("sc", "sdshow \"" + service + "\"");
          var sPermissions = p.StandardOutput.ReadToEnd();
          p.WaitForExit();
          if (sPermissions.ToUpper().Contains("(A;;RPWPCR;;;WD)".ToUpper())) // Permission Already present
          {
            session.Log($"Injection of permissions in services {service} - Permission Already present");
            continue;
          }
          // Greedy match from "D:" to the last "WD)" in the output; if there is none, First throws
          // and the service is logged as failed.
          var outerSearch = Regex.Matches(sPermissions, "D:.*WD\\)")
            .Cast<Match>()
            .SelectMany(m => m.Groups.Cast<Group>(), (m, g) => g.Value).First();
          // Greedy group 1 takes everything before the last "S:" and group 2 the rest, e.g.
          // "D:(x)S:(y;;;WD)" gives "D:(x)" and "S:(y;;;WD)", so permissions lands between them;
          // with no "S:" the array is empty and indexing throws.
          var innerSearch = Regex.Matches(outerSearch, "(.*)(S:.*\\))")
            .Cast<Match>()
            .SelectMany(m => m.Groups.Cast<Group>(), (m, g) => g.Value).ToArray();
          var descriptor = innerSearch[1] + permissions + innerSearch[2];
          using var processSetPermissions = StartProcess("sc", "sdset \"" + service + "\" \"" + descriptor + "\"");
          processSetPermissions.WaitForExit();
          if (processSetPermissions.ExitCode != 0)
            throw new Exception("sc sdset returned " + processSetPermissions.ExitCode);
          session.Log($"Injection of permissions in services {service} - Successfully injected");

        }
        catch (Exception e)
        {
          session.Log($"Injection of permissions in services {service} - FAILED: " + e);
        }
      }
    }
    private static Process StartProcess(string fileName, string arguments)
    {
      var process = new Process
      {
        StartInfo =
        {
          FileName = fileName,
          WindowStyle = ProcessWindowStyle.Hidden,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          CreateNoWindow = true,
        },
      };
      if (!string.IsNullOrEmpty(arguments))
      {
        process.StartInfo.Arguments = arguments;
      }
      process.Start();
      return process;
    }
    private static bool ServiceExist(string serviceName)
    {
      return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
    }

  }
}
