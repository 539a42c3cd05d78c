/*
 * Declares three process abstractions. The first is a handle exposing its exit code and id, start
 * and wait calls, and output and error events with their begin-read calls. The second is a factory
 * building a handle from a file name and an argument string. The third is a helper that finds
 * handles by name and kills one.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace InstallerCustomActions.Actions
{
    public interface IProcess
    {
        int ExitCode { get; }
        void Start();
        void WaitForExit();
        int Id { get; }
        event DataReceivedEventHandler OutputDataReceived;
        event DataReceivedEventHandler ErrorDataReceived;
        void BeginOutputReadLine();
        void BeginErrorReadLine();
    }

    public interface IProcessFactory
    {
        IProcess CreateProcess(string fileName, string arguments);
    }

    public interface IProcessHelper
    {
        IEnumerable<IProcess> GetProcessesByName(string name);
        void Kill(IProcess process);
    }
}
