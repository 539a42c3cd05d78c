/*
 * Deletes product folders from each user profile under C:\Users as an MSI custom action, returning
 * 0 when the scan finishes and 1 on an unhandled error. Execute creates the session and a concrete
 * file-system helper and passes both to ExecuteInternal, which also accepts other implementations.
 * For each profile it tries two subfolders and then their parent, and it deletes the parent only
 * if the parent is empty by then.
 */
using InstallerCustomActions.Helpers;
using System;
using System.IO;
using System.Linq;
using static InstallerCustomActions.MsiSession;

namespace InstallerCustomActions.AppData
{
    public class ForceCleanAppData
    {
        /// <summary>
        /// Any exception from session or helper creation lands in the catch here; if CreateSession
        /// itself failed, session is still null, so nothing is logged but 1 is still returned.
        /// </summary>
        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                var fileSystemHelper = new FileSystemHelper();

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

        public static int ExecuteInternal(IMsiSession session, IFileSystemHelper fileSystemHelper)
        {
            try
            {
                session.Log("Starting Custom Action: ForceCleanAppDataMSI", InstallMessage.INFO);

                var basePath = @"C:\Users";
                var excludedFolders = new[] { "All Users", "Default User", "Public", "Default" };

                // Compares only the final folder name, case-insensitively, so C:\Users\public is
                // skipped just like Public.
                var userDirs = fileSystemHelper.GetDirectories(basePath)
                    .Where(dir => !excludedFolders.Contains(new DirectoryInfo(dir).Name, StringComparer.OrdinalIgnoreCase))
                    .ToArray();

                foreach (var userDir in userDirs)
                {
                    var paths = new[]
                    {
                        Path.Combine(userDir, @"AppData\Local\TelmeMex\CloudDriveMapper-v3"),
                        Path.Combine(userDir, @"AppData\Local\TelmeMex\Cloud Drive Mapper"),
                        Path.Combine(userDir, @"AppData\Local\TelmeMex")
                    };

                    foreach (var folder in paths)
                    {
                        if (fileSystemHelper.DirectoryExists(folder))
                        {
                            try
                            {
                                // Only the third path ends with TelmeMex, and it comes last, so
                                // the subfolder deletions above have already run before this
                                // emptiness test.
                                if (folder.EndsWith("TelmeMex") &&
                                    !fileSystemHelper.IsDirectoryEmpty(folder))
                                {
                                    // Directory is not empty, skip deletion
                                    continue;
                                }
                                fileSystemHelper.DeleteDirectory(folder, recursive: true);
                                session.Log("Removed: " + folder, InstallMessage.INFO);
                            }
                            catch (Exception ex)
                            {
                                // Logged as INFO and swallowed, so one folder that cannot be
                                // removed neither stops the loop nor changes the 0 result.
                                session.Log("Failed to remove " + folder + ": " + ex.Message, InstallMessage.INFO);
                            }
                        }
                    }
                }

                session.Log("Ending Custom Action: ForceCleanAppDataMSI", InstallMessage.INFO);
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
    }
}
