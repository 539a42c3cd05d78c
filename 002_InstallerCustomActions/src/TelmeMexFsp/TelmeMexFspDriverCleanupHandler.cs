/*
 * Looks for a running instance of the driver's file system service and, if one is found,
 * unregisters the matching DLL from a driver pack kept in the Windows temp folder. The string
 * entry point resolves the install path from CustomActionData and passes real process and file
 * system objects to the testable overload. That overload parses sc.exe output and finds a
 * TelmeMexFspTemp* folder holding the DLL for the detected version. It then moves the pack under
 * the install path, runs regsvr32 /u against the DLL there, and moves the pack back to temp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class TelmeMexFspDriverCleanupHandler
    {
        public static int CleanupFirstTimeInstalls(string msiHandle)
        {
            MsiSession session = null;
            int hMsi = 0;
            try
            {
                session = new MsiSession(msiHandle);
                session.Log("Starting Custom Action: TelmeMexFsp Driver Cleanup", MsiSession.InstallMessage.INFO);
                // Trailing backslashes are removed before the emptiness check, and an empty or
                // whitespace result falls back to the fixed default path.
                string appPath = session.CustomActionData.TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("AppPath is null or empty, defaulting to 'C:\\Program Files\\TelmeMex\\Cloud Drive Mapper'.", MsiSession.InstallMessage.INFO);
                    appPath = @"C:\Program Files\TelmeMex\Cloud Drive Mapper";
                }

                var executor = new ProcessExecutor();
                var fs = new FileSystemWrapper();
                return CleanupFirstTimeInstalls(session, appPath, executor, fs);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                return 1;
            }
            finally
            {
                if (hMsi != 0)
                    MsiHelper.CloseHandle(hMsi);
            }
        }

        /// <summary>
        /// Returns 0 when there is nothing to do (no running driver, no matching pack) and after
        /// the full round trip, even if regsvr32 reported a failure; only an exception returns 1.
        /// </summary>
        public static int CleanupFirstTimeInstalls(IMsiSession session, string appPath, IProcessExecutor processExecutor, IFileSystem fs)
        {
            session.Log("Executing driver cleanup process...", MsiSession.InstallMessage.INFO);
            try
            {
                string[] outputLinesDriver = processExecutor.ExecuteCommandCaptureOutput("sc.exe query type= driver state= all");
                session.Log("Checking TelmeMexFsp running driver services.", MsiSession.InstallMessage.INFO);

                string driverVersion = null;
                bool foundRunning = false;
                bool foundFileSystem = false;
                foreach (string line in outputLinesDriver)
                {
                    // Each service's block starts with its name: state and type belong to that service.
                    if (line.StartsWith("SERVICE_NAME:"))
                    {
                        driverVersion = null;
                        foundRunning = false;
                        foundFileSystem = false;
                    }
                    if (Regex.IsMatch(line, @"^SERVICE_NAME:\s*TelmeMexFsp\+(.+)$"))
                    {
                        // The capture is everything after the '+', trimmed, so a name line ending
                        // in '+1.2.3' gives 1.2.3. These patterns are anchored and case-sensitive,
                        // unlike the substring checks in the checker class.
                        driverVersion = Regex.Match(line, @"^SERVICE_NAME:\s*TelmeMexFsp\+(.+)$").Groups[1].Value.Trim();
                    }
                    // sc.exe prints indented lines such as 'STATE : 4 RUNNING' and 'TYPE : 2
                    // FILE_SYSTEM_DRIVER'. The leading \s* allows that indentation, and the
                    // numeric codes must match exactly.
                    if (Regex.IsMatch(line, @"^\s*STATE\s*:\s*4\s*RUNNING"))
                    {
                        foundRunning = true;
                    }
                    if (Regex.IsMatch(line, @"^\s*TYPE\s*:\s*2\s*FILE_SYSTEM_DRIVER"))
                    {
                        foundFileSystem = true;
                    }

                    // Because the flags are cleared at each SERVICE_NAME line, all three must come
                    // from the same service block, and the first block that satisfies them stops
                    // the scan.
                    if (!string.IsNullOrEmpty(driverVersion) && foundRunning && foundFileSystem)
                    {
                        session.Log("Detected TelmeMexFsp service running with version: " + driverVersion, MsiSession.InstallMessage.INFO);
                        break;
                    }
                }

                // After a break all three conditions hold, so this test succeeds only when the
                // loop ran to the end without a match, including on empty output.
                if (string.IsNullOrEmpty(driverVersion) || !foundRunning || !foundFileSystem)
                {
                    session.Log("No running TelmeMexFsp driver service found. Exiting.", MsiSession.InstallMessage.INFO);
                    return 0;
                }

                string tempFolderWithMatchingDLL = FindMatchingTempFolder(session, driverVersion, fs);
                if (string.IsNullOrEmpty(tempFolderWithMatchingDLL))
                {
                    session.Log("No matching SxS folder with DLL found for version " + driverVersion + ". Exiting.", MsiSession.InstallMessage.INFO);
                    return 0;
                }

                // For version 1.2.3 this is <appPath>\SxS\SxS.1.2.3, the same leaf name as the
                // temp folder that was found; its parent SxS folder is created first so the move
                // has somewhere to go.
                string finalDestinationSxS = Path.Combine(appPath, "SxS\\SxS." + driverVersion);
                session.Log("Found TelmeMexFsp Driver Pack at location: " + tempFolderWithMatchingDLL, MsiSession.InstallMessage.INFO);
                session.Log("Moving folder back to AppPath: " + finalDestinationSxS, MsiSession.InstallMessage.INFO);

                fs.CreateDirectory(Path.GetDirectoryName(finalDestinationSxS));
                fs.MoveDirectory(tempFolderWithMatchingDLL, finalDestinationSxS);

                string fullDLLPath = Path.Combine(finalDestinationSxS, "TelmeMexFsp-x64.dll");
                session.Log("Unregistering DLL: " + fullDLLPath, MsiSession.InstallMessage.INFO);
                int unregisterExitCode = processExecutor.ExecuteCommandReturnExitCode("regsvr32.exe /u /s \"" + fullDLLPath + "\"");
                if (unregisterExitCode != 0)
                {
                    session.Log("DLL unregistration failed. Exit code: " + unregisterExitCode, MsiSession.InstallMessage.ERROR);
                }
                else
                {
                    session.Log("DLL unregistered successfully.", MsiSession.InstallMessage.INFO);
                }

                // A throw from either move or from the regsvr32 call goes to the catch and returns
                // 1 without undoing earlier moves, so the pack can be left under the install path.
                fs.MoveDirectory(finalDestinationSxS, tempFolderWithMatchingDLL);
                session.Log("Moved contents back to Temp successfully: " + tempFolderWithMatchingDLL, MsiSession.InstallMessage.INFO);
            }
            catch (Exception ex)
            {
                session.Log("Error during driver cleanup: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                return 1;
            }
            session.Log("Ending Custom Action: TelmeMexFsp Driver Cleanup", MsiSession.InstallMessage.INFO);
            return 0;
        }

        /// <summary>
        /// Returns the first SxS.&lt;version&gt; folder that contains the DLL, in the order the
        /// file system lists the TelmeMexFspTemp* directories, or null when none does.
        /// </summary>
        private static string FindMatchingTempFolder(IMsiSession session, string driverVersion, IFileSystem fs)
        {
            session.Log("Searching for matching SxS folder in Temp directories.", MsiSession.InstallMessage.INFO);
            // Only the Windows temp folder, where TelmeMexFspMoveToTemp puts the driver pack, is
            // searched: a user's temp folder is writable by that user, and the DLL found here is
            // moved under the install path and loaded elevated.
            string windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            foreach (string tempDir in GetAllTempDirectories())
            {
                // This is an exact string comparison with a path built the same way as the last
                // value GetAllTempDirectories yields, so only that Windows temp entry is searched.
                if (tempDir == windowsTemp && fs.DirectoryExists(tempDir))
                {
                    string[] iamFspTempDirs = fs.GetDirectories(tempDir, "TelmeMexFspTemp*", SearchOption.TopDirectoryOnly);
                    foreach (string iamFspTempDir in iamFspTempDirs)
                    {
                        string curTempFolder = Path.Combine(iamFspTempDir, "SxS\\SxS." + driverVersion);
                        string checkDLLPath = Path.Combine(curTempFolder, "TelmeMexFsp-x64.dll");
                        if (fs.FileExists(checkDLLPath))
                        {
                            return curTempFolder;
                        }
                    }
                }
            }
            return null;
        }

        private static IEnumerable<string> GetAllTempDirectories()
        {
            // This is a lazy iterator: the local application data temp comes first, then each
            // profile's temp under C:\Users, and the Windows temp last. The C:\Users listing runs
            // only when enumeration reaches it.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            foreach (string userProfile in Directory.GetDirectories("C:\\Users"))
            {
                yield return Path.Combine(userProfile, "AppData\\Local\\Temp");
            }
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        }
    }
}
