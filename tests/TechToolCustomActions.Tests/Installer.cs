using System;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

// Tests share the machine's registry keys and fixed folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TechToolCustomActions.Tests
{
    /// <summary>
    /// Plays the installer: a stand-in Session with a log, and a temp folder of the test's own.
    /// </summary>
    public sealed class Installer : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Session Session;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tttest-" + Path.GetRandomFileName());

        public Installer(string customActionData = null, Database database = null)
        {
            Directory.CreateDirectory(Folder);
            Session = new Session(Log, database);
            if (customActionData != null)
                Session["CustomActionData"] = customActionData;
        }

        public string File(string name, string text = null)
        {
            var path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (text != null)
                System.IO.File.WriteAllText(path, text);
            return path;
        }

        public static void MakeExecutable(string path)
        {
            System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>The first key of path that does not exist yet: the one to delete after the test.</summary>
        public static string FirstMissingKey(RegistryKey root, string path)
        {
            var parts = path.Split('\\');
            return Enumerable.Range(1, parts.Length).Select(i => string.Join("\\", parts.Take(i)))
                .FirstOrDefault(key => root.OpenSubKey(key) == null);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
