/*
 * Unregisters the CoAuth handler COM server by running CDM.CoAuthHandler.exe /UnRegServer from
 * APPDIR, but only while its CLSID LocalServer32 key exists in HKEY_CLASSES_ROOT. The steps run in
 * a fixed order. A blank APPDIR or an already removed key ends with 0 before any file check, and a
 * missing executable returns 1. Otherwise the tool's exit code decides the result. All log
 * entries, including failures, are written at info level.
 */
using System;
using System.IO;
using Microsoft.Win32;
using InstallerCustomActions.TelmeMexFsp;

namespace InstallerCustomActions.CoAuthHandler
{
    public class CoAuthHandlerUnregisterHandler
    {
        public static int Execute(string msiHandle)
        {
            // session stays null if CreateSession throws; the catch then logs nothing but still
            // returns 1.
            IMsiSession session = null; // Declare the session variable in a scope accessible by the catch block
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                session.Log("Starting Custom Action: CoAuthHandler Unregister", MsiSession.InstallMessage.INFO);
                var processExecutor = new ProcessExecutor();
                return ExecuteInternal(session, processExecutor);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.INFO);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1; // General error
            }
        }

        public static int ExecuteInternal(IMsiSession session, IProcessExecutor executor)
        {
            try
            {
                var appPath = session.GetProperty("APPDIR")?.TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("AppPath is null or empty, exiting with code 0.", MsiSession.InstallMessage.INFO);
                    return 0; // No error, just skip
                }

                session.Log($"AppPath = {appPath}", MsiSession.InstallMessage.INFO);

                // Check if the CoAuthHandler CLSID is registered
                bool isRegistered;
                // The key is read directly from Registry.ClassesRoot rather than through a helper,
                // and is held only long enough to test it for null.
                using (var classesRoot = Registry.ClassesRoot.OpenSubKey(@"CLSID\{1fd0f480-ccf3-4596-b2de-e536e683241e}\LocalServer32"))
                {
                    isRegistered = classesRoot != null;
                }

                if (!isRegistered)
                {
                    session.Log("CoAuthHandler CLSID is already removed. Skipping unregistration.", MsiSession.InstallMessage.INFO);
                    return 0; // Successfully did nothing because it's not registered
                }

                // Execute the unregister command
                var coAuthHandlerPath = Path.Combine(appPath, "CDM.CoAuthHandler.exe");
                if (!File.Exists(coAuthHandlerPath))
                {
                    session.Log($"CoAuthHandler executable not found at path: {coAuthHandlerPath}", MsiSession.InstallMessage.INFO);
                    return 1; // Failure due to missing executable
                }

                session.Log("Executing CoAuthHandler Unregister...", MsiSession.InstallMessage.INFO);
                // The executable path is wrapped in quotes so a folder with spaces, such as one
                // under Program Files, stays a single token.
                int exitCode = executor.ExecuteCommandReturnExitCode($"\"{coAuthHandlerPath}\" /UnRegServer");

                // Check for success (0 or -1073740791)
                if (exitCode == 0 || exitCode == -1073740791)
                {
                    session.Log("CoAuthHandler unregistered successfully or was already unregistered.", MsiSession.InstallMessage.INFO);
                    return 0; // Success
                }
                else
                {
                    // Every exit code other than 0 and -1073740791 ends here and fails the action;
                    // 1 and 5 are examples.
                    session.Log($"CoAuthHandler unregistration failed with exit code: {exitCode}", MsiSession.InstallMessage.INFO);
                    return 1; // Failure due to unexpected exit code
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without a stack trace, and 1 is returned.
                session.Log($"Exception during CoAuthHandler unregistration: {ex.Message}", MsiSession.InstallMessage.INFO);
                return 1; // General error
            }
        }
    }
}
