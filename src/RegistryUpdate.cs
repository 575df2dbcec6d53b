/*
 * Writes or deletes registry data described by strings: short hive names such as "HKLM" and type
 * names such as "REG_SZ" are mapped to their .NET forms, and bad names are reported as returned
 * message strings rather than exceptions.
 */
using System;
using Microsoft.Win32;

namespace TechToolCustomActions
{
  class RegistryUpdate
  {
    /// <summary>
    /// Returns "Invalid base key." or "Unknown value kind." for any name outside the switches
    /// below, which match case exactly.
    /// </summary>
    public static string UpdateRegistry(string baseKey, string subKey, string name, string value, string valueKind)
    {
      var rootkey = getBaseKey(baseKey);
      if (rootkey == null)
      {
        return "Invalid base key.";
      }
      var kindVal = getValueKind(valueKind);
      if (kindVal == RegistryValueKind.Unknown) { return "Unknown value kind."; }
      var result = Write(rootkey, subKey, name, value, kindVal);
      rootkey.Close(); //No DIspose
      return result;
    }

    public static string RemoveRegistry(string baseKey, string subKey)
    {
      var rootkey = getBaseKey(baseKey);
      if (rootkey == null)
      {
        return "Invalid base key.";
      }
      try
      {
        rootkey.DeleteSubKeyTree(subKey);
        // e.g. "Removed: HKLM\SOFTWARE\A"; a missing subkey makes DeleteSubKeyTree throw and
        // yields the failure message.
        return "Removed: " + baseKey + "\\" + subKey;
      }
      catch (Exception)
      {
        return "Failed to remove key: " + baseKey + "\\" + subKey;
      }
    }

    private static RegistryValueKind getValueKind(string valueKind)
    {
      switch (valueKind)
      {
        case "REG_BINARY":
          return RegistryValueKind.Binary;
        case "REG_DWORD":
          return RegistryValueKind.DWord;
        case "REG_EXPAND_SZ":
          return RegistryValueKind.ExpandString;
        case "REG_MULTI_SZ":
          return RegistryValueKind.MultiString;
        case "REG_QWORD":
          return RegistryValueKind.QWord;
        case "REG_SZ":
          return RegistryValueKind.String;
        default:
          return RegistryValueKind.Unknown;
      }
    }

    private static RegistryKey getBaseKey(string baseKey)
    {
      switch (baseKey)
      {
        case "HKCC":
          return Registry.CurrentConfig;
        case "HKCR":
          return Registry.ClassesRoot;
        case "HKCU":
          return Registry.CurrentUser;
        case "HKLM":
          return Registry.LocalMachine;
        case "HKU":
          return Registry.Users;
        default:
          return null;
      }
    }

    private static string Write(RegistryKey baseKey, string subKey, string name, string value, RegistryValueKind valueKind)
    {
      // CreateSubKey opens the subkey or creates it with any missing parents; the value is always
      // passed as a string, and if SetValue cannot store it as the requested kind the exception is
      // rethrown after the key is closed.
      var key = baseKey.CreateSubKey(subKey);
      try
      {
        key.SetValue(name, value, valueKind);
      }
      catch (Exception e)
      {
        key.Close(); // No Dispose
        throw e;
      }
      key.Close(); // No Dispose
      return "Success";
    }
  }
}
