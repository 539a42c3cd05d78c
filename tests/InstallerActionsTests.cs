/*
 * Tests installer custom actions end to end through their handle-based entry points, which are
 * called with "1". Before each call, a test puts properties in place in one of two ways.
 * TestSession.Use installs an in-memory session, or SetMsiProperties writes into the session that
 * MsiSession keeps for that handle. Folders and files are built under the per-test Work folder
 * with Make. Each test then checks the returned code (0 or 1), session properties, logged messages
 * and what is left on disk. Driver tests also point the CDM_SC_DRIVERS variable at a driver
 * listing file and clear it afterwards.
 */
using InstallerCustomActions;
using InstallerCustomActions.Actions;
using InstallerCustomActions.AppData;
using InstallerCustomActions.CDMV2;
using InstallerCustomActions.Helpers;
using InstallerCustomActions.LicenseKey;
using InstallerCustomActions.Logging;
using InstallerCustomActions.TelmeMexFsp;
using Xunit;

namespace Tests
{
    public class InstallerActionsTests : WorkFolderTest
    {
        /// <summary>
        /// File name of the driver DLL that every SxS.&lt;version&gt; folder in these tests holds
        /// or lacks.
        /// </summary>
        private const string Dll = "TelmeMexFsp-x64.dll";

        // Sets properties of the one session that the msi.dll stand-in keeps.
        private static void SetMsiProperties(params (string Name, string Value)[] properties)
        {
            var session = new MsiSession("1");
            // Properties written here outlive the call and the test. Tests that write shared ones
            // set them back to empty at their end.
            foreach (var (name, value) in properties)
            {
                session.SetProperty(name, value);
            }
        }

        [Fact]
        public void GenerateSxsFolderName_SetsPathFromAppDirAndDriverVersion()
        {
            // With APPDIR and DriverVersion 2.1.7, the expected path is APPDIR without its
            // trailing backslash, one separator, SxS\SxS.2.1.7, a dot and 14 digits. The unescaped
            // dot in the pattern accepts any single separator character.
            var session = TestSession.Use(("APPDIR", @"C:\Program Files\TelmeMex\Cloud Drive Mapper\"), ("DriverVersion", "2.1.7"));

            Assert.Equal(0, GenerateSxsFolderName.Execute("1"));
            Assert.Matches(@"^C:\\Program Files\\TelmeMex\\Cloud Drive Mapper.SxS.SxS\.2\.1\.7\.\d{14}$", session.Properties["IAMFSPSXSPATH"]);

            // Without DriverVersion the action returns 1 and leaves IAMFSPSXSPATH unset.
            session = TestSession.Use(("APPDIR", @"C:\App"));
            Assert.Equal(1, GenerateSxsFolderName.Execute("1"));
            Assert.False(session.Properties.ContainsKey("IAMFSPSXSPATH"));
        }

        [Fact]
        public void CleanUpProgramFilesDir_DeletesAppDirAndEmptyVendorFolder()
        {
            // Paths mix both separators. On this platform only the forward slash splits folders in
            // Make, so a backslash-joined name is one folder under Work.
            string appDir = Make(@"C:\Program Files\TelmeMex\Cloud Drive Mapper");
            Make(@"C:\Program Files\TelmeMex\Cloud Drive Mapper/SxS/SxS.1");
            Make(@"C:\Program Files\TelmeMex\Cloud Drive Mapper/DriverDev");
            string vendor = Make(@"C:\/Program Files/TelmeMex");
            TestSession.Use(("APPDIR", @"C:\Program Files\TelmeMex\Cloud Drive Mapper"));

            Assert.Equal(0, CleanUpProgramFilesDir.Execute("1"));
            Assert.False(Directory.Exists(appDir));
            Assert.False(Directory.Exists(vendor));

            // Outside the vendor's layout, the folder above APPDIR is not the vendor's and stays.
            Make(@"D:\Data\Projects\CDM");
            // A file beside the app folder, which outlives the action only if the parent of a
            // non-vendor APPDIR is left alone.
            string projects = Make(@"D:\/Data/Projects/report.docx", file: true);
            TestSession.Use(("APPDIR", @"D:\Data\Projects\CDM"));
            Assert.Equal(0, CleanUpProgramFilesDir.Execute("1"));
            Assert.True(File.Exists(projects));
        }

        /// <summary>
        /// Hides DeleteDirectory with new and lists IFileSystemHelper again, so calls made through
        /// the interface reach this throwing version.
        /// </summary>
        private class FailingDeleteFileSystemHelper : FileSystemHelper, IFileSystemHelper
        {
            public new void DeleteDirectory(string path, bool recursive = true)
            {
                throw new IOException("access denied");
            }
        }

        [Fact]
        public void CleanUpProgramFilesDir_FallsBackToCmdRmdirWhenDeleteFails()
        {
            string appDir = Make("App/SxS");
            var session = new TestSession();

            // The throwing helper forces the action onto its cmd.exe path. The passing test reads
            // that path from the INFO message.
            var action = new CleanUpProgramFilesDir(new FailingDeleteFileSystemHelper(), new ProcessExecutor());

            // ExecuteInternal is given the session, the app folder and its parent directly, so no
            // property lookup is involved.
            Assert.Equal(0, action.ExecuteInternal(session, Path.Combine(Work, "App"), Work));
            Assert.False(Directory.Exists(appDir));
            Assert.Contains(session.Messages, m => m.StartsWith("INFO: Successfully deleted folder using cmd.exe"));
        }

        [Fact]
        public void CleanUpWebView2Binaries_EndsCloudDriveMapperAndDeletesWebView2Folder()
        {
            string webView2 = Make("App/WebView2/EBWebView");
            // A copy of sleep named CloudDriveMapper gives the action a running process of that
            // name. It would sleep 60 seconds, so a 5-second WaitForExit proves the action ended
            // it.
            File.Copy("/bin/sleep", Path.Combine(Work, "CloudDriveMapper"));
            using var cloudDriveMapper = System.Diagnostics.Process.Start(Path.Combine(Work, "CloudDriveMapper"), "60");
            TestSession.Use(("APPDIR", Path.Combine(Work, "App")));

            Assert.Equal(0, CleanUpWebView2Binaries.Execute("1"));
            Assert.True(cloudDriveMapper.WaitForExit(5000));
            Assert.False(Directory.Exists(webView2));
            // Only the WebView2 folder goes; the app folder itself must remain.
            Assert.True(Directory.Exists(Path.Combine(Work, "App")));
        }

        [Fact]
        public void AppDataCleanups_RemoveProductFoldersAndVendorFolderOnlyWhenEmpty()
        {
            // Both cleanup actions must give the same result. Each pass rebuilds the layout,
            // because the pass before deleted parts of it.
            foreach (var execute in new Func<string, int>[] { ForceCleanAppData.Execute, UserAppDataCleanup.Execute })
            {
                // In the first profile the vendor folder holds only the two product folders. It is
                // empty once they go, so it is removed too.
                string alice = Make(@"C:\Users/alice/AppData\Local\TelmeMex");
                Make(@"C:\Users/alice/AppData\Local\TelmeMex\Cloud Drive Mapper");
                Make(@"C:\Users/alice/AppData\Local\TelmeMex\CloudDriveMapper-v3");
                // The second profile's vendor folder also holds another product. It must survive
                // while only its product folder is removed.
                string bob = Make(@"C:\Users/bob/AppData\Local\TelmeMex/OtherProduct");
                string bobProduct = Make(@"C:\Users/bob/AppData\Local\TelmeMex\Cloud Drive Mapper");
                // The Public profile's product folder is expected to stay.
                string publicProduct = Make(@"C:\Users/Public/AppData\Local\TelmeMex\Cloud Drive Mapper");
                TestSession.Use();

                Assert.Equal(0, execute("1"));
                Assert.False(Directory.Exists(alice));
                Assert.False(Directory.Exists(bobProduct));
                Assert.True(Directory.Exists(bob));
                Assert.True(Directory.Exists(publicProduct));
            }
        }

        [Fact]
        public void DriverCleanup_MovesRunningDriversSxSFolderBackUnregistersAndReturnsIt()
        {
            // The listing reports the driver at version 2.1.7 as running. The version after '+'
            // picks the SxS.2.1.7 folder searched below.
            File.WriteAllText("drivers.txt", "TelmeMexFsp+2.1.7 FILE_SYSTEM_DRIVER RUNNING\n");
            Environment.SetEnvironmentVariable("CDM_SC_DRIVERS", Path.Combine(Work, "drivers.txt"));
            string install = Make("Install");
            // CustomActionData carries the install folder for the handle-based overload used at
            // 134.
            SetMsiProperties(("CustomActionData", install));

            // A user's own temp folder is not searched: its DLL would be loaded elevated.
            string userDll = Make($@"C:\Users/alice/AppData\Local\Temp/TelmeMexFspTemp0/SxS\SxS.2.1.7/{Dll}", file: true);
            // Calling the overload that takes a session directly lets the test read the logged
            // messages.
            var session = new TestSession();
            Assert.Equal(0, TelmeMexFspDriverCleanupHandler.CleanupFirstTimeInstalls(session, install, new ProcessExecutor(), new FileSystemWrapper()));
            Assert.Contains("INFO: No matching SxS folder with DLL found for version 2.1.7. Exiting.", session.Messages);
            Assert.True(File.Exists(userDll));

            // Temp is relative, and Work is the current directory, so this folder is found by the
            // search, unlike the one under a user profile.
            string dll = Make($@"Temp/TelmeMexFspTemp0/SxS\SxS.2.1.7/{Dll}", file: true);
            Assert.Equal(0, TelmeMexFspDriverCleanupHandler.CleanupFirstTimeInstalls("1"));
            // After the handle-based run the DLL is still in place, which lets the second run
            // below find it again.
            Assert.True(File.Exists(dll));

            session = new TestSession();
            Assert.Equal(0, TelmeMexFspDriverCleanupHandler.CleanupFirstTimeInstalls(session, install, new ProcessExecutor(), new FileSystemWrapper()));
            Assert.Contains(@"INFO: Found TelmeMexFsp Driver Pack at location: Temp/TelmeMexFspTemp0/SxS\SxS.2.1.7", session.Messages);
            Assert.Contains("INFO: DLL unregistered successfully.", session.Messages);
            // The variable is process-wide, so it is cleared for the tests that follow.
            Environment.SetEnvironmentVariable("CDM_SC_DRIVERS", null);
        }

        [Fact]
        public void MoveToTemp_UnregistersAndMovesFoldersToNextFreeTempFolder()
        {
            Make($"App/SxS/SxS.2.1.7/{Dll}", file: true);
            Make("App/Drivers");
            // TelmeMexFspTemp0 already exists, so the action moves into the next free index,
            // TelmeMexFspTemp1.
            Make("Temp/TelmeMexFspTemp0");
            TestSession.Use(("APPDIR", Path.Combine(Work, "App")), ("CURRENT_IAMFSP_VERSION", "2.1.7"));

            Assert.Equal(0, TelmeMexFspMoveToTemp.Execute("1"));
            Assert.True(File.Exists(Path.Combine(Work, $"Temp/TelmeMexFspTemp1/SxS/SxS.2.1.7/{Dll}")));
            Assert.True(Directory.Exists(Path.Combine(Work, "Temp/TelmeMexFspTemp1/Drivers")));
            // The SxS folder is moved, not copied: it no longer exists under App.
            Assert.False(Directory.Exists(Path.Combine(Work, "App/SxS")));

            // Second run: the version folder exists but holds no DLL, so the action returns 1
            // after its fallbacks.
            Make("App/SxS/SxS.2.1.7");
            var session = TestSession.Use(("APPDIR", Path.Combine(Work, "App")), ("CURRENT_IAMFSP_VERSION", "2.1.7"));
            Assert.Equal(1, TelmeMexFspMoveToTemp.Execute("1"));
            Assert.Contains(session.Messages, m => m.StartsWith("ERROR: DLL not found after fallbacks"));
        }

        [Fact]
        public void UnregisterSxSDllsUpgrade_UnregistersCurrentVersionsDll()
        {
            Make($"Current/SxS/SxS.2.1.7/{Dll}", file: true);
            SetMsiProperties(("CURRENT_INSTALL_PATH", Path.Combine(Work, "Current")), ("CURRENT_IAMFSP_VERSION", "2.1.7"));

            // Version 2.1.7 has its DLL under CURRENT_INSTALL_PATH and returns 0. Version 9.9.9
            // has no folder there and returns 1.
            Assert.Equal(0, TelmeMexFspUnregisterSxSDLLSUpgradeHandler.UnregisterSxSDLLSUpgrade("1"));
            SetMsiProperties(("CURRENT_IAMFSP_VERSION", "9.9.9"));
            Assert.Equal(1, TelmeMexFspUnregisterSxSDLLSUpgradeHandler.UnregisterSxSDLLSUpgrade("1"));
            // Clears the shared install path so later tests do not pick it up.
            SetMsiProperties(("CURRENT_INSTALL_PATH", ""));
        }

        [Fact]
        public void CheckV2UnsupportedVersions_FailsOnlyWhenAVersionIsDetected()
        {
            // Any non-empty detected version fails the action; an empty one lets it pass.
            SetMsiProperties(("CDMV2_UNSUPPORTED_VERSION", "2.8"));
            Assert.Equal(1, CheckV2UnsupportedVersionsHandler.Execute("1"));

            SetMsiProperties(("CDMV2_UNSUPPORTED_VERSION", ""));
            Assert.Equal(0, CheckV2UnsupportedVersionsHandler.Execute("1"));

            // The explanation is shown to the user as an error.
            var previous = CheckV2UnsupportedVersionsHandler.SessionFactory;
            var session = new TestSession();
            session.Properties["CDMV2_UNSUPPORTED_VERSION"] = "2.8";
            // SessionFactory is a static hook. The finally block puts the previous factory back
            // even when an assert fails.
            CheckV2UnsupportedVersionsHandler.SessionFactory = _ => session;
            try
            {
                Assert.Equal(1, CheckV2UnsupportedVersionsHandler.Execute("1"));
                // "ERROR: " is the prefix that TestSession.Log adds; "Error:" belongs to the
                // message itself.
                Assert.Contains(session.Messages, m => m.StartsWith("ERROR: Error: We have detected that you are currently running Cloud Drive Mapper 2.8."));
            }
            finally
            {
                CheckV2UnsupportedVersionsHandler.SessionFactory = previous;
            }
        }

        /// <summary>
        /// Every key returns 0. The class lands in LicenseValidationResponse: "1" for an empty key,
        /// "3" for the dashed key and the 64-character key, "2" for the rest.
        /// </summary>
        [Theory]
        [InlineData("", "1")]
        [InlineData("SL-1234-5678", "3")]
        [InlineData("0123456789012345678901234567890123456789012345678901234567890123", "3")]
        [InlineData("ABC123", "2")]
        [InlineData("ABC-123!", "2")]
        public void ValidateLicenseKey_ClassifiesKeyWithoutStoppingTheInstall(string key, string expected)
        {
            var session = TestSession.Use(("LICENSEKEY", key));

            Assert.Equal(0, ValidateLicenseKeyHandler.ValidateLicenseKey("1"));
            Assert.Equal(expected, session.Properties["LicenseValidationResponse"]);
            // Only keys longer than 4 characters are checked. An empty key would match every
            // message through Contains.
            Assert.DoesNotContain(session.Messages, m => key.Length > 4 && m.Contains(key));
        }

        [Fact]
        public void CopyLogFile_CopiesLogUnderProductLogsFolder()
        {
            // Written relative to Work, because Work is the current directory.
            File.WriteAllText("install.log", "log");
            var properties = new[] { ("MsiLogFileLocation", Path.Combine(Work, "install.log")), ("CommonAppDataFolder", Work + "/"), ("AI_BUILD_NAME", "Build_silent_msi"), ("INSTALL_MODE", "Install") };
            TestSession.Use(properties);

            Assert.Equal(0, CopyLogFileHandler.Execute("1"));
            // The logs folder name uses backslashes, so on this platform it is a single folder
            // under Work. Assert.Single also returns the one copy.
            string copy = Assert.Single(Directory.GetFiles(Path.Combine(Work, @"TelmeMex\Cloud Drive Mapper\Logs")));
            // The name carries INSTALL_MODE ("Install") and a stamp of eight digits, T, then six
            // digits.
            Assert.Matches(@"CDM_MSI_Install_\d{8}T\d{6}\.log$", copy);

            // Dropping MsiLogFileLocation makes the action return 1.
            TestSession.Use(properties[1..]);
            Assert.Equal(1, CopyLogFileHandler.Execute("1"));
            // With a different build name and no INSTALL_MODE, the action also returns 1.
            TestSession.Use(properties[0], properties[1], ("AI_BUILD_NAME", "Build_cab"));
            Assert.Equal(1, CopyLogFileHandler.Execute("1"));
        }
    }
}
