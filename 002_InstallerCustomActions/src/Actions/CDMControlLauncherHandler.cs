/*
 * Runs the executable named by the AI_CDM.CONTROL.EXE installer property with the single argument
 * "shutdown". Lines it writes to standard output and error go into the installer log, and its exit
 * code is mapped to 0 or 1. Execute builds the session and a real process factory and hands both
 * to ExecuteInternal, which holds all the logic and accepts any IProcessFactory.
 * CURRENT_INSTALL_PATH only decides whether to run: if it is blank, the action succeeds without
 * launching anything.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace InstallerCustomActions.Actions
{
    public class CDMControlLauncherHandler
    {
        private readonly IProcessFactory _processFactory;

        public CDMControlLauncherHandler(IProcessFactory processFactory)
        {
            _processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
        }

        public static int Execute(string msiHandle)
        {
            // Declared outside the try so the catch can log through it; if CreateSession itself
            // throws, session is still null, nothing is logged and 1 is still returned.
            IMsiSession session = null;
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                var processFactory = new ProcessFactory();
                return ExecuteInternal(session, processFactory);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.ERROR);
                }

                return 1; // Failure
            }
        }

        public static int ExecuteInternal(IMsiSession session, IProcessFactory processFactory)
        {
            try
            {
                session.Log("Starting Custom Action: CDM.Control Launcher", MsiSession.InstallMessage.INFO);

                // Retrieve paths
                var appPath = session.GetProperty("CURRENT_INSTALL_PATH")?.TrimEnd('\\');
                var cdmControlPath = session.GetProperty("AI_CDM.CONTROL.EXE");

                // Trailing backslashes were trimmed before this test, so a property holding only
                // backslashes also counts as blank and ends the action with success.
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("AppPath is null or empty, exiting with code 0", MsiSession.InstallMessage.INFO);
                    return 0; // Success
                }

                session.Log($"AppPath: {appPath}", MsiSession.InstallMessage.INFO);
                session.Log($"CDM Control Path: {cdmControlPath}", MsiSession.InstallMessage.INFO);

                // A blank executable path fails the action with 1, unlike a blank install path
                // above, which succeeds.
                if (string.IsNullOrWhiteSpace(cdmControlPath))
                {
                    session.Log($"CDM Control executable not provided or invalid: {cdmControlPath}",
                        MsiSession.InstallMessage.INFO);
                    return 1; // Failure due to missing path
                }

                // Execute CDM.Control.exe with "shutdown" argument
                string arguments = "shutdown";
                session.Log($"Executing: {cdmControlPath} {arguments}", MsiSession.InstallMessage.INFO);

                var process = processFactory.CreateProcess(cdmControlPath, arguments);
                // Both handlers are attached before Start, and empty or null lines are dropped
                // instead of logged; standard error lines are logged at error level.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        session.Log("[STDOUT] " + e.Data, MsiSession.InstallMessage.INFO);
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        session.Log("[STDERR] " + e.Data, MsiSession.InstallMessage.ERROR);
                };

                process.Start();
                // Asynchronous reading of both streams begins only after Start; WaitForExit is
                // called without a timeout, so the action blocks until the tool exits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                // Log the exit code
                session.Log($"CDM.Control.exe exited with code: {process.ExitCode}", MsiSession.InstallMessage.INFO);

                // Any nonzero exit code collapses to 1, so an exit code of 3 from the tool is
                // reported as 1; the actual code survives only in the log line above.
                return (process.ExitCode == 0) ? 0 : 1;
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception in CDMControl.Launcher: " + ex.Message,
                    MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.ERROR);
                }

                return 1; // Failure
            }
        }
    }
}
