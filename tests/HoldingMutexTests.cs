using System.Diagnostics;
using HoldingMutex;
using Xunit;

namespace Tests
{
    public class HoldingMutexTests
    {
        private const string InstallerMutex = @"Global\_MSIExecute";

        private static Process Start()
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "HoldingMutex")) { RedirectStandardOutput = true };
            return Process.Start(startInfo)!;
        }

        [Fact]
        public void HoldingMutex_WaitsForInstallerMutexToBeTakenAndReleasedThenExits()
        {
            using var first = Start();
            Assert.Equal("Waiting for MSI mutex...", first.StandardOutput.ReadLine());

            using (var second = Start())
            {
                Assert.Contains("Another instance of the process is already running", second.StandardOutput.ReadToEnd());
                Assert.True(second.WaitForExit(10000));
            }

            using (var installer = new Mutex(true, InstallerMutex))
            {
                Thread.Sleep(1500);
                installer.ReleaseMutex();
            }

            Assert.Equal("MSI mutex released.", first.StandardOutput.ReadLine());
            Assert.Equal("Mutex released.", first.StandardOutput.ReadLine());
            Assert.True(first.WaitForExit(10000));
            Assert.Equal(0, first.ExitCode);
        }

        [Fact]
        public void CheckingMutex_IsRunningOnlyWhileAnotherThreadHoldsTheMutex()
        {
            string name = @"Global\CDMTest" + Guid.NewGuid().ToString("N");
            var checking = new CheckingMutex(name);
            Assert.False(checking.IsMsiExecRunning());

            using var free = new Mutex(false, name);
            Assert.False(checking.IsMsiExecRunning());

            using var taken = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            var holder = new Thread(() =>
            {
                using var mutex = new Mutex(false, name);
                mutex.WaitOne();
                taken.Set();
                release.Wait();
                mutex.ReleaseMutex();
            });
            holder.Start();
            taken.Wait();
            Assert.True(checking.IsMsiExecRunning());
            release.Set();
            holder.Join();
        }
    }
}
