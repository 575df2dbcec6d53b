/*
 * Tests the scheduled-task and CLUP registration actions. The constructor points TASKS_DIR at the
 * test folder, where each task is a file holding its state. It also prepares the agent folder with
 * a fresh CLUPRegistration.exe and no registrations file. Each registration appears there as a
 * tab-separated line of track name, group and arguments, which Tracks and Arguments read back. The
 * agent folder, the registrations file and the TTUsertype registry value are machine-wide, so
 * fields record what existed before and Dispose puts it back or deletes what the test created.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = TechToolCustomActions.TechToolCustomActions;

namespace TechToolCustomActions.Tests
{
    /// <summary>
    /// Tasks are files in a TASKS_DIR of the test's own (stubs/bin/schtasks). Under Mono ProgramFiles
    /// is empty, so the CLUPRegistration.exe stand-in goes to /Client Update/Agent, beside its
    /// registrations file.
    /// </summary>
    public sealed class TaskAndClupActionTests : IDisposable
    {
        private const string Agent = "/Client Update/Agent";
        private const string UserTypeKey = @"SOFTWARE\Torronix Information Technology";
        private readonly Installer installer = new Installer();
        private readonly string savedTasks = Environment.GetEnvironmentVariable("TASKS_DIR");
        /// <summary>
        /// Field initializers run before the constructor creates the folder. True means the whole
        /// tree was absent, so Dispose can delete it outright instead of restoring files inside it.
        /// </summary>
        private readonly bool agentCreated = !Directory.Exists("/Client Update");
        /// <summary>
        /// Holds an existing registrations file's text; null means there was none to put back.
        /// </summary>
        private readonly string savedRegistrations;
        /// <summary>
        /// Computed before any registry write. When not null, Dispose deletes that subkey tree,
        /// removing every key the test created below it.
        /// </summary>
        private readonly string missingKey = Installer.FirstMissingKey(Registry.LocalMachine, UserTypeKey);
        /// <summary>
        /// Earlier TTUsertype value or null, read before the tests write Customer or developer.
        /// </summary>
        private readonly object savedUserType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + UserTypeKey, "TTUsertype", null);

        public TaskAndClupActionTests()
        {
            Environment.SetEnvironmentVariable("TASKS_DIR", installer.Folder);
            Directory.CreateDirectory(Agent);
            // An existing registrations file is saved and removed so each test starts with no
            // tracks.
            if (File.Exists(Agent + "/registrations"))
            {
                savedRegistrations = File.ReadAllText(Agent + "/registrations");
                File.Delete(Agent + "/registrations");
            }
            // The path climbs five levels from the test output folder to the stubs folder, and the
            // copy overwrites any earlier one.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/CLUPRegistration.exe"),
                Agent + "/CLUPRegistration.exe", true);
            // Marks the copied file executable so it can be run as a program.
            Installer.MakeExecutable(Agent + "/CLUPRegistration.exe");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TASKS_DIR", savedTasks);
            installer.Dispose();
            // Three restore cases: remove the tree the test created, write back the saved
            // registrations, or delete the file the test produced.
            if (agentCreated)
                Directory.Delete("/Client Update", true);
            else if (savedRegistrations != null)
                File.WriteAllText(Agent + "/registrations", savedRegistrations);
            else
                File.Delete(Agent + "/registrations");
            // The registry restore mirrors the file restore: delete created keys, put back the old
            // value, or delete the value from a key that existed without it.
            if (missingKey != null)
                Registry.LocalMachine.DeleteSubKeyTree(missingKey, false);
            else if (savedUserType != null)
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + UserTypeKey, "TTUsertype", savedUserType);
            else
                Registry.LocalMachine.OpenSubKey(UserTypeKey, true).DeleteValue("TTUsertype", false);
        }

        private static string[] Tracks(string group = null)
        {
            // Each line splits on tabs into name, group and arguments. With no group, every track
            // name is returned in file order.
            return File.ReadAllLines(Agent + "/registrations").Select(l => l.Split('\t'))
                .Where(f => group == null || f[1] == group).Select(f => f[0]).ToArray();
        }

        private static string Arguments(string track)
        {
            // Single throws unless exactly one line has that track name, so a duplicate
            // registration fails the calling test.
            return File.ReadAllLines(Agent + "/registrations").Select(l => l.Split('\t')).Single(f => f[0] == track)[2];
        }

        [Fact]
        public void ReportingTaskIsEnabledAndDisabled()
        {
            // The task file starts Disabled. Each action rewrites its state, which is read back
            // with the newline trimmed.
            var task = installer.File("Send Unsent Reports", "Disabled\n");

            Assert.Equal(ActionResult.Success, Actions.EnableReportingServiceScheduleTask(installer.Session));
            Assert.Equal("Enabled", File.ReadAllText(task).Trim());
            Assert.Equal(ActionResult.Success, Actions.DisableReportingServiceScheduleTask(installer.Session));
            Assert.Equal("Disabled", File.ReadAllText(task).Trim());

            File.Delete(task);
            // With the task file gone, the action returns Failure and logs the schtasks exit code
            // 1.
            Assert.Equal(ActionResult.Failure, Actions.EnableReportingServiceScheduleTask(installer.Session));
            Assert.Contains("schtasks returned: 1", installer.Log.ToString());
        }

        [Fact]
        public void CLUPRegisterTTRegistersTheManufactureTrackForDevelopersOnly()
        {
            // EMBLAID carries a leading #, which the expected --EMBLAID=4711 argument shows is
            // stripped.
            installer.Session["CustomActionData"] = "EMBLAID=#4711;CLUPREGAPPGROUP=Tech Tool;CLUPREGTNAME=Tech Tool 2.8;CLUPREGTTPRODID={1D2B}";
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + UserTypeKey, "TTUsertype", "Customer");

            Assert.Equal(ActionResult.Success, Actions.CLUPRegisterTT(installer.Session));
            var tracks = Tracks("Tech Tool");
            // A Customer user type gets nine tracks in the group, without the (M) database track.
            // The plain database track's arguments end with the ProgramData updates folder.
            Assert.Equal(9, tracks.Length);
            Assert.Contains("VOCOM 1 DRIVER", tracks);
            Assert.Contains("SEMS WW Firmwares", tracks);
            Assert.DoesNotContain("Diagnostic Communication Database (M) 000.009", tracks);
            Assert.Contains("--EMBLAID=4711", Arguments("Tech Tool 2.8"));
            Assert.EndsWith(@"--FILECOPY_DIR=C:\ProgramData\Tech Tool\Waf\DtR\Updates\", Arguments("Diagnostic Communication Database 000.009"));

            // Rerunning as developer over the existing file yields 10 tracks, not 19. Registering
            // a track again therefore replaces its line, and only the (M) track is added.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + UserTypeKey, "TTUsertype", "developer");
            Actions.CLUPRegisterTT(installer.Session);
            Assert.Equal(10, Tracks("Tech Tool").Length);
            Assert.Contains("Diagnostic Communication Database (M) 000.009", Tracks());
        }

        [Fact]
        public void CLUPRegisterXMLHiddenAndVPCustomRegisterTheirTrack()
        {
            installer.Session["CustomActionData"] = "EMBLAID=1;CLUPREGAPPGROUP=Tools;CLUPREGTNAME=Xml Track;CLUPREGXMLFILE=v.xml;CLUPREGXPATH=/Version";
            Actions.CLUPRegisterXML(installer.Session);
            installer.Session["CustomActionData"] = "EMBLAID=1;CLUPREGAPPGROUP=Tools;CLUPREGTNAME=Hidden Track;CLUPREGTTPRODID={9}";
            Actions.CLUPRegisterHidden(installer.Session);
            installer.Session["CustomActionData"] = @"EMBLAID=1;CLUPREGAPPGROUP=Tools;CLUPREGTNAME=Custom Track;CLUPREGDLLFILE=C:\vp.dll;" +
                                                    @"CLUPREGVPTYPE=A.Provider;CLUPREGDBTYPE=aftermarket;CLUPREGFCOPYDIR=C:\Updates\";
            Assert.Equal(ActionResult.Success, Actions.CLUPRegisterVPCustom(installer.Session));

            // The group's order matches the order of the three calls. Only the VP custom call's
            // result is asserted.
            Assert.Equal(new[] { "Xml Track", "Hidden Track", "Custom Track" }, Tracks("Tools"));
            // Each variant is recognized by its arguments: an XML version provider, a trailing
            // hidden flag, and the copy folder from CLUPREGFCOPYDIR.
            Assert.Contains("--VP=Xml", Arguments("Xml Track"));
            Assert.EndsWith("--HIDDEN=true", Arguments("Hidden Track"));
            Assert.EndsWith(@"--FILECOPY_DIR=C:\Updates\", Arguments("Custom Track"));
        }

        [Fact]
        public void CLUPUnregisterRemovesTheGroupAndTheSemFirmwareTrack()
        {
            // Three tracks in three groups. Unregistering the CustomActionData group also removes
            // the SEM FW download track from the Firmware group, leaving only the Tools track.
            File.WriteAllText(Agent + "/registrations", "Tech Tool 2.8\tTech Tool\t\nSEM FW download\tFirmware\t\nOther\tTools\t\n");
            installer.Session["CustomActionData"] = "EMBLAID=1;CLUPREGAPPGROUP=Tech Tool";

            Assert.Equal(ActionResult.Success, Actions.CLUPUnregister(installer.Session));
            Assert.Equal(new[] { "Other" }, Tracks());

            // A second unregister has nothing left to remove. The program's return code appears in
            // the log as Unknown Error, while the action's result is not asserted.
            Actions.CLUPUnregister(installer.Session);
            Assert.Contains("Return code from CLUPRegistration: Unknown Error", installer.Log.ToString());
        }
    }
}
