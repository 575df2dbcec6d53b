/*
 * Tests the service start, stop and permission actions with SERVICES_DIR pointed at this test's
 * own folder. Each service there is a file whose first line is its status and whose second line is
 * its security descriptor string. xUnit creates a new instance per test, so the constructor
 * redirects SERVICES_DIR and Dispose restores the earlier value and disposes the Installer.
 * Service writes such a file and Status reads back its first line, which is how each test sees
 * whether an action started or stopped a service.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using Actions = TechToolCustomActions.TechToolCustomActions;

namespace TechToolCustomActions.Tests
{
    /// <summary>Services are files in a SERVICES_DIR of the test's own (stubs/ServiceProcess, stubs/bin/sc).</summary>
    public sealed class ServiceActionTests : IDisposable
    {
        /// <summary>
        /// Descriptor written as every service's second line. It has a D: part followed by an S:
        /// part, which the permission test uses as the insertion point.
        /// </summary>
        private const string Sddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)";
        private readonly Installer installer = new Installer();
        /// <summary>
        /// Captured during field initialization, before the constructor overwrites the variable, so
        /// Dispose can restore it.
        /// </summary>
        private readonly string saved = Environment.GetEnvironmentVariable("SERVICES_DIR");

        public ServiceActionTests()
        {
            Environment.SetEnvironmentVariable("SERVICES_DIR", installer.Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SERVICES_DIR", saved);
            installer.Dispose();
        }

        private string Service(string name, string status)
        {
            // Line one is the status and line two the descriptor; the trailing newline ends the
            // second line.
            return installer.File(name, status + "\n" + Sddl + "\n");
        }

        private static string Status(string file)
        {
            // Only the status line is returned; the descriptor is checked separately at index 1.
            return File.ReadAllLines(file)[0];
        }

        [Fact]
        public void CLUPAgentHostIsStartedAndStopped()
        {
            // Starting from Stopped checks both directions in one test: start must make it
            // Running, and stop must return it to Stopped.
            var file = Service("TorronixIt.CLUP.Agent.Host.exe", "Stopped");

            Assert.Equal(ActionResult.Success, Actions.StartTorronixItCLUPAgentHost(installer.Session));
            Assert.Equal("Running", Status(file));
            Assert.Equal(ActionResult.Success, Actions.StopTorronixItCLUPAgentHost(installer.Session));
            Assert.Equal("Stopped", Status(file));
        }

        [Fact]
        public void ServiceControllerIsStoppedAndStarted()
        {
            var file = Service("TorronixTechToolServiceController", "Running");

            // The Kill action is judged only by the status it leaves, Stopped, the same way as a
            // stop.
            Assert.Equal(ActionResult.Success, Actions.KillTorronixItBafServiceHostServiceExe(installer.Session));
            Assert.Equal("Stopped", Status(file));
            Assert.Equal(ActionResult.Success, Actions.StartTorronixItBafServiceHostServiceExe(installer.Session));
            Assert.Equal("Running", Status(file));
        }

        [Fact]
        public void ControllServicesStartsAndStopsAndLeavesAServiceInTheAskedStateAlone()
        {
            var file = Service("Fido", "Stopped");
            // CustomActionData holds semicolon-separated KEY=value pairs. The lowercase start here
            // and the uppercase STOP below show STARTORSTOP is matched regardless of case.
            installer.Session["CustomActionData"] = "SERVICENAME=Fido;STARTORSTOP=start";
            Assert.Equal(ActionResult.Success, Actions.ControllServices(installer.Session));
            Assert.Equal("Running", Status(file));

            var untouched = new DateTime(2020, 1, 1);
            // Backdating the file's write time lets the test prove that a second start on a
            // service already Running does not rewrite the file.
            File.SetLastWriteTime(file, untouched);
            Assert.Equal(ActionResult.Success, Actions.ControllServices(installer.Session));
            Assert.Equal(untouched, File.GetLastWriteTime(file));

            installer.Session["CustomActionData"] = "SERVICENAME=Fido;STARTORSTOP=STOP";
            Assert.Equal(ActionResult.Success, Actions.ControllServices(installer.Session));
            Assert.Equal("Stopped", Status(file));

            // A service name with no file still returns Success; the absence shows only in the
            // log.
            installer.Session["CustomActionData"] = "SERVICENAME=Missing;STARTORSTOP=STOP";
            Assert.Equal(ActionResult.Success, Actions.ControllServices(installer.Session));
            Assert.Contains("was not found", installer.Log.ToString());
        }

        [Fact]
        public void StopClupServiceStopsTheNamedService()
        {
            var file = Service("TorronixIt.CLUP.Agent.Host.exe", "Running");
            // The service name comes from the CLUPSERVICENAME property, not from CustomActionData.
            installer.Session["CLUPSERVICENAME"] = "TorronixIt.CLUP.Agent.Host.exe";

            Assert.Equal(ActionResult.Success, Actions.StopClupService(installer.Session));
            Assert.Equal("Stopped", Status(file));
        }

        [Fact]
        public void ServicePermissionInjectorAddsEveryoneBeforeTheSaclOnce()
        {
            // The first service in the list, TorronixTechToolServiceController, is missing.
            var clup = Service("TorronixIt.CLUP.Agent.Host.exe", "Running");
            var fido = Service("TorronixIt.Fido.Agent.Service.exe", "Stopped");

            // The action returns Success even though one listed service has no file, and the
            // running service's status line is left as it was.
            Assert.Equal(ActionResult.Success, Actions.ServicePermissionInjector(installer.Session));
            // The expected descriptor is the original with the entry (A;;RPWPCR;;;WD) inserted
            // directly before the S: part.
            var injected = Sddl.Replace("S:", "(A;;RPWPCR;;;WD)S:");
            Assert.Equal(injected, File.ReadAllLines(clup)[1]);
            Assert.Equal(injected, File.ReadAllLines(fido)[1]);
            Assert.Equal("Running", Status(clup));

            // Running the injector again must not add a second copy; the already-present case is
            // reported in the log instead.
            Actions.ServicePermissionInjector(installer.Session);
            Assert.Equal(injected, File.ReadAllLines(clup)[1]);
            Assert.Contains("TorronixIt.Fido.Agent.Service.exe - Permission Already present", installer.Log.ToString());
        }
    }
}
