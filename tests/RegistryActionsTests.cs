/*
 * Tests actions and helpers that read or change registry keys, together with the installer
 * properties they derive from them. Each test seeds keys under the per-test registry root with Set
 * or CreateSubKey. It then runs an action by handle "1". Finally it reads results back from the
 * registry, from MsiSession properties through MsiProperty, or from the TestSession that Use
 * installed. Some tests also pass the driver listing through CDM_SC_DRIVERS and clear it at their
 * end.
 */
using InstallerCustomActions;
using InstallerCustomActions.Citrix;
using InstallerCustomActions.CoAuthHandler;
using InstallerCustomActions.Helpers;
using InstallerCustomActions.LicenseKey;
using InstallerCustomActions.RegistryCleanup;
using InstallerCustomActions.TelmeMexFsp;
using InstallerCustomActions.Uninstall;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class RegistryActionsTests : WorkFolderTest
    {
        /// <summary>
        /// Product key used under both HKLM and HKCU. Its spelling differs in case from the one
        /// used by the cleanup tests.
        /// </summary>
        private const string Product = @"SOFTWARE\TelmeMex\Cloud Drive Mapper";
        /// <summary>
        /// COM local-server key; the CoAuth actions write ServerExecutable under it.
        /// </summary>
        private const string CoAuthServer = @"CLSID\{1fd0f480-ccf3-4596-b2de-e536e683241e}\LocalServer32";

        /// <summary>
        /// Creates the key when it is missing and writes a string value.
        /// </summary>
        private static void Set(RegistryKey hive, string key, string name, string value)
        {
            using var created = hive.CreateSubKey(key);
            created.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Returns null both when the key is missing, through the ?. operator, and when the value
        /// is absent.
        /// </summary>
        private static object? Get(RegistryKey hive, string key, string name)
        {
            using var opened = hive.OpenSubKey(key);
            return opened?.GetValue(name);
        }

        /// <summary>
        /// A fresh MsiSession on handle "1" sees the properties the actions stored.
        /// </summary>
        private static string MsiProperty(string name)
        {
            return new MsiSession("1").GetProperty(name);
        }

        [Fact]
        public void RegistryHelper_RoutesHivePrefixesAndReadsMissingKeysAsAbsent()
        {
            // The same subkey carries a different value in each hive, so each read shows which
            // hive the helper chose.
            Set(Registry.LocalMachine, @"SOFTWARE\A", "V", "machine");
            Set(Registry.CurrentUser, @"SOFTWARE\A", "V", "user");
            Set(Registry.ClassesRoot, @"CLSID\A", "V", "classes");
            var helper = new RegistryHelper();

            // A lowercase path with a doubled backslash still resolves to the HKLM value.
            Assert.Equal("machine", helper.GetValue(@"HKLM\software\\a", "v"));
            Assert.Equal("user", helper.GetValue(@"HKCU\SOFTWARE\A", "V"));
            Assert.Equal("classes", helper.GetValue(@"HKEY_CLASSES_ROOT\CLSID\A", "V"));
            // A path with no hive prefix is read from HKLM.
            Assert.Equal("machine", helper.GetValue(@"SOFTWARE\A", "V"));

            // Each read of a missing key answers false, null or empty rather than throwing.
            Assert.False(helper.KeyExists(@"HKLM\SOFTWARE\Missing"));
            Assert.Null(helper.GetValue(@"HKLM\SOFTWARE\Missing", "V"));
            Assert.Null(helper.OpenSubKey(@"HKLM\SOFTWARE\Missing", false));
            Assert.Empty(helper.GetSubKeyNames(@"HKLM\SOFTWARE\Missing"));
            Assert.Empty(helper.GetValueNames(@"HKLM\SOFTWARE\Missing"));
            Assert.False(helper.DeleteRegistryKey(@"HKLM\SOFTWARE\Missing"));
            // DeleteRegistryKey returns true only when the key existed, and the key is gone
            // afterwards.
            Assert.True(helper.DeleteRegistryKey(@"HKLM\SOFTWARE\A"));
            Assert.False(helper.KeyExists(@"HKLM\SOFTWARE\A"));
        }

        [Fact]
        public void CitrixCtxHook_AddsWebView2ToExcludedImageNamesOnlyUnderCitrix()
        {
            const string ctxHook = @"SOFTWARE\Citrix\CtxHook";
            TestSession.Use();

            // Without the parent key the action still returns 0 and creates nothing.
            Assert.Equal(0, CitrixCtxHookDetectionWebView2.Execute("1"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Citrix"));

            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Citrix");
            Assert.Equal(0, CitrixCtxHookDetectionWebView2.Execute("1"));
            Assert.Equal("msedgewebview2.exe", Get(Registry.LocalMachine, ctxHook, "ExcludedImageNames"));

            // An existing list gets the name appended after a comma. Running twice adds it only
            // once.
            Set(Registry.LocalMachine, ctxHook, "ExcludedImageNames", "explorer.exe");
            Assert.Equal(0, CitrixCtxHookDetectionWebView2.Execute("1"));
            Assert.Equal(0, CitrixCtxHookDetectionWebView2.Execute("1"));
            Assert.Equal("explorer.exe,msedgewebview2.exe", Get(Registry.LocalMachine, ctxHook, "ExcludedImageNames"));
        }

        [Fact]
        public void UninstallPreviousVersion_RunsMsiexecOnUninstallString()
        {
            // The uninstall string is a quoted braced identifier.
            Set(Registry.LocalMachine, Product, "UninstallString", "\"{0A1B2C3D}\"");
            var session = TestSession.Use();

            Assert.Equal(0, UninstallPreviousVersionHandler.Execute("1"));
            // On success the action sets PreviousCDMVersionRemoved to "1", and the product key no
            // longer exists.
            Assert.Equal("1", session.Properties["PreviousCDMVersionRemoved"]);
            Assert.Null(Registry.LocalMachine.OpenSubKey(Product));

            // With the key gone, a second run returns 1.
            Assert.Equal(1, UninstallPreviousVersionHandler.Execute("1"));
        }

        [Fact]
        public void DriverChecker_FailsSilentMsiBuildWhileDriverRuns()
        {
            // The listing contains another driver as well. Only the product driver's state counts.
            File.WriteAllText("drivers.txt", "Other KERNEL_DRIVER RUNNING\nTelmeMexFsp+2.1.7 FILE_SYSTEM_DRIVER RUNNING\n");
            Environment.SetEnvironmentVariable("CDM_SC_DRIVERS", Path.Combine(Work, "drivers.txt"));
            new MsiSession("1").SetProperty("AI_BUILD_NAME", "Build_silent_msi");

            // A running driver fails only the silent MSI build. The status is stored both as a
            // property and under the HKCU RunOnce key.
            Assert.Equal(1, TelmeMexFspDriverChecker.Execute("1"));
            Assert.Equal("Running", MsiProperty("TelmeMexFspDriverStatus"));
            Assert.Equal("Running", Get(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "TelmeMexFspDriverStatus"));

            new MsiSession("1").SetProperty("AI_BUILD_NAME", "Build_exe");
            // The exe build returns 0 even though the driver still runs.
            Assert.Equal(0, TelmeMexFspDriverChecker.Execute("1"));

            // A stopped driver returns 0 and sets the status to NotRunning.
            File.WriteAllText("drivers.txt", "TelmeMexFsp+2.1.7 FILE_SYSTEM_DRIVER STOPPED\n");
            new MsiSession("1").SetProperty("AI_BUILD_NAME", "Build_silent_msi");
            Assert.Equal(0, TelmeMexFspDriverChecker.Execute("1"));
            Assert.Equal("NotRunning", MsiProperty("TelmeMexFspDriverStatus"));
            Environment.SetEnvironmentVariable("CDM_SC_DRIVERS", null);
        }

        [Fact]
        public void GetCurrentVersion_ReadsHklmBeforeHkcu()
        {
            // HKLM's 2.1.7 wins over HKCU's 1.0.0. IamFspPath exists only in HKCU and is still
            // read into CURRENT_IAMFSP_NAME.
            Set(Registry.LocalMachine, Product, "DriverVersion", "2.1.7");
            Set(Registry.CurrentUser, Product, "DriverVersion", "1.0.0");
            Set(Registry.CurrentUser, Product, "IamFspPath", "/opt/fsp");

            Assert.Equal(0, TelmeMexFspHandler.GetCurrentVersion("1"));
            Assert.Equal("2.1.7", MsiProperty("CURRENT_IAMFSP_VERSION"));
            Assert.Equal("/opt/fsp", MsiProperty("CURRENT_IAMFSP_NAME"));
        }

        [Fact]
        public void MoveToTemp_FallsBackToHklmDriverVersion()
        {
            Set(Registry.LocalMachine, Product, "DriverVersion", "2.1.7");
            Make("App/SxS/SxS.2.1.7/TelmeMexFsp-x64.dll", file: true);
            // With CURRENT_IAMFSP_VERSION set to "0", the action moves the folder for HKLM's 2.1.7
            // instead. TelmeMexFspTemp0 is free, so it is used.
            TestSession.Use(("APPDIR", Path.Combine(Work, "App")), ("CURRENT_IAMFSP_VERSION", "0"));

            Assert.Equal(0, TelmeMexFspMoveToTemp.Execute("1"));
            Assert.True(File.Exists(Path.Combine(Work, "Temp/TelmeMexFspTemp0/SxS/SxS.2.1.7/TelmeMexFsp-x64.dll")));
        }

        [Fact]
        public void CoAuthHandler_RegistersChecksAndUnregisters()
        {
            string appDir = Make("App");
            var session = TestSession.Use(("APPDIR", appDir));

            // Without the exe in APPDIR the upgrade fails. Unregistering still returns 0 when
            // nothing is registered, and the checker returns 1.
            Assert.Equal(1, CoAuthHandlerUpgradeHandler.Execute("1"));
            File.Copy(Path.Combine(RepoRoot, "stubs", "bin", "CDM.CoAuthHandler.exe"), Path.Combine(appDir, "CDM.CoAuthHandler.exe"));
            Assert.Equal(0, CoAuthHandlerUnregisterHandler.Execute("1"));
            Assert.Equal(1, CoAuthHandlerInstallerChecker.Execute("1"));

            Assert.Equal(0, CoAuthHandlerUpgradeHandler.Execute("1"));
            Assert.Equal(0, CoAuthHandlerInstallerChecker.Execute("1"));
            // After the upgrade, the registered server path is the exe inside APPDIR.
            Assert.Equal(Path.Combine(appDir, "CDM.CoAuthHandler.exe"), Get(Registry.ClassesRoot, CoAuthServer, "ServerExecutable"));

            Assert.Equal(0, CoAuthHandlerUnregisterHandler.Execute("1"));
            // Unregistering removes the whole LocalServer32 key.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(CoAuthServer));
            Assert.Contains("INFO: CoAuthHandler unregistered successfully or was already unregistered.", session.Messages);
        }

        [Fact]
        public void OneDriveHandler_ChangesOnlyTheCoAuthHandlerBack()
        {
            const string oneDrive = @"Software\SyncEngines\Providers\OneDrive";
            // Only this exact handler id is replaced. The second run shows that any other id is
            // left unchanged.
            Set(Registry.CurrentUser, oneDrive, "Handler", "{8c990801-bfe3-4d01-a7bc-158d9ee49f6d}");
            TestSession.Use();

            Assert.Equal(0, OneDriveHandlerChangeAction.Execute("1"));
            Assert.Equal("{71DCE5D6-4B57-496B-AC21-CD5B54EB93FD}", Get(Registry.CurrentUser, oneDrive, "Handler"));

            Set(Registry.CurrentUser, oneDrive, "Handler", "{00000000-0000-0000-0000-000000000001}");
            Assert.Equal(0, OneDriveHandlerChangeAction.Execute("1"));
            Assert.Equal("{00000000-0000-0000-0000-000000000001}", Get(Registry.CurrentUser, oneDrive, "Handler"));
        }

        [Fact]
        public void GetLicenseKey_PrefersCommandLineThenHklmThenHkcu()
        {
            // With only the HKCU key and an empty LICENSEKEY, the HKCU key is used.
            Set(Registry.CurrentUser, Product, "LicenseKey", "USERKEY1");
            var properties = new MsiSession("1");
            properties.SetProperty("LICENSEKEY", "");

            Assert.Equal(0, LicenseKeyHandler.GetLicenseKey("1"));
            Assert.Equal("USERKEY1", MsiProperty("LICENSEKEY"));

            // Once HKLM has a key, it wins over HKCU.
            Set(Registry.LocalMachine, Product, "LicenseKey", "SL-0000-1111");
            properties.SetProperty("LICENSEKEY", "");
            Assert.Equal(0, LicenseKeyHandler.GetLicenseKey("1"));
            Assert.Equal("SL-0000-1111", MsiProperty("LICENSEKEY"));

            // The key taken from HKLM is classified "3" by the validation action.
            var session = TestSession.Use(("LICENSEKEY", MsiProperty("LICENSEKEY")));
            Assert.Equal(0, ValidateLicenseKeyHandler.ValidateLicenseKey("1"));
            Assert.Equal("3", session.Properties["LicenseValidationResponse"]);

            // A non-empty LICENSEKEY wins over both hives. It is emptied afterwards because the
            // property is shared.
            properties.SetProperty("LICENSEKEY", "CMDLINE1");
            Assert.Equal(0, LicenseKeyHandler.GetLicenseKey("1"));
            Assert.Equal("CMDLINE1", MsiProperty("LICENSEKEY"));
            properties.SetProperty("LICENSEKEY", "");
        }

        [Fact]
        public void CleanupHive_KeepsRootsWithAutoAuthAndADebugLogLevel()
        {
            const string product = @"Software\TelmeMex\Cloud Drive Mapper";
            // With LogLevel Debug, the HKCU product key keeps only that value and loses its other
            // values and subkeys.
            Set(Registry.CurrentUser, product, "LogLevel", "Debug");
            Set(Registry.CurrentUser, product, "Other", "x");
            Registry.CurrentUser.CreateSubKey(product + @"\Identity");
            // The HKLM key has an AutoAuth subkey, so its Setting value survives.
            Set(Registry.LocalMachine, product, "Setting", "y");
            Registry.LocalMachine.CreateSubKey(product + @"\AutoAuth");

            Assert.Equal(0, RegCleanupCloudDriveMapperV3Hive.CleanupRegistryHive("1"));
            Assert.Equal(new[] { "LogLevel" }, Registry.CurrentUser.OpenSubKey(product)!.GetValueNames());
            Assert.Empty(Registry.CurrentUser.OpenSubKey(product)!.GetSubKeyNames());
            Assert.Equal("y", Get(Registry.LocalMachine, product, "Setting"));

            // With LogLevel Info, nothing is kept and the whole vendor key under HKCU goes.
            Set(Registry.CurrentUser, product, "LogLevel", "Info");
            Assert.Equal(0, RegCleanupCloudDriveMapperV3Hive.CleanupRegistryHive("1"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\TelmeMex"));
        }

        [Fact]
        public void CleanupUserKeys_DeletesIdentityAndSessionDataAndKeysWithoutAutoAuth()
        {
            const string product = @"Software\TelmeMex\Cloud Drive Mapper";
            // Both user SIDs get the same three subkeys. Only the second also gets AutoAuth.
            foreach (var user in new[] { "S-1-5-21-1001", "S-1-5-21-1002" })
            {
                Registry.Users.CreateSubKey($@"{user}\{product}\Identity");
                Registry.Users.CreateSubKey($@"{user}\{product}\SessionData");
                Registry.Users.CreateSubKey($@"{user}\{product}\Drives");
            }

            Registry.Users.CreateSubKey($@"S-1-5-21-1002\{product}\AutoAuth");
            // A .DEFAULT entry without the product key must not make the action fail.
            Registry.Users.CreateSubKey(@".DEFAULT\Software");

            Assert.Equal(0, RegCleanupHKEYUsersAllUsersIdentitySessionKeys.CleanupRegistryKeys("1"));
            // The first SID has no AutoAuth, so its product key is deleted entirely.
            Assert.Null(Registry.Users.OpenSubKey($@"S-1-5-21-1001\{product}"));
            // The second SID keeps AutoAuth and Drives and loses Identity and SessionData. Order()
            // sorts the names before comparing.
            Assert.Equal(new[] { "AutoAuth", "Drives" }, Registry.Users.OpenSubKey($@"S-1-5-21-1002\{product}")!.GetSubKeyNames().Order());
        }
    }
}
