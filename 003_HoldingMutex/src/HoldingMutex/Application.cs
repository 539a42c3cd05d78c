/*
 * Holds a machine-wide named mutex while a Windows Installer session runs. Run exits early if
 * another process with the same name exists; otherwise it takes the named mutex and keeps it
 * through WaitForMsiMutex. WaitForMsiMutex polls the injected ICheckingMutex twice: first until it
 * reports the installer running, then until it reports it stopped. Each phase gives up after a
 * bounded number of checks. The mutex is released in a finally block, so it is freed even if
 * waiting throws.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace HoldingMutex
{
    public class Application
    {
        private readonly ICheckingMutex checkingMutex;

        private readonly string globalMutexName;

        public Application(ICheckingMutex checkingMutex, string globalMutexName)
        {
            // A null argument throws ArgumentException with the parameter name as its message.
            this.checkingMutex = checkingMutex ?? throw new ArgumentException("checkingMutex");
            this.globalMutexName = globalMutexName ?? throw new ArgumentException("globalMutexName");
        }

        public void Run()
        {
            // Check if another instance is already running
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Count() > 1)
            {
                Console.WriteLine("Another instance of the process is already running. Exiting...");
                Environment.Exit(0); // Exit the current process
            }

            using (Mutex mutex = new Mutex(false, globalMutexName))
            {
                // Prevent duplicate run
                try
                {
                    // Blocks with no timeout until any other holder of the named mutex releases
                    // it.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // A previous instance ended without releasing it: the mutex is now ours.
                }

                try
                {
                    WaitForMsiMutex();
                }
                finally
                {
                    mutex.ReleaseMutex();
                    System.Console.WriteLine("Mutex released.");
                }
            }
        }

        private void WaitForMsiMutex()
        {
            System.Console.WriteLine("Waiting for MSI mutex...");

            int startChecks = 0;

            // Wait for MSIExec to start
            bool isMsiExecRunning = false;
            while (!isMsiExecRunning)
            {
                startChecks++;
                isMsiExecRunning = this.checkingMutex.IsMsiExecRunning();
                // The count is checked before the sleep, so the 601st check breaks out after 600
                // sleeps of 500 ms, about 300 seconds per phase, whether or not the installer was
                // ever seen.
                if (startChecks > 600)
                {
                    Console.WriteLine("Waiting for MSI mutex timed out.");
                    break;
                }
                Thread.Sleep(500);
            }

            //wait for MSIExec to stop
            bool isMsiExecStillRunning = true;
            int stopChecks = 0;
            while (isMsiExecStillRunning)
            {
                stopChecks++;
                isMsiExecStillRunning = this.checkingMutex.IsMsiExecRunning();
                if (stopChecks > 600)
                {
                    Console.WriteLine("Waiting for MSI mutex to be released timed out.");
                    break;
                }
                Thread.Sleep(500);
            }

            System.Console.WriteLine("MSI mutex released.");
        }
    }
}
