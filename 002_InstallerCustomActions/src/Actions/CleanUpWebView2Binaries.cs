/*
 * Removes the WebView2 folder under APPDIR, first ending running CloudDriveMapper processes and
 * pausing three seconds before the delete. Execute builds the session and real directory and
 * process helpers, and ExecuteInternal takes them as parameters. A blank APPDIR or a missing
 * folder counts as success. Only a failed folder delete or an unhandled exception returns 1;
 * failed process kills do not.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using InstallerCustomActions.Helpers;

namespace InstallerCustomActions.Actions
{
    public class CleanUpWebView2Binaries
    {
        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;

            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                var directoryHelper = new DirectoryHelper();
                var processHelper = new ProcessHelper();

                return ExecuteInternal(session, directoryHelper, processHelper);
            }
            catch (Exception ex)
            {
                // If CreateSession throws, session is null, so 1 is returned without any log
                // entry.
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                return 1; // Failure
            }
        }

        public static int ExecuteInternal(IMsiSession session, IDirectoryHelper directoryHelper,
            IProcessHelper processHelper)
        {
            try
            {
                session.Log("Starting Custom Action: CleanUpWebView2Binaries", MsiSession.InstallMessage.INFO);

                string appPath = GetAppPath(session);
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("AppPath is null or empty. Exiting with code 0.", MsiSession.InstallMessage.INFO);
                    return 0; // Success
                }

                // Example: APPDIR C:\Apps\CDM\ is trimmed to C:\Apps\CDM, giving
                // C:\Apps\CDM\WebView2.
                var webView2FolderPath = Path.Combine(appPath, "WebView2");
                return CleanUpFolder(session, webView2FolderPath, directoryHelper, processHelper);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception in ExecuteInternal: " + ex.Message, MsiSession.InstallMessage.ERROR);
                return 1; // Failure
            }
        }

        private static string GetAppPath(IMsiSession session)
        {
            // Trailing backslashes are removed, so a value of only backslashes becomes empty and
            // the caller treats it as blank.
            var appPath = session.GetProperty("APPDIR")?.TrimEnd('\\');
            session.Log($"Retrieved AppPath: {appPath}", MsiSession.InstallMessage.INFO);
            return appPath;
        }

        /// <summary>
        /// Processes are stopped only when the folder exists, so a missing folder returns 0 without
        /// touching any process or waiting.
        /// </summary>
        private static int CleanUpFolder(IMsiSession session, string folderPath, IDirectoryHelper directoryHelper,
            IProcessHelper processHelper)
        {
            if (!directoryHelper.Exists(folderPath))
            {
                session.Log($"Folder does not exist: {folderPath}", MsiSession.InstallMessage.INFO);
                return 0; // Success
            }

            session.Log($"Folder exists: {folderPath}", MsiSession.InstallMessage.INFO);

            // Processes are stopped first and the fixed pause follows, so the delete comes last.
            // TerminateProcesses never throws, so deletion is attempted even if some kills failed.
            TerminateProcesses(session, processHelper);

            session.Log("Waiting 3 seconds before clearing WebView2 folder...", MsiSession.InstallMessage.INFO);
            Thread.Sleep(3000);

            try
            {
                directoryHelper.Delete(folderPath, true);
                session.Log($"Folder deleted successfully: {folderPath}", MsiSession.InstallMessage.INFO);
            }
            catch (Exception ex)
            {
                session.Log($"Failed to delete the folder: {ex.Message}", MsiSession.InstallMessage.ERROR);
                return 1; // Failure
            }

            return 0; // Success
        }

        /// <summary>
        /// Kills every process found under the name CloudDriveMapper, which is looked up without
        /// the .exe suffix. A kill failure is logged at info level and the loop moves on. Any other
        /// exception, such as one from the lookup, is logged and swallowed, so cleanup continues.
        /// </summary>
        private static void TerminateProcesses(IMsiSession session, IProcessHelper processHelper)
        {
            try
            {
                const string processName = "CloudDriveMapper";
                var runningProcesses = processHelper.GetProcessesByName(processName);

                // A null result from the helper is handled the same as an empty list.
                if (runningProcesses != null && runningProcesses.Any())
                {
                    session.Log("Terminating CloudDriveMapper.exe instances due to cleanup of old WebView2 binaries.",
                        MsiSession.InstallMessage.INFO);
                    foreach (var process in runningProcesses)
                    {
                        try
                        {
                            processHelper.Kill(process);
                            session.Log($"Terminated process ID: {process.Id}", MsiSession.InstallMessage.INFO);
                        }
                        catch (Exception ex)
                        {
                            session.Log($"Failed to terminate process ID: {process.Id}. Error: {ex.Message}",
                                MsiSession.InstallMessage.INFO);
                        }
                    }
                }
                else
                {
                    session.Log($"No running instances of {processName}.exe found.", MsiSession.InstallMessage.INFO);
                }
            }
            catch (Exception ex)
            {
                session.Log("Unhandled exception while terminating processes: " + ex.Message,
                    MsiSession.InstallMessage.ERROR);
            }
        }
    }
}
