/*
 * Runs a whole command line such as `sc.exe query type= driver state= all`: the first token
 * (quotes honoured) is the program, found on PATH, and the rest are its arguments. No shell.
 */
using System;
using System.Diagnostics;

namespace InstallerCustomActions.TelmeMexFsp
{
    public class ProcessExecutor : IProcessExecutor
    {
        public string[] ExecuteCommandCaptureOutput(string command)
        {
            ExecuteCommand(command, out string stdout, out _);
            return stdout.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int ExecuteCommandReturnExitCode(string command)
        {
            return ExecuteCommand(command, out _, out _);
        }

        public int ExecuteProcess(string fileName, string arguments, out string stdout, out string stderr)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                var errorTask = process.StandardError.ReadToEndAsync();
                stdout = process.StandardOutput.ReadToEnd();
                stderr = errorTask.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private int ExecuteCommand(string command, out string stdout, out string stderr)
        {
            command = command.Trim();
            int end = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.IndexOf(' ');
            if (end < 0)
            {
                end = command.Length;
            }

            string fileName = command.Substring(0, end).Trim('"');
            string arguments = command.Substring(Math.Min(end + 1, command.Length)).Trim();
            return ExecuteProcess(fileName, arguments, out stdout, out stderr);
        }
    }
}
