/*
 * The installer session behind the handle string that Windows Installer passes to a custom
 * action. Properties and log messages go through msi.dll's Unicode API.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using InstallerCustomActions.TelmeMexFsp;

namespace InstallerCustomActions
{
    public class MsiSession : IMsiSession
    {
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;

        private readonly int _handle;

        public enum InstallMessage
        {
            ERROR = 0x01000000,
            WARNING = 0x02000000,
            INFO = 0x04000000
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetPropertyW(int hInstall, string szName, StringBuilder szValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiSetPropertyW(int hInstall, string szName, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiCreateRecord(int cParams);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiRecordSetStringW(int hRecord, int iField, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiProcessMessage(int hInstall, int eMessageType, int hRecord);

        public MsiSession(string msiHandle)
        {
            _handle = int.Parse(msiHandle);
        }

        public string CustomActionData => GetProperty("CustomActionData");

        public string GetProperty(string propertyName)
        {
            int length = 256;
            var buffer = new StringBuilder(length);
            int result = MsiGetPropertyW(_handle, propertyName, buffer, ref length);
            if (result == ERROR_MORE_DATA)
            {
                length++;
                buffer = new StringBuilder(length);
                result = MsiGetPropertyW(_handle, propertyName, buffer, ref length);
            }

            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException($"MsiGetProperty failed for {propertyName} with error {result}");
            }

            return buffer.ToString();
        }

        public void SetProperty(string propertyName, string value)
        {
            int result = MsiSetPropertyW(_handle, propertyName, value);
            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException($"MsiSetProperty failed for {propertyName} with error {result}");
            }
        }

        public void Log(string message, InstallMessage messageType)
        {
            int record = CreateRecord(0);
            try
            {
                MsiRecordSetStringW(record, 0, message);
                MsiProcessMessage(_handle, (int)messageType, record);
            }
            finally
            {
                MsiHelper.CloseHandle(record);
            }
        }

        public int CreateRecord(int fieldCount)
        {
            return MsiCreateRecord(fieldCount);
        }
    }
}
