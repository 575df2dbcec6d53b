/*
 * Starts a program, optionally hidden and optionally waiting; it returns the exit code only when
 * waitForExit is true and 0 otherwise, so 0 does not mean the program succeeded.
 */
using System;
using System.Diagnostics;

namespace TechToolCustomActions
{
  class RunProcess
  {
    public static int StartProcess(string fileName, string arguments, bool waitForExit, bool hidden)
    {
      using var process = new Process();
      process.StartInfo.FileName = fileName;

      if (!String.IsNullOrEmpty(arguments))
      {
        process.StartInfo.Arguments = arguments;
      }

      if (hidden)
      {
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      }

      process.Start();

      if (waitForExit)
      {
        process.WaitForExit();
        return process.ExitCode;
      }
      return 0;
    }
  }
}
