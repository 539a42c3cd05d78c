/*
 * Builds a unique side-by-side folder path for the driver and hands it to later install steps
 * through the IAMFSPSXSPATH property. Execute wraps the raw handle in a session and delegates to
 * ExecuteInternal, which tests can call with a substitute session. Each layer logs its own errors
 * and returns 1 on failure and 0 on success.
 */
using System;
using System.IO;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class GenerateSxsFolderName
    {
        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                // Create an IMsiSession wrapper (MsiSessionFactory returns an IMsiSession)
                session = MsiSessionFactory.CreateSession(msiHandle);
                session.Log("Starting Custom Action: GenerateSxsFolderName", MsiSession.InstallMessage.INFO);
                return ExecuteInternal(session);
            }
            catch (Exception ex)
            {
                // ExecuteInternal catches its own errors, so this catch mainly sees failures of
                // the factory or of the first Log call; if the factory threw, session is still
                // null and 1 is returned with nothing logged.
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
        
        // Testable internal method.
        public static int ExecuteInternal(IMsiSession session)
        {
            try
            {
                session.Log("Executing internal logic for GenerateSxsFolderName", MsiSession.InstallMessage.INFO);

                // Retrieve and validate APPDIR.
                string appPath = session.GetProperty("APPDIR");
                // Whitespace-only values count as missing, and both required properties are
                // checked before anything is written, so a failure here leaves IAMFSPSXSPATH
                // untouched.
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    session.Log("APPDIR property is missing or empty.", MsiSession.InstallMessage.ERROR);
                    return 1;
                }

                // Retrieve and validate DriverVersion.
                string driverVersion = session.GetProperty("DriverVersion");
                if (string.IsNullOrWhiteSpace(driverVersion))
                {
                    session.Log("DriverVersion property is missing or empty.", MsiSession.InstallMessage.ERROR);
                    return 1;
                }

                // Generate timestamp.
                string timestamp = DateTime.Now.ToString("ddMMyyyyHHmmss");

                // Compose SxS folder name and path.
                string sxSFolderName = $"SxS.{driverVersion}.{timestamp}";
                // An APPDIR of C:\App\ and a DriverVersion of 1.2.3 give C:\App\SxS\SxS.1.2.3.<14
                // digits>, where the digits are the local day, month, four-digit year, 24-hour
                // hour, minute and second, each zero-padded.
                string sxSPath = Path.Combine(appPath.TrimEnd('\\'), "SxS", sxSFolderName);

                session.SetProperty("IAMFSPSXSPATH", sxSPath);
                session.Log("IAMFSPSXSPATH set to: " + sxSPath, MsiSession.InstallMessage.INFO);

                return 0;
            }
            catch (Exception ex)
            {
                session.Log("Exception in ExecuteInternal: " + ex.Message, MsiSession.InstallMessage.ERROR);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    session.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                }
                return 1;
            }
        }
    }
}
