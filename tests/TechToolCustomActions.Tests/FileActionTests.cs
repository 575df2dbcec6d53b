/*
 * Runs the file-handling custom actions against a test Installer and checks the files, folders and
 * registry keys they leave behind. Most tests work inside the Installer's own temp folder and pass
 * their inputs through CustomActionData, which the Session splits at each ';' and at the first '='
 * of each pair. Tests that need fixed root folders or machine-wide registry keys first note what
 * already exists, and their finally blocks remove only what the test made. Some tests run two
 * actions in order on one Session, such as update then rollback or backup then restore, and the
 * second depends on what the first left.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = TechToolCustomActions.TechToolCustomActions;

namespace TechToolCustomActions.Tests
{
    public class FileActionTests
    {
        [Fact]
        public void InstallHelpFilesReplacesTheHtmFolder()
        {
            using (var installer = new Installer())
            {
                // A file already in help/htm before the action lets the test check that the old
                // htm folder is replaced, not merged with the archive's content.
                var old = installer.File("help/htm/old.htm", "old");
                var zip = installer.Folder + "/help.zip";
                // The archive holds one entry, htm/new.htm, and the test expects it under
                // DESTINATIONDIRECTORY as help/htm/new.htm.
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("htm/new.htm").Open()))
                    writer.Write("new");
                // These temp paths come from Path.GetRandomFileName and hold no ';', so the
                // CustomActionData splits into exactly these two keys.
                installer.Session["CustomActionData"] = "ZIPFILE=" + zip + ";DESTINATIONDIRECTORY=" + installer.Folder + "/help";

                Assert.Equal(ActionResult.Success, Actions.InstallHelpFiles(installer.Session));
                Assert.False(File.Exists(old));
                Assert.Equal("new", File.ReadAllText(installer.Folder + "/help/htm/new.htm"));
            }
        }

        [Fact]
        public void RemoveHelpFilesDeletesTheFolder()
        {
            using (var installer = new Installer())
            {
                installer.File("help/htm/a.htm", "a");
                installer.Session["CustomActionData"] = "DIRECTORYTODELETE=" + installer.Folder + "/help";

                Assert.Equal(ActionResult.Success, Actions.RemoveHelpFiles(installer.Session));
                Assert.False(Directory.Exists(installer.Folder + "/help"));
            }
        }

        // Under Mono CommonStartMenu and ProgramFiles are empty, so these paths lie at the root.
        [Fact]
        public void RemoveShortCutJobCardMigrationDeletesTheShortcut()
        {
            // Records whether /Programs was there before, so the finally block deletes the tree
            // only when this test made it.
            var created = !Directory.Exists("/Programs");
            try
            {
                Directory.CreateDirectory("/Programs/Tech Tool");
                File.WriteAllText("/Programs/Tech Tool/Job Card Migration.lnk", "link");
                var installer = new Installer();

                Assert.Equal(ActionResult.Success, Actions.RemoveShortCutJobCardMigration(installer.Session));
                Assert.False(File.Exists("/Programs/Tech Tool/Job Card Migration.lnk"));
                // A second run finds no shortcut; the test checks only that the failure is logged,
                // not the ActionResult.
                Actions.RemoveShortCutJobCardMigration(installer.Session);
                Assert.Contains("Shortcut to JobCardMigration - FAILED Remove:", installer.Log.ToString());
                installer.Dispose();
            }
            finally
            {
                if (created)
                    Directory.Delete("/Programs", true);
            }
        }

        [Fact]
        public void RemoveToolboxComponentsAndOldGradeXDeleteTheOldInstall()
        {
            var createdToolbox = !Directory.Exists("/Vcads Pro");
            var createdTechTool = !Directory.Exists("/Tech Tool");
            var uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EMR2 Dataset Programmer";
            // Taken before anything is created. For example, if Uninstall exists but its child
            // does not, this gives the full child path, and the finally block deletes just that
            // key.
            var missingKey = Installer.FirstMissingKey(Registry.LocalMachine, uninstallKey);
            try
            {
                Directory.CreateDirectory("/Vcads Pro/Toolbox/Bendix");
                File.WriteAllText("/Vcads Pro/Toolbox/Bendix/Bendix.exe", "exe");
                Directory.CreateDirectory("/Vcads Pro/Toolbox/EMR2/sv-SE");
                File.WriteAllText("/Vcads Pro/Toolbox/EMR2/sv-SE/EMR2.resources.dll", "dll");
                Directory.CreateDirectory("/Tech Tool/Tech Tool/GX/data");
                Registry.LocalMachine.CreateSubKey(uninstallKey).Close();
                var installer = new Installer();

                Assert.Equal(ActionResult.Success, Actions.RemoveToolboxComponents(installer.Session));
                Assert.Equal(ActionResult.Success, Actions.RemoveOldGradeX(installer.Session));
                Assert.False(Directory.Exists("/Vcads Pro/Toolbox/Bendix"));
                Assert.False(Directory.Exists("/Vcads Pro/Toolbox/EMR2"));
                Assert.False(Directory.Exists("/Tech Tool/Tech Tool/GX"));
                Assert.Null(Registry.LocalMachine.OpenSubKey(uninstallKey));
                installer.Dispose();
            }
            finally
            {
                if (createdToolbox && Directory.Exists("/Vcads Pro"))
                    Directory.Delete("/Vcads Pro", true);
                if (createdTechTool && Directory.Exists("/Tech Tool"))
                    Directory.Delete("/Tech Tool", true);
                if (missingKey != null)
                    Registry.LocalMachine.DeleteSubKeyTree(missingKey, false);
            }
        }

        [Fact]
        public void UpdateXMLVersionSetsTheNodeAndRollbackRestoresIt()
        {
            using (var installer = new Installer())
            {
                // The file name carries the test folder's random part, so the file of that name
                // deleted from the temp folder at the end belongs to this run only.
                var name = "version-" + Path.GetFileName(installer.Folder) + ".xml";
                var file = installer.File(name, "<Product><Version>1.0</Version></Product>");
                // FILEPATH keeps its trailing '/' and CLUPREGXMLFILE is only a name; XPATH picks
                // the node whose text goes from 1.0 to 2.5.
                installer.Session["CustomActionData"] = "CLUPREGXMLFILE=" + name + ";CLUPREGVERSION=2.5;XPATH=/Product/Version;FILEPATH=" + installer.Folder + "/";

                Assert.Equal(ActionResult.Success, Actions.UpdateXMLVersion(installer.Session));
                Assert.Contains("<Version>2.5</Version>", File.ReadAllText(file));
                Assert.Contains("prevoius version is: 1.0", installer.Log.ToString());

                // The rollback reads other keys, XMLFILE and XMLPATH, so the CustomActionData is
                // replaced, not extended, and the earlier keys are gone.
                installer.Session["CustomActionData"] = "XMLFILE=" + name + ";XMLPATH=" + installer.Folder + "/";
                Assert.Equal(ActionResult.Success, Actions.UpdateXMLVersionRollback(installer.Session));
                Assert.Contains("<Version>1.0</Version>", File.ReadAllText(file));
                File.Delete(Path.Combine(Path.GetTempPath(), name));
            }
        }

        [Fact]
        public void CleanupInstallationDeletesEachListedFile()
        {
            using (var installer = new Installer())
            {
                var a = installer.File("a.config", "a");
                var b = installer.File("b.config", "b");
                installer.Session["CustomActionData"] = "REMOVEFILELIST=" + a + "," + b;

                Assert.Equal(ActionResult.Success, Actions.CleanupInstallation(installer.Session));
                Assert.False(File.Exists(a));
                Assert.False(File.Exists(b));
            }
        }

        [Fact]
        public void BackedUpFilesAreRestored()
        {
            using (var installer = new Installer())
            {
                var file = installer.File("backup-" + Path.GetFileName(installer.Folder) + ".config", "kept");
                var backup = Path.Combine(Path.GetTempPath(), "TTBackUp", Path.GetFileName(file));
                var created = !Directory.Exists(Path.GetDirectoryName(backup));
                // The same file is named both in a plain property and in CustomActionData, and
                // both stay set for the two actions that follow.
                installer.Session["FILESTOBEBACKEDUP"] = file;
                installer.Session["CustomActionData"] = "DECRYPTFILELIST=" + file;

                Assert.Equal(ActionResult.Success, Actions.RunBackUpFiles(installer.Session));
                Assert.Equal("kept", File.ReadAllText(backup));

                // Overwriting the original makes the restore visible: only a copy from the backup
                // can bring back "kept".
                File.WriteAllText(file, "overwritten");
                Assert.Equal(ActionResult.Success, Actions.RunRestoreFiles(installer.Session));
                Assert.Equal("kept", File.ReadAllText(file));
                File.Delete(backup);
                if (created)
                    Directory.Delete(Path.GetDirectoryName(backup));
            }
        }

        [Fact]
        public void DeleteUserConfigClearsEachUsersConfigFolder()
        {
            // The random suffix gives a SID no real user has, so the HKEY_USERS entry made below
            // cannot clash with a real profile.
            var sid = "S-1-5-21-tttest-" + Path.GetRandomFileName();
            using (var installer = new Installer())
            {
                try
                {
                    var config = installer.Folder + "/Torronix_Information_Technol/TorronixIt.Baf.Core.Ui.exe_Url_abc/1.0.0.0";
                    installer.File("Torronix_Information_Technol/TorronixIt.Baf.Core.Ui.exe_Url_abc/1.0.0.0/user.config", "x");
                    // Registry.SetValue creates the missing keys on the way, pointing this made-up
                    // user's Local AppData at the test folder.
                    Registry.SetValue(@"HKEY_USERS\" + sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders",
                        "Local AppData", installer.Folder);

                    Assert.Equal(ActionResult.Success, Actions.DeleteUserConfig(installer.Session));
                    Assert.False(Directory.Exists(config));
                    // Only the version folder goes; its parent must remain.
                    Assert.True(Directory.Exists(Path.GetDirectoryName(config)));
                }
                finally
                {
                    // Passing false keeps this quiet if the key was never created, for example
                    // when SetValue threw.
                    Registry.Users.DeleteSubKeyTree(sid, false);
                }
            }
        }
    }
}
