/*
 * Locates per-user local application data folders and Windows account details so that CDM core
 * instances can be found on the machine. Folders come either from each HKEY_USERS profile's Shell
 * Folders key or from a process owner's name mapped under C:\Users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace CDM.Control
{
    class PathHelpers
    {

        /// <summary>
        /// Relative folder, appended to a local application data path, under which the .grpc host
        /// files are searched.
        /// </summary>
        public const string DefaultGrpcPath = @"TelmeMex\Cloud Drive Mapper";

        [SupportedOSPlatform("windows")]
        public static string GetAppDataForCurrentUser()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        [SupportedOSPlatform("windows")]
        public static List<string> GetAppDataFolderPathForAllUsersOfTheSystem()
        {
            // this function needs to run with Admin privileges.
            // Recognize all AppData folders for all user profiles
            string[] sidKeys = Registry.Users.GetSubKeyNames();
            List<string> appDataFolders = new List<string>();
            foreach (var sid in sidKeys)
            {
                // Each SID is substituted into the key path. A profile whose key or Local AppData
                // value is missing or not a string adds no folder, so the list can be empty.
                object pathObj = Registry.GetValue(@"HKEY_USERS\$SID$\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders".Replace("$SID$", sid), "Local AppData", null);
                if (pathObj is string path && !string.IsNullOrWhiteSpace(path))
                {
                    Console.WriteLine("Detected %localappdata% folder: " + path);
                    appDataFolders.Add(path);
                }
            }

            return appDataFolders;
        }

        [SupportedOSPlatform("windows")]
        public static bool IsAdmin()
        {
            var identity = WindowsIdentity.GetCurrent()!;
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string GetUsernameForProcess(int pid)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {pid}"))
                {
                    // Only the first matching process is read. GetOwner fills slot 0 with the
                    // account name and slot 1 with the domain, which is discarded.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string[] argList = new string[2];
                        obj.InvokeMethod("GetOwner", argList);
                        string username = argList[0];
                        return username;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving process user: " + ex.Message);
            }

            // Reached when no process has this ID or the WMI query throws, so null means unknown.
            return null;
        }

        public static string GetUserAppDataPath(string username)
        {
            string appDataPath = Path.Combine(@"C:\Users", username, "AppData", "Local");
            if (!Directory.Exists(appDataPath))
            {
                return null;
            }

            return appDataPath;
        }
    }
}
