/*
 * Runs fileName from folder filePath with that folder as working directory, hidden, and blocks
 * until it exits, returning its exit code; empty arguments start it with none.
 */
using System.Diagnostics;
using System.IO;

namespace TechToolCustomActions
{
  internal class StartProcess
  {
    public static int RunProcess(string fileName, string filePath, string arguments)
    {
      using var process = new Process
      {
        StartInfo =
        {
          FileName = Path.Combine(filePath,fileName),
          WorkingDirectory = filePath,
        },
      };

      if (!string.IsNullOrEmpty(arguments))
      {
        process.StartInfo.Arguments = arguments;
      }
      process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      process.Start();
      process.WaitForExit();
      return process.ExitCode;
    }
  }
}
