/*
 * Gets a license key for the installation and classifies its format for later setup steps.
 * GetLicenseKey keeps a LICENSEKEY property that is already set. Otherwise it copies the registry
 * LicenseKey value into that property, looking in the machine key before the user key.
 * ValidateLicenseKey reads that property, so it sees a key from the registry only if GetLicenseKey
 * ran first. It sorts the key as empty, legacy, malformed or valid, stores the category code in
 * LicenseValidationResponse, and returns failure only when validation itself throws. Keys appear
 * in the log only in masked form.
 */
using InstallerCustomActions.Helpers;

using System;
using System.Text.RegularExpressions;

namespace InstallerCustomActions.LicenseKey
{
    public class LicenseKeyHandler
    {
        /// <summary>
        /// Entry point that uses a real registry helper and returns 0 or 1. It logs nothing if the
        /// session cannot be created.
        /// </summary>
        public static int GetLicenseKey(string msiHandle)
        {
            MsiSession session = null;
            try
            {
                session = new MsiSession(msiHandle);

                session.Log("Starting Custom Action: Get License Key", MsiSession.InstallMessage.INFO);

                return ExecuteGetLicenseKey(session, new RegistryHelper());
            }
            catch (Exception ex)
            {
                session?.Log($"Unhandled exception in GetLicenseKey: {ex.Message}", MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
                }
                return 1; // Indicate failure
            }
        }

        public static int ExecuteGetLicenseKey(IMsiSession session, IRegistryHelper registryHelper)
        {
            try
            {
                {
                    var licenseKeyFromMsi = session.GetProperty("LICENSEKEY");
                    // A key supplied on the command line wins, and the registry is not read at
                    // all.
                    if (!string.IsNullOrEmpty(licenseKeyFromMsi))
                    {
                        session.Log($"License key is provided by command line: {MaskLicenseKey(licenseKeyFromMsi)}", MsiSession.InstallMessage.INFO);
                    }
                    else
                    {
                        var registryPath = @"SOFTWARE\TelmeMex\Cloud Drive Mapper";
                        string licenseKeyFromRegistry = null;

                        // Check HKLM first
                        if (registryHelper.KeyExists($"HKLM\\{registryPath}"))
                        {
                            // The value is read only when the key exists. A null or empty result
                            // lets the HKCU lookup below run.
                            licenseKeyFromRegistry = registryHelper.GetValue($"HKLM\\{registryPath}", "LicenseKey");
                            session.Log($"License key from HKLM: {MaskLicenseKey(licenseKeyFromRegistry)}", MsiSession.InstallMessage.INFO);
                        }

                        // If not found in HKLM, check HKCU
                        if (string.IsNullOrEmpty(licenseKeyFromRegistry) && registryHelper.KeyExists($"HKCU\\{registryPath}"))
                        {
                            // HKCU is used only when HKLM gave nothing, so a machine key always
                            // takes precedence over a user key.
                            licenseKeyFromRegistry = registryHelper.GetValue($"HKCU\\{registryPath}", "LicenseKey");
                            session.Log($"License key from HKCU: {MaskLicenseKey(licenseKeyFromRegistry)}", MsiSession.InstallMessage.INFO);
                        }

                        // Set the property if found in the registry
                        if (!string.IsNullOrEmpty(licenseKeyFromRegistry))
                        {
                            // The property is written only when a registry key was found.
                            // Otherwise LICENSEKEY stays unset and the action still returns 0.
                            session.SetProperty("LICENSEKEY", licenseKeyFromRegistry);
                            session.Log($"LICENSEKEY set to: {MaskLicenseKey(licenseKeyFromRegistry)}", MsiSession.InstallMessage.INFO);
                        }
                        else
                        {
                            session.Log("No license key found in HKLM or HKCU.", MsiSession.InstallMessage.INFO);
                        }
                    }
                    session.Log("Ending Custom Action: Get License Key", MsiSession.InstallMessage.INFO);
                    return 0; // Success
                }
            }

            catch (Exception ex)
            {
                session.Log($"Exception in ExecuteGetLicenseKey: {ex.Message}", MsiSession.InstallMessage.ERROR);
                return 1; // Failed
            }
        }

        /// <summary>
        /// Shows only the last four characters. A 10-character key ABCDEF1234 gives ******1234, a
        /// key of four or fewer characters is fully starred, and null or empty is returned
        /// unchanged.
        /// </summary>
        internal static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey) || licenseKey.Length <= 4)
            {
                return string.IsNullOrEmpty(licenseKey) ? licenseKey : new string('*', licenseKey.Length);
            }
            return new string('*', licenseKey.Length - 4) + licenseKey.Substring(licenseKey.Length - 4);
        }
    }


    public class ValidateLicenseKeyHandler
    {
        /// <summary>
        /// Pairs the code stored in LicenseValidationResponse with whether the action succeeds. The
        /// private constructor limits the possible values to the factory methods below.
        /// </summary>
        private class LicenseValidationResult
        {
            public string ResponseCode { get; }
            public bool IsSuccess { get; }

            private LicenseValidationResult(string responseCode, bool isSuccess)
            {
                ResponseCode = responseCode;
                IsSuccess = isSuccess;
            }

            public static LicenseValidationResult Success()
                => new LicenseValidationResult("0", true);

            public static LicenseValidationResult LicenseKeyEmpty()
                => new LicenseValidationResult("1", true); // Allow installation with no key

            public static LicenseValidationResult LegacyKeyDetected()
                => new LicenseValidationResult("3", true);

            public static LicenseValidationResult InvalidFormat()
                => new LicenseValidationResult("2", true); // Allow installation with invalid format

            /// <summary>
            /// Shares code 1 with LicenseKeyEmpty, so the property alone cannot tell an empty key
            /// from a validation error. Only the return value differs.
            /// </summary>
            public static LicenseValidationResult Failure()
                => new LicenseValidationResult("1", false);
        }

        /// <summary>
        /// Gets its session from MsiSessionFactory and writes the result code to the session before
        /// returning. It returns 1 only for Failure or for an exception around session use.
        /// </summary>
        public static int ValidateLicenseKey(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                session.Log("Starting Custom Action: Validate License Key", MsiSession.InstallMessage.INFO);

                // Retrieve the LICENSEKEY property
                var licenseKey = session.GetProperty("LICENSEKEY");
                session.Log($"License Key: {LicenseKeyHandler.MaskLicenseKey(licenseKey)}", MsiSession.InstallMessage.INFO);

                var result = ValidateLicenseKeyFormat(session, licenseKey);
                session.SetProperty("LicenseValidationResponse", result.ResponseCode);

                session.Log("Ending Custom Action: Validate License Key", MsiSession.InstallMessage.INFO);

                // Every category except Failure counts as success, so an empty, legacy or
                // malformed key never stops the installation at this action.
                return result.IsSuccess ? 0 : 1;
            }
            catch (Exception ex)
            {
                LogException(session, "Unhandled exception in ValidateLicenseKey", ex);
                return 1;
            }
        }

        private static LicenseValidationResult ValidateLicenseKeyFormat(IMsiSession session, string licenseKey)
        {
            try
            {
                if (string.IsNullOrEmpty(licenseKey))
                {
                    session.Log("License key is empty.", MsiSession.InstallMessage.INFO);
                    return LicenseValidationResult.LicenseKeyEmpty();
                }

                // The SL- prefix is checked before the character test, which would otherwise
                // reject the dash.
                if (licenseKey.StartsWith("SL-"))
                {
                    session.Log("Legacy license key detected.", MsiSession.InstallMessage.INFO);
                    return LicenseValidationResult.LegacyKeyDetected();
                }

                if (!IsLicenseKeyFormatValid(licenseKey))
                {
                    session.Log("Invalid license key format. Only alphanumeric characters are allowed.", MsiSession.InstallMessage.INFO);
                    return LicenseValidationResult.InvalidFormat();
                }

                // For alphanumeric keys, length decides the result. 40 characters gives
                // InvalidFormat (2), exactly 64 gives LegacyKeyDetected (3), and 65 or more gives
                // Success (0).
                if (licenseKey.Length < 64)
                {
                    session.Log("License key is too short.", MsiSession.InstallMessage.INFO);
                    return LicenseValidationResult.InvalidFormat();
                }

                if (licenseKey.Length == 64)
                {
                    session.Log("Legacy license key detected.", MsiSession.InstallMessage.INFO);
                    return LicenseValidationResult.LegacyKeyDetected();
                }

                session.Log("License key format is valid.", MsiSession.InstallMessage.INFO);
                return LicenseValidationResult.Success();
            }
            catch (Exception ex)
            {
                LogException(session, "Error during license key validation", ex);
                return LicenseValidationResult.Failure();
            }
        }

        private static bool IsLicenseKeyFormatValid(string licenseKey)
        {
            // The pattern accepts only ASCII letters and digits and needs at least one character.
            // The regex is built again on every call.
            var regex = new Regex(@"^[a-zA-Z0-9]+$", RegexOptions.Compiled);
            return regex.IsMatch(licenseKey);
        }

        /// <summary>
        /// Works with a null session, because the catch in ValidateLicenseKey can run before a
        /// session exists.
        /// </summary>
        private static void LogException(IMsiSession session, string message, Exception ex)
        {
            session?.Log($"{message}: {ex.Message}", MsiSession.InstallMessage.ERROR);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                session?.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
            }
        }
    }
}
