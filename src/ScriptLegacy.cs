/*
 * Custom-action logic on the Windows Installer session: it sets properties such as the installing
 * user, root and Start menu folders and file versions, records or removes install details under
 * the machine registry, and replaces text in files. The session constructor routes Logger to the
 * installer as Info messages. The logger-only constructor leaves Session null, so methods that
 * read Session throw, except SetFileVersions, which checks for it.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Text;

namespace TechToolCustomActions
{
  class ScriptLegacy
  {
    #region Constants

    /// <summary>
    /// The product name is appended with no separator, so this trailing backslash is needed to form
    /// the subkey path.
    /// </summary>
    const string RegestrySoftwareTorronixIt = @"SOFTWARE\Torronix IT\";

    #endregion
    #region Properties
    private Action<string> Logger { get; set; }

    private Session Session { get; set; }
    #endregion

    #region Constructors
    public ScriptLegacy(Session session)
    {
      Logger = (message) => Log(session, message);
      Session = session;
    }
    public ScriptLegacy(Action<string> logger)
    {
      Logger = logger;
    }
    #endregion

    #region Methods
    internal ActionResult SetUserName()
    {
      Logger("Executing SetUserName");
      Session["INSTALLINGUSER"] = Environment.UserName;
      Logger($"Setting username to {Session["INSTALLINGUSER"]}");
      return ActionResult.Success;
    }

    internal ActionResult SetDefaultRootDir()
    {
      Logger("Executing SetDefaultRootDir");
      string DefaultRootDir;

      // Precedence is "%APPROOT", then "%COMPONENTS", then the existing DEFAULTROOTDIR; the chosen
      // value gets a trailing backslash, e.g. "D:\Apps" becomes "D:\Apps\".
      if (!String.IsNullOrEmpty(Session["%APPROOT"]))
      {
        DefaultRootDir = Session["%APPROOT"];
      }
      else if (!String.IsNullOrEmpty(Session["%COMPONENTS"]))
      {
        DefaultRootDir = Session["%COMPONENTS"];
      }
      else
      {
        DefaultRootDir = Session["DEFAULTROOTDIR"];
      }
      Logger("DEFAULTROOTDIR After Environment test: "  + DefaultRootDir);
      Session["DEFAULTROOTDIR"] = DefaultRootDir + @"\";
      Logger($"Finally setting property DEFAULTROOTDIR to {Session["DEFAULTROOTDIR"]}");
      return ActionResult.Success;
    }

    internal ActionResult SetInstallDir()
    {
      return ActionResult.Success;
    }
    internal ActionResult SetMenuInstallDir()
    {
      Logger("Executing SetMenuInstallDir");
      Logger("Before = " +Session["MENUINSTALLDIR"]);
      // Plain concatenation, which gives a folder path because Windows Installer folder properties
      // such as ProgramMenuFolder end with a backslash.
      Session["MENUINSTALLDIR"] = Session["ProgramMenuFolder"] + Session["ProductName"];
      Logger("After = " +Session["MENUINSTALLDIR"]);
      return ActionResult.Success;
    }

    internal ActionResult MenuUninstallDir()
    {
      Session["MENUINSTALLDIR"] = Session["ProgramMenuFolder"] + Session["ProductName"];
      Logger("Trying to remove " +Session["MENUINSTALLDIR"]);
      // Deletes the folder with all its contents; if it does not exist, Delete throws and the
      // exception leaves the action.
      var di = new DirectoryInfo(Session["MENUINSTALLDIR"]);
      di.Delete(true);
      return ActionResult.Success;
    }


    internal ActionResult WriteProps(string productName, string installDir, string installingUser, string version, string buildId, string productCode)
    {
      Logger("Trying to write information to registry");

      // UpdateRegistry results are ignored, so a write that returns an error string still ends in
      // Success; INSTALLTIME is local time in 24-hour year-month-day form, and "installed" is the
      // text "1" stored as a DWORD.
      var regPath = RegestrySoftwareTorronixIt + productName;
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "installed", "1", "REG_DWORD");
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "INSTALLDIR", installDir, "REG_SZ");
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "INSTALLINGUSER", installingUser, "REG_SZ");
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "INSTALLTIME", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "REG_SZ");
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "VERSION", version, "REG_SZ");
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "BUILDID", buildId, "REG_SZ");
      RegistryUpdate.UpdateRegistry("HKLM", regPath, "PRODUCTCODE", productCode, "REG_SZ");

      return ActionResult.Success;
    }

    internal ActionResult RemoveProps(string productName)
    {
      try
      {
        Logger("Trying to read back service names from registry");


        var regPath = RegestrySoftwareTorronixIt + productName;

        // Deletes the product's whole registry key; RemoveRegistry reports failure only as an
        // ignored string, so the action always succeeds.
        RegistryUpdate.RemoveRegistry("HKLM", regPath);
      }
      catch (Exception exception)
      {
        Logger(exception.ToString());
      }

      return ActionResult.Success;
      }

    internal ActionResult ReplaceText()
    {
      // CustomActionData is "file;replacement;find", e.g. "C:\\app\\a.config;New;Old" replaces
      // every "Old" with "New" in C:\app\a.config; fewer than three parts throw
      // IndexOutOfRangeException.
      var data = Session["CustomActionData"].Split(';');
      string file = data[0];
      file = file.Replace(@"\\", @"\");
      string replacement = data[1];
      string find = data[2];

      Replacer(find, replacement, file);
      return ActionResult.Success;
    }

    private void Append(string toAppendString, string fileName)
    {
      Logger("AppendString: "+toAppendString);
      Logger("FileName: " + fileName);
      using (var w = File.AppendText(fileName))
      {
        w.WriteLine(toAppendString);
      }
    }

    private bool Replacer(string find, string replaceWith, string fileName)
    {
      Logger("find: " + find);
      Logger("Replacewith: " + replaceWith);
      Logger("FileName: " + fileName);
      var text = File.ReadAllText(fileName);

      // String.Replace is ordinal and case-sensitive and replaces every occurrence.
      var replaced = text.Replace(find, replaceWith);
      
      if (String.CompareOrdinal(text, replaced) != 0)
      {
        // The file is rewritten as UTF-16 whatever its original encoding, and left untouched when
        // nothing matched; the log line below gives the number of occurrences replaced.
        File.WriteAllText(fileName, replaced, Encoding.Unicode);
        Logger($"{find} replaced {(text.Length - text.Replace(find, "").Length) / find.Length} times in file {fileName}");
        return true;
      }
      Logger($"WARNING {find} not found in {fileName}.");
      return false;
    }
    #endregion

    #region Help methods
    void Log(Session session, string message)
    {
      // Sends both fields as an Info record, which the installer writes to its log.
      session.Message(InstallMessage.Info, new Record(new object[] { "ScriptLegacy:", message }));
    }

    #endregion
    // for verion number
    public ActionResult SetFileVersions()
    {
      // Reads the Version column of two File table rows by file key and stores each in a property;
      // a missing row only logs a warning, and even an exception ends in Success.
      ActionResult result;
      try
      {
        Logger("Executing SetFileVersions");

        if (Session == null)
        {
          return ActionResult.Success;
        }
        string query = "SELECT Version FROM File WHERE File='ProductService.dll'";
        View view = Session.Database.OpenView(query);
        view.Execute();
        Record record = view.Fetch();
        if (record != null)
        {
          Session["PS_SERVICECONTEXTBEHAVIOR"] = record.GetString(1);
          Logger($"Found version of ProductService.dll {Session["PS_SERVICECONTEXTBEHAVIOR"]}");
        }
        else
        {
          Logger("WARNING no version of ProductService.dll found");
        }

        query = "SELECT Version FROM File WHERE File='TorronixIt.Waf.EswManagement.dll'";
        View view2 = Session.Database.OpenView(query);
        view2.Execute();
        record = view2.Fetch();
        if (record != null)
        {
          Session["ESWM_SERVICECONTEXTBEHAVIOR"] = record.GetString(1);
          Logger($"Found version of TorronixIt.Waf.EswManagement.dll {Session["ESWM_SERVICECONTEXTBEHAVIOR"]}");
        }
        else
        {
          Logger("WARNING no version of TorronixIt.Waf.EswManagement.dll found");
        }

        result = ActionResult.Success;
      }
      catch (Exception ex)
      {
        Logger("ERROR in SetFileVersions(), : " + ex.Message);
        result = ActionResult.Success;
      }
      return result;
    }
  }
}
