/*
 * Tests the shutdown path. The built CDM.Control program, run with "shutdown", finds running cores
 * through .grpc files, asks each to quit over gRPC and reports when all are closed. StartCore
 * launches the core program built from stubs/CDMCore and records it in _cores. Dispose kills any
 * core still running. Other tests cover the installer action that launches the control program,
 * the .grpc file search, and CdmLinkGrpc against a unix socket and a silent TCP listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CDM.Link;
using InstallerCustomActions.Actions;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ShutdownTests : WorkFolderTest
    {
        /// <summary>
        /// Relative folder under Work; a core started here is found by the shutdown command without
        /// any registry entry.
        /// </summary>
        private const string GrpcFolder = @"C:\Users/root/AppData/Local/TelmeMex\Cloud Drive Mapper";

        /// <summary>
        /// Cores are tracked so that Dispose can end any a failing test left running.
        /// </summary>
        private readonly List<Process> _cores = new List<Process>();

        // Starts the CDM Core stand-in and waits for its .grpc file.
        private Process StartCore(string folder, string address = "")
        {
            var process = Process.Start(new ProcessStartInfo(Built("stubs/CDMCore", "CDMCore"), $"\"{Path.Combine(Work, folder)}\" {address}") { RedirectStandardOutput = true })!;
            _cores.Add(process);
            Assert.StartsWith("CDM Core stand-in", process.StandardOutput.ReadLine());
            return process;
        }

        /// <summary>
        /// Cores are ended before base.Dispose deletes Work, which they run inside.
        /// </summary>
        public override void Dispose()
        {
            foreach (var core in _cores)
            {
                if (!core.HasExited)
                {
                    core.Kill();
                }

                core.Dispose();
            }

            base.Dispose();
        }

        private string RunShutdown(out int exitCode)
        {
            var startInfo = new ProcessStartInfo(Built("001_CDM/src", "CDM.Control"), "shutdown")
            {
                WorkingDirectory = Work,
                RedirectStandardOutput = true,
            };

            using var control = Process.Start(startInfo)!;
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child.
            string output = control.StandardOutput.ReadToEnd();
            control.WaitForExit();
            exitCode = control.ExitCode;
            return output;
        }

        [Fact]
        public void Shutdown_QuitsEveryRunningCore()
        {
            // A core without a .grpc file is waited for, not taken as gone.
            File.Copy("/bin/sleep", Path.Combine(Work, "CDMCore"));
            using (var silentCore = Process.Start(Path.Combine(Work, "CDMCore"), "3"))
            {
                Assert.Contains("All instances of CDM are closed", RunShutdown(out int waited));
                Assert.Equal(0, waited);
                Assert.True(silentCore.HasExited);
            }

            // A profile that is not named after its account is found through the registry.
            using (var shellFolders = Registry.Users.CreateSubKey(@"S-1-5-21-1001\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            {
                // Points the SID's Local AppData at Profiles/root.CORP, so a core in that folder
                // is found only through this value.
                shellFolders.SetValue("Local AppData", Path.Combine(Work, "Profiles/root.CORP"), RegistryValueKind.String);
            }

            var tcpCore = StartCore(GrpcFolder);
            // A core in a subfolder listening on a unix socket shows that the search goes below
            // the folder and handles both address forms.
            var unixCore = StartCore(GrpcFolder + "/second", $"unix:{Work}/core.sock");
            var profileCore = StartCore(@"Profiles/root.CORP/TelmeMex\Cloud Drive Mapper");

            string output = RunShutdown(out int exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("All instances of CDM are closed", output);
            Assert.True(tcpCore.WaitForExit(5000));
            Assert.True(unixCore.WaitForExit(5000));
            Assert.True(profileCore.WaitForExit(5000));
            // The TCP core's output shows that it received the OnUserQuit call.
            Assert.Contains("OnUserQuit", tcpCore.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ControlLauncher_RunsControlShutdownOnlyWithAnInstallPath()
        {
            var core = StartCore(GrpcFolder);
            string control = Built("001_CDM/src", "CDM.Control");
            var session = TestSession.Use(("AI_CDM.CONTROL.EXE", control));

            // Without CURRENT_INSTALL_PATH the launcher returns 0 and the core keeps running.
            Assert.Equal(0, CDMControlLauncherHandler.Execute("1"));
            Assert.False(core.HasExited);

            session.Properties["CURRENT_INSTALL_PATH"] = @"C:\Program Files\TelmeMex\Cloud Drive Mapper\";
            Assert.Equal(0, CDMControlLauncherHandler.Execute("1"));
            Assert.True(core.WaitForExit(5000));
            // The control program's standard output is relayed into the log with an [STDOUT]
            // prefix.
            Assert.Contains("INFO: [STDOUT] All instances of CDM are closed", session.Messages);

            session.Properties["AI_CDM.CONTROL.EXE"] = Path.Combine(Work, "missing");
            // A control path that does not exist makes the launcher return 1.
            Assert.Equal(1, CDMControlLauncherHandler.Execute("1"));
        }

        [Fact]
        public void SearchRunningCores_ReadsFirstLineOfEveryGrpcFileBelowTheFolder()
        {
            // A missing folder gives null, not an empty list.
            Assert.Null(CdmLinkGrpc.SearchRunningCores(Path.Combine(Work, "missing")));

            // Make writes a file named a, and appending .grpc writes a second file. Only the .grpc
            // one counts, and only its first line.
            File.WriteAllText(Make("a", file: true) + ".grpc", "127.0.0.1:5000\nignored\n");
            File.WriteAllText(Make("sub/deeper/b", file: true) + ".grpc", "unix:/tmp/b.sock");
            // An empty .grpc file contributes an empty host; d.txt is ignored for its extension.
            File.WriteAllText(Make("sub/c", file: true) + ".grpc", "");
            File.WriteAllText(Make("sub/d.txt", file: true), "127.0.0.1:6000");

            var hosts = CdmLinkGrpc.SearchRunningCores(Work)!;

            Assert.Equal(new[] { "", "127.0.0.1:5000", "unix:/tmp/b.sock" }, hosts.Order());
        }

        [Fact]
        public async Task CdmLink_ReachesACoreOverAUnixSocket()
        {
            var core = StartCore("core", $"unix:{Work}/core.sock");

            var link = new CdmLinkGrpc($"unix:{Work}/core.sock");
            link.OnUserQuit();

            Assert.True(core.WaitForExit(5000));
            // Once the core has exited, the constructor itself throws RpcException.
            Assert.Throws<Grpc.Core.RpcException>(() => new CdmLinkGrpc($"unix:{Work}/core.sock"));

            // A busy core takes the connection but does not answer: the call gives up.
            var busyCore = new TcpListener(IPAddress.Loopback, 0);
            busyCore.Start();
            try
            {
                // The constructor blocks, so it runs on another task. The 30-second WaitAsync only
                // bounds the test, and DeadlineExceeded shows the client gave up on its own first.
                var call = Task.Run(() => new CdmLinkGrpc($"127.0.0.1:{((IPEndPoint)busyCore.LocalEndpoint).Port}"));
                var ex = await Assert.ThrowsAsync<Grpc.Core.RpcException>(() => call.WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.Equal(Grpc.Core.StatusCode.DeadlineExceeded, ex.StatusCode);
            }
            finally
            {
                busyCore.Stop();
            }
        }
    }
}
