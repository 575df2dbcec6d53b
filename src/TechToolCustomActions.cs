/*
 * Windows Installer custom actions, each a public static method marked CustomAction that the
 * installer calls with its Session. Deferred actions read their inputs from
 * session.CustomActionData, while immediate ones read session properties directly. The work itself
 * is handed to helper classes for processes, services, files, registry values, XML versions and
 * the update agent registration tool, and each step is written to the installer log. Many actions
 * catch every exception and still return Success so the installation goes on, while the others
 * return Failure to Windows Installer. The only state the methods share is the PdfExtension
 * constant used by the three private registry helpers at the end.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace TechToolCustomActions
{
    /// <summary>
    /// Static and non-nested because it also hosts the Clear extension method, which C# only allows
    /// in a static non-generic top-level class; apart from the PdfExtension constant it keeps no
    /// state between calls.
    /// </summary>
    public static class TechToolCustomActions
    {
        /// <summary>
        /// Used as the subkey name under HKEY_CLASSES_ROOT by Run, AddDefaultPDFReader and
        /// RemoveDefaultPDFReader, so all three always act on the same registry key.
        /// </summary>
        private const string PdfExtension = ".pdf";

        #region VeriSign Universal Root Certificates

        /// <summary>
        /// Checks both the LocalMachine and CurrentUser Root stores for a certificate with a fixed
        /// serial number and, unless it is in both, writes the certificate embedded as
        /// CustomActionRes.Verisign to a temporary file and adds it to both stores. Any exception,
        /// including a store that cannot be opened for writing, is logged and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallCertificate(Session session)
        {
            try
            {
                session.Log("Checking VeriSign Universal Root Certificate install status");

                // Compared against serials that have been upper-cased, so this value must stay an
                // upper-case hex string with no spaces or it will never match, and the certificate
                // would be added again on every run.
                const string veriSignCertSerialNo = "401AC46421B31321030EBBE4121AC51D";

                bool veriSignCertInstalled;
                var localMachineCertificates = new List<X509Certificate2>();
                var localMachineX509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                localMachineX509Store.Open(OpenFlags.ReadOnly);

                foreach (var x509Certificate2 in localMachineX509Store.Certificates)
                    localMachineCertificates.Add(x509Certificate2);

                // True when any certificate in the machine Root store has this serial; the sort
                // and list steps before Any do not change that answer.
                veriSignCertInstalled = localMachineCertificates
                    .Select(a => a.SerialNumber.ToUpperInvariant())
                    .OrderBy(a => a)
                    .ToList()
                    .Any(a => a == veriSignCertSerialNo);

                localMachineCertificates.Clear();

                var currentUserCertificates = new List<X509Certificate2>();
                var currentUserX509Store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                currentUserX509Store.Open(OpenFlags.ReadOnly);

                foreach (var x509Certificate2 in currentUserX509Store.Certificates)
                    currentUserCertificates.Add(x509Certificate2);

                // Because of the &&, the certificate counts as installed only when both stores
                // hold it. Present only in LocalMachine gives true && false = false, so the branch
                // below runs and adds it to both stores.
                veriSignCertInstalled = veriSignCertInstalled && currentUserCertificates
                    .Select(a => a.SerialNumber.ToUpperInvariant())
                    .OrderBy(a => a)
                    .ToList()
                    .Any(a => a == veriSignCertSerialNo);

                session.Log("VeriSign Universal Root Certificate install status - " +
                            veriSignCertInstalled.ToString());

                if (!veriSignCertInstalled)
                {
                    // A fresh randomly named folder under the temp path keeps the written
                    // certificate file from clashing with any file already there.
                    var directoryPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
                        Path.GetRandomFileName())).FullName;

                    var tempPath = $"{directoryPath}\\Verisign.cer";

                    // The certificate bytes come from the embedded resource and are written to
                    // disk so that X509Certificate2 can load them from a path.
                    File.WriteAllBytes(tempPath, CustomActionRes.Verisign);

                    session.Log("Certificate extracted in -  " + tempPath);

                    session.Log("Going to install VeriSign Certificate");
                    var verisignCertificate = new X509Certificate2(tempPath);

                    var localMachineX509Store1 = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    // Writing to the LocalMachine Root store needs elevated rights; if opening or
                    // adding fails, the exception skips the CurrentUser step and the file cleanup
                    // and ends in the catch with Failure.
                    localMachineX509Store1.Open(OpenFlags.ReadWrite);
                    localMachineX509Store1.Add(verisignCertificate);
                    localMachineX509Store1.Close();


                    verisignCertificate = new X509Certificate2(tempPath);

                    var currentUserX509Store1 = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                    currentUserX509Store1.Open(OpenFlags.ReadWrite);
                    currentUserX509Store1.Add(verisignCertificate);
                    currentUserX509Store1.Close();

                    session.Log("VeriSign Certificate installed successfully");

                    // Only the .cer file is deleted here; the random folder created for it is left
                    // in the temp path.
                    File.Delete(tempPath);
                    session.Log("File Deleted - " + tempPath);
                }
            }
            catch (Exception e)
            {
                // Covers every step of the check and install, so a failure while reading, writing
                // or deleting the temp file also makes the action fail.
                session.Log("VeriSign Certificate installed not successfully - " + e.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        #endregion

        #region SetUserName

        /// <summary>
        /// This entry point and the next six each build a new ScriptLegacy around the current
        /// session and return its result unchanged, so whether they succeed or fail is decided
        /// entirely inside ScriptLegacy.
        /// </summary>
        [CustomAction]
        public static ActionResult SetUserName(Session session)
        {
            return new ScriptLegacy(session).SetUserName();
        }

        #endregion

        #region MenuUninstallDir

        [CustomAction]
        public static ActionResult MenuUninstallDir(Session session)
        {
            return new ScriptLegacy(session).MenuUninstallDir();
        }

        #endregion

        #region SetDefaultRootDir

        [CustomAction]
        public static ActionResult SetDefaultRootDir(Session session)
        {
            return new ScriptLegacy(session).SetDefaultRootDir();
        }

        #endregion

        #region SetInstallDir

        [CustomAction]
        public static ActionResult SetInstallDir(Session session)
        {
            return new ScriptLegacy(session).SetInstallDir();
        }

        #endregion

        #region SetMenuInstallDir

        [CustomAction]
        public static ActionResult SetMenuInstallDir(Session session)
        {
            return new ScriptLegacy(session).SetMenuInstallDir();
        }

        #endregion

        #region SetFileVersions

        [CustomAction]
        public static ActionResult SetFileVersions(Session session)
        {
            return new ScriptLegacy(session).SetFileVersions();
        }

        #endregion

        #region ReplaceText

        [CustomAction]
        public static ActionResult ReplaceText(Session session)
        {
            return new ScriptLegacy(session).ReplaceText();
        }

        #endregion

        #region ServicePermissionInjector

        /// <summary>
        /// Grants extra rights on three fixed services by handing their names and one SDDL access
        /// entry to the ServicePermissionInjector class. A thrown exception is logged with its full
        /// text and returns Failure; otherwise the action reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult ServicePermissionInjector(Session session)
        {
            var serviceNames = new[]
            {
                "TorronixTechToolServiceController",
                "TorronixIt.CLUP.Agent.Host.exe",
                "TorronixIt.Fido.Agent.Service.exe"
            };

            // An SDDL access control entry: A allows, RP, WP and CR are the start, stop and
            // user-defined-control rights of a service object, and S-1-1-0 is the well-known SID
            // of Everyone.
            var sddl = "(A;;RPWPCR;;;S-1-1-0)";

            try
            {
                session.Log("Trying to inject permissions in services.");
                // The global:: prefix is needed because inside this class the simple name
                // ServicePermissionInjector binds to this method, not to the class of the same
                // name.
                global::TechToolCustomActions.ServicePermissionInjector.InjectPermissions(serviceNames, sddl, session);
                session.Log("Injection of permissions in services ran successfully.");
            }
            catch (Exception ex)
            {
                session.Log($"Injection of permissions in services - FAILED: {ex}");
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        #endregion

        #region StartTorronixItCLUPAgentHost

        /// <summary>
        /// Starts the service named by the fixed string through ControllerServices. A failure is
        /// only logged, with the current method name, and the action still reports Success so the
        /// installation is not stopped.
        /// </summary>
        [CustomAction]
        public static ActionResult StartTorronixItCLUPAgentHost(Session session)
        {
            try
            {
                var serviceName = "TorronixIt.CLUP.Agent.Host.exe";

                session.Log($"Trying to Start the service {serviceName}");
                ControllerServices.StartService(serviceName);
                session.Log($"{serviceName} was successfully started.");
            }
            catch (Exception ex)
            {
                // GetCurrentMethod supplies the class and method name for the log line, so this
                // catch block can be copied between actions without editing.
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region StopTorronixItCLUPAgentHost

        /// <summary>
        /// Counterpart of StartTorronixItCLUPAgentHost for the same fixed service name; a failure
        /// to stop is logged and the action still reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult StopTorronixItCLUPAgentHost(Session session)
        {
            try
            {
                var serviceName = "TorronixIt.CLUP.Agent.Host.exe";

                session.Log($"Trying to Stop the service {serviceName}");
                ControllerServices.StopService(serviceName);
                session.Log($"{serviceName} was successfully stopped.");
            }
            catch (Exception ex)
            {
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region InstallHelpFiles

        /// <summary>
        /// Deferred action that replaces the help content: it deletes the htm folder under
        /// DESTINATIONDIRECTORY and extracts the ZIPFILE archive into DESTINATIONDIRECTORY. Nothing
        /// here is caught, so a missing key, locked folder or bad archive ends the action with an
        /// exception instead of a logged Success.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallHelpFiles(Session session)
        {
            var zipfilepath = session.CustomActionData["ZIPFILE"];
            var destinationpath = session.CustomActionData["DESTINATIONDIRECTORY"];

            var htmFolderPath = Path.Combine(destinationpath, "htm");

            // Removing the old htm folder first keeps pages from the previous content from
            // surviving beside the newly extracted ones.
            if (Directory.Exists(htmFolderPath))
                Directory.Delete(htmFolderPath, true);

            session.Log($"The directory {htmFolderPath} was deleted.");

            using var zip = ZipFile.Open(zipfilepath, ZipArchiveMode.Read);
            // ExtractToDirectory rebuilds the archive's folder tree under destinationpath, so the
            // archive is expected to hold the htm folder at its root.
            zip.ExtractToDirectory(destinationpath);
            zip.Dispose();

            session.Log($"Extracted the new help delivery {zipfilepath} to {destinationpath}");
            return ActionResult.Success;
        }

        #endregion

        #region RemoveHelpFiles

        /// <summary>
        /// Deletes the folder named by DIRECTORYTODELETE together with everything in it; a folder
        /// that is not there is skipped, and the log line is written in both cases.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveHelpFiles(Session session)
        {
            var path = session.CustomActionData["DIRECTORYTODELETE"];

            if (Directory.Exists(path))
                Directory.Delete(path, true);

            session.Log($"The directory {path} was deleted.");

            return ActionResult.Success;
        }

        #endregion

        #region RemoveShortCutJobCardMigration

        /// <summary>
        /// Deletes one shortcut file from the Programs subfolder of the all-users Start menu and
        /// logs the outcome; the action reports Success whether or not the file could be removed.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveShortCutJobCardMigration(Session session)
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + "\\" +
                       "Programs\\Tech Tool\\";
            var filePath = path + "Job Card Migration.lnk";

            // ControllerFiles.DeleteFile is treated as successful only when it returns 0; any
            // other value is logged as a failed removal.
            if (ControllerFiles.DeleteFile(filePath) == 0)
                session.Log("Shortcut to JobCardMigration - Removed: {0}", filePath);
            else
                session.Log("Shortcut to JobCardMigration - FAILED Remove: {0}", filePath);

            return ActionResult.Success;
        }

        #endregion

        #region EnableReportingServiceScheduleTask

        /// <summary>
        /// Enables the scheduled task by running schtasks with /change /ENABLE and returns Failure
        /// unless the process exit code is 0. The two true flags are the same wait and hide pair
        /// that RunExternalProcess builds from its inputs.
        /// </summary>
        [CustomAction]
        public static ActionResult EnableReportingServiceScheduleTask(Session session)
        {
            // Starting at 1 means an exception thrown before StartProcess returns still leads to
            // Failure below.
            var returnValue = 1;

            try
            {
                session.Log("Trying to run schtasks, with command: /change /ENABLE /TN \"Send Unsent Reports\"");
                returnValue = RunProcess.StartProcess("schtasks", "/change /ENABLE /TN \"Send Unsent Reports\"", true, true);
                session.Log("schtasks returned: " + returnValue);
            }
            catch (Exception ex)
            {
                session.Log("schtasks - FAILED: " + ex);
            }

            if (returnValue != 0)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        #endregion

        #region DisableReportingServiceScheduleTask

        /// <summary>
        /// Mirror of EnableReportingServiceScheduleTask using /DISABLE; an exit code other than 0,
        /// or an exception, returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult DisableReportingServiceScheduleTask(Session session)
        {
            var returnValue = 1;

            try
            {
                session.Log("Trying to run schtasks, with command: /change /DISABLE /TN \"Send Unsent Reports\"");
                returnValue = RunProcess.StartProcess("schtasks", "/change /DISABLE /TN \"Send Unsent Reports\"", true, true);
                session.Log("schtasks returned: " + returnValue);
            }
            catch (Exception ex)
            {
                session.Log("schtasks - FAILED: " + ex);
            }

            if (returnValue != 0)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        #endregion

        #region IsReportingServiceRunning

        /// <summary>
        /// Reports Failure while the named process is running and Success when it is not, so it can
        /// act as a gate that blocks the installation while that program is open.
        /// </summary>
        [CustomAction]
        public static ActionResult IsReportingServiceRunning(Session session)
        {
            // Defaults to true so that an exception during the check is treated like a running
            // process and returns Failure.
            var returnValue = true;

            try
            {
                var processName = "TorronixIt.Waf.ReportingService.UI";

                session.Log("Trying to check if process " + processName + " is running.");
                returnValue = ProcessManagement.CheckIfProcessRunning(processName);
                session.Log("IsProcessRunning returned " + returnValue.ToString());
            }
            catch (Exception ex)
            {
                session.Log("CheckIfProcessRunning - FAILED: " + ex);
            }

            if (returnValue)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;

        }

        #endregion

        #region SetFolderPermission

        /// <summary>
        /// Adds a Full Control allow rule for Everyone to the folder in the PATH data. A folder
        /// that does not exist is skipped silently, and any exception is logged as a warning; the
        /// action always reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult SetFolderPermission(Session session)
        {
            try
            {
                var dirPath = session.CustomActionData["PATH"];

                if (Directory.Exists(dirPath))
                {
                    var directoryInfo = new DirectoryInfo(dirPath);

                    var directorySecurity = directoryInfo.GetAccessControl();
                    // ObjectInherit with ContainerInherit and PropagationFlags.None makes the rule
                    // apply to the folder, its files and all its subfolders at every depth.
                    directorySecurity.AddAccessRule(new FileSystemAccessRule("Everyone",
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None, AccessControlType.Allow));

                    directoryInfo.SetAccessControl(directorySecurity);
                }
            }
            catch (Exception ex)
            {
                session.Log("End SetFolderPermission - WARNING: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region KillTorronixItBafServiceHostServiceExe

        /// <summary>
        /// Ends the service host process through ControlTorronixItBafServiceHostServiceExe; any
        /// exception is logged as a warning and the action still reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult KillTorronixItBafServiceHostServiceExe(Session session)
        {
            try
            {
                session.Log("Trying to Stop Torronix Tech Tool Service Controller");

                ControlTorronixItBafServiceHostServiceExe.KillTorronixItBafServiceHostServiceExe();

                session.Log("Torronix Tech Tool Service Controller has been stopped successfully");
            }
            catch (Exception ex)
            {
                session.Log("End Torronix Tech Tool Service Controller - WARNING: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region StartTorronixItBafServiceHostServiceExe

        /// <summary>
        /// Counterpart that starts the same service host; errors are logged as warnings and never
        /// fail the installation.
        /// </summary>
        [CustomAction]
        public static ActionResult StartTorronixItBafServiceHostServiceExe(Session session)
        {
            try
            {
                session.Log("Trying to start Torronix Tech Tool Service Controller");

                ControlTorronixItBafServiceHostServiceExe.StartTorronixItBafServiceHostServiceExe();

                session.Log("Torronix Tech Tool Service Controller Started Successfully");
            }
            catch (Exception ex)
            {
                session.Log("Start Torronix Tech Tool Service Controller - WARNING: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region ExecuteProcess

        /// <summary>
        /// Runs the program named by PROCESS with the arguments from COMMAND, waits for it and
        /// returns Failure unless its exit code is 0.
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteProcess(Session session)
        {
            var process = "Process not set!";
            var returnValue = 1;

            var arguments = string.Empty;
            try
            {
                // The literal value NONE becomes an empty quoted argument (two double quotes), so
                // a caller can pass "no arguments" through data that cannot hold an empty value;
                // any other value is passed through unchanged.
                arguments = session.CustomActionData["COMMAND"].Equals("NONE")
                    ? "\"\""
                    : session.CustomActionData["COMMAND"];
            }
            catch (KeyNotFoundException ex)
            {
                // Without a COMMAND key the arguments stay empty and the process is still started.
                session.Log("No COMMAND was found: " + ex);
            }
            try
            {
                // Without a PROCESS key this throws before StartProcess, the log shows the
                // placeholder text "Process not set!", and returnValue stays 1 so the action
                // fails.
                process = session.CustomActionData["PROCESS"];

                session.Log("Trying to run " + process + ", with command: " + arguments);

                returnValue = RunProcess.StartProcess(process, arguments, true, true);

                session.Log(process + " returned: " + returnValue);
            }
            catch (Exception ex)
            {
                session.Log(process + " - FAILED: " + ex);
            }

            if (returnValue != 0)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        #endregion

        #region IsProcessRunning

        [CustomAction]
        public static ActionResult IsProcessRunning(Session session)
        {
            var returnValue = true;

            try
            {
                var processName = session.CustomActionData["PROCESSNAME"];

                session.Log("Trying to check if process " + processName + " is running.");
                returnValue = ProcessManagement.CheckIfProcessRunning(processName);
                session.Log("IsProcessRunning returned " + returnValue.ToString());
            }
            catch (Exception ex)
            {
                session.Log("CheckIfProcessRunning - FAILED: " + ex);
            }

            if (returnValue)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        #endregion

        #region CLUPRegisterXML

        /// <summary>
        /// Registers one update track with CLUPRegistration.exe under the ProgramFiles folder,
        /// using an XML version provider that reads the version from the CLUPREGXMLFILE file at the
        /// CLUPREGXPATH XPath. The tool's exit code is only logged through CLUPReturnCode; every
        /// outcome, including a missing data key, reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CLUPRegisterXML(Session session)
        {
            var returnValue = -1;

            try
            {
                var emblaID = session.CustomActionData["EMBLAID"];
                var appGroup = session.CustomActionData["CLUPREGAPPGROUP"];
                var track = session.CustomActionData["CLUPREGTNAME"];
                var productFile = session.CustomActionData["CLUPREGXMLFILE"];
                var xPath = session.CustomActionData["CLUPREGXPATH"];

                // The XML file is always looked up in the InstalledVersions folder under the
                // common application data folder; CLUPREGXMLFILE supplies only the file name.
                var xmlPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" +
                              "Tech Tool\\information\\InstalledVersions\\" + productFile;
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var folder = "\\Client Update\\Agent\\";
                var executeable = "CLUPRegistration.exe";
                // Every # is removed from the EMBLAID value, so "#123#" is sent as --EMBLAID=123.
                // Track, group and the XML parameters are wrapped in quotes so values containing
                // spaces stay single arguments.
                var arguments = "--APP_NEW=\"" + track + "\" --EMBLAID=" + emblaID.Replace("#", "") + " --APP_GROUP=\"" + appGroup + "\" --VP=\"Xml\" --PARAM=\"XmlFilename;" + xmlPath + ";string\" --PARAM=\"VersionXPath;" + xPath + ";string\" --MINIMIZE_UAC_PROMPTS=true";

                session.Log("Trying to run CLUPRegisterXML with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));
            }
            catch (Exception ex)
            {
                session.Log("CLUPRegisterXML - FAILED: " + ex + " ,Return Code: " + returnValue);
            }

            return ActionResult.Success;
        }

        #endregion

        #region CLUPRegisterTT

        /// <summary>
        /// Runs CLUPRegistration.exe several times in a fixed order: the product track from
        /// CLUPREGTNAME, a fixed driver track, a database track, a second database track only for a
        /// Developer user type, then the firmware download, trusted certificate and four regional
        /// firmware tracks. Each exit code is only logged, and an exception at any step skips all
        /// later registrations but still returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CLUPRegisterTT(Session session)
        {
            var returnValue = -1;

            try
            {
                var emblaID = session.CustomActionData["EMBLAID"];
                var appGroup = session.CustomActionData["CLUPREGAPPGROUP"];
                var track = session.CustomActionData["CLUPREGTNAME"];
                var regName = session.CustomActionData["CLUPREGTTPRODID"];
                var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                var caProductFile = "CertificateAuthorizationVersion.xml";
                var caXPath = "/Version";
                // Built up front because it is used only by the "Certificate Authorization Rule
                // Updates" registration further down.
                var caXmlPath = commonAppDataFolder + "\\" + "Tech Tool\\Information\\InstalledVersions\\Hidden\\" +
                                caProductFile;

                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var folder = "\\Client Update\\Agent\\";
                var executeable = "CLUPRegistration.exe";
                // The Registry version provider reads DisplayVersion from the Windows Uninstall
                // key named by CLUPREGTTPRODID, so the track reports the version Windows records
                // for the installed product.
                var arguments =
                    "--APP_NEW=\"" + track + "\" " +
                         "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                         "--APP_GROUP=\"" + appGroup + "\" " +
                         "--VP=\"Registry\" --PARAM=RegistryKeyName;\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                         regName +
                         "\";string --PARAM=RegistryValueName;\"DisplayVersion\";string " +
                         "--MINIMIZE_UAC_PROMPTS=true";

                session.Log("Trying to run CLUPRegisterTT with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);


                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                // Same command shape as the first registration, but with a fixed track name and a
                // fixed Uninstall subkey instead of values from CustomActionData.
                track = "VOCOM 1 DRIVER";
                regName = "{A2F5F59C-A98A-4205-AC03-471A3E638A96}";

                arguments =
                    "--APP_NEW=\"" + track + "\" " +
                         "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                         "--APP_GROUP=\"" + appGroup + "\" " +
                         "--VP=\"Registry\" --PARAM=RegistryKeyName;\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                         regName +
                         "\";string --PARAM=RegistryValueName;\"DisplayVersion\";string " +
                         "--MINIMIZE_UAC_PROMPTS=true";

                session.Log("Trying to register VOCOM 1 track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                track = "Diagnostic Communication Database 000.009";

                // Registers with a custom version provider loaded from a DLL in the 32-bit Program
                // Files folder. The four backslashes before the closing quote become two in the
                // command line, which a standard Windows argument parser reads as one backslash
                // followed by the end of the quoted path.
                arguments =
                    "--APP_NEW=\"" + track + "\" " +
                         "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                         "--APP_GROUP=\"" + appGroup + "\" " +
                         "--VP=Custom " +
                         "--VP_TYPE=TorronixIt.Waf.ApciDbUpdate.ApciVersionProvider.ApciDbVersionProvider" + " " +
                         "--VP_DLL=\"" + ProgramFilesx86() +
                         "\\Tech Tool\\Tech Tool\\ApciDBUpdate\\TorronixIt.Waf.ApciDbUpdate.ApciVersionProvider.dll" + "\"" +
                         " " +
                         "--PARAM=\"DataBaseType; aftermarket; string\" --HIDDEN=true --FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\DtR\\Updates\\\\\"";
                         
                session.Log("Trying to register Diagnostic Communication Database 000.009 track with the command:" +
                            arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));


                //Registry Path: 
                //  Admin: If published on admin PC the register value will be named: "Developer" and section will go under HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Torronix Information Technology\
                string userType = "";
                // CreateSubKey opens the key for writing and creates it if missing. If the
                // TTUsertype value is absent, GetValue returns null, ToString throws, and none of
                // the later tracks, including the firmware ones, are registered.
                RegistryKey keyUserType = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Torronix Information Technology");
                userType = keyUserType.GetValue("TTUsertype").ToString();
                keyUserType.Close();
                session.Log("User Type - "+userType);

                // Upper-casing both sides makes the comparison ignore case, so "developer" and
                // "DEVELOPER" also select the extra manufacture database track.
                if (userType.ToUpper() == "Developer".ToUpper())
                {
                    track = "Diagnostic Communication Database (M) 000.009";

                    arguments =
                        "--APP_NEW=\"" + track + "\" " +
                             "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                             "--APP_GROUP=\"" + appGroup + "\" " +
                             "--VP=Custom " +
                             "--VP_TYPE=TorronixIt.Waf.ApciDbUpdate.ApciVersionProvider.ApciDbVersionProvider" + " " +
                             "--VP_DLL=\"" + ProgramFilesx86() +
                             "\\Tech Tool\\Tech Tool\\ApciDBUpdate\\TorronixIt.Waf.ApciDbUpdate.ApciVersionProvider.dll" + "\"" +
                             " " +
                             "--PARAM=\"DataBaseType; manufacture; string\" --HIDDEN=true --FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\OtD\\Updates\\\\\"";

                    session.Log("Trying to register Diagnostic Communication Database (M) 000.009 track with the command:" +
                                arguments);
                    returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                    session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));
                }


                //SEM FW
                track = "SEM FW download";
                // The firmware tracks are registered with --IS_INSTALLED=false and copy their
                // files to the NonMaps folder. This one reads its version from the Client Update
                // Agent applications key, while the four regional tracks below all read one shared
                // key.
                arguments =
                        "--APP_NEW=\"" + track + "\" " +
                             "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                             "--APP_GROUP=\"" + appGroup + "\" " +
                             "--FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\VoSS\\NonMaps\" " +
                             "--VP=Registry " +
                             "--PARAM=\"RegistryKeyName; HKEY_LOCAL_MACHINE\\SOFTWARE\\Torronix Information Technology\\Client Update Agent\\Applications\\VoSS; string\" " +
                             "--PARAM=\"RegistryValueName; Version; string\" " +
                             "--IS_INSTALLED=false";

                session.Log("Trying to register SEM FW download track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                //Trusted Cert
                track = "Certificate Authorization Rule Updates";

                // Uses the XML version provider with caXmlPath and the "/Version" XPath set above,
                // registered as hidden.
                arguments =
                    "--APP_NEW=\"" + track + "\" " +
                         "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                         "--APP_GROUP=\"" + appGroup + "\" " +
                         "--VP=\"Xml\" " +
                         "--PARAM=\"XmlFilename;" + caXmlPath + ";string\" " +
                         "--FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Baf\\Updates\" " +
                         "--HIDDEN=true " +
                         "--PARAM=\"VersionXPath;" + caXPath + ";string\" " +
                         "--MINIMIZE_UAC_PROMPTS=true";

                session.Log("Trying to register Trusted Certificate list update track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                //EU Firmware
                track = "SEMS EU Firmwares";
                // This track and the LA, OC and WW tracks after it build identical arguments apart
                // from the track name, so a change to the shared registry key or copy folder must
                // be made in all four.
                arguments =
                        "--APP_NEW=\"" + track + "\" " +
                             "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                             "--APP_GROUP=\"" + appGroup + "\" " +
                             "--FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\VoSS\\NonMaps\" " +
                             "--VP=Registry " +
                             "--PARAM=\"RegistryKeyName; HKEY_LOCAL_MACHINE\\SOFTWARE\\Torronix Information Technology\\VoSS; string\" " +
                             "--PARAM=\"RegistryValueName; Version; string\" " +
                             "--IS_INSTALLED=false";

                session.Log("Trying to register SEMS EU Firmwares track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                //LA Firmware
                track = "SEMS LA Firmwares";
                arguments =
                        "--APP_NEW=\"" + track + "\" " +
                             "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                             "--APP_GROUP=\"" + appGroup + "\" " +
                             "--FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\VoSS\\NonMaps\" " +
                             "--VP=Registry " +
                             "--PARAM=\"RegistryKeyName; HKEY_LOCAL_MACHINE\\SOFTWARE\\Torronix Information Technology\\VoSS; string\" " +
                             "--PARAM=\"RegistryValueName; Version; string\" " +
                             "--IS_INSTALLED=false";

                session.Log("Trying to register SEMS LA Firmwares track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                //OC Firmware
                track = "SEMS OC Firmwares";
                arguments =
                        "--APP_NEW=\"" + track + "\" " +
                             "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                             "--APP_GROUP=\"" + appGroup + "\" " +
                             "--FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\VoSS\\NonMaps\" " +
                             "--VP=Registry " +
                             "--PARAM=\"RegistryKeyName; HKEY_LOCAL_MACHINE\\SOFTWARE\\Torronix Information Technology\\VoSS; string\" " +
                             "--PARAM=\"RegistryValueName; Version; string\" " +
                             "--IS_INSTALLED=false";

                session.Log("Trying to register SEMS OC Firmwares track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

                //WW Firmware
                track = "SEMS WW Firmwares";
                arguments =
                        "--APP_NEW=\"" + track + "\" " +
                             "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                             "--APP_GROUP=\"" + appGroup + "\" " +
                             "--FILECOPY_DIR=\"C:\\ProgramData\\Tech Tool\\Waf\\VoSS\\NonMaps\" " +
                             "--VP=Registry " +
                             "--PARAM=\"RegistryKeyName; HKEY_LOCAL_MACHINE\\SOFTWARE\\Torronix Information Technology\\VoSS; string\" " +
                             "--PARAM=\"RegistryValueName; Version; string\" " +
                             "--IS_INSTALLED=false";

                session.Log("Trying to register SEMS WW Firmwares track with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

            }
            catch (Exception ex)
            {
                // Logs the exit code of the last step that finished, or -1 if none did, along with
                // the exception; the action still reports Success.
                session.Log("CLUPRegisterTT - FAILED: " + ex + " ,Return Code: " + returnValue);
            }

            return ActionResult.Success;
        }

        #endregion

        #region CLUPRegisterHidden

        /// <summary>
        /// Registers a single track exactly like the first registration in CLUPRegisterTT but adds
        /// --HIDDEN=true; errors and non-zero exit codes are only logged, and the action always
        /// reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CLUPRegisterHidden(Session session)
        {
            var returnValue = -1;

            try
            {
                var emblaID = session.CustomActionData["EMBLAID"];
                var appGroup = session.CustomActionData["CLUPREGAPPGROUP"];
                var track = session.CustomActionData["CLUPREGTNAME"];
                var regName = session.CustomActionData["CLUPREGTTPRODID"];
                var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var folder = "\\Client Update\\Agent\\";
                var executeable = "CLUPRegistration.exe";
                var arguments =
                    "--APP_NEW=\"" + track + "\" " +
                         "--EMBLAID=" + emblaID.Replace("#", "") + " " +
                         "--APP_GROUP=\"" + appGroup + "\" " +
                         "--VP=\"Registry\" --PARAM=RegistryKeyName;\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                         regName +
                         "\";string --PARAM=RegistryValueName;\"DisplayVersion\";string " +
                         "--MINIMIZE_UAC_PROMPTS=true --HIDDEN=true"; 
                         

                session.Log("Trying to run CLUPRegisterHidden with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

            }
            catch (Exception ex)
            {
                session.Log("CLUPRegisterHidden - FAILED: " + ex + " ,Return Code: " + returnValue);
            }

            return ActionResult.Success;
        }

        #endregion

        #region CLUPRegisterVPCustom

        /// <summary>
        /// Registers one track with a custom version provider whose type, DLL, database type and
        /// file copy folder all come from CustomActionData; the exit code is logged and the action
        /// always reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CLUPRegisterVPCustom(Session session)
        {
            var returnValue = -1;

            try
            {
                var emblaID = session.CustomActionData["EMBLAID"];
                var appGroup = session.CustomActionData["CLUPREGAPPGROUP"];
                var track = session.CustomActionData["CLUPREGTNAME"];
                var dllFile = session.CustomActionData["CLUPREGDLLFILE"];
                var vpType = session.CustomActionData["CLUPREGVPTYPE"];
                var dbType = session.CustomActionData["CLUPREGDBTYPE"];
                var fileCopyDir = session.CustomActionData["CLUPREGFCOPYDIR"];

                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var folder = "\\Client Update\\Agent\\";
                var executeable = "CLUPRegistration.exe";
                // A copy folder ending in a backslash gets a second one before the closing quote
                // so the parser does not read \" as an escaped quote: C:\Data\ is sent as
                // "C:\Data\\", which parses back to C:\Data\. A folder without a trailing
                // backslash is simply closed with a quote.
                var arguments = "--APP_NEW=\"" + track + "\" --EMBLAID=" + emblaID.Replace("#", "") +
                                " --APP_GROUP=\"" + appGroup + "\" --VP=Custom --VP_TYPE=" + vpType +
                                " --VP_DLL=\"" + dllFile + "\"" + " --PARAM=\"DataBaseType;" + dbType +
                                ";string\" --HIDDEN=true" + " --FILECOPY_DIR=\"" + fileCopyDir + (fileCopyDir.EndsWith("\\") ? "\\\"" : "\"");
                session.Log("Trying to run CLUPRegisterVPCustom with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));

            }
            catch (Exception ex)
            {
                session.Log("CLUPRegisterVPCustom - FAILED: " + ex + " ,Return Code: " + returnValue);
            }

            return ActionResult.Success;
        }

        #endregion

        #region CLUPUnregister

        /// <summary>
        /// Unregisters the whole application group given by CLUPREGAPPGROUP with --APP_GROUP_OLD,
        /// then unregisters the "SEM FW download" track by name with --APP_OLD. Both exit codes are
        /// only logged, and the action always reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CLUPUnregister(Session session)
        {
            var returnValue = -1;

            try
            {
                var emblaID = session.CustomActionData["EMBLAID"];

                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var folder = "\\Client Update\\Agent\\";
                var executeable = "CLUPRegistration.exe";
                var appGroup = session.CustomActionData["CLUPREGAPPGROUP"];
                var arguments = "--APP_GROUP_OLD=\"" + appGroup + "\" --EMBLAID=" + emblaID.Replace("#", "");

                session.Log("Trying to run CLUPUnregister with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));


                //SEM FW
                string track = "SEM FW download";
                // This is the fixed track name that CLUPRegisterTT registers, so the two strings
                // must stay the same for the removal to find it.
                arguments = "--APP_OLD=\"" + track + "\" --EMBLAID=" + emblaID.Replace("#", "");

                session.Log("Trying to run CLUPUnregister with the command: " + arguments);
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, arguments, true, true);

                session.Log("Return code from CLUPRegistration: " + CLUPReturnCode(returnValue));
            }
            catch (Exception ex)
            {
                session.Log("CLUPUnregister - FAILED: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region UpdateXMLVersion

        /// <summary>
        /// Writes CLUPREGVERSION into the XML file at the XPATH location through XMLVersionUpdater
        /// and logs the previous version the updater returns. A failure is logged and never fails
        /// the installation.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateXMLVersion(Session session)
        {
            try
            {
                var xmlFile = session.CustomActionData["CLUPREGXMLFILE"];
                var version = session.CustomActionData["CLUPREGVERSION"];
                var xPath = session.CustomActionData["XPATH"];
                var xmlPath = session.CustomActionData["FILEPATH"];

                session.Log("Trying to run UpdateXMLVersionwith parameters - xmlFile: " + xmlFile + ", version: " +
                            version + ", xmlPath: " + xmlPath + ", xPath: " + xPath);
                // The final false selects a normal update; UpdateXMLVersionRollback calls the same
                // method with true and null XPath and version.
                var prevoiusVersion = XMLVersionUpdater.UpdateVersion(xmlPath, xmlFile, xPath, version, false);

                session.Log("UpdateXMLVersion started successfully with parameters - xmlFile: " + xmlFile +
                            ", version: " + version + ", xmlPath: " + xmlPath + " - prevoius version is: " +
                            prevoiusVersion);
            }
            catch (Exception ex)
            {
                session.Log("UpdateXMLVersion - FAILED: " + ex);

            }

            return ActionResult.Success;
        }

        #endregion

        #region UpdateXMLVersionRollback

        /// <summary>
        /// Rollback counterpart of UpdateXMLVersion: it only passes the file and folder and lets
        /// XMLVersionUpdater undo the change; errors are logged and the action always reports
        /// Success.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateXMLVersionRollback(Session session)
        {
            try
            {
                string xmlFile = session.CustomActionData["XMLFILE"];
                string xmlPath = session.CustomActionData["XMLPATH"];

                session.Log("Trying to run UpdateXMLVersionRollback with parameters - xmlFile: " + xmlFile + ", xmlPath: " + xmlPath);
                XMLVersionUpdater.UpdateVersion(xmlPath, xmlFile, null, null, true);

                session.Log("UpdateXMLVersionRollback started successfully");
            }
            catch (Exception ex)
            {
                session.Log("UpdateXMLVersionRollback - FAILED: " + ex);

            }

            return ActionResult.Success;
        }

        #endregion

        #region RunJobCardMigration

        /// <summary>
        /// Runs JobCardMigration.exe from its folder under ProgramFiles with no arguments and logs
        /// its exit code; neither a non-zero code nor an exception fails the action.
        /// </summary>
        [CustomAction]
        public static ActionResult RunJobCardMigration(Session session)
        {
            var returnValue = -1;

            try
            {
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var folder = "\\JobCardMigration\\";
                var executeable = "JobCardMigration.exe";

                session.Log("Trying to run JobCardMigration");
                returnValue = RunProcess.StartProcess(programFiles + folder + executeable, "", true, true);

                session.Log("Return code from JobCardMigration: " + returnValue);

            }
            catch (Exception ex)
            {
                session.Log("JobCardMigration - FAILED: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region UpdateRegistry

        /// <summary>
        /// Passes the base key, subkey, value name, value and value kind from CustomActionData to
        /// RegistryUpdate.UpdateRegistry and logs the string it returns; any exception is logged
        /// and the action still reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateRegistry(Session session)
        {
            var returnValue = "";

            try
            {
                string baseKey = session.CustomActionData["REGUPBKEY"];
                string subKey = session.CustomActionData["REGUPSKEY"];
                string keyName = session.CustomActionData["REGUPNAME"];
                string keyValue = session.CustomActionData["REGUPVALUE"];
                string valueKind = session.CustomActionData["REGUPVALUEK"];

                session.Log("Trying to run RegistryUpdate");
                returnValue = RegistryUpdate.UpdateRegistry(baseKey, subKey, keyName, keyValue, valueKind);

                session.Log("Return code from RegistryUpdate: " + returnValue);
            }
            catch (Exception ex)
            {
                session.Log("RegistryUpdate - FAILED: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region RemoveRegistry

        /// <summary>
        /// Removes the subkey REGUPSKEY under base key REGUPBKEY through
        /// RegistryUpdate.RemoveRegistry and logs its result text; the action always reports
        /// Success.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveRegistry(Session session)
        {
            var returnValue = "";

            try
            {
                string baseKey = session.CustomActionData["REGUPBKEY"];
                string subKey = session.CustomActionData["REGUPSKEY"];

                session.Log("Trying to run RemoveRegistry");
                returnValue = RegistryUpdate.RemoveRegistry(baseKey, subKey);

                session.Log("Return code from RemoveRegistry: " + returnValue);
            }
            catch (Exception ex)
            {
                session.Log("RemoveRegistry - FAILED: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region IsTTRunning

        /// <summary>
        /// Fails the action only when TTRunning.Program.CheckTTRunning returns a non-zero value,
        /// which the log message ties to the user cancelling the prompt about the running program.
        /// </summary>
        [CustomAction]
        public static ActionResult IsTTRunning(Session session)
        {
            try
            {

                session.Log("Checking if TT is running");

                // An exception from the check is logged in the catch below and the action then
                // returns Success, so only a non-zero result from the check can stop the
                // installation.
                if (TTRunning.Program.CheckTTRunning() != 0)
                {
                    session.Log("CheckTTRunning - FAILED: User Pressed Cancel when prompted Tech Tool is running.");
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                session.Log("CheckTTRunning - FAILED: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region IsLogManagerRunning

        /// <summary>
        /// Asks for the log manager to be shut down through
        /// ProcessManagement.RequestProcessShutdown and fails only when it returns a non-zero
        /// value; exceptions are logged and the action reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult IsLogManagerRunning(Session session)
        {
            try
            {

                session.Log("Checking if LogManager is running");

                if (ProcessManagement.RequestProcessShutdown("Tech Tool LogManager", "Tech Tool LogManager") != 0)
                {
                    session.Log("CheckTTRunning - FAILED: User Pressed Cancel when prompted Log Manager is running.");
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                session.Log("IsLogManagerRunning - FAILED: " + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region ImpactCompabilityFix

        /// <summary>
        /// Sets or removes the browser emulation mode for two UI executables under the
        /// FEATURE_BROWSER_EMULATION key, using the highest supported mode for the installed
        /// browser version. It fails when the version is missing or its major number is below 8.
        /// </summary>
        [CustomAction]
        public static ActionResult ImpactCompabilityFix(Session session)
        {
            // Read outside any try block, so a missing UNINSTALL key throws out of the action.
            var uninstall = session.CustomActionData["UNINSTALL"];

            // Get IE version
            var ieVersion = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer", "Version", "FALSE");

            // Registry.GetValue gives the "FALSE" default when the key exists but the value does
            // not, and null when the key itself is missing; both mean no version could be read.
            if (ieVersion == "FALSE" || ieVersion == null)
            {
                session.Log("ImpactCompabilityFix - Failed to find browser version");
                return ActionResult.Failure;
            }

            // Only the part before the first dot is used: "11.0.9600" gives 11 and the 11000 mode,
            // "10.0" gives 10 and stays at 9000, "9.0" gives 9000. A first part that is not a
            // number makes Convert throw.
            var ieMajVers = Convert.ToInt32(ieVersion.Split('.')[0]);

            // Check if ie version is at least 8 (IE8 is the lowest setting to enable for Impact to work.)
            if (ieMajVers >= 8)
            {
                // Default value is lowest, IE8 mode.
                var validIeVer = 8000;

                // Check if we should change to version IE9
                if (ieMajVers >= 9)
                {
                    validIeVer = 9000;
                }

                // Check if we should change to version IE11
                if (ieMajVers >= 11)
                {
                    validIeVer = 11000;
                }

                // Only the exact text "FALSE" adds the values; any other value, including "false",
                // takes the removal branch.
                if (uninstall == "FALSE")
                {
                    // Create compabilty key
                    session.Log("ImpactCompabilityFix - Adding {0} as IE version", validIeVer);

                    // Add compability to Baf UI process
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", "TorronixIt.Baf.Core.Ui.exe", validIeVer, RegistryValueKind.DWord);

                    // Add compability to Tech Tool single exe process
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", "TorronixIt.Waf.Core.Ui.exe", validIeVer, RegistryValueKind.DWord);
                }
                else
                {
                    // Removal of compatibleKey

                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                    {
                        // DeleteValue with throwOnMissingValue false makes removal safe to repeat
                        // on a value that is already gone.
                        session.Log("ImpactCompabilityFix - removing Compability keys.");

                        // Remove compability from executables
                        key.DeleteValue("TorronixIt.Baf.Core.Ui.exe", false);
                        key.DeleteValue("TorronixIt.Waf.Core.Ui.exe", false);
                    }
                }

                return ActionResult.Success;
            }

            // Reached only when the major version is below 8; the action fails on purpose so the
            // installation stops.
            session.Log("ImpactCompabilityFix - No Internet Explorer version found. (Found {0})", ieMajVers);

            // Return fail since IE is below 8, do NOT run Tech Tool.
            return ActionResult.Failure;
        }

        #endregion

        #region ControllServices

        /// <summary>
        /// Starts the service SERVICENAME when STARTORSTOP is "START" in any case and stops it for
        /// every other value; failures are logged and the action always reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult ControllServices(Session session)
        {
            try
            {
                var serviceName = session.CustomActionData["SERVICENAME"];

                if (session.CustomActionData["STARTORSTOP"].ToUpper().Equals("START"))
                {
                    session.Log($"Trying to Start the service {serviceName}");
                    ControllerServices.StartService(serviceName);
                    session.Log($"{serviceName} was successfully started.");
                }
                else
                {
                    session.Log($"Trying to Stop the service {serviceName}");
                    ControllerServices.StopService(serviceName);
                    session.Log($"{serviceName} was successfully stopped.");
                }
            }
            catch (Exception ex)
            {
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region RunExternalProcess

        /// <summary>
        /// Deferred action that runs RPFILEPATH with RPARGUMENTS. Waiting and hiding are on by
        /// default and only the exact lowercase text "false" turns each off, so "False" or an empty
        /// value still waits and hides. The exit code is logged and never fails the action.
        /// </summary>
        [CustomAction]
        public static ActionResult RunExternalProcess(Session session)
        {
            try
            {
                var filePath = session.CustomActionData["RPFILEPATH"];
                var arguments = session.CustomActionData["RPARGUMENTS"];
                var waitForExit = session.CustomActionData["RPWAITFOREXIT"];
                var hideProcess = session.CustomActionData["RPHIDDEN"];

                var returnValue = -1;
                var isWait = true;
                var isHide = true;

                if (waitForExit == "false")
                {
                    isWait = false;
                }

                if (hideProcess == "false")
                {
                    isHide = false;
                }

                session.Log("RunProcess - Trying to run Process: {0} {1}", filePath, arguments);
                returnValue = RunProcess.StartProcess(filePath, arguments, isWait, isHide);
                session.Log("RunProcess - Process returned: {0}", returnValue);
            }
            catch (Exception ex)
            {
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region RunImmidiateExternalProcess

        /// <summary>
        /// Same logic as RunExternalProcess, but it reads session properties directly, which only
        /// an immediate custom action can do; deferred actions must use CustomActionData instead.
        /// </summary>
        [CustomAction]
        public static ActionResult RunImmidiateExternalProcess(Session session)
        {
            try
            {
                var filePath = session["TBFILEPATH"];
                var arguments = session["TBARGUMENTS"];
                var waitForExit = session["TBWAITFOREXIT"];
                var hideProcess = session["TBHIDDEN"];

                var returnValue = -1;
                var isWait = true;
                var isHide = true;

                if (waitForExit == "false")
                {
                    isWait = false;
                }

                if (hideProcess == "false")
                {
                    isHide = false;
                }

                session.Log("RunProcess - Trying to run Process: {0} {1}", filePath, arguments);
                returnValue = RunProcess.StartProcess(filePath, arguments, isWait, isHide);
                session.Log("RunProcess - Process returned: {0}", returnValue);
            }
            catch (Exception ex)
            {
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region RemoveToolboxComponents

        /// <summary>
        /// Deletes fixed lists of files and then folders in three groups (one tool folder, a second
        /// tool with its per-culture resource folders and a config under common application data,
        /// and the uninstall folder), and removes one Uninstall registry key. Each removal is
        /// logged, and the action always reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveToolboxComponents(Session session)
        {
            //Remove Toolbox from default install dir.
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            //Toolbox Path
            var toolboxPath = programFiles + "\\Vcads Pro\\Toolbox";

            //Bendix
            var toolboxBendixPath = toolboxPath + "\\Bendix\\";

            // Files come before their folders because each group deletes its files first and only
            // then calls DeleteFolder on the folders listed for it.
            var filesToDelete = new string[]
            {
                toolboxBendixPath + "Appendix C Error code information.pdf",
                toolboxBendixPath + "Area001.DEF",
                toolboxBendixPath + "Area130.DEF",
                toolboxBendixPath + "Area131.DEF",
                toolboxBendixPath + "Area132.DEF",
                toolboxBendixPath + "Bendix.DEF",
                toolboxBendixPath + "Bendix.exe",
                toolboxBendixPath + "Bendix.XML"
            };

            var directorysToDelete = new string[]
            {
                toolboxBendixPath
            };

            foreach (var filePath in filesToDelete)
            {
                if (ControllerFiles.DeleteFile(filePath) == 0)
                    session.Log("RemoveToolboxComponents - Removed: {0}", filePath);
                else
                    session.Log("RemoveToolboxComponents - FAILED Remove: {0}", filePath);
            }

            foreach (string path in directorysToDelete)
            {
                if (ControllerFiles.DeleteFolder(path, false) == 0)
                    session.Log("RemoveToolboxComponents - Removed: {0}", path);
                else
                    session.Log("RemoveToolboxComponents - FAILED Remove: {0}", path);
            }

            //Remove EMR2 from default install dir.
            var toolboxEMRPath = toolboxPath + "\\EMR2\\";
            // This config lives under the common application data folder rather than the install
            // folder, so its folder is listed separately for deletion.
            var toolboxEMRCommonDataPath = commonAppDataFolder + "\\Tech Tool\\Toolbox\\EMR2\\";

            filesToDelete = new string[]
            {
                toolboxEMRPath + "cs-CZ\\EMR2.resources.dll",
                toolboxEMRPath + "da-DK\\EMR2.resources.dll",
                toolboxEMRPath + "de-DE\\EMR2.resources.dll",
                toolboxEMRPath + "el-GR\\EMR2.resources.dll",
                toolboxEMRPath + "en-GB\\EMR2.resources.dll",
                toolboxEMRPath + "en-US\\EMR2.resources.dll",
                toolboxEMRPath + "es-ES\\EMR2.resources.dll",
                toolboxEMRPath + "fa-IR\\EMR2.resources.dll",
                toolboxEMRPath + "fi-FI\\EMR2.resources.dll",
                toolboxEMRPath + "fr-FR\\EMR2.resources.dll",
                toolboxEMRPath + "hu-HU\\EMR2.resources.dll",
                toolboxEMRPath + "it-IT\\EMR2.resources.dll",
                toolboxEMRPath + "ja-JP\\EMR2.resources.dll",
                toolboxEMRPath + "ko-KR\\EMR2.resources.dll",
                toolboxEMRPath + "lt-LT\\EMR2.resources.dll",
                toolboxEMRPath + "lv-LV\\EMR2.resources.dll",
                toolboxEMRPath + "nl-NL\\EMR2.resources.dll",
                toolboxEMRPath + "pl-PL\\EMR2.resources.dll",
                toolboxEMRPath + "pt-BR\\EMR2.resources.dll",
                toolboxEMRPath + "pt-PT\\EMR2.resources.dll",
                toolboxEMRPath + "ro-RO\\EMR2.resources.dll",
                toolboxEMRPath + "ru-RU\\EMR2.resources.dll",
                toolboxEMRPath + "sr-SP-Latn\\EMR2.resources.dll",
                toolboxEMRPath + "sv-SE\\EMR2.resources.dll",
                toolboxEMRPath + "th-TH\\EMR2.resources.dll",
                toolboxEMRPath + "tr-TR\\EMR2.resources.dll",
                toolboxEMRPath + "zh-CHS\\EMR2.resources.dll",
                toolboxEMRPath + "zh-CHT\\EMR2.resources.dll",
                toolboxEMRPath + "EMR2.exe",
                toolboxEMRPath + "INSTALL.LOG",
                toolboxEMRPath + "oepi.dll",
                toolboxEMRPath + "UNWISE.EXE",
                toolboxEMRCommonDataPath + "EMR2.config"
            };

            // Each culture subfolder is listed before toolboxEMRPath itself, so the children are
            // tried before their parent folder.
            directorysToDelete = new string[]
            {
                toolboxEMRPath + "cs-CZ",
                toolboxEMRPath + "da-DK",
                toolboxEMRPath + "de-DE",
                toolboxEMRPath + "el-GR",
                toolboxEMRPath + "en-GB",
                toolboxEMRPath + "en-US",
                toolboxEMRPath + "es-ES",
                toolboxEMRPath + "fa-IR",
                toolboxEMRPath + "fi-FI",
                toolboxEMRPath + "fr-FR",
                toolboxEMRPath + "hu-HU",
                toolboxEMRPath + "it-IT",
                toolboxEMRPath + "ja-JP",
                toolboxEMRPath + "ko-KR",
                toolboxEMRPath + "lt-LT",
                toolboxEMRPath + "lv-LV",
                toolboxEMRPath + "nl-NL",
                toolboxEMRPath + "pl-PL",
                toolboxEMRPath + "pt-BR",
                toolboxEMRPath + "pt-PT",
                toolboxEMRPath + "ro-RO",
                toolboxEMRPath + "ru-RU",
                toolboxEMRPath + "sr-SP-Latn",
                toolboxEMRPath + "sv-SE",
                toolboxEMRPath + "th-TH",
                toolboxEMRPath + "tr-TR",
                toolboxEMRPath + "zh-CHS",
                toolboxEMRPath + "zh-CHT",
                toolboxEMRPath,
                toolboxEMRCommonDataPath
            };

            foreach (var filePath in filesToDelete)
            {
                if (ControllerFiles.DeleteFile(filePath) == 0)
                    session.Log("RemoveToolboxComponents - Removed: {0}", filePath);
                else
                    session.Log("RemoveToolboxComponents - FAILED Remove: {0}", filePath);
            }

            foreach (var path in directorysToDelete)
            {
                if (ControllerFiles.DeleteFolder(path, false) == 0)
                    session.Log("RemoveToolboxComponents - Removed: {0}", path);
                else
                    session.Log("RemoveToolboxComponents - FAILED Remove: {0}", path);
            }

            var uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EMR2 Dataset Programmer";

            // The string returned by RegistryUpdate.RemoveRegistry is written into the log as the
            // result of removing the Uninstall key.
            session.Log("RemoveToolboxComponents - Removing EMR2 reg: {0}",
                RegistryUpdate.RemoveRegistry("HKLM", uninstallKey));

            //Remove uninstall folder for Toolbox

            var toolboxUninstallPath = toolboxPath + "\\uninstall\\";

            // Last group: the uninstaller executable is deleted before the uninstall folder that
            // holds it.
            filesToDelete = new string[]
{
                toolboxUninstallPath + "ToolboxUninstaller.EXE"
};

            directorysToDelete = new string[]
            {
                toolboxUninstallPath,
};

            foreach (var filePath in filesToDelete)
            {
                if (ControllerFiles.DeleteFile(filePath) == 0)
                    session.Log("RemoveToolboxComponents - Removed: {0}", filePath);
                else
                    session.Log("RemoveToolboxComponents - FAILED Remove: {0}", filePath);
            }

            foreach (string path in directorysToDelete)
            {
                if (ControllerFiles.DeleteFolder(path, false) == 0)
                    session.Log("RemoveToolboxComponents - Removed: {0}", path);
                else
                    session.Log("RemoveToolboxComponents - FAILED Remove: {0}", path);
            }

            return ActionResult.Success;
        }

        #endregion

        #region RemoveOldGradeX

        /// <summary>
        /// Deletes the GX folder under ProgramFiles through ControllerFiles.DeleteFolder and logs
        /// whether the helper returned 0; the action always reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveOldGradeX(Session session)
        {
            var GXPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\" +
                         "Tech Tool\\Tech Tool\\GX";

            if (ControllerFiles.DeleteFolder(GXPath, true) == 0)
                session.Log("RemoveOldGradeX - Removed: {0}", GXPath);
            else
                session.Log("RemoveOldGradeX - FAILED Remove: {0}", GXPath);

            return ActionResult.Success;
        }

        #endregion

        #region ProcessStarter

        /// <summary>
        /// Runs FILENAME from the folder in FILEPATH with the ARGS text through
        /// StartProcess.RunProcess, which takes the file name and folder separately, unlike
        /// RunProcess.StartProcess. It returns Failure unless that call returns 0.
        /// </summary>
        [CustomAction]
        public static ActionResult ProcessStarter(Session session)
        {
            var returnValue = 1; // Non-zero are true

            var filePath = string.Empty;
            try
            {
                // String containing the filepath e.g. C:\Program Files (x86)\Torronix Information Technology\Waf\
                filePath = session.CustomActionData["FILEPATH"];
            }
            catch (KeyNotFoundException ex)
            {
                // A missing FILEPATH leaves the folder as an empty string and the run is still
                // attempted.
                session.Log("No file path was set: " + ex);
            }

            string arguments;
            try
            {
                // String containing the arguments e.g. ARGS="SystemInfo.xml  "C:\Program Files (x86)\Torronix Information Technology\Waf" ProductInformation_SystemInfo.Waf.xml"
                arguments = session.CustomActionData["ARGS"];
            }
            catch (KeyNotFoundException ex)
            {
                session.Log("No Arguments was set: " + ex);
                // A missing ARGS key is passed on as null rather than an empty string.
                arguments = null;
            }

            try
            {
                // String containing the file to run e.g. TestARG.exe"
                var fileName = session.CustomActionData["FILENAME"];

                session.Log("Trying to run " + fileName + ", with command: " + arguments);

                returnValue = StartProcess.RunProcess(fileName, filePath, arguments);

                session.Log(fileName + " returned: " + returnValue);
            }
            catch (Exception ex)
            {
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            // An exception from the run leaves returnValue at 1, so it also ends in Failure.
            if (returnValue != 0) return ActionResult.Failure;
            return ActionResult.Success;
        }

        #endregion

        #region StopClupService

        /// <summary>
        /// Stops the service named by the CLUPSERVICENAME session property, so this must run as an
        /// immediate action; a failure is logged and the action still reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult StopClupService(Session session)
        {
            try
            {
                var serviceName = session["CLUPSERVICENAME"];

                session.Log($"Trying to Stop the service {serviceName}");
                ControllerServices.StopService(serviceName);
                session.Log($"{serviceName} was successfully stopped.");

            }
            catch (Exception ex)
            {
                var declaringType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != null)
                    session.Log($"Running: {declaringType.Name}.{MethodBase.GetCurrentMethod().Name}" + ex);
            }

            return ActionResult.Success;
        }

        #endregion

        #region CLUPReturnCode

        /// <summary>
        /// Turns an exit code from CLUPRegistration.exe into text for the log, used by every
        /// registration action in this class.
        /// </summary>
        public static string CLUPReturnCode(int code)
        {
            switch (code)
            {
                case 0:
                    return "Success";
                case 1:
                    return "Unknown Error";
                case 2:
                    return "Multiple Argument Occurrence Error";
                case 1000:
                    return "Track Already Registered Error";
                case 1001:
                    return "Track Not Registered Error";
                case 1002:
                    return "Assembly Not Found Error";
                case 1003:
                    return "Agent Busy Error";
                default:
                    // Codes not listed above are shown as their number, so 5 is logged as "5".
                    return code.ToString();
            }
        }

        #endregion

        #region KillProcess

        [CustomAction]
        public static ActionResult KillProcess(Session session)
        {
            // The property is split on commas and each name is trimmed before use, so "a.exe,
            // b.exe" kills "a.exe" and "b.exe"; the log line shows the untrimmed name.
            foreach (var process in session["KILLPROCESSLIST"].Split(','))
            { 
                try
                {
                    session.Log("Killing process: " + process);
                    ProcessManagement.KillProcess(process.Trim());
                }
                catch (Exception ex)
                {
                    session.Log($"Failed: KillProcess{process}: {ex.Message}");
                    // The first name that throws ends the loop and fails the action, so later
                    // names in the list are not processed.
                    return ActionResult.Failure;
                }
            }
            return ActionResult.Success;
        }

        #endregion


        #region RegisterSumatraPDF

        /// <summary>
        /// RegisterSumatraPDF
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult RegisterSumatraPDF(Session session)
        {
            // The "Action" value selects the work: "Reg" registers the PDF reader, "UnReg"
            // unregisters it, and any other value changes nothing. Any exception from Run makes
            // the action fail.
            var action = session.CustomActionData["Action"];
            try
            {
                Run(action);
            }
            catch (Exception ex)
            {
                // Any value other than "Reg" gets the unregister wording, even one that Run
                // ignores.
                if (action == "Reg")
                {
                    session.Log($"Failed: Register Sumatra as default PDF reader failed: {ex.Message}");
                }
                else
                {
                    session.Log($"Failed: Unregister Sumatra as default PDF reader failed: {ex.Message}");
                }

                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        #endregion

        #region DeleteUserConfig
        /// <summary>
        /// Impact config files on user level breaks after update of the IE ActiveX control.
        /// This rutin is added to clear the config files on user level after an ActiveX update has been installed.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult DeleteUserConfig(Session session)
        {
            // Each subkey of HKEY_USERS is tried in turn; subkeys without the Shell Folders value
            // give null and are skipped by the IsNullOrEmpty check below.
            foreach (var strSid in Registry.Users.GetSubKeyNames())
            {
                //Read the Windows local AppData Path to the config for the user
                var localAppDataPath = string.Empty;
                try
                {
                    // The <SID> marker is replaced with the current subkey name to build a
                    // per-user Shell Folders path.
                    localAppDataPath = Registry.GetValue(@"HKEY_USERS\<SID>\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders".Replace("<SID>", strSid), "Local AppData", null) as string;

                    // Only the first folder that matches the name pattern is cleared. When none
                    // matches, FirstOrDefault gives null, Clear throws, and the empty catch skips
                    // to the next user without a log line.
                    if (!string.IsNullOrEmpty(localAppDataPath))
                    {
                        //Get the folder where the impact config are located
                        var dir = new DirectoryInfo(localAppDataPath + @"\Torronix_Information_Technol").GetDirectories("TorronixIt.Baf.Core.Ui.exe_*.").FirstOrDefault();

                        //Clear the folder
                        dir.Clear();

                        session.Log($"Deleted the user configs in the folder {dir.FullName}");

                    }
                }
                catch
                {
                    //If he file cant be deleted the folder is locked and we cant do anything to remove it.
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Extension for Cleaning a folder
        /// </summary>
        /// <param name="directory"></param>
        public static void Clear(this DirectoryInfo directory)
        {
            // Deletes the top-level files and then each subfolder with all its contents, leaving
            // the directory itself in place and empty.
            foreach (var file in directory.GetFiles()) file.Delete();
            foreach (var subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
        }
        #endregion

        #region RegisterDefaultPDF
        /// <summary>
        /// Decides from the default value of the .pdf key: a missing key or empty value with "Reg"
        /// adds the registration, and a value equal to the one AddDefaultPDFReader writes, with
        /// "UnReg", removes it. Any other existing reader is left untouched in both cases.
        /// </summary>
        private static void Run(string action)
        {
            var key = Registry.ClassesRoot.OpenSubKey(PdfExtension);
            if (key != null)
            {
                // The empty name reads the key's default value, which is where the associated
                // program identifier is stored.
                var pdfProgram = (string)key.GetValue("");
                if (string.IsNullOrEmpty(pdfProgram))
                {
                    if (action == "Reg")
                        AddDefaultPDFReader();
                }
                else
                {
                    // Removing only when the value matches keeps an unregister from clearing an
                    // association set by another program.
                    if (pdfProgram == "SumatraPDF" && action == "UnReg")
                        RemoveDefaultPDFReader();
                }
            }
            else
            {
                if (action == "Reg")
                    AddDefaultPDFReader();
            }
        }

        /// <summary>
        /// Returns the 32-bit Program Files folder both for a 64-bit process (pointer size 8) and
        /// for a 32-bit process under WOW64, where PROCESSOR_ARCHITEW6432 is set; only on 32-bit
        /// Windows does it return ProgramFiles.
        /// </summary>
        private static string ProgramFilesx86()
        {
            if (8 == IntPtr.Size
                || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Creates the .pdf key if needed and sets its default value and the default value of its
        /// OpenWithProgids subkey to the same program identifier that Run checks for.
        /// </summary>
        private static void AddDefaultPDFReader()
        {
            //HKCR/.pdf/(Default) => SumatraPDF
            using (var classesRootKey = Registry.ClassesRoot)
            {
                var pdfKey = classesRootKey.CreateSubKey(PdfExtension);
                //set value
                pdfKey.SetValue("", "SumatraPDF", RegistryValueKind.String);

                var open = pdfKey.CreateSubKey("OpenWithProgids");
                open.SetValue("", "SumatraPDF", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Called by Run only after it has read the expected value from the .pdf key, so the
        /// DeleteValue("") below, which throws on a missing value, has a value to remove.
        /// </summary>
        private static void RemoveDefaultPDFReader()
        {
            using (var classesRootKey = Registry.ClassesRoot)
            {
                // Removes only the values AddDefaultPDFReader set, leaving the rest of the .pdf key.
                var pdfKey = classesRootKey.OpenSubKey(PdfExtension, true);
                pdfKey.DeleteValue("");
                // The null-conditional call and throwOnMissingValue false let this step pass when
                // the OpenWithProgids subkey or its default value is missing.
                pdfKey.OpenSubKey("OpenWithProgids", true)?.DeleteValue("", false);
            }
        }
        #endregion


        #region UnpackData

        /// <summary>
        /// Hands the DECRYPTFILELIST text and the session to DecodeEncryptedFile.Execute; any
        /// exception is logged and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult UnpackData(Session session)
        {
            try
            {
                var fileList = session.CustomActionData["DECRYPTFILELIST"];
                session.Log("FileList = " + fileList);
                session.Log("Trying to run UnpackData");
                DecodeEncryptedFile.Execute(fileList, session);
                session.Log("UnpackData OK");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("UnpackData - FAILED: " + ex);
                return ActionResult.Failure;
            }

        }
        #endregion
        #region CleanupInstallation

        /// <summary>
        /// Hands the REMOVEFILELIST text and the session to CleanupTTInstallation.Execute; any
        /// exception is logged and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult CleanupInstallation(Session session)
        {
            try
            {
                var fileList = session.CustomActionData["REMOVEFILELIST"];
                session.Log("FileList = " + fileList);
                session.Log("Trying to run CleanupInstallation");
                CleanupTTInstallation.Execute(fileList, session);
                session.Log("CleanupInstallation OK");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("CleanupInstallation - FAILED: " + ex);
                return ActionResult.Failure;
            }

        }
        #endregion

        #region RunBackUpFiles

        /// <summary>
        /// Reads FILESTOBEBACKEDUP as a session property rather than from CustomActionData, so it
        /// must run as an immediate action; BackupFiles.Execute gets the list and the session, and
        /// any exception returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RunBackUpFiles(Session session)
        {
            try
            {
                var fileList = session["FILESTOBEBACKEDUP"];
                session.Log("FileList = " + fileList);
                session.Log("Trying to run BackupFiles");
                BackupFiles.Execute(fileList, session);
                session.Log("BackupFiles OK");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("BackupFiles - FAILED: " + ex);
                return ActionResult.Failure;
            }

        }
        #endregion

        #region RunRestoreFiles

        /// <summary>
        /// Reads the same DECRYPTFILELIST key as UnpackData and passes it to RestoreFiles.Execute;
        /// any exception is logged and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RunRestoreFiles(Session session)
        {
            try
            {
                var fileList = session.CustomActionData["DECRYPTFILELIST"];
                session.Log("FileList = " + fileList);
                session.Log("Trying to run BackupFiles");
                RestoreFiles.Execute(fileList, session);
                session.Log("RestoreFiles OK");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("RestoreFiles - FAILED: " + ex);
                return ActionResult.Failure;
            }

        }

        #endregion
        #region RemoveAutoStart

        /// <summary>
        /// Splits AUTOSTARTLIST on commas without trimming, so "A, B" passes "A" and " B" to
        /// RemoveAutoStartFromRegistry.RemoveAutoStart; any exception returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveAutoStart(Session session)
        {
            try
            {
                var autoStartList = session.CustomActionData["AUTOSTARTLIST"];
                session.Log("AutoStartList = " + autoStartList);
                session.Log("Trying to run RemoveAutoStart");
                RemoveAutoStartFromRegistry.RemoveAutoStart(autoStartList.Split(',').ToList());
                session.Log("RemoveAutoStart OK");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("RemoveAutoStart - FAILED: " + ex);
                return ActionResult.Failure;
            }

        }
        #endregion

    }
}
