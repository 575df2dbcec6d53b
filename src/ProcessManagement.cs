/*
 * Helpers that wait for, kill, or ask the user to close processes found by name without ".exe".
 * CheckIfProcessRunning polls from a timer thread and signals a static event, so its state is
 * shared across the whole process rather than per call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace TechToolCustomActions
{
  internal class ProcessManagement
  {
    private static readonly ManualResetEvent IsDone = new ManualResetEvent(false);
    private static DateTime _startTime;
    private static string _pName;
    private static bool _running = true;

    /// <summary>
    /// Checks every five seconds, the first check five seconds after start, and blocks up to ten
    /// minutes; returns true if the process was still present at timeout.
    /// </summary>
    public static bool CheckIfProcessRunning(string processName)
    {
      _pName = processName;
      _running = true;
      IsDone.Reset();

      var timer = new Timer {Interval = 5000};
      timer.Elapsed += TimerOnElapsed;

      _startTime = DateTime.Now;
      timer.Start();

      // Wait for process to be finished
      IsDone.WaitOne(TimeSpan.FromMinutes(10));
      timer.Stop();
      
      return _running;
    }

    private static void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
    {
      if (!IsProcessRunning())
      {
        _running = false; 
        IsDone.Set();
      }
    }

    private static bool IsProcessRunning()
    {
      return Process.GetProcessesByName(_pName).Any();
    }

    public static void KillProcess(string ProcessName)
    {
      try
      {
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
          // A Kill error, such as a process already gone or access denied, is skipped silently and
          // later matches are still killed.
          try
          {
            process.Kill();
          }
          catch
          {
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Repeats a Retry/Cancel warning until no process named executableName remains; returns 0 when
    /// none run or all have closed and 5 when the user cancels. processName is only shown in the
    /// message.
    /// </summary>
    public static int RequestProcessShutdown(string processName, string executableName)
    {
      if (!Process.GetProcessesByName(executableName).Any())
        return 0;

      do
      {
        var result = MessageBox.Show(
          $"Tech Tool is about to be automatically updated.\nPlease shut down {processName} and click Retry to continue update.",
          "Update Notification", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
        if (result == DialogResult.Cancel)
          return 5;
      } while (Process.GetProcessesByName(executableName).Any());
      return 0;
    }
  }
}
