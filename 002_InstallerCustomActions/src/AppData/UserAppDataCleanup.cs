/*
 * Deletes two product folders under each user's AppData\Local on C:, then deletes their parent
 * folder if it is left empty, returning 0 when the scan completes and 1 on an unhandled failure.
 * Execute builds the MSI session and a concrete file-system helper and hands both to
 * ExecuteInternal, which can also be called directly with other implementations. ExecuteInternal
 * filters the profile folders, then calls DeleteDirectoryIfExists for each subfolder before
 * checking the parent. Per-folder delete errors are logged and skipped. Other errors inside
 * ExecuteInternal, such as listing C:\Users failing, end the run with 1.
 */
using InstallerCustomActions.Helpers;
using System;
using System.IO;
using System.Linq;
using static InstallerCustomActions.MsiSession;

namespace InstallerCustomActions.AppData
{
    /// <summary>
    /// Cleans up specific AppData directories for users after uninstall.
    /// </summary>
    public class UserAppDataCleanup
    {
        /// <summary>
        /// Executes the cleanup for a given MSI handle.
        /// </summary>
        /// <param name="msiHandle">MSI session handle.</param>
        /// <returns>0 on success, 1 on error.</returns>
        public static int Execute(string msiHandle)
        {
            // Declared before the try so the catch can log when the session already exists; a
            // failed CreateSession returns 1 without logging.
            IMsiSession session = null;
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);

                // Use dependency injection for file system helper
                IFileSystemHelper fileSystemHelper = new FileSystemHelper();

                return ExecuteInternal(session, fileSystemHelper);
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log("Unhandled exception: " + ex.Message, InstallMessage.ERROR);
                }
                return 1;
            }
        }

        /// <summary>
        /// Internal method for testability, using dependency injection for file system access.
        /// </summary>
        /// <param name="session">IMsiSession instance.</param>
        /// <param name="fileSystemHelper">IFileSystemHelper instance.</param>
        /// <returns>0 on success, 1 on error.</returns>
        public static int ExecuteInternal(IMsiSession session, IFileSystemHelper fileSystemHelper)
        {
            try
            {
                session.Log("Starting Custom Action: UserAppDataCleanup", InstallMessage.INFO);

                var excludedFolders = new[] { "All Users", "Default User", "Public", "Default" };

                // Excluded names are matched against the last path segment case-insensitively, so
                // C:\Users\DEFAULT is skipped as well.
                var userDirs = fileSystemHelper.GetDirectories("C:\\Users")
                    .Where(dir => !excludedFolders.Contains(new DirectoryInfo(dir).Name, StringComparer.OrdinalIgnoreCase))
                    .ToArray();

                foreach (var userDir in userDirs)
                {
                    var cdmV3Folder = fileSystemHelper.CombinePath(userDir, @"AppData\Local\TelmeMex\CloudDriveMapper-v3");
                    var cdmFolder = fileSystemHelper.CombinePath(userDir, @"AppData\Local\TelmeMex\Cloud Drive Mapper");
                    var telmeMexFolder = fileSystemHelper.CombinePath(userDir, @"AppData\Local\TelmeMex");

                    // The subfolders are removed first so that the emptiness check below can see
                    // the parent as empty when they were its only contents.
                    DeleteDirectoryIfExists(session, fileSystemHelper, cdmV3Folder);
                    DeleteDirectoryIfExists(session, fileSystemHelper, cdmFolder);

                    // Only delete the TelmeMex folder if it's empty
                    if (fileSystemHelper.DirectoryExists(telmeMexFolder) && fileSystemHelper.IsDirectoryEmpty(telmeMexFolder))
                    {
                        // Existence was just checked, so the helper's own check repeats it;
                        // logIfEmpty only switches the log wording.
                        DeleteDirectoryIfExists(session, fileSystemHelper, telmeMexFolder, logIfEmpty: true);
                    }
                }

                session.Log("Ending Custom Action: UserAppDataCleanup", InstallMessage.INFO);
                return 0;
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log("Unhandled exception: " + ex.Message, InstallMessage.ERROR);
                }
                return 1;
            }
        }

        /// <summary>
        /// A missing path is skipped silently; a failed delete is logged at INFO and not rethrown,
        /// so the caller goes on to the next folder or profile.
        /// </summary>
        private static void DeleteDirectoryIfExists(IMsiSession session, IFileSystemHelper fileSystemHelper, string path, bool logIfEmpty = false)
        {
            if (fileSystemHelper.DirectoryExists(path))
            {
                try
                {
                    fileSystemHelper.DeleteDirectory(path, recursive: true);
                    session.Log(logIfEmpty ? "Removed empty directory: " + path : "Removed: " + path, InstallMessage.INFO);
                }
                catch (Exception ex)
                {
                    session.Log("Failed to remove " + path + ": " + ex.Message, InstallMessage.INFO);
                }
            }
        }
    }
}
