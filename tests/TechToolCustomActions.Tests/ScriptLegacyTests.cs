/*
 * Tests the legacy script custom actions by calling each static action on the Actions alias with
 * an Installer test session. Each test then checks session properties, the captured log text, or
 * files under installer.Folder. SetDefaultRootDir is driven through its three sources in one test
 * by changing process environment variables between calls; a finally block restores them so other
 * tests see their old values. SetFileVersions reads a File table that the test writes as an .idt
 * text file and loads through a Database opened on that folder.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using Actions = TechToolCustomActions.TechToolCustomActions;

namespace TechToolCustomActions.Tests
{
    public class ScriptLegacyTests
    {
        [Fact]
        public void SetUserNameSetsInstallingUser()
        {
            using (var installer = new Installer())
            {
                // The action's result and the property it sets are checked separately. The log
                // line with its "1:" and "2:" fields is matched as literal text, so any change to
                // that wording breaks this test.
                Assert.Equal(ActionResult.Success, Actions.SetUserName(installer.Session));
                Assert.Equal(Environment.UserName, installer.Session["INSTALLINGUSER"]);
                Assert.Contains("1: ScriptLegacy: 2: Setting username to " + Environment.UserName, installer.Log.ToString());
            }
        }

        [Fact]
        public void SetDefaultRootDirTakesApprootThenComponentsThenItself()
        {
            // Both variables are read before any change so the finally block can put back whatever
            // the process had, including null.
            var approot = Environment.GetEnvironmentVariable("APPROOT");
            var components = Environment.GetEnvironmentVariable("COMPONENTS");
            try
            {
                Environment.SetEnvironmentVariable("APPROOT", null);
                Environment.SetEnvironmentVariable("COMPONENTS", null);
                // No using block here because the try/finally belongs to the environment restore;
                // Dispose is called explicitly at the end of the try.
                var installer = new Installer();
                installer.Session["DEFAULTROOTDIR"] = @"C:\Root";
                Actions.SetDefaultRootDir(installer.Session);
                // With neither variable set, the existing DEFAULTROOTDIR is kept and a trailing
                // backslash is appended: C:\Root becomes C:\Root\.
                Assert.Equal(@"C:\Root\", installer.Session["DEFAULTROOTDIR"]);

                Environment.SetEnvironmentVariable("COMPONENTS", @"D:\Components");
                Actions.SetDefaultRootDir(installer.Session);
                // COMPONENTS now outranks the session value, and the same trailing backslash is
                // added.
                Assert.Equal(@"D:\Components\", installer.Session["DEFAULTROOTDIR"]);

                Environment.SetEnvironmentVariable("APPROOT", @"D:\Apps");
                // Setting APPROOT as well shows it wins over COMPONENTS, and the log records the
                // final value.
                Assert.Equal(ActionResult.Success, Actions.SetDefaultRootDir(installer.Session));
                Assert.Equal(@"D:\Apps\", installer.Session["DEFAULTROOTDIR"]);
                Assert.Contains(@"Finally setting property DEFAULTROOTDIR to D:\Apps\", installer.Log.ToString());
                installer.Dispose();
            }
            finally
            {
                Environment.SetEnvironmentVariable("APPROOT", approot);
                Environment.SetEnvironmentVariable("COMPONENTS", components);
            }
        }

        [Fact]
        public void SetInstallDirSucceeds()
        {
            using (var installer = new Installer())
                Assert.Equal(ActionResult.Success, Actions.SetInstallDir(installer.Session));
        }

        [Fact]
        public void MenuDirIsSetAndRemoved()
        {
            using (var installer = new Installer())
            {
                // The trailing slash on ProgramMenuFolder must not double up: MENUINSTALLDIR is
                // expected to be the folder plus a single slash and the product name.
                installer.Session["ProgramMenuFolder"] = installer.Folder + "/";
                installer.Session["ProductName"] = "Tech Tool";
                Assert.Equal(ActionResult.Success, Actions.SetMenuInstallDir(installer.Session));
                var menu = installer.Folder + "/Tech Tool";
                Assert.Equal(menu, installer.Session["MENUINSTALLDIR"]);

                // A file inside the menu folder shows that MenuUninstallDir removes the directory
                // together with its contents, not only an empty one.
                installer.File("Tech Tool/Tech Tool.lnk", "link");
                Assert.Equal(ActionResult.Success, Actions.MenuUninstallDir(installer.Session));
                Assert.False(Directory.Exists(menu));
                // A second call on the already removed folder throws instead of returning a
                // result.
                Assert.Throws<DirectoryNotFoundException>(() => Actions.MenuUninstallDir(installer.Session));
            }
        }

        [Fact]
        public void SetFileVersionsReadsTheFileTable()
        {
            using (var tables = new Installer())
            {
                // The .idt text has three header rows: column names, column types, and the table
                // name followed by its key column. Each data row gives a File key, its component
                // and a Version.
                tables.File("File.idt",
                    "File\tComponent_\tFileName\tFileSize\tVersion\n" +
                    "s72\ts72\tl255\ti4\tS72\n" +
                    "File\tFile\n" +
                    "ProductService.dll\tPS\tPS.dll\t1024\t2.7.0.1\n" +
                    "TorronixIt.Waf.EswManagement.dll\tESWM\tEswm.dll\t2048\t3.1.4.0\n");
                // A second Installer opens its database from the folder holding File.idt. The
                // outer tables Installer stays alive until after this one is disposed.
                var installer = new Installer(database: new Database(tables.Folder));

                Assert.Equal(ActionResult.Success, Actions.SetFileVersions(installer.Session));
                // The expected property names match the rows' Component_ values, PS and ESWM, and
                // each holds its row's Version unchanged.
                Assert.Equal("2.7.0.1", installer.Session["PS_SERVICECONTEXTBEHAVIOR"]);
                Assert.Equal("3.1.4.0", installer.Session["ESWM_SERVICECONTEXTBEHAVIOR"]);
                installer.Dispose();
            }
        }

        [Fact]
        public void ReplaceTextReplacesEveryOccurrence()
        {
            using (var installer = new Installer())
            {
                var file = installer.File("a.config", "<add value=\"Old\"/><add value=\"Old\"/>");
                // CustomActionData is path;new;old separated by semicolons: the file, then the
                // replacement New, then the searched text Old.
                installer.Session["CustomActionData"] = file + ";New;Old";

                Assert.Equal(ActionResult.Success, Actions.ReplaceText(installer.Session));
                // The file is read back as UTF-16 (Encoding.Unicode). Both occurrences must be
                // replaced, and the log reports the count 2.
                Assert.Equal("<add value=\"New\"/><add value=\"New\"/>", File.ReadAllText(file, Encoding.Unicode));
                Assert.Contains("Old replaced 2 times in file", installer.Log.ToString());
            }
        }
    }
}
