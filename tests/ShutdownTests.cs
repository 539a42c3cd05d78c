using System.Diagnostics;
using CDM.Link;
using InstallerCustomActions.Actions;
using Xunit;

namespace Tests
{
    public class ShutdownTests : WorkFolderTest
    {
        private const string GrpcFolder = @"C:\Users/root/AppData/Local/TelmeMex\Cloud Drive Mapper";

        private readonly List<Process> _cores = new List<Process>();

        // Starts the CDM Core stand-in and waits for its .grpc file.
        private Process StartCore(string folder, string address = "")
        {
            var process = Process.Start(new ProcessStartInfo(Built("stubs/CDMCore", "CDMCore"), $"\"{Path.Combine(Work, folder)}\" {address}") { RedirectStandardOutput = true })!;
            _cores.Add(process);
            Assert.StartsWith("CDM Core stand-in", process.StandardOutput.ReadLine());
            return process;
        }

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

        [Fact]
        public void Shutdown_QuitsEveryRunningCore()
        {
            var tcpCore = StartCore(GrpcFolder);
            var unixCore = StartCore(GrpcFolder + "/second", $"unix:{Work}/core.sock");
            var startInfo = new ProcessStartInfo(Built("001_CDM/src", "CDM.Control"), "shutdown")
            {
                WorkingDirectory = Work,
                RedirectStandardOutput = true,
            };

            using var control = Process.Start(startInfo)!;
            string output = control.StandardOutput.ReadToEnd();
            control.WaitForExit();

            Assert.Equal(0, control.ExitCode);
            Assert.Contains("All instances of CDM are closed", output);
            Assert.True(tcpCore.WaitForExit(5000));
            Assert.True(unixCore.WaitForExit(5000));
            Assert.Contains("OnUserQuit", tcpCore.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ControlLauncher_RunsControlShutdownOnlyWithAnInstallPath()
        {
            var core = StartCore(GrpcFolder);
            string control = Built("001_CDM/src", "CDM.Control");
            var session = TestSession.Use(("AI_CDM.CONTROL.EXE", control));

            Assert.Equal(0, CDMControlLauncherHandler.Execute("1"));
            Assert.False(core.HasExited);

            session.Properties["CURRENT_INSTALL_PATH"] = @"C:\Program Files\TelmeMex\Cloud Drive Mapper\";
            Assert.Equal(0, CDMControlLauncherHandler.Execute("1"));
            Assert.True(core.WaitForExit(5000));
            Assert.Contains("INFO: [STDOUT] All instances of CDM are closed", session.Messages);

            session.Properties["AI_CDM.CONTROL.EXE"] = Path.Combine(Work, "missing");
            Assert.Equal(1, CDMControlLauncherHandler.Execute("1"));
        }

        [Fact]
        public void SearchRunningCores_ReadsFirstLineOfEveryGrpcFileBelowTheFolder()
        {
            Assert.Null(CdmLinkGrpc.SearchRunningCores(Path.Combine(Work, "missing")));

            File.WriteAllText(Make("a", file: true) + ".grpc", "127.0.0.1:5000\nignored\n");
            File.WriteAllText(Make("sub/deeper/b", file: true) + ".grpc", "unix:/tmp/b.sock");
            File.WriteAllText(Make("sub/c", file: true) + ".grpc", "");
            File.WriteAllText(Make("sub/d.txt", file: true), "127.0.0.1:6000");

            var hosts = CdmLinkGrpc.SearchRunningCores(Work)!;

            Assert.Equal(new[] { "", "127.0.0.1:5000", "unix:/tmp/b.sock" }, hosts.Order());
        }

        [Fact]
        public void CdmLink_ReachesACoreOverAUnixSocket()
        {
            var core = StartCore("core", $"unix:{Work}/core.sock");

            var link = new CdmLinkGrpc($"unix:{Work}/core.sock");
            link.OnUserQuit();

            Assert.True(core.WaitForExit(5000));
            Assert.Throws<Grpc.Core.RpcException>(() => new CdmLinkGrpc($"unix:{Work}/core.sock"));
        }
    }
}
