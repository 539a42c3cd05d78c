/*
 * Stops the installation when the CDMV2_UNSUPPORTED_VERSION property holds any non-blank value,
 * logging an error that names that version. SessionFactory is a settable static delegate, so the
 * session source can be replaced before Execute is called; by default it constructs an MsiSession
 * from the handle.
 */
using System;
using Microsoft.Win32;

namespace InstallerCustomActions.CDMV2
{
    public class CheckV2UnsupportedVersionsHandler
    {
        public static Func<string, IMsiSession> SessionFactory { get; set; } = (handle) => new MsiSession(handle);
        
        public static int Execute(string msiHandle)
        {
            IMsiSession session = null;
            try
            {
                session = SessionFactory(msiHandle);
                session.Log("Starting Custom Action: Check V2 Unsupported Versions", MsiSession.InstallMessage.INFO);

                var detectedVersion = session.GetProperty("CDMV2_UNSUPPORTED_VERSION");
                return ExecuteInternal(session, detectedVersion);
            }
            catch (Exception ex)
            {
                LogException(session, ex);
                return 1; // Failure
            }
        }

        private static int ExecuteInternal(IMsiSession session, string detectedVersion)
        {
            // Any non-whitespace text counts as a detected version and is not parsed. For example,
            // "2.5" returns 1, while a blank or null property returns 0.
            if (!string.IsNullOrWhiteSpace(detectedVersion))
            {
                HandleUnsupportedVersion(session, detectedVersion);
                return 1; // Stop installation
            }

            session.Log("No unsupported V2 version detected.", MsiSession.InstallMessage.INFO);
            return 0; // Success
        }

        private static void HandleUnsupportedVersion(IMsiSession session, string detectedVersion)
        {
            // The detected value appears twice in the message: once as the version found and once
            // as the version to remove.
            var errorMessage =
                $"Error: We have detected that you are currently running Cloud Drive Mapper {detectedVersion}. " +
                $"This version is not compatible with Cloud Drive Mapper V3. " +
                $"If you would like to run Cloud Drive Mapper V2 and V3 together, " +
                $"please remove {detectedVersion} and install Cloud Drive Mapper Legacy instead.";

            session.Log(errorMessage, MsiSession.InstallMessage.ERROR);
        }

        /// <summary>
        /// The null-conditional calls cover a session factory that threw before session was
        /// assigned.
        /// </summary>
        private static void LogException(IMsiSession session, Exception ex)
        {
            session?.Log("Unhandled exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                session?.Log("Stack trace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
            }
        }
    }
}
