/*
 * Reports whether the CoAuth handler's COM class has a ServerExecutable value under its
 * LocalServer32 key: 0 when the value is present, 1 when it is missing. Execute builds the session
 * and a default registry helper and passes them to ExecuteInternal. Errors also return 1, so the
 * return code alone cannot tell a missing value from a failed lookup; only the log shows which.
 */
using System;
using InstallerCustomActions.Helpers;

namespace InstallerCustomActions.CoAuthHandler
{
    public class CoAuthHandlerInstallerChecker
    {
        private readonly IRegistryHelper _registryHelper;
        
        /// <summary>
        /// This path includes the hive name HKEY_CLASSES_ROOT, unlike the relative subkey paths
        /// used with the helper elsewhere, so the helper receives a fully qualified path.
        /// </summary>
        private const string RegistryPath = @"HKEY_CLASSES_ROOT\CLSID\{1fd0f480-ccf3-4596-b2de-e536e683241e}\LocalServer32";
        private const string PropertyName = "ServerExecutable";

        public CoAuthHandlerInstallerChecker(IRegistryHelper registryHelper)
        {
            _registryHelper = registryHelper ?? throw new ArgumentNullException(nameof(registryHelper));
        }

        public static int Execute(string msiHandle)
        {
            IMsiSession session = null; // Declare the session variable in a scope accessible by the catch block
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
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1; // Indicator of error
            }
        }

        public static int ExecuteInternal(IMsiSession session, IRegistryHelper registryHelper)
        {
            try
            {
                session.Log("Starting Custom Action: CoAuthHandlerInstallerChecker", MsiSession.InstallMessage.INFO);

                session.Log($"Checking registry path: {RegistryPath}", MsiSession.InstallMessage.INFO);

                var value = registryHelper.GetValue(RegistryPath, PropertyName);

                // Only null means absent; an empty string still counts as present and returns 0.
                if (value != null)
                {
                    session.Log($"The '{PropertyName}' exists with value: {value}", MsiSession.InstallMessage.INFO);
                    return 0; // Indicates that the property exists
                }

                session.Log($"The property '{PropertyName}' does not exist.", MsiSession.InstallMessage.INFO);
                return 1; // Indicates that the property does not exist
            }
            catch (Exception ex)
            {
                session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1; // Indicator of error
            }
            finally
            {
                // The finally block writes the end message on every path, after the return value
                // has been chosen.
                session?.Log("Ending Custom Action: CoAuthHandlerInstallerChecker", MsiSession.InstallMessage.INFO);
            }
        }
    }
}
