using System;
using System.Threading;

namespace HoldingMutex
{

    public interface ICheckingMutex
    {
        public bool IsMsiExecRunning();
    }

    public class CheckingMutex : ICheckingMutex
    {
        private readonly string installerServiceMutexName;

        public CheckingMutex(string installerServiceMutexName)
        {
            this.installerServiceMutexName = installerServiceMutexName ?? throw new ArgumentException("installerServiceMutexName");
        }

        public bool IsMsiExecRunning()
        {
            bool isMutexHeld = false;
            Mutex mutex = null;

            try
            {
                // Try to open the installer service mutex
                mutex = Mutex.OpenExisting(installerServiceMutexName);

                // Wait for the mutex with a timeout of zero (don't block)
                isMutexHeld = !mutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // If the mutex cannot be opened, it does not exist, so MSIExec is not running
                isMutexHeld = false;
            }
            catch (Exception)
            {
                isMutexHeld = false;
            }
            finally
            {
                // Release the mutex if it was successfully acquired
                if (mutex != null && !isMutexHeld)
                {
                    mutex.ReleaseMutex();
                }
                mutex?.Dispose();
            }

            return isMutexHeld;
        }
    }
}
