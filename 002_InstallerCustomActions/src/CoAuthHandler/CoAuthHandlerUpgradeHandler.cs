/*
 * Re-registers the CoAuth handler COM server by running CDM.CoAuthHandler.exe from APPDIR, first
 * with /UnRegServer and then with /RegServer. It then confirms that the CLSID LocalServer32 key
 * exists in HKEY_CLASSES_ROOT. Each step runs only if the previous one succeeded, and the first
 * failing step logs its reason and returns 1. A blank APPDIR skips everything with 0, while a
 * missing executable returns 1. No registry check is made before unregistering.
 */
using System;
using System.IO;
using Microsoft.Win32;
using InstallerCustomActions.TelmeMexFsp;

namespace InstallerCustomActions.CoAuthHandler
{
    public class CoAuthHandlerUpgradeHandler
    {
        public static int Execute(string msiHandle)
        {
            IMsiSession session = null; // Declare the session variable in a scope accessible by the catch block
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                session.Log("Starting Custom Action: CoAuthHandler Upgrade", MsiSession.InstallMessage.INFO);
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
                // Trailing backslashes are trimmed before Path.Combine; a value made only of
                // backslashes becomes empty and takes the skip branch.
                var appPath = session.GetProperty("APPDIR")?.TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("AppPath is null or empty, exiting with code 0.", MsiSession.InstallMessage.INFO);
                    return 0; // No error, just skip
                }

                session.Log($"AppPath = {appPath}", MsiSession.InstallMessage.INFO);

                // Execute unregister and re-register commands
                var coAuthHandlerPath = Path.Combine(appPath, "CDM.CoAuthHandler.exe");
                if (!File.Exists(coAuthHandlerPath))
                {
                    session.Log($"CoAuthHandler executable not found at path: {coAuthHandlerPath}", MsiSession.InstallMessage.INFO);
                    return 1; // Failure due to missing executable
                }

                session.Log("Executing CoAuthHandler Unregister...", MsiSession.InstallMessage.INFO);
                // The unregister step must succeed before registration is attempted.
                int exitCode = executor.ExecuteCommandReturnExitCode($"\"{coAuthHandlerPath}\" /UnRegServer");

                // Exit codes 0 and -1073740791 both count as a successful unregister; any other
                // code stops here with 1.
                if (exitCode == 0 || exitCode == -1073740791)
                {
                    session.Log("CoAuthHandler unregistered successfully or was already unregistered.", MsiSession.InstallMessage.INFO);

                    // Proceed to register
                    session.Log("Executing CoAuthHandler Registration...", MsiSession.InstallMessage.INFO);
                    // Registration is stricter: only exit code 0 passes.
                    exitCode = executor.ExecuteCommandReturnExitCode($"\"{coAuthHandlerPath}\" /RegServer");

                    if (exitCode == 0)
                    {
                        session.Log("CoAuthHandler registered successfully.", MsiSession.InstallMessage.INFO);

                        // Verify registration
                        using (var classesRoot = Registry.ClassesRoot.OpenSubKey(@"CLSID\{1fd0f480-ccf3-4596-b2de-e536e683241e}\LocalServer32"))
                        {
                            // A zero exit code is not enough on its own; the LocalServer32 key
                            // must also be present afterwards, otherwise 1 is returned.
                            if (classesRoot != null)
                            {
                                session.Log("CoAuthHandler CLSID registration confirmed.", MsiSession.InstallMessage.INFO);
                                return 0; // Success
                            }
                            else
                            {
                                session.Log("CoAuthHandler registration failed: CLSID key not found.", MsiSession.InstallMessage.INFO);
                                return 1; // Failure due to CLSID key not found
                            }
                        }
                    }
                    else
                    {
                        session.Log($"CoAuthHandler registration failed with exit code: {exitCode}", MsiSession.InstallMessage.INFO);
                        return 1; // Failure due to registration error
                    }
                }
                else
                {
                    session.Log($"CoAuthHandler unregistration failed with exit code: {exitCode}", MsiSession.InstallMessage.INFO);
                    return 1; // Failure due to unexpected exit code during unregister
                }
            }
            catch (Exception ex)
            {
                // Exceptions from File.Exists, the executor or the registry all end here with 1,
                // and only the message is logged.
                session.Log($"Exception during CoAuthHandler upgrade: {ex.Message}", MsiSession.InstallMessage.INFO);
                return 1; // General error
            }
        }
    }
}
