/*
 * Clears the product's settings under both the current-user and the machine root while keeping
 * data the product still needs. The static entry point builds a session from the installer handle
 * and a real registry helper, then passes them to the public internal method, which also accepts
 * other IMsiSession and IRegistryHelper implementations. Any root that has an AutoAuth subkey is
 * left untouched. For other roots, every subkey and value is deleted, except that a LogLevel value
 * reading Debug or Trace is kept, and when nothing is kept the product key is deleted, and its
 * parent too if it has no subkeys. The first error on either root stops the loop and returns 1.
 */
using InstallerCustomActions.Helpers;
using System;

namespace InstallerCustomActions.RegistryCleanup
{
    public class RegCleanupCloudDriveMapperV3Hive
    {
        /// <summary>
        /// Returns 0 on success and 1 on failure. If creating the session throws, session is still
        /// null, so nothing is logged.
        /// </summary>
        public static int CleanupRegistryHive(string msiHandle)
        {
            MsiSession session = null;
            try
            {
                session = new MsiSession(msiHandle);
                session.Log("Starting Custom Action: RegCleanup_CloudDriveMapperV3Hive", MsiSession.InstallMessage.INFO);

                IRegistryHelper registryHelper = new RegistryHelper();

                return CleanupRegistryHiveInternal(session, registryHelper);
            }
            catch (Exception ex)
            {
                session?.Log($"Unhandled exception: {ex.Message}", MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
                }
                return 1; // Failed
            }
        }

        public static int CleanupRegistryHiveInternal(IMsiSession session, IRegistryHelper registryHelper)
        {
            // Each path starts with an HKCU or HKLM prefix that is passed to the registry helper
            // as part of the path string.
            foreach (var fullKeyPath in new string[]
            {
                @"HKCU\Software\TelmeMex\Cloud Drive Mapper",
                @"HKLM\Software\TelmeMex\Cloud Drive Mapper",
            })
            {
                try
                {
                    session.Log($"Processing registry path: {fullKeyPath}", MsiSession.InstallMessage.INFO);
                    var autoAuthKey = $@"{fullKeyPath}\AutoAuth";

                    // A root that has AutoAuth keeps everything, including its other subkeys and
                    // values, and also skips the parent-key check.
                    if (registryHelper.KeyExists(autoAuthKey))
                    {
                        session.Log($"Skipping AutoAuth subkey: {autoAuthKey}", MsiSession.InstallMessage.INFO);
                        continue;
                    }

                    // Check and preserve the product key's LogLevel value if it is Debug or Trace
                    string preservedLogLevel = null;
                    bool preserveLogLevel = false;

                    if (registryHelper.KeyExists(fullKeyPath))
                    {
                        // If nothing is read, ?. gives null, which matches neither level, so
                        // nothing is preserved.
                        preservedLogLevel = registryHelper.GetRegistryValue(fullKeyPath, "LogLevel")?.ToString();
                        if (preservedLogLevel == "Debug" || preservedLogLevel == "Trace")
                        {
                            preserveLogLevel = true;
                            session.Log($"Will preserve LogLevel value: {preservedLogLevel}", MsiSession.InstallMessage.INFO);
                        }
                    }

                    // Delete subkeys
                    var subKeys = registryHelper.GetSubKeyNames(fullKeyPath);
                    foreach (var subKey in subKeys)
                    {
                        // The AutoAuth name is also excluded here, so this loop never deletes a
                        // subkey with that name.
                        if (subKey != "AutoAuth")
                        {
                            var fullSubKeyPath = $@"{fullKeyPath}\{subKey}";
                            registryHelper.DeleteRegistryKey(fullSubKeyPath);
                            session.Log($"Deleted subkey: {fullSubKeyPath}", MsiSession.InstallMessage.INFO);
                        }
                    }

                    // Delete values
                    var values = registryHelper.GetValueNames(fullKeyPath);
                    // For example, when LogLevel reads as Debug, the values X and LogLevel lead to
                    // one deletion, X, and LogLevel stays.
                    foreach (var value in values)
                    {
                        // Skip LogLevel if we need to preserve it
                        if (preserveLogLevel && value == "LogLevel")
                        {
                            continue;
                        }
                        registryHelper.DeleteRegistryValue(fullKeyPath, value);
                        session.Log($"Deleted value: {fullKeyPath}\\{value}", MsiSession.InstallMessage.INFO);
                    }

                    // Check and delete parent key if empty (except when preserving LogLevel)
                    if (!preserveLogLevel)
                    {
                        // The emptied product key goes first, so that it does not keep its parent.
                        registryHelper.DeleteRegistryKey(fullKeyPath);

                        // Cutting at the last backslash removes the final segment (the product
                        // key) and leaves the path of its parent.
                        var parentKeyPath = fullKeyPath.Substring(0, fullKeyPath.LastIndexOf('\\'));
                        session.Log($"Checking parent key: {parentKeyPath}", MsiSession.InstallMessage.INFO);

                        var parentSubKeys = registryHelper.GetSubKeyNames(parentKeyPath);
                        // Only subkeys are counted, so values stored directly on the parent key do
                        // not block the deletion.
                        if (parentSubKeys.Length == 0)
                        {
                            // DeleteRegistryKey reports success as a bool. A false result is only
                            // logged and does not change the return code.
                            if (registryHelper.DeleteRegistryKey(parentKeyPath))
                            {
                                session.Log($"Successfully deleted empty parent key: {parentKeyPath}", MsiSession.InstallMessage.INFO);
                            }
                            else
                            {
                                session.Log($"Failed to delete parent key: {parentKeyPath}", MsiSession.InstallMessage.INFO);
                            }
                        }
                        else
                        {
                            session.Log($"Parent key {parentKeyPath} is not empty. No action taken.", MsiSession.InstallMessage.INFO);
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log($"Error while cleaning registry path {fullKeyPath}: {ex.Message}", MsiSession.InstallMessage.ERROR);
                    // Returning here skips any root not yet processed, so a failure on HKCU leaves
                    // HKLM untouched.
                    return 1; // Failure
                }
            }

            session.Log("Ending Custom Action: RegCleanup_CloudDriveMapperV3Hive", MsiSession.InstallMessage.INFO);
            return 0; // Success
        }
    }
}
