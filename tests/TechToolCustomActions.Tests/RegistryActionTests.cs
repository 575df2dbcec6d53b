/*
 * Runs the custom actions that touch the registry, the certificate stores and encrypted files, and
 * checks each one against the machine's real keys and stores. Because other programs share these,
 * each test first notes what exists, through Installer.FirstMissingKey or a saved value, and its
 * finally block puts back or removes only what the test changed. Several tests run an action again
 * on one Session with new CustomActionData to check the reverse step or a failure path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = TechToolCustomActions.TechToolCustomActions;

namespace TechToolCustomActions.Tests
{
    public class RegistryActionTests
    {
        private const string Serial = "401AC46421B31321030EBBE4121AC51D";

        /// <summary>
        /// The store's serial is uppercased before comparing, so a certificate reported in
        /// lower-case hex still matches the upper-case constant.
        /// </summary>
        private static bool InRoot(StoreLocation location)
        {
            var store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.ReadOnly);
            var found = store.Certificates.Cast<X509Certificate2>().Any(c => c.SerialNumber.ToUpperInvariant() == Serial);
            store.Close();
            return found;
        }

        private static void RemoveFromRoot(StoreLocation location)
        {
            var store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.ReadWrite);
            // ToList collects every match before any Remove, so all copies with this serial go,
            // not just the first.
            foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(c => c.SerialNumber.ToUpperInvariant() == Serial).ToList())
                store.Remove(certificate);
            store.Close();
        }

        [Fact]
        public void InstallCertificateAddsTheRootCertificateToBothStores()
        {
            var inMachine = InRoot(StoreLocation.LocalMachine);
            var inUser = InRoot(StoreLocation.CurrentUser);
            try
            {
                // Clearing the user's Root store first means the later check on CurrentUser can
                // pass only if the action adds the certificate there.
                RemoveFromRoot(StoreLocation.CurrentUser);
                var installer = new Installer();

                Assert.Equal(ActionResult.Success, Actions.InstallCertificate(installer.Session));
                Assert.True(InRoot(StoreLocation.LocalMachine));
                Assert.True(InRoot(StoreLocation.CurrentUser));
                Assert.Contains("VeriSign Certificate installed successfully", installer.Log.ToString());
                var extracted = installer.Log.ToString().Split('\n').Single(l => l.StartsWith("Certificate extracted in -  "));
                // "Certificate extracted in -  " is 28 characters, so Substring(28) leaves the
                // path, and its backslashes become '/' for this platform. Directory.Delete without
                // recursion succeeds only if the folder is already empty.
                Directory.Delete(Path.GetDirectoryName(extracted.Substring(28).Trim().Replace('\\', '/')));
                installer.Dispose();
            }
            finally
            {
                if (!inMachine)
                    RemoveFromRoot(StoreLocation.LocalMachine);
                if (!inUser)
                    RemoveFromRoot(StoreLocation.CurrentUser);
            }
        }

        [Fact]
        public void UpdateRegistryWritesAValueAndRemoveRegistryDeletesTheKey()
        {
            var key = @"Software\tttest-" + Path.GetRandomFileName();
            // The constructor sets CustomActionData; with REG_DWORD the test expects 8080 back as
            // an int, not as a string.
            using (var installer = new Installer("REGUPBKEY=HKCU;REGUPSKEY=" + key + @"\Sub;REGUPNAME=Port;REGUPVALUE=8080;REGUPVALUEK=REG_DWORD"))
            {
                try
                {
                    Assert.Equal(ActionResult.Success, Actions.UpdateRegistry(installer.Session));
                    Assert.Equal(8080, Registry.CurrentUser.OpenSubKey(key + @"\Sub").GetValue("Port"));

                    // RemoveRegistry gets the parent key, so the Sub key made above goes with it.
                    installer.Session["CustomActionData"] = "REGUPBKEY=HKCU;REGUPSKEY=" + key;
                    Assert.Equal(ActionResult.Success, Actions.RemoveRegistry(installer.Session));
                    Assert.Null(Registry.CurrentUser.OpenSubKey(key));
                    Assert.Contains(@"Return code from RemoveRegistry: Removed: HKCU\" + key, installer.Log.ToString());

                    // An unknown base key name is expected to be logged; the result of this call
                    // is not checked.
                    installer.Session["CustomActionData"] = "REGUPBKEY=HKXX;REGUPSKEY=" + key + ";REGUPNAME=a;REGUPVALUE=b;REGUPVALUEK=REG_SZ";
                    Actions.UpdateRegistry(installer.Session);
                    Assert.Contains("Return code from RegistryUpdate: Invalid base key.", installer.Log.ToString());
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
                }
            }
        }

        [Fact]
        public void RemoveAutoStartDeletesTheListedRunValues()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // If Run already exists this is null and only the two values are removed afterwards;
            // otherwise the first missing key on the path is deleted with everything under it.
            var missingKey = Installer.FirstMissingKey(Registry.LocalMachine, run);
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + run, "tttest-a", "a.exe");
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + run, "tttest-b", "b.exe");
                // The list names one real value and one absent one; the test expects the absent
                // one to be skipped, tttest-b to stay and the OK line to be logged.
                var installer = new Installer("AUTOSTARTLIST=tttest-a,tttest-none");

                Assert.Equal(ActionResult.Success, Actions.RemoveAutoStart(installer.Session));
                Assert.Null(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + run, "tttest-a", null));
                Assert.Equal("b.exe", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + run, "tttest-b", null));
                Assert.Contains("RemoveAutoStart OK", installer.Log.ToString());
                installer.Dispose();
            }
            finally
            {
                // OpenSubKey with true opens Run for writing; DeleteValue with false does not
                // throw for a value the action already removed.
                using (var key = Registry.LocalMachine.OpenSubKey(run, true))
                {
                    key.DeleteValue("tttest-a", false);
                    key.DeleteValue("tttest-b", false);
                }
                if (missingKey != null)
                    Registry.LocalMachine.DeleteSubKeyTree(missingKey, false);
            }
        }

        [Fact]
        public void ImpactCompabilityFixFollowsTheInternetExplorerVersion()
        {
            const string ie = @"SOFTWARE\Microsoft\Internet Explorer";
            var missingKey = Installer.FirstMissingKey(Registry.LocalMachine, ie);
            try
            {
                // A version starting with 11 is expected to give 11000 for both program names;
                // 7.0.5730.13, set below, is expected to make the action fail.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ie, "Version", "11.0.9600.19036");
                var installer = new Installer("UNINSTALL=FALSE");

                Assert.Equal(ActionResult.Success, Actions.ImpactCompabilityFix(installer.Session));
                var emulation = @"HKEY_LOCAL_MACHINE\" + ie + @"\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
                Assert.Equal(11000, Registry.GetValue(emulation, "TorronixIt.Baf.Core.Ui.exe", null));
                Assert.Equal(11000, Registry.GetValue(emulation, "TorronixIt.Waf.Core.Ui.exe", null));

                installer.Session["CustomActionData"] = "UNINSTALL=TRUE";
                Assert.Equal(ActionResult.Success, Actions.ImpactCompabilityFix(installer.Session));
                Assert.Null(Registry.GetValue(emulation, "TorronixIt.Baf.Core.Ui.exe", null));

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ie, "Version", "7.0.5730.13");
                Assert.Equal(ActionResult.Failure, Actions.ImpactCompabilityFix(installer.Session));
                installer.Dispose();
            }
            finally
            {
                if (missingKey != null)
                    Registry.LocalMachine.DeleteSubKeyTree(missingKey, false);
            }
        }

        [Fact]
        public void RegisterSumatraPDFSetsAndRemovesThePdfHandler()
        {
            // The test needs a machine with no .pdf key, because its finally block deletes that
            // whole key.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".pdf"));
            try
            {
                var installer = new Installer("Action=Reg");
                Assert.Equal(ActionResult.Success, Actions.RegisterSumatraPDF(installer.Session));
                // The default values of .pdf and of its OpenWithProgids subkey both name the
                // handler.
                Assert.Equal("SumatraPDF", Registry.ClassesRoot.OpenSubKey(".pdf").GetValue(""));
                Assert.Equal("SumatraPDF", Registry.ClassesRoot.OpenSubKey(@".pdf\OpenWithProgids").GetValue(""));

                // Another application's value in the .pdf key stays when SumatraPDF is unregistered.
                Registry.ClassesRoot.CreateSubKey(".pdf").SetValue("Content Type", "application/pdf");
                installer.Session["CustomActionData"] = "Action=UnReg";
                Assert.Equal(ActionResult.Success, Actions.RegisterSumatraPDF(installer.Session));
                // After UnReg the default values are gone but both keys stay, since OpenSubKey
                // must not return null here.
                Assert.Null(Registry.ClassesRoot.OpenSubKey(".pdf").GetValue(""));
                Assert.Null(Registry.ClassesRoot.OpenSubKey(@".pdf\OpenWithProgids").GetValue(""));
                Assert.Equal("application/pdf", Registry.ClassesRoot.OpenSubKey(".pdf").GetValue("Content Type"));
                installer.Dispose();
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(".pdf", false);
            }
        }

        [Fact]
        public void UnpackDataDecryptsWithThePasswordInTheRegistry()
        {
            const string password = "Pa55w0rd";
            var missingKey = Installer.FirstMissingKey(Registry.LocalMachine, @"Software\Torronix Information Technology");
            // The key is opened, and created if needed, before the try, and the old SysInfo value
            // is kept for the finally block.
            var key = Registry.LocalMachine.CreateSubKey(@"Software\Torronix Information Technology");
            var saved = key.GetValue("SysInfo");
            try
            {
                // The stored value is whatever Protect gives for the password; the action is
                // expected to read it and get back the plain password.
                key.SetValue("SysInfo", password.Protect());
                using (var installer = new Installer())
                {
                    var bytes = Encoding.Unicode.GetBytes(password);
                    // Key and IV are both the UTF-16 bytes of the password: 8 characters give 16
                    // bytes, a 128-bit key and a 16-byte IV, which matches the default 128-bit
                    // block.
                    var aes = new RijndaelManaged { Padding = PaddingMode.PKCS7 };
                    var plain = Encoding.UTF8.GetBytes("<configuration>secret</configuration>");
                    var cipher = aes.CreateEncryptor(bytes, bytes).TransformFinalBlock(plain, 0, plain.Length);
                    // The encrypted file is the ciphertext with four zero bytes appended, saved as
                    // app.config.enc next to the name listed below.
                    File.WriteAllBytes(installer.Folder + "/app.config.enc", cipher.Concat(new byte[4]).ToArray());
                    // The list names files without .enc; app.config has an encrypted twin, while
                    // missing.config has none and is expected only to be logged.
                    installer.Session["CustomActionData"] = "DECRYPTFILELIST=" + installer.Folder + "/app.config," + installer.Folder + "/missing.config";

                    Assert.Equal(ActionResult.Success, Actions.UnpackData(installer.Session));
                    Assert.Equal(plain, File.ReadAllBytes(installer.Folder + "/app.config"));
                    Assert.Contains("missing.config.enc isn't encoded.", installer.Log.ToString());

                    key.DeleteValue("SysInfo");
                    Assert.Equal(ActionResult.Failure, Actions.UnpackData(installer.Session));
                }
            }
            finally
            {
                // Puts back the value the machine had, or removes the test's value when there was
                // none.
                if (saved != null)
                    key.SetValue("SysInfo", saved);
                else
                    key.DeleteValue("SysInfo", false);
                key.Close();
                if (missingKey != null)
                    Registry.LocalMachine.DeleteSubKeyTree(missingKey, false);
            }
        }
    }
}
