/*
 * Adds msedgewebview2.exe to the ExcludedImageNames value under the Citrix CtxHook registry key,
 * but only when a Citrix key is present at all. Execute builds the session and a default registry
 * helper and passes them to ExecuteInternal. ExecuteInternal checks SOFTWARE\Citrix, then either
 * updates the existing CtxHook key or creates it with that value. Machines without the Citrix key
 * finish with 0 and no registry change; any exception returns 1.
 */
using System;
using Microsoft.Win32;
using InstallerCustomActions.Helpers;

namespace InstallerCustomActions.Citrix
{
    public class CitrixCtxHookDetectionWebView2
    {
        private readonly IRegistryHelper _registryHelper;

        public CitrixCtxHookDetectionWebView2(IRegistryHelper registryHelper)
        {
            _registryHelper = registryHelper ?? throw new ArgumentNullException(nameof(registryHelper));
        }

        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;

            try
            {
                session = MsiSessionFactory.CreateSession(msiHandle);
                var registryHelper = new RegistryHelper();
                return ExecuteInternal(session, registryHelper);
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.ERROR);
                }
                return 1; // Error code
            }
        }

        public static int ExecuteInternal(IMsiSession session, IRegistryHelper registryHelper)
        {
            try
            {
                session.Log("Starting Custom Action: CitrixCtxHookDetectionWebView2", MsiSession.InstallMessage.INFO);

                // Path to the Citrix registry key
                string citrixPath = @"SOFTWARE\Citrix";
                // This method passes only subkey paths; which hive they resolve in is decided by
                // the registry helper.
                if (!registryHelper.KeyExists(citrixPath))
                {
                    session.Log("Citrix Virtual Desktop Agent not found. No changes made.", MsiSession.InstallMessage.INFO);
                    return 0; // Successfully exit, no changes made.
                }

                session.Log("Citrix environment detected.", MsiSession.InstallMessage.INFO);

                // Path to the CtxHook key
                string ctxHookPath = @"SOFTWARE\Citrix\CtxHook";
                // An existing CtxHook key keeps its other entries and only gets the name added; a
                // missing one is created with the name as its sole entry.
                if (registryHelper.KeyExists(ctxHookPath))
                {
                    UpdateExcludedImageNames(ctxHookPath, session, registryHelper);
                }
                else
                {
                    CreateCtxHookKey(ctxHookPath, session, registryHelper);
                }

                session.Log("Ending Custom Action: CitrixCtxHookDetectionWebView2", MsiSession.InstallMessage.INFO);
                return 0; // Successful execution
            }
            catch (Exception ex)
            {
                session.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.ERROR);
                }
                return 1; // Error
            }
        }

        /// <summary>
        /// Three outcomes: a non-empty list lacking the name gets ",msedgewebview2.exe" appended, a
        /// null or empty value is replaced by the name alone, and otherwise nothing is written.
        /// Example: "a.exe,b.exe" becomes "a.exe,b.exe,msedgewebview2.exe". The presence test is a
        /// case-insensitive substring match over the whole string, not a comparison per
        /// comma-separated entry.
        /// </summary>
        private static void UpdateExcludedImageNames(string ctxHookPath, IMsiSession session,
            IRegistryHelper registryHelper)
        {
            var currentValue = registryHelper.GetValue(ctxHookPath, "ExcludedImageNames");
            if (!string.IsNullOrEmpty(currentValue) &&
                !currentValue.Contains("msedgewebview2.exe", StringComparison.OrdinalIgnoreCase))
            {
                string updatedValue = $"{currentValue},msedgewebview2.exe";
                registryHelper.SetValue(ctxHookPath, "ExcludedImageNames", updatedValue, RegistryValueKind.String);
                session.Log("msedgewebview2.exe added to the ExcludedImageNames list.", MsiSession.InstallMessage.INFO);
            }
            else if (string.IsNullOrEmpty(currentValue))
            {
                registryHelper.SetValue(ctxHookPath, "ExcludedImageNames", "msedgewebview2.exe", RegistryValueKind.String);
                session.Log("ExcludedImageNames value created with msedgewebview2.exe.", MsiSession.InstallMessage.INFO);
            }
            else
            {
                session.Log("msedgewebview2.exe is already in the ExcludedImageNames list.",
                    MsiSession.InstallMessage.INFO);
            }
        }

        private static void CreateCtxHookKey(string ctxHookPath, IMsiSession session,
            IRegistryHelper registryHelper)
        {
            // CreateKey runs before SetValue so the value is written into the newly created key.
            registryHelper.CreateKey(ctxHookPath);
            registryHelper.SetValue(ctxHookPath, "ExcludedImageNames", "msedgewebview2.exe", RegistryValueKind.String);
            session.Log("CtxHook key and ExcludedImageNames value created with msedgewebview2.exe.",
                MsiSession.InstallMessage.INFO);
        }
    }
}
