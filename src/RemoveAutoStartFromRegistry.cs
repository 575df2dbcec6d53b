/*
 * Deletes the named values from the machine-wide Run key so those programs no longer start at
 * logon; names not present are ignored, and a missing Run key leaves key null and skips the
 * delete.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TechToolCustomActions
{
  public static class RemoveAutoStartFromRegistry
  {
    public static void RemoveAutoStart(List<string> ExeList)
    {
      try
      {
        var path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        foreach (var exe in ExeList)
        {
          using (var key = Registry.LocalMachine.OpenSubKey(path, true))
          {
            key?.DeleteValue(exe, false);
          }
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
        throw;
      }
    }
  }
}
