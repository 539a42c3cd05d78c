/*
 * Unregisters the currently installed driver DLL during an upgrade, using the install path and
 * version read from the CURRENT_INSTALL_PATH and CURRENT_IAMFSP_VERSION properties. The string
 * overload builds the real session, file system, process runner and waiter, then calls the
 * interface overload, which tests can drive with fakes.
 */
using System;
using System.IO;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class TelmeMexFspUnregisterSxSDLLSUpgradeHandler
    {
        /// <summary>
        /// Entry point that creates session and dependency objects, then calls the internal method.
        /// </summary>
        public static int UnregisterSxSDLLSUpgrade(string msiHandle)
        {
            MsiSession session = null;
            int hMsi = 0;
            try
            {
                session = new MsiSession(msiHandle);
                session.Log("Starting Custom Action: Unregister Current TelmeMex Fsp DLLs for Upgrade", MsiSession.InstallMessage.INFO);

                // Create the real implementations for the dependencies.
                IFileSystem fileSystem = new FileSystemWrapper();
                IProcessExecutor executor = new ProcessExecutor();
                IWaiter waiter = new Waiter();

                return UnregisterSxSDLLSUpgrade(session, fileSystem, executor, waiter);
            }
            catch (Exception ex)
            {
                // session is null if the MsiSession constructor threw, hence the null-conditional
                // calls.
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
            finally
            {
                if (hMsi != 0)
                {
                    MsiHelper.CloseHandle(hMsi);
                }
            }
        }
        
        /// <summary>
        /// Returns 0 for a blank path or a successful unregistration, and 1 for a missing DLL, a
        /// non-zero exit code or an exception.
        /// </summary>
        public static int UnregisterSxSDLLSUpgrade(IMsiSession session, IFileSystem fs, IProcessExecutor executor, IWaiter waiter)
        {
            try
            {
                // Retrieve properties from the MSI.
                string appPath = session.GetProperty("CURRENT_INSTALL_PATH")?.TrimEnd('\\');
                string driverVersion = session.GetProperty("CURRENT_IAMFSP_VERSION");

                // A blank install path means there is nothing to do and returns 0, while a missing
                // DLL later returns 1.
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("AppPath is null or empty, exiting with code 0", MsiSession.InstallMessage.INFO);
                    return 0;
                }

                session.Log("Path = " + appPath, MsiSession.InstallMessage.INFO);
                session.Log("Current TelmeMex Fsp Version = " + driverVersion, MsiSession.InstallMessage.INFO);

                // Sleep for 5 seconds to allow CDM to fully shut down.
                session.Log("Sleeping for 5 seconds while CDM fully shuts down...", MsiSession.InstallMessage.INFO);
                // The 5000 ms wait goes through IWaiter and happens before the DLL check on every
                // run that has an install path.
                waiter.Sleep(5000);

                // Construct the full path to the DLL.
                string fullDLLPath = Path.Combine(appPath, "SxS", "SxS." + driverVersion, "TelmeMexFsp-x64.dll");

                // Verify the DLL file exists.
                if (!fs.FileExists(fullDLLPath))
                {
                    // Only the exact SxS.<version> folder is tried, with no wildcard or property
                    // fallback; with version 1.2.3 the path is
                    // <appPath>\SxS\SxS.1.2.3\TelmeMexFsp-x64.dll.
                    session.Log("DLL not found at path: " + fullDLLPath, MsiSession.InstallMessage.INFO);
                    return 1;
                }

                session.Log("Unregistering DLL: " + fullDLLPath, MsiSession.InstallMessage.INFO);

                // Execute regsvr32 to unregister the DLL.
                int exitCode = executor.ExecuteProcess(
                    "regsvr32.exe",
                    "/u /s \"" + fullDLLPath + "\"",
                    out string output,
                    out string errorOutput);

                // ExecuteProcess takes the program and its arguments separately and returns the
                // captured standard output and error text; each is logged only when non-empty.
                if (!string.IsNullOrEmpty(output))
                {
                    session.Log(output, MsiSession.InstallMessage.INFO);
                }
                if (!string.IsNullOrEmpty(errorOutput))
                {
                    session.Log(errorOutput, MsiSession.InstallMessage.INFO);
                }

                // Only exit code 0 counts as success, and every outcome, failures included, is
                // logged at INFO level.
                if (exitCode == 0)
                {
                    session.Log("DLL unregistered successfully.", MsiSession.InstallMessage.INFO);
                    session.Log("Stopping Custom Action: Unregister Current TelmeMex Fsp DLLs for Upgrade", MsiSession.InstallMessage.INFO);
                    return 0;
                }
                else
                {
                    session.Log($"DLL unregistering failed with exit code {exitCode}.", MsiSession.InstallMessage.INFO);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                session.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.INFO);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
        }
    }
}
