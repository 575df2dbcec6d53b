/*
 * Runs the custom actions that start, wait for, kill or look for processes, using throwaway
 * executables in the Installer's temp folder. Copies of /bin/sleep under random names give
 * processes the actions can find by name without touching any others. Small shell scripts give
 * known exit codes and side effects such as touched files. Each test checks the ActionResult
 * together with the files, exit state or log lines the action leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using Actions = TechToolCustomActions.TechToolCustomActions;

namespace TechToolCustomActions.Tests
{
    public class ProcessActionTests
    {
        /// <summary>Starts a copy of sleep under a name of the test's own.</summary>
        private static Process Sleep(Installer installer, string name, int seconds)
        {
            // The copy takes the test's name, so a lookup by process name matches only this
            // process; File.Copy throws if that name is already taken in the folder.
            var exe = installer.Folder + "/" + name;
            File.Copy("/bin/sleep", exe);
            Installer.MakeExecutable(exe);
            return Process.Start(exe, seconds.ToString());
        }

        // The second wait in one process still waits for its own process to end.
        [Fact]
        public void ProcessWaitsReturnOnceTheProcessHasEnded()
        {
            using (var installer = new Installer())
            {
                // No reporting process runs under the test, so the action is expected to succeed
                // and log that the check found none.
                Assert.Equal(ActionResult.Success, Actions.IsReportingServiceRunning(installer.Session));
                Assert.Contains("IsProcessRunning returned False", installer.Log.ToString());

                var name = "ttwait" + new Random().Next(100000);
                // Seven seconds keeps the sleep alive while the action starts; HasExited being
                // true afterwards shows the action returned only once it had ended.
                var process = Sleep(installer, name, 7);
                installer.Session["CustomActionData"] = "PROCESSNAME=" + name;
                Assert.Equal(ActionResult.Success, Actions.IsProcessRunning(installer.Session));
                Assert.True(process.HasExited);
            }
        }

        [Fact]
        public void KillProcessKillsEveryListedProcess()
        {
            using (var installer = new Installer())
            {
                var name = "ttkill" + new Random().Next(100000);
                var first = Sleep(installer, name, 60);
                // Starts the same copied file a second time, so two processes share the name the
                // action must kill.
                var second = Process.Start(installer.Folder + "/" + name, "60");
                // The comma-separated list has a space after the comma and first names a process
                // that does not exist; the test still expects Success and both sleeps gone within
                // 5 seconds each.
                installer.Session["KILLPROCESSLIST"] = "ttnothing, " + name;

                Assert.Equal(ActionResult.Success, Actions.KillProcess(installer.Session));
                Assert.True(first.WaitForExit(5000));
                Assert.True(second.WaitForExit(5000));
            }
        }

        [Fact]
        public void ExecuteProcessRunsTheCommandAndFailsOnItsExitCode()
        {
            using (var installer = new Installer())
            {
                // COMMAND holds the shell's arguments; the test expects the shell to have created
                // the file "ran".
                installer.Session["CustomActionData"] = "PROCESS=/bin/sh;COMMAND=-c \"touch '" + installer.Folder + "/ran'\"";
                Assert.Equal(ActionResult.Success, Actions.ExecuteProcess(installer.Session));
                Assert.True(File.Exists(installer.Folder + "/ran"));

                // A nonzero exit code, here 3, must give Failure and a log line naming the program
                // and the code.
                installer.Session["CustomActionData"] = "PROCESS=/bin/sh;COMMAND=-c \"exit 3\"";
                Assert.Equal(ActionResult.Failure, Actions.ExecuteProcess(installer.Session));
                Assert.Contains("/bin/sh returned: 3", installer.Log.ToString());

                installer.Session["CustomActionData"] = "COMMAND=NONE";
                Assert.Equal(ActionResult.Failure, Actions.ExecuteProcess(installer.Session));
            }
        }

        [Fact]
        public void ProcessStarterRunsTheFileInItsFolder()
        {
            using (var installer = new Installer())
            {
                // The script writes its working folder to a relative file "out" and exits with its
                // first argument, so ARGS=0 gives Success and ARGS=4 gives Failure.
                installer.File("tool.sh", "#!/bin/sh\npwd > out\nexit $1\n");
                Installer.MakeExecutable(installer.Folder + "/tool.sh");
                installer.Session["CustomActionData"] = "FILEPATH=" + installer.Folder + ";FILENAME=tool.sh;ARGS=0";

                Assert.Equal(ActionResult.Success, Actions.ProcessStarter(installer.Session));
                // The file lands in FILEPATH and holds that path, which shows the script was
                // started with FILEPATH as its working folder.
                Assert.Equal(installer.Folder, File.ReadAllText(installer.Folder + "/out").Trim());

                installer.Session["CustomActionData"] = "FILEPATH=" + installer.Folder + ";FILENAME=tool.sh;ARGS=4";
                Assert.Equal(ActionResult.Failure, Actions.ProcessStarter(installer.Session));
            }
        }

        [Fact]
        public void ExternalProcessesRunFromCustomActionDataAndProperties()
        {
            using (var installer = new Installer())
            {
                // The RP keys come from CustomActionData, as a deferred action reads them; the TB
                // keys below are plain session properties.
                installer.Session["CustomActionData"] = "RPFILEPATH=/bin/sh;RPARGUMENTS=-c \"touch '" + installer.Folder +
                                                        "/deferred'\";RPWAITFOREXIT=true;RPHIDDEN=false";
                Assert.Equal(ActionResult.Success, Actions.RunExternalProcess(installer.Session));
                Assert.True(File.Exists(installer.Folder + "/deferred"));

                installer.Session["TBFILEPATH"] = "/bin/sh";
                installer.Session["TBARGUMENTS"] = "-c \"touch '" + installer.Folder + "/immediate'\"";
                installer.Session["TBWAITFOREXIT"] = "true";
                Assert.Equal(ActionResult.Success, Actions.RunImmidiateExternalProcess(installer.Session));
                Assert.True(File.Exists(installer.Folder + "/immediate"));
            }
        }

        // Under Mono ProgramFiles is empty, so JobCardMigration.exe lies at the root.
        [Fact]
        public void RunJobCardMigrationLogsTheExitCode()
        {
            var created = !Directory.Exists("/JobCardMigration");
            try
            {
                Directory.CreateDirectory("/JobCardMigration");
                // The script exits 7; the test expects Success anyway, with the code showing only
                // in the log.
                File.WriteAllText("/JobCardMigration/JobCardMigration.exe", "#!/bin/sh\nexit 7\n");
                Installer.MakeExecutable("/JobCardMigration/JobCardMigration.exe");
                var installer = new Installer();

                Assert.Equal(ActionResult.Success, Actions.RunJobCardMigration(installer.Session));
                Assert.Contains("Return code from JobCardMigration: 7", installer.Log.ToString());
                installer.Dispose();
            }
            finally
            {
                if (created)
                    Directory.Delete("/JobCardMigration", true);
            }
        }

        [Fact]
        public void CLUPReturnCodeNamesTheCode()
        {
            // A known code maps to its text; an unknown one, such as 42, comes back as the
            // number's digits.
            Assert.Equal("Track Not Registered Error", Actions.CLUPReturnCode(1001));
            Assert.Equal("42", Actions.CLUPReturnCode(42));
        }

        // The dialogs show only while the process runs; with none running they let the install go on.
        [Fact]
        public void RunningChecksPassWhenNothingRuns()
        {
            using (var installer = new Installer())
            {
                Assert.Equal(ActionResult.Success, Actions.IsTTRunning(installer.Session));
                Assert.Equal(ActionResult.Success, Actions.IsLogManagerRunning(installer.Session));
                Assert.DoesNotContain("FAILED", installer.Log.ToString());
            }
        }

        [Fact]
        public void TTRunningExitsZeroWhenTechToolIsNotRunning()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TTRunning.exe");
            // TTRunning.exe is looked for beside the test assembly and run under mono without the
            // shell; the 60-second limit keeps a hung run from blocking the tests.
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
