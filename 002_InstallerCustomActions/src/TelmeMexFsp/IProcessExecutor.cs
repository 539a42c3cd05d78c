/*
 * Declares three ways to run a command: capture its output lines, return its exit code, or return
 * both output streams.
 */
namespace InstallerCustomActions.TelmeMexFsp
{
    public interface IProcessExecutor
    {
        string[] ExecuteCommandCaptureOutput(string command);
        int ExecuteCommandReturnExitCode(string command);
        int ExecuteProcess(string fileName, string arguments, out string stdout, out string stderr);
    }
}
