using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class ControlTests
    {
        public static string RunDotnet(string dll, string arguments, out int exitCode)
        {
            var startInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(startInfo)!;
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }

        [Fact]
        public void NoCommand_PrintsUsage()
        {
            string output = RunDotnet(Path.Combine(AppContext.BaseDirectory, "CDM.Control.dll"), "", out _);

            Assert.Contains("Usage:", output);
            Assert.Contains("shutdown", output);
        }
    }
}
