/*
 * Deletes the installed application folder, and then the TelmeMex folder directly above it when no
 * subfolders remain in it. Execute reads APPDIR and TempFolder, substituting a fixed Program Files
 * path or LocalAppData\Temp when either is blank. It passes them to ExecuteInternal on an instance
 * built with a real file system helper and process executor. ExecuteInternal deletes the SxS and
 * DriverDev subfolders and then the application folder itself, falling back to cmd.exe rmdir for
 * any folder the helper cannot remove. Every path, including unhandled exceptions, returns 0, so
 * this action never stops the installer.
 */
using System;
using System.IO;
using System.Linq;
using InstallerCustomActions.Helpers;
using InstallerCustomActions.TelmeMexFsp;

namespace InstallerCustomActions.Actions
{
    public class CleanUpProgramFilesDir
    {
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly IProcessExecutor _processExecutor;
        public CleanUpProgramFilesDir(IFileSystemHelper fileSystemHelper, IProcessExecutor processExecutor)
        {
            _fileSystemHelper = fileSystemHelper ?? throw new ArgumentNullException(nameof(fileSystemHelper));
            _processExecutor = processExecutor ?? throw new ArgumentNullException(nameof(processExecutor));
        }

        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                var fileSystemHelper = new FileSystemHelper();
                var processExecutor = new ProcessExecutor(); // Create ProcessExecutor
                var appPath = session.GetProperty("APPDIR");
                var tempPath = session.GetProperty("TempFolder");

                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("APPDIR is null or empty. Falling back to default path: C:\\Program Files\\TelmeMex\\Cloud Drive Mapper.", MsiSession.InstallMessage.INFO);
                    appPath = "C:\\Program Files\\TelmeMex\\Cloud Drive Mapper";
                }

                // The resolved temp path is passed on, but ExecuteInternal only writes it to the
                // log.
                if (string.IsNullOrWhiteSpace(tempPath))
                {
                    tempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    tempPath = Path.Combine(tempPath, "Temp"); // Fallback to LocalAppData\Temp
                    session.Log($"TempFolder is null or empty. Falling back to LocalAppData\\Temp: {tempPath}", MsiSession.InstallMessage.INFO);
                }

                var action = new CleanUpProgramFilesDir(fileSystemHelper, processExecutor);
                return action.ExecuteInternal(session, appPath, tempPath);
            }
            catch (Exception ex)
            {
                // session is null only when CreateSession threw; then nothing can be logged and 0
                // is still returned.
                if (session != null)
                {
                    session.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                }
                if (!string.IsNullOrEmpty(ex.StackTrace) && session != null)
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 0; // Execution Failure - Swallow the error and continue deletion
            }
        }

        /// <summary>
        /// Takes already-resolved paths and does no property lookups of its own, so it can be
        /// called with any session and paths.
        /// </summary>
        public int ExecuteInternal(IMsiSession session, string appPath, string tempPath)
        {
            try
            {
                // DeleteSpecifiedFolders runs before CleanupTelmeMexFolder because the vendor
                // folder is removed only when it has no subfolders, which can hold only once the
                // application folder under it is gone.
                session.Log("Starting Custom Action: CleanUpProgramFilesDir", MsiSession.InstallMessage.INFO);
                session.Log($"Using AppPath: {appPath}", MsiSession.InstallMessage.INFO);
                session.Log($"Using TempPath: {tempPath}", MsiSession.InstallMessage.INFO);

                // Explicitly delete specified folders
                DeleteSpecifiedFolders(session, appPath);

                // Cleanup TelmeMex folders
                CleanupTelmeMexFolder(session, appPath);

                session.Log("Ending Custom Action: CleanUpProgramFilesDir", MsiSession.InstallMessage.INFO);
                return 0; // MSCA_SUCCESS
            }
            catch (Exception ex)
            {
                // If the cmd.exe fallback throws, the exception leaves DeleteSpecifiedFolders
                // mid-loop, the remaining folders and CleanupTelmeMexFolder are skipped, and this
                // catch still returns 0.
                LogException(session, ex);
                return 0; // Swallow the error
            }
        }

        /// <summary>
        /// Deletes in array order: the two named subfolders first, then the application folder
        /// itself. A folder missing at its turn is only logged. Example with appPath C:\Program
        /// Files\TelmeMex\Cloud Drive Mapper: first ...\Cloud Drive Mapper\SxS, then ...\Cloud
        /// Drive Mapper\DriverDev, then ...\Cloud Drive Mapper.
        /// </summary>
        private void DeleteSpecifiedFolders(IMsiSession session, string appPath)
        {
            var foldersToDelete = new[]
            {
                _fileSystemHelper.CombinePath(appPath, "SxS"),
                _fileSystemHelper.CombinePath(appPath, "DriverDev"),
                appPath
            };

            foreach (var folder in foldersToDelete)
            {
                if (_fileSystemHelper.DirectoryExists(folder))
                {
                    try
                    {
                        _fileSystemHelper.DeleteDirectory(folder, true);
                        session.Log($"Deleted folder using FileSystemHelper: {folder}", MsiSession.InstallMessage.INFO);
                    }
                    catch (Exception ex)
                    {
                        // A helper failure is logged only as a warning and handed to the cmd.exe
                        // fallback, which throws if it fails too, ending this loop.
                        session.Log($"FileSystemHelper failed to delete folder {folder}: {ex.Message}", MsiSession.InstallMessage.WARNING);
                        ForceDeleteFolderWithCmd(folder, session); // Fallback method
                    }
                }
                else
                {
                    session.Log($"Folder not found: {folder}", MsiSession.InstallMessage.INFO);
                }
            }
        }

        /// <summary>
        /// Runs rmdir /S /Q through cmd.exe /c on the quoted path. Every failure, including the
        /// character check above the command, is logged here and rethrown to
        /// DeleteSpecifiedFolders.
        /// </summary>
        private void ForceDeleteFolderWithCmd(string folder, IMsiSession session)
        {
            try
            {
                // Refuse paths that could break out of the quoted argument or be expanded by cmd.exe
                if (folder.IndexOfAny(new[] { '"', '%', '!' }) >= 0)
                {
                    throw new IOException($"Folder path contains characters not allowed for cmd.exe: {folder}");
                }

                string command = $"rmdir /S /Q \"{folder}\"";
                int exitCode = _processExecutor.ExecuteCommandReturnExitCode($"cmd.exe /c {command}");
                // Exit code 0 alone is not enough; the folder must also no longer exist, otherwise
                // an IOException is thrown.
                if (exitCode == 0 && !_fileSystemHelper.DirectoryExists(folder))
                {
                    session.Log($"Successfully deleted folder using cmd.exe: {folder}", MsiSession.InstallMessage.INFO);
                }
                else
                {
                    session.Log($"cmd.exe failed to delete folder {folder}. Exit code: {exitCode}", MsiSession.InstallMessage.ERROR);

                    // Throw an exception as the deletion failed
                    throw new IOException($"cmd.exe failed to delete folder {folder}.");
                }
            }
            catch (Exception ex)
            {
                session.Log($"Error during cmd.exe deletion of folder {folder}: {ex.Message}", MsiSession.InstallMessage.ERROR);
                throw; // Rethrow to ensure failure is not masked
            }
        }

        /// <summary>
        /// Splits the path on backslashes and continues only when the second-to-last segment is
        /// TelmeMex in any case, then rebuilds that parent path. Example: C:\Program
        /// Files\TelmeMex\Cloud Drive Mapper splits into four segments, and segment 2 is TelmeMex,
        /// so root C:\ plus Program Files and TelmeMex gives C:\Program Files\TelmeMex. A path of
        /// two or fewer segments, such as C:\TelmeMex, is never considered.
        /// </summary>
        private void CleanupTelmeMexFolder(IMsiSession session, string appPath)
        {
            string[] pathSegments = appPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            // Only the TelmeMex vendor folder directly above APPDIR is a candidate, never another ancestor.
            if (pathSegments.Length > 2 && string.Equals(pathSegments[pathSegments.Length - 2], "TelmeMex", StringComparison.OrdinalIgnoreCase))
            {
                // Split removed the backslash after the drive segment, so it is added back here to
                // make the rebuilt path start at the drive root.
                string root = pathSegments[0] + "\\";
                string telmeMexPath = _fileSystemHelper.CombinePath(new[] { root }.Concat(pathSegments.Skip(1).Take(pathSegments.Length - 2)).ToArray());

                if (_fileSystemHelper.DirectoryExists(telmeMexPath))
                {
                    // Only subdirectories block deletion; loose files in the vendor folder do not,
                    // and the recursive delete removes them. A failure here has no cmd.exe
                    // fallback and goes straight to ExecuteInternal's catch.
                    if (!_fileSystemHelper.GetDirectories(telmeMexPath).Any())
                    {
                        _fileSystemHelper.DeleteDirectory(telmeMexPath, true);
                        session.Log($"Deleted folder: {telmeMexPath}", MsiSession.InstallMessage.INFO);
                    }
                    else
                    {
                        session.Log($"Subfolders found in {telmeMexPath}, folder not deleted.",
                            MsiSession.InstallMessage.INFO);
                    }
                }
                else
                {
                    session.Log($"Folder not found: {telmeMexPath}", MsiSession.InstallMessage.INFO);
                }
            }
        }


        /// <summary>
        /// Writes the message at error level and the stack trace at info level; with a null session
        /// nothing is written.
        /// </summary>
        private void LogException(IMsiSession session, Exception ex)
        {
            if (session != null)
            {
                session.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
            }
            if (!string.IsNullOrEmpty(ex.StackTrace) && session != null)
            {
                session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
            }
        }
    }
}
