/*
 * Goes through every user hive name returned by the registry helper and removes the product's
 * identity and session data for each user. The static entry point builds the handler with a real
 * registry helper and forwards to the instance method. That method opens each user's product key
 * for writing, deletes the Identity and SessionData subkeys, and deletes the whole product key
 * when AutoAuth cannot be opened. Users without the product key are skipped, and any exception
 * ends the run with 1.
 */
using InstallerCustomActions.Helpers;

using System;

namespace InstallerCustomActions.RegistryCleanup
{
    public class RegCleanupHKEYUsersAllUsersIdentitySessionKeys
    {
        private readonly IRegistryHelper _registryHelper;

        public RegCleanupHKEYUsersAllUsersIdentitySessionKeys(IRegistryHelper registryHelper)
        {
            _registryHelper = registryHelper ?? throw new ArgumentNullException(nameof(registryHelper));
        }

        /// <summary>
        /// The session is created before the handler, so a failure to build the session returns 1
        /// with nothing logged.
        /// </summary>
        public static int CleanupRegistryKeys(string msiHandle)
        {
            MsiSession session = null;

            try
            {
                // Initialize the session
                session = new MsiSession(msiHandle);

                // Instantiate the class with the registry helper
                RegCleanupHKEYUsersAllUsersIdentitySessionKeys handler = new RegCleanupHKEYUsersAllUsersIdentitySessionKeys(new RegistryHelper(Microsoft.Win32.Registry.Users));

                return handler.CleanupRegistryKeysInternal(session);
            }
            catch (Exception ex)
            {
                session?.Log($"Unhandled exception: {ex.Message}", MsiSession.InstallMessage.ERROR);
                return 1; // Failed
            }
        }

        public int CleanupRegistryKeysInternal(IMsiSession session)
        {
            try
            {
                session.Log("Starting Custom Action: RegCleanup_HKEY_Users_AllUsersIdentitySessionKeys", MsiSession.InstallMessage.INFO);
                
                // Each name returned here becomes the first segment of a per-user path that ends
                // in the product key.
                string[] userSIDs = _registryHelper.GetSubKeyNames(string.Empty);

                // If there are no names, there is nothing to clean, and this counts as success
                // (0).
                if (userSIDs.Length == 0)
                {
                    session.Log("No subkeys found under HKEY_USERS. Skipping cleanup.", MsiSession.InstallMessage.INFO);
                    return 0;
                }

                foreach (string userSubKey in userSIDs)
                {
                    var registryPath = $@"{userSubKey}\Software\TelmeMex\Cloud Drive Mapper";
                    session.Log($"Checking registry path: {registryPath}", MsiSession.InstallMessage.INFO);

                    // The key is opened with write access and disposed by the using block at the
                    // end of each iteration.
                    using (var key = _registryHelper.OpenSubKey(registryPath, true)) // Open with write permissions
                    {
                        // A null key means this user has no product key. That user is skipped, not
                        // counted as a failure.
                        if (key == null)
                        {
                            session.Log($"Registry path does not exist for user: {userSubKey}. Skipping.", MsiSession.InstallMessage.INFO);
                            continue;
                        }

                        session.Log($"Processing registry path: {registryPath}", MsiSession.InstallMessage.INFO);

                        // Identity and SessionData are removed before the AutoAuth check, so they
                        // are deleted even when the product key is kept.
                        DeleteSubKeyIfExists(key, $@"{registryPath}\Identity", session, userSubKey);
                        DeleteSubKeyIfExists(key, $@"{registryPath}\SessionData", session, userSubKey);

                        // The whole product key is deleted only when the user's product key has no
                        // AutoAuth subkey. Otherwise the rest of the key stays.
                        using (var autoAuthKey = _registryHelper.OpenSubKey($@"{registryPath}\AutoAuth", false)) // Check if AutoAuth exists
                        {
                            if (autoAuthKey == null)
                            {
                                _registryHelper.DeleteSubKeyTree(registryPath);
                                session.Log($"Deleted Cloud Drive Mapper key for user {userSubKey}.", MsiSession.InstallMessage.INFO);
                            }
                        }
                    }
                }

                session.Log("Ending Custom Action: RegCleanup_HKEY_Users_AllUsersIdentitySessionKeys", MsiSession.InstallMessage.INFO);
                return 0; // Success
            }
            catch (Exception ex)
            {
                // A failure for one user stops the loop, leaves later users unprocessed and
                // returns 1.
                session?.Log($"Unhandled exception: {ex.Message}", MsiSession.InstallMessage.ERROR);
                return 1; // Failed
            }
        }

        /// <summary>
        /// Opens the key at that path (below the user's product key) with write access and deletes
        /// its tree only if it opens. A missing key is a silent no-op.
        /// </summary>
        private void DeleteSubKeyIfExists(IRegistryKey parentKey, string subKeyName, IMsiSession session, string userSubKey)
        {
            using (var subKey = _registryHelper.OpenSubKey(subKeyName, true))
            {
                if (subKey != null)
                {
                    session.Log($"Deleting {subKeyName} key for user {userSubKey}.", MsiSession.InstallMessage.INFO);
                    _registryHelper.DeleteSubKeyTree(subKeyName);
                }
            }
        }
    }
}
