/*
 * Reads the installed driver's version and path from the registry and exposes them to later steps
 * as the CURRENT_IAMFSP_VERSION and CURRENT_IAMFSP_NAME properties, which the move-to-temp and
 * upgrade unregister actions read. GetCurrentVersion wraps the raw handle in a session and passes
 * the static RegistryAccessor to ExecuteGetCurrentVersion. RegistryAccessor does the actual HKLM
 * and HKCU reads.
 */
using System;
using Microsoft.Win32;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class TelmeMexFspHandler
    {
        private const string REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER = @"SOFTWARE\TelmeMex\Cloud Drive Mapper";
        private const string DRIVER_VERSION_REGVALUE_NAME = "DriverVersion";
        private const string IAMFSPPATH_REGVALUE_NAME = "IamFspPath";
        private const string CURRENT_IAMFSP_VERSION_MSI_PROP = "CURRENT_IAMFSP_VERSION";
        private const string CURRENT_IAMFSP_NAME_MSI_PROP = "CURRENT_IAMFSP_NAME";

        /// <summary>
        /// The property is static and settable so tests can swap in a fake; a replacement is shared
        /// by every later call in the process until it is set again.
        /// </summary>
        public static IRegistryAccessor RegistryAccessor { get; set; } = new RegistryAccessor();
        
        // Main entry point for the custom action.
        public static int GetCurrentVersion(string msiHandle)
        {
            MsiSession session = null;
            int hMsi = 0;
            try
            {
                session = new MsiSession(msiHandle);
                session.Log("Starting Custom Action: Get Current IAMFsp Driver Version", MsiSession.InstallMessage.INFO);

                // Pass the wrapper (or mock in tests) to a testable method.
                return ExecuteGetCurrentVersion(session, RegistryAccessor);
            }
            catch (Exception ex)
            {
                // session is null here if the MsiSession constructor threw, hence the
                // null-conditional calls.
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
            finally
            {
                if (hMsi != 0)
                {
                    MsiHelper.CloseHandle(hMsi);
                }
            }
        }

        // Testable method that accepts an IRegistryAccessor.
        public static int ExecuteGetCurrentVersion(IMsiSession session, IRegistryAccessor registryAccessor)
        {
            int hMsi = 0;
            try
            {
                // Read from HKLM using the registry accessor.
                string driverVersion = registryAccessor.GetHklmValue(
                    REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER,
                    DRIVER_VERSION_REGVALUE_NAME
                );
                // Both HKLM reads happen before any fallback, so both are logged even when blank.
                string iamFspPath = registryAccessor.GetHklmValue(
                    REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER,
                    IAMFSPPATH_REGVALUE_NAME
                );

                session.Log("TelmeMexFsp DriverVersion from HKLM: " + driverVersion, MsiSession.InstallMessage.INFO);
                session.Log("TelmeMexFsp IamFspPath from HKLM: " + iamFspPath, MsiSession.InstallMessage.INFO);

                // Fallback to HKCU if needed.
                if (string.IsNullOrWhiteSpace(driverVersion))
                {
                    driverVersion = registryAccessor.GetHkcuValue(
                        REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER,
                        DRIVER_VERSION_REGVALUE_NAME
                    );
                    session.Log("Fallback DriverVersion from HKCU: " + driverVersion, MsiSession.InstallMessage.INFO);
                }
                if (string.IsNullOrWhiteSpace(iamFspPath))
                {
                    iamFspPath = registryAccessor.GetHkcuValue(
                        REG_KEY_TELMEMEX_CLOUDDRIVEMAPPER,
                        IAMFSPPATH_REGVALUE_NAME
                    );
                    session.Log("Fallback IamFspPath from HKCU: " + iamFspPath, MsiSession.InstallMessage.INFO);
                }

                // Set MSI properties if found.
                if (!string.IsNullOrWhiteSpace(driverVersion))
                {
                    session.SetProperty(CURRENT_IAMFSP_VERSION_MSI_PROP, driverVersion);
                    session.Log("Set MSI property CURRENT_IAMFSP_VERSION = " + driverVersion, MsiSession.InstallMessage.INFO);
                }
                if (!string.IsNullOrWhiteSpace(iamFspPath))
                {
                    session.SetProperty(CURRENT_IAMFSP_NAME_MSI_PROP, iamFspPath);
                    session.Log("Set MSI property CURRENT_IAMFSP_NAME = " + iamFspPath, MsiSession.InstallMessage.INFO);
                }
                if (string.IsNullOrWhiteSpace(driverVersion) && string.IsNullOrWhiteSpace(iamFspPath))
                {
                    session.Log("No driver version or path found in HKLM or HKCU.", MsiSession.InstallMessage.INFO);
                }

                session.Log("Completed Custom Action: Get IAMFsp Driver Current Version", MsiSession.InstallMessage.INFO);
                // Missing values are not a failure: the method returns 0 whenever no exception
                // occurs, and returns 1 only from the catch.
                return 0;
            }
            catch (Exception ex)
            {
                session.Log("Unhandled exception in ExecuteGetCurrentVersion: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
            finally
            {
                if (hMsi != 0)
                {
                    MsiHelper.CloseHandle(hMsi);
                }
            }
        }
    }
    
    /// <summary>
    /// Both readers return null when the key does not exist, because OpenSubKey then returns null.
    /// They also return null when the value is missing or is not a string, a DWORD for example,
    /// because of the as cast.
    /// </summary>
    public class RegistryAccessor : IRegistryAccessor
    {
        public string GetHklmValue(string keyPath, string valueName)
        {
            // The key is opened read-only and disposed after the single read.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        public string GetHkcuValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName) as string;
            }
        }
    }
}
