/*
 * Wraps a raw window handle so that Windows Forms APIs expecting an IWin32Window owner can use it.
 */
using System;

namespace InstallerCustomActions
{
    public class Win32Window : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; private set; }

        public Win32Window(IntPtr aWindowHandle)
        {
            Handle = aWindowHandle;
        }
    }
}
