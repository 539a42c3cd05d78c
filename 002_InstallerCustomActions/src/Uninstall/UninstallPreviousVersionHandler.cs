/*
 * Removes an earlier installed version by reading its uninstall string from the registry, running
 * msiexec with it and waiting for the result. The registry helper and process factory are
 * injected, so the handler reaches the registry and starts processes only through them. It returns
 * 0 only when msiexec exits with 0, and in that case sets the PreviousCDMVersionRemoved session
 * property to 1. A missing uninstall string, a nonzero exit code or any exception all return 1.
 */
using InstallerCustomActions.Actions;
using InstallerCustomActions.Helpers;
using System;

namespace InstallerCustomActions.Uninstall
{
    public class UninstallPreviousVersionHandler
    {
        private readonly IRegistryHelper _registryHelper;
        private readonly IProcessFactory _processFactory;

        public UninstallPreviousVersionHandler(IRegistryHelper registryHelper, IProcessFactory processFactory)
        {
            // Both dependencies are required, so a null fails when the handler is built rather
            // than on the first call.
            _registryHelper = registryHelper ?? throw new ArgumentNullException(nameof(registryHelper));
            _processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
        }

        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                var handler = new UninstallPreviousVersionHandler(new RegistryHelper(), new ProcessFactory());
                return handler.UninstallPreviousVersion(session);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                return 1;
            }
        }

        public int UninstallPreviousVersion(IMsiSession session)
        {
            try
            {
                session.Log("Starting Custom Action: UninstallPreviousVersion", MsiSession.InstallMessage.INFO);

                // Read the UninstallString from the registry
                string uninstallString = _registryHelper.GetValue(@"SOFTWARE\TelmeMex\Cloud Drive Mapper", "UninstallString");

                if (!string.IsNullOrEmpty(uninstallString))
                {
                    // Next, any quotes in the stored value are removed and the value is wrapped in
                    // one pair of quotes after /x, so "X" and X give the same argument.
                    // REBOOT=ReallySuppress stops msiexec from restarting the machine, and /qb
                    // runs it with a basic UI.
                    session.Log($"UninstallString found: {uninstallString}", MsiSession.InstallMessage.INFO);

                    // Prepare the msiexec command
                    string msiexecArgs = $"/x \"{uninstallString.Replace("\"", string.Empty)}\" REBOOT=ReallySuppress /qb";
                    session.Log($"Prepared msiexec arguments: {msiexecArgs}", MsiSession.InstallMessage.INFO);

                    // Start the uninstall process
                    IProcess uninstallProcess = _processFactory.CreateProcess("msiexec.exe", msiexecArgs);
                    uninstallProcess.Start();
                    // This blocks until the removal finishes, so ExitCode is read only after the
                    // child process has ended.
                    uninstallProcess.WaitForExit();

                    // Only exit code 0 sets the property. Any other code is logged and returns 1
                    // without setting it.
                    if (uninstallProcess.ExitCode == 0)
                    {
                        session.Log("Uninstallation completed successfully.", MsiSession.InstallMessage.INFO);
                        session.SetProperty("PreviousCDMVersionRemoved", "1");
                        return 0; // Success
                    }
                    else
                    {
                        session.Log($"Uninstallation failed with exit code: {uninstallProcess.ExitCode}", MsiSession.InstallMessage.INFO);
                        return 1; // Failure
                    }
                }
                else
                {
                    session.Log($"UninstallString not found in the registry path: SOFTWARE\\TelmeMex\\Cloud Drive Mapper", MsiSession.InstallMessage.INFO);
                    return 1; // Failure
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the registry helper or from starting the process end here and
                // are reported as 1.
                session?.Log($"Unhandled exception: {ex.Message}", MsiSession.InstallMessage.ERROR);

                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
                }

                return 1; // Return failure code
            }
        }
    }
}
