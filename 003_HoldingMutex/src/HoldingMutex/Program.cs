/*
 * Entry point that hides the console window when one exists. It then runs Application, which
 * watches the installer's global mutex and holds its own global mutex name until the installer
 * finishes.
 */
using System;
using System.Runtime.InteropServices;

namespace HoldingMutex
{
    class Program
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            IntPtr hWnd = GetConsoleWindow();
            if (hWnd != IntPtr.Zero)
            {
                ShowWindow(hWnd, 0); // 0 = SW_HIDE
            }


            Application application = new Application(
                new CheckingMutex("Global\\_MSIExecute"),
                "Global\\CDMInstallInProgress");
            application.Run();
        }
    }
}
