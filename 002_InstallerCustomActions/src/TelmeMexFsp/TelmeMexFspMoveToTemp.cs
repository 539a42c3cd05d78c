/*
 * Unregisters the currently installed driver DLL, then moves the driver folders out of the install
 * directory into a new TelmeMexFspTemp<n> folder under the Windows temp directory. Execute builds
 * real session, file system, process and environment objects and calls ExecuteInternal, which
 * takes them as interfaces for testing. ExecuteInternal finds the DLL through a chain of fallbacks
 * and stops with 1 if the DLL cannot be found or unregistered. Only after that does it move
 * whichever of SxS, DriverDev and Drivers exist. The cleanup handler later searches these temp
 * folders for the DLL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class TelmeMexFspMoveToTemp
    {
        private const string REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER = @"SOFTWARE\TelmeMex\Cloud Drive Mapper";
        private const string DRIVER_VERSION_REGVALUE_NAME = "DriverVersion";

        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                // Create a session wrapper for MSI operations.
                session = MsiSessionFactory.CreateSession(msiHandle);

                // Create real implementations for production.
                var fileSystem = new FileSystemWrapper();
                var executor = new ProcessExecutor();
                var envHelper = new EnvironmentHelper();

                return ExecuteInternal(session, fileSystem, executor, envHelper);
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                }
                if (!string.IsNullOrEmpty(ex.StackTrace) && session != null)
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
        }

        public static int ExecuteInternal(IMsiSession session, IFileSystem fileSystem, IProcessExecutor executor, IEnvironmentHelper envHelper)
        {
            try
            {
                session.Log("Starting Custom Action: TelmeMexFspMoveToTemp", MsiSession.InstallMessage.INFO);

                // Read properties from MSI.
                string appPath = session.GetProperty("APPDIR")?.TrimEnd('\\');
                string driverVersion = session.GetProperty("CURRENT_IAMFSP_VERSION");
                // The APPDIR trim above is null-conditional because GetProperty may return null.
                // This Windows temp path comes from the environment helper and is used only when a
                // destination folder is chosen.
                string windowsTempPath = Path.Combine(envHelper.GetFolderPath(Environment.SpecialFolder.Windows), "Temp").TrimEnd('\\');

                // Early exit if appPath is missing.
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    // A missing install path ends the action successfully, before any registry
                    // read or unregistration.
                    session.Log("AppPath is null or empty, exiting with code 0.", MsiSession.InstallMessage.INFO);
                    return 0;
                }

                // If driverVersion is missing or "0", fall back to the DriverVersion value in HKLM.
                if (string.IsNullOrWhiteSpace(driverVersion) || driverVersion == "0")
                {
                    // The key is read directly rather than through an injected interface. A failed
                    // or empty read keeps the old driverVersion, and an exception here is only
                    // logged.
                    try
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER))
                        {
                            string driverVer = key?.GetValue(DRIVER_VERSION_REGVALUE_NAME) as string;
                            if (!string.IsNullOrWhiteSpace(driverVer))
                            {
                                driverVersion = driverVer;
                                session.Log("Fallback: CURRENT_IAMFSP_VERSION obtained from HKLM DriverVersion = " + driverVer, MsiSession.InstallMessage.INFO);
                            }
                            else
                            {
                                session.Log("Fallback failed: HKLM DriverVersion not present or empty.", MsiSession.InstallMessage.INFO);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log("Fallback registry read threw: " + ex.Message, MsiSession.InstallMessage.INFO);
                    }
                }

                // Construct DLL path.
                string dllFileName = "TelmeMexFsp-x64.dll";
                // With version 1.2.3 the first candidate is
                // <appPath>\SxS\SxS.1.2.3\TelmeMexFsp-x64.dll; if the version is still null, the
                // folder name is just 'SxS.'.
                string dllFile = Path.Combine(appPath, "SxS", "SxS." + driverVersion, dllFileName);

                if (!fileSystem.FileExists(dllFile))
                {
                    // Fallback: search for any "SxS.*" directory containing the DLL.
                    string sxsParent = Path.Combine(appPath, "SxS");
                    // The wildcard lets suffixed folders match, such as the SxS.1.2.3.<timestamp>
                    // names that GenerateSxsFolderName produces. The first listed folder holding
                    // the DLL wins; if none does, the ?? keeps the previous path so the next
                    // existence check still fails.
                    string sxsPattern = "SxS." + driverVersion + "*";
                    dllFile = fileSystem.EnumerateDirectories(sxsParent, sxsPattern)
                                        .Select(dir => Path.Combine(dir, dllFileName))
                                        .FirstOrDefault(fileSystem.FileExists) ?? dllFile;
                }
                if (!fileSystem.FileExists(dllFile))
                {
                    // Fallback to CURRENT_IAMFSP_NAME.
                    string currentDllFileName = session.GetProperty("CURRENT_IAMFSP_NAME")?.TrimEnd('\\');
                    // CURRENT_IAMFSP_NAME is treated as the folder that directly contains the DLL,
                    // not as the DLL path itself.
                    if (!string.IsNullOrWhiteSpace(currentDllFileName))
                    {
                        string currentDllPath = Path.Combine(currentDllFileName, dllFileName);
                        if (fileSystem.FileExists(currentDllPath))
                        {
                            dllFile = currentDllPath;
                        }
                    }
                }
                // Reaching this point with no file means all three candidates failed; nothing has
                // been unregistered or moved yet.
                if (!fileSystem.FileExists(dllFile))
                {
                    session.Log("DLL not found after fallbacks: " + dllFile + ". Cannot proceed without uninstalling the current driver.", MsiSession.InstallMessage.ERROR);
                    return 1;
                }

                // Unregister the DLL via regsvr32.
                int regSvr32ExitCode = executor.ExecuteCommandReturnExitCode("regsvr32.exe /u /s \"" + dllFile + "\"");
                // A failed unregistration also stops before any folder is moved, so the install
                // directory stays intact.
                if (regSvr32ExitCode != 0)
                {
                    session.Log($"DLL unregistration failed with exit code {regSvr32ExitCode}.", MsiSession.InstallMessage.ERROR);
                    return 1;
                }

                // Define target subdirectories.
                var targetSubDirs = new List<string>
                {
                    "SxS",
                    "DriverDev",
                    "Drivers"
                };

                // Only include directories that exist.
                var existingSubDirs = new List<string>();
                foreach (var subDir in targetSubDirs)
                {
                    var fullPath = Path.Combine(appPath, subDir);
                    // A name counts as present if it exists either as a directory or as a file.
                    if (fileSystem.DirectoryExists(fullPath) || fileSystem.FileExists(fullPath))
                    {
                        existingSubDirs.Add(subDir);
                    }
                    else
                    {
                        session.Log("Not found (ignoring): " + fullPath, MsiSession.InstallMessage.INFO);
                    }
                }
                // When this returns 0, the DLL has already been unregistered.
                if (existingSubDirs.Count == 0)
                {
                    session.Log("No specified folders found, exiting script.", MsiSession.InstallMessage.INFO);
                    return 0;
                }
                
                string baseName = "TelmeMexFspTemp";
                int i = 0;
                string destinationFolder;
                // Picks the first unused numbered name: if TelmeMexFspTemp0 and TelmeMexFspTemp1
                // exist, the loop stops at TelmeMexFspTemp2.
                do
                {
                    destinationFolder = Path.Combine(windowsTempPath, $"{baseName}{i}");
                    i++;
                } while (fileSystem.DirectoryExists(destinationFolder));
                
                fileSystem.CreateDirectory(destinationFolder);
                session.Log("Created destination folder: " + destinationFolder, MsiSession.InstallMessage.INFO);

                foreach (var subDir in existingSubDirs)
                {
                    string sourceDir = Path.Combine(appPath, subDir);
                    string targetDir = Path.Combine(destinationFolder, subDir);

                    try
                    {
                        // Any earlier copy at the target is removed first so the move does not
                        // collide with it.
                        if (fileSystem.DirectoryExists(targetDir))
                        {
                            fileSystem.DeleteDirectory(targetDir, recursive: true);
                        }

                        fileSystem.MoveDirectory(sourceDir, targetDir);
                        session.Log("Successfully moved: " + sourceDir + " to " + targetDir, MsiSession.InstallMessage.INFO);

                        // After a move the source is expected to be gone. If it remains, or if a
                        // move throws, the action returns 1 and the folders already moved stay in
                        // the temp folder.
                        if (fileSystem.DirectoryExists(sourceDir))
                        {
                            session.Log("Move operation incomplete: Source directory still exists at " + sourceDir + ".", MsiSession.InstallMessage.ERROR);
                            return 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Failed to move {sourceDir} to {targetDir}: {ex.Message}", MsiSession.InstallMessage.ERROR);
                        return 1;
                    }
                }

                session.Log("Final destination for moved items: " + destinationFolder, MsiSession.InstallMessage.INFO);
                session.Log("Moved Items: " + string.Join(", ", existingSubDirs), MsiSession.InstallMessage.INFO);
                return 0;
            }
            catch (Exception ex)
            {
                // This outer catch covers failures outside the per-folder moves, such as creating
                // the destination folder, and unlike the other catches it logs no stack trace.
                session.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                return 1;
            }
        }
    }
}
