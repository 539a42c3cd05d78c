/*
 * Detects whether the driver's file system service is currently running by scanning sc.exe's list
 * of driver services, and records the result in the TelmeMexFspDriverStatus property. Execute
 * builds the real session and process runner, calls CheckDriverRunning, and fails the action only
 * when the driver runs during the silent build; any other build continues. CheckDriverRunning
 * takes its dependencies as interfaces so tests can feed it canned command output. When the result
 * is positive, WriteRegistryValue also writes a string value under the current user's RunOnce key.
 */
using System;
using Microsoft.Win32;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class TelmeMexFspDriverChecker
    {
        /// <summary>
        /// The path is relative to HKEY_CURRENT_USER, and WriteRegistryValue opens or creates the
        /// key with write access.
        /// </summary>
        private const string RUN_ONCE_KEY_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        // Entry point for MSI custom action
        public static int Execute(string msiHandle)
        {
            MsiSession session = null;
            try
            {
                session = new MsiSession(msiHandle);
                session.Log("Starting TelmeMexFsp Driver Check Custom Action", MsiSession.InstallMessage.INFO);

                // Retrieve the AI_BUILD_NAME property.
                string aiBuildName = session.GetProperty("AI_BUILD_NAME");
                session.Log("AI_BUILD_NAME property value: " + aiBuildName, MsiSession.InstallMessage.INFO);

                // Create real instances.
                var executor = new ProcessExecutor();

                // Check if the driver is running.
                bool isRunning = CheckDriverRunning(session, executor);
                // A running driver alone does not fail the action: other build names return 0 even
                // when isRunning is true, and an error inside CheckDriverRunning also comes back
                // as false.
                if (isRunning && aiBuildName == "Build_silent_msi")
                {
                    session.Log("Error: Our file system driver is running...", MsiSession.InstallMessage.INFO);
                    return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The calls use ?. because the MsiSession constructor may be what threw, which
                // leaves session null.
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.INFO);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
        }

        // Extracted method with testable dependencies.
        public static bool CheckDriverRunning(IMsiSession session, IProcessExecutor executor)
        {
            try
            {
                // Query all driver services.
                string queryCommand = "sc.exe query type= driver state= all";
                session.Log("Executing command: " + queryCommand, MsiSession.InstallMessage.INFO);

                // Capture the command's output lines.
                var outputLines = executor.ExecuteCommandCaptureOutput(queryCommand);

                // Variables to hold the found service information.
                string driverVersion = null;
                // serviceFound tracks whether the block after the current SERVICE_NAME line
                // belongs to the driver. The two flags collect that block's STATE and TYPE lines,
                // which sc.exe prints after the name.
                bool serviceFound = false;
                bool stateRunning = false;
                bool typeFileSystem = false;

                // Iterate over the output lines looking for our specific driver.
                foreach (string line in outputLines)
                {
                    // Look for the service name in the output string.
                    if (line.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The name is matched as a substring, and the version is everything after
                        // the first '+', trimmed. A name made of the driver prefix and '+1.2.3'
                        // yields 1.2.3, while a name ending in '+' leaves driverVersion unset and
                        // only logs.
                        serviceFound = line.Contains("TelmeMexFsp+");
                        if (serviceFound)
                        {
                            int plusIndex = line.IndexOf('+');
                            if (plusIndex != -1 && plusIndex + 1 < line.Length)
                            {
                                driverVersion = line.Substring(plusIndex + 1).Trim();
                                session.Log("Found service name with version: " + driverVersion, MsiSession.InstallMessage.INFO);
                            }
                            else
                            {
                                session.Log("Unable to extract driver version from service name.", MsiSession.InstallMessage.INFO);
                            }
                        }
                        else
                        {
                            // Reset if the service doesn't match.
                            stateRunning = false;
                            typeFileSystem = false;
                        }
                    }

                    // If the service is found, look for both state and type indications.
                    if (serviceFound)
                    {
                        // These tests run on every line of a matching block, including its
                        // SERVICE_NAME line, and use case-insensitive substring checks, so sc.exe
                        // lines such as 'STATE : 4 RUNNING' and 'TYPE : 2 FILE_SYSTEM_DRIVER' both
                        // qualify.
                        if (line.Contains("STATE", StringComparison.OrdinalIgnoreCase) &&
                            line.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
                        {
                            stateRunning = true;
                            session.Log("Detected service state: RUNNING", MsiSession.InstallMessage.INFO);
                        }

                        if (line.Contains("TYPE", StringComparison.OrdinalIgnoreCase) &&
                            line.Contains("FILE_SYSTEM_DRIVER", StringComparison.OrdinalIgnoreCase))
                        {
                            typeFileSystem = true;
                            session.Log("Detected service type: FILE_SYSTEM_DRIVER", MsiSession.InstallMessage.INFO);
                        }
                    }

                    // Only if all three conditions are met and we have a version, consider the driver running.
                    if (serviceFound && !string.IsNullOrEmpty(driverVersion) && stateRunning && typeFileSystem)
                    {
                        // The combined check runs after every line, so the method returns as soon
                        // as the last of the name, version, state and type conditions is met,
                        // without reading the rest of the output.
                        session.Log("TelmeMexFsp driver is running with version: " + driverVersion +
                                    ". Setting MSI property TelmeMexFspDriverStatus to 'Running'.", MsiSession.InstallMessage.INFO);

                        // Set MSI property.
                        session.SetProperty("TelmeMexFspDriverStatus", "Running");
                        // The property is set before the registry write, and WriteRegistryValue
                        // swallows its own exceptions, so a failed write still returns true.
                        WriteRegistryValue(session, "TelmeMexFspDriverStatus","Running");
                        return true;
                    }
                }

                // If no matching service was found.
                session.Log("No running TelmeMexFsp driver service detected.", MsiSession.InstallMessage.INFO);
                session.SetProperty("TelmeMexFspDriverStatus", "NotRunning");
                return false;
            }
            catch (Exception ex)
            {
                session.Log("Unhandled exception in CheckDriverRunning: " + ex.Message, MsiSession.InstallMessage.INFO);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                // Any exception, including one from running sc.exe, yields the status 'Error' and
                // false, so Execute then returns 0 rather than failing.
                session.SetProperty("TelmeMexFspDriverStatus", "Error");
                return false;
            }
        }

        private static void WriteRegistryValue(IMsiSession session, string name, string value)
        {
            try
            {
                // Open or create the registry key under HKEY_CURRENT_USER.
                using (var regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RUN_ONCE_KEY_PATH, true))
                {
                    // A null key and any exception are only logged at ERROR level; nothing
                    // propagates to the caller.
                    if (regKey != null)
                    {
                        // Write the value as a REG_SZ type.
                        regKey.SetValue(name, value, RegistryValueKind.String);
                        session.Log($"Successfully wrote registry value: {name} = {value} in {RUN_ONCE_KEY_PATH}", MsiSession.InstallMessage.INFO);
                    }
                    else
                    {
                        session.Log($"Failed to open registry key: {RUN_ONCE_KEY_PATH}", MsiSession.InstallMessage.ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("Error writing registry value: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
            }
        }
    }
}
