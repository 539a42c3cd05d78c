/*
 * Wraps the native MSI handle-closing call; a zero handle is skipped rather than passed to
 * msi.dll.
 */
using System.Runtime.InteropServices;

namespace InstallerCustomActions.TelmeMexFsp
{
    public static class MsiHelper
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiCloseHandle(int hAny);
    
        public static void CloseHandle(int handle)
        {
            if (handle != 0)
            {
                MsiCloseHandle(handle);
            }
        }
    }
}
