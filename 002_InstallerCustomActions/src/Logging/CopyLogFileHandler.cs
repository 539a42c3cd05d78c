/*
 * Copies the installer's own log into a product Logs folder under the common application data
 * folder, naming the copy by package type, install mode and local time. The static entry point
 * gets its session from MsiSessionFactory, so replacing that factory changes where properties are
 * read and logs are written. It then runs the instance method and passes on its code. The instance
 * method returns 1 for a missing log location or any exception inside the copy, and 0 otherwise,
 * even when the copied file cannot be found afterwards. An exception that reaches the entry point
 * itself returns 0, and the entry point always writes its closing log line.
 */
using System;
using System.IO;

namespace InstallerCustomActions.Logging
{
    public class CopyLogFileHandler
    {
        private readonly IMsiSession _session;

        /// <summary>
        /// The session is required because every step of the copy reads properties or logs through
        /// it.
        /// </summary>
        public CopyLogFileHandler(IMsiSession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        /// <summary>
        /// Returns whatever ExecuteInternal returns. Only an exception thrown outside it, such as
        /// one from session creation, is turned into 0.
        /// </summary>
        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;

            try
            {
                // Initialize the session
                session = MsiSessionFactory.CreateSession(msiHandle);

                session.Log("Starting Custom Action: CopyLogFile", MsiSession.InstallMessage.INFO);

                // Instantiate the CopyLogFileHandler with the session
                var handler = new CopyLogFileHandler(session);

                return handler.ExecuteInternal();
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"Unhandled exception in CopyLogFile: {ex.Message}", MsiSession.InstallMessage.ERROR);
                }
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
                }
                return 0; // Return success to avoid breaking the installation
            }
            finally
            {
                // This runs on every path, after the return value is fixed. If session creation
                // threw, session is null and nothing is logged.
                session?.Log("Ending Custom Action: CopyLogFile", MsiSession.InstallMessage.INFO);
            }
        }

        public int ExecuteInternal()
        {
            try
            {
                // Retrieve MSI properties using Session
                var msiLogFileLocation = _session.GetProperty("MsiLogFileLocation");
                // The subfolder is appended with no separator, so this relies on
                // CommonAppDataFolder ending in a backslash, as Windows Installer folder
                // properties do.
                var destinationLogFileLocation = _session.GetProperty("CommonAppDataFolder") + @"TelmeMex\Cloud Drive Mapper\Logs";
                // GetSetupType throws on a missing or unrecognised build name. The catch below
                // turns that into a return of 1 before any copy is attempted.
                var setupType = GetSetupType(_session.GetProperty("AI_BUILD_NAME"));
                var installType = _session.GetProperty("INSTALL_MODE");

                _session.Log($"MsiLogFileLocation: {msiLogFileLocation}", MsiSession.InstallMessage.INFO);
                _session.Log($"DestinationLogFileLocation: {destinationLogFileLocation}", MsiSession.InstallMessage.INFO);
                _session.Log($"SetupType: {setupType}", MsiSession.InstallMessage.INFO);
                _session.Log($"InstallType: {installType}", MsiSession.InstallMessage.INFO);

                // This check comes after all the properties have been read and logged, so even
                // when it fails the other values still appear in the session log.
                if (string.IsNullOrWhiteSpace(msiLogFileLocation))
                {
                    _session.Log("MsiLogFileLocation is null or empty. Cannot proceed with log file copy.", MsiSession.InstallMessage.INFO);
                    return 1; // Indicate failure
                }

                // Ensure the destination directory exists
                EnsureDirectoryExists(destinationLogFileLocation);

                // Generate a new file name with the specified format
                var timestamp = DateTime.Now.ToString("yyyyMMddTHHmmss");
                // The timestamp uses local time with a literal T, so 14:05:30 ends in T140530.
                // With setup type MSI and install mode X, the name is CDM_MSI_X_ followed by the
                // timestamp and .log.
                var newFileName = $"CDM_{setupType}_{installType}_{timestamp}.log";
                var newFilePath = Path.Combine(destinationLogFileLocation, newFileName);

                _session.Log($"Copying log file from '{msiLogFileLocation}' to '{newFilePath}'", MsiSession.InstallMessage.INFO);

                // Copy the log file
                CopyLogFile(msiLogFileLocation, newFilePath);

                // Verify that the file was created in the destination
                if (File.Exists(newFilePath))
                {
                    _session.Log($"Log file successfully copied to '{newFilePath}'", MsiSession.InstallMessage.INFO);
                    return 0; // Indicate success
                }
                else
                {
                    // A copy that cannot be found is only logged, and this branch still returns 0,
                    // the same as success.
                    _session.Log($"Failed to copy log file to '{newFilePath}'", MsiSession.InstallMessage.INFO);
                    return 0;
                }

            }
            catch (Exception ex)
            {
                // Errors here, including an unknown build name or a failed copy, are logged at
                // INFO level and return 1.
                _session.Log($"Unhandled exception in ExecuteInternal: {ex.Message}", MsiSession.InstallMessage.INFO);

                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    _session.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
                }

                return 1; // Indicate failure
            }
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders, so the whole Logs path is
        /// created in one call.
        /// </summary>
        private void EnsureDirectoryExists(string destinationLogFileLocation)
        {
            if (!Directory.Exists(destinationLogFileLocation))
            {
                _session.Log($"Creating destination directory: {destinationLogFileLocation}", MsiSession.InstallMessage.INFO);
                Directory.CreateDirectory(destinationLogFileLocation);
            }
        }

        /// <summary>
        /// Overwrites an existing file of the same name. A missing source is logged and rethrown,
        /// so the catch in ExecuteInternal returns 1. Other IO errors go straight to that catch.
        /// </summary>
        private void CopyLogFile(string sourcePath, string destinationPath)
        {
            try
            {
                File.Copy(sourcePath, destinationPath, overwrite: true);
            }
            catch (FileNotFoundException)
            {
                _session.Log($"Source log file '{sourcePath}' not found. Copy failed.", MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Determines the setup type based on the AI_BUILD_NAME property.
        /// </summary>
        /// <param name="buildName">The AI_BUILD_NAME value.</param>
        /// <returns>The setup type as a string.</returns>
        public static string GetSetupType(string buildName)
        {
            if (string.IsNullOrWhiteSpace(buildName))
            {
                throw new ArgumentException("Build name is null or empty");
            }

            // exe is tested before msi, so a name containing both, such as msi_exe, gives EXE.
            // Matching ignores case and finds either text anywhere in the name.
            if (buildName.Contains("exe", StringComparison.OrdinalIgnoreCase))
            {
                return "EXE";
            }

            if (buildName.Contains("msi", StringComparison.OrdinalIgnoreCase))
            {
                return "MSI";
            }

            throw new InvalidOperationException($"Unknown build name format: {buildName}");
        }
    }
}
