/*
 * Restores the OneDrive sync provider's Handler value in the current user's registry when it holds
 * the CDM CoAuth handler GUID, writing the OneDrive handler GUID in its place. Execute builds a
 * registry helper rooted at Registry.CurrentUser, so the relative paths in ExecuteInternal are
 * read from that hive. A missing key, a missing or empty Handler value, or a Handler holding any
 * other GUID all end with 0 and no change. Only an exception returns 1.
 */
using System;
using Microsoft.Win32;
using InstallerCustomActions.Helpers;

namespace InstallerCustomActions.CoAuthHandler
{
    public class OneDriveHandlerChangeAction
    {
        private readonly IRegistryHelper _registryHelper;

        public OneDriveHandlerChangeAction(IRegistryHelper registryHelper)
        {
            _registryHelper = registryHelper ?? throw new ArgumentNullException(nameof(registryHelper));
        }

        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;

            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                // The hive passed here decides where the relative paths are read; the log messages
                // name HKCU on that basis.
                var registryHelper = new RegistryHelper(Registry.CurrentUser);
                return ExecuteInternal(session, registryHelper);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
        }

        public static int ExecuteInternal(IMsiSession session, IRegistryHelper registryHelper)
        {
            // The start message is written before the try, so an exception from this first Log
            // call leaves ExecuteInternal uncaught, and Execute's catch returns 1.
            session.Log("Starting Custom Action: OneDriveHandlerChangeAction", MsiSession.InstallMessage.INFO);

            try
            {
                // Check if the registry path exists
                if (!registryHelper.KeyExists(@"Software\SyncEngines\Providers\OneDrive"))
                {
                    session.Log(@"Registry path not found: HKCU\Software\SyncEngines\Providers\OneDrive", MsiSession.InstallMessage.INFO);
                    return 0; // No need to proceed
                }

                session.Log(@"Registry path found: HKCU\Software\SyncEngines\Providers\OneDrive", MsiSession.InstallMessage.INFO);

                // Retrieve the current Handler value
                var currentHandler = registryHelper.GetValue(@"Software\SyncEngines\Providers\OneDrive", "Handler");
                // Null and empty are both treated as no value and return 0.
                if (string.IsNullOrEmpty(currentHandler))
                {
                    session.Log("Handler value not found.", MsiSession.InstallMessage.INFO);
                    return 0; // No Handler value to process
                }

                session.Log($"Current Handler value: {currentHandler}", MsiSession.InstallMessage.INFO);

                // The comparison ignores case, so {8C990801-BFE3-4D01-A7BC-158D9EE49F6D} also
                // matches. The braces are part of the compared text, so a value stored without
                // them does not match.
                if (string.Equals(currentHandler, "{8c990801-bfe3-4d01-a7bc-158d9ee49f6d}", StringComparison.OrdinalIgnoreCase))
                {
                    session.Log("CDM CoAuth Handler detected. Changing it back to OneDrive Handler...", MsiSession.InstallMessage.INFO);

                    // Update the Handler value
                    registryHelper.SetValue(@"Software\SyncEngines\Providers\OneDrive", "Handler", "{71DCE5D6-4B57-496B-AC21-CD5B54EB93FD}", RegistryValueKind.String);

                    session.Log("Handler value successfully changed back to OneDrive Handler.", MsiSession.InstallMessage.INFO);
                }
                else
                {
                    // Any other Handler value is left as it is, and the action still returns 0.
                    session.Log("CDM CoAuth Handler not detected. No changes made.", MsiSession.InstallMessage.INFO);
                }

                session.Log("Ending Custom Action: OneDriveHandlerChangeAction", MsiSession.InstallMessage.INFO);
                return 0; // Success
            }
            catch (Exception ex)
            {
                // Log any unexpected exceptions
                session.Log($"Unhandled exception: {ex.Message}", MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
                }

                return 1; // Error
            }
        }
    }
}
