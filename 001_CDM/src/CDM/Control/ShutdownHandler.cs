/*
 * Repeatedly asks every running CDM core to quit over gRPC until no CDM process is left or the
 * retry budget runs out. Each round lists processes by name and collects host addresses from .grpc
 * files. It finds those files both through the owners of core processes and through the registry
 * folders captured at construction. It then sends a log and a quit request to each host and waits
 * before checking again. Failures on single hosts are only printed, so the process count alone
 * decides success.
 */
using System.Diagnostics;
using System.IO;
using CDM.Link;
using static CDM.Control.Control;
using Lanlalor.Cdm.Ui;

namespace CDM.Control;

class ShutdownHandler
{

    private readonly List<string> _localAppDataPaths;

    public ShutdownHandler()
    {
        // The registry is read once here, so the folder list stays fixed for the handler's
        // lifetime.
        _localAppDataPaths = PathHelpers.GetAppDataFolderPathForAllUsersOfTheSystem();
    }

    public async Task<ExitCode> ShutdownAll(int maxRetryCount, TimeSpan retryInterval)
    {
        Console.WriteLine("Force all instances of CDM to exit...");

        // We need to wait a little bit to close everything.
        // This may fail for multiple reasons:
        // -> Windows is dragging
        // -> Cloud is busy performing requests
        // --> Either way a busy app will not respond to a gRPC call.
        int retry = 0;
        // With maxRetryCount 3 and a 2 second interval, at most three quit rounds run with about 6
        // seconds of waiting. The process check comes first in each round, so maxRetryCount 0
        // returns ExecutionFailed without looking.
        while (retry < maxRetryCount)
        {

            List<Process> procList = new List<Process>();
            procList.AddRange(Process.GetProcessesByName("Cloud Drive Mapper"));
            procList.AddRange(Process.GetProcessesByName("CDM.Core"));
            procList.AddRange(Process.GetProcessesByName("CDMCore"));

            if (procList.Count() == 0)
            {
                Console.WriteLine("All instances of CDM are closed");
                return ExitCode.OK;
            }

            if (retry > 0)
            {
                Console.WriteLine($"Retry #{retry}");
            }

            PrintProcesses(procList);

            var hosts = GetAllHosts();
            if (hosts.Count() == 0)
            {
                // The processes above are still running: wait for them, then look again.
                Console.WriteLine("No active gRPC connections found.");
            }

            // shutdown all instances
            await SendQuitToHosts(hosts);

            await Task.Delay(retryInterval);

            retry++;
        }

        // Reached after the last round's delay; processes are not listed again after it.
        return ExitCode.ExecutionFailed;
    }

    private List<string> GetAllHosts()
    {
        List<string> hosts = new List<string>();

        var procList = new List<Process>();
        procList.AddRange(Process.GetProcessesByName("CDM.Core"));
        procList.AddRange(Process.GetProcessesByName("CDMCore"));

        if (procList.Count == 0)
        {
            Console.WriteLine("No active CDM Core processes found.");
            return hosts;
        }

        foreach (var proc in procList)
        {
            // Owners are looked up only for core processes. The Cloud Drive Mapper process is
            // counted in ShutdownAll but adds no folder here.
            string? username = PathHelpers.GetUsernameForProcess(proc.Id);
            if (string.IsNullOrEmpty(username))
            {
                Console.WriteLine($"Skipping PID {proc.Id}, failed to determine username.");
                continue;
            }

            string? userAppDataPath = PathHelpers.GetUserAppDataPath(username);
            if (string.IsNullOrEmpty(userAppDataPath))
            {
                Console.WriteLine($"Failed to retrieve AppData for user {username}. CDM Core may be inaccessible.");
                continue;
            }

            string? grpcPath = Path.Combine(userAppDataPath, PathHelpers.DefaultGrpcPath);
            var discoveredHosts = CdmLinkGrpc.SearchRunningCores(grpcPath);

            if (discoveredHosts is not null && discoveredHosts.Any())
            {
                hosts.AddRange(discoveredHosts);
            }
        }

        // Profiles not named after their account, or on another drive, are found through the
        // registry's Local AppData folders.
        foreach (var localAppDataPath in _localAppDataPaths)
        {
            hosts.AddRange(CdmLinkGrpc.SearchRunningCores(Path.Combine(localAppDataPath, PathHelpers.DefaultGrpcPath)) ?? new List<string>());
        }

        // The same folder can be reached through an owner and through the registry, so duplicates
        // are removed to avoid quitting a host twice per round.
        return hosts.Distinct().ToList();
    }

    private async Task SendQuitToHosts(List<string> hosts)
    {
        foreach (var host in hosts)
        {
            // Hosts are handled one at a time. The gRPC calls inside block, so each unresponsive
            // host can cost up to the call deadline.
            await SendQuitToHost(host);
        }
    }

    private async Task SendQuitToHost(string host)
    {
        Console.WriteLine($"Handle host '{host}' ...");
        try
        {
            // Any failure is printed and swallowed so the remaining hosts are still tried. This
            // includes a refused connection or missed deadline thrown by the constructor's own log
            // call.
            var link = new CdmLinkGrpc(host);
            link.OnLog(LogRequest.Types.Severity.Warning, "CDM.Control wants to shutdown CDM");
            link.OnUserQuit();
        }
        catch (Exception ex)
        {
            Console.WriteLine("=====================");
            Console.WriteLine(ex.Message);
            Console.WriteLine("=====================");
        }
    }

    private void PrintProcesses(List<Process> procList)
    {
        foreach (var p in procList)
        {
            Console.WriteLine($"Detected {p.ProcessName} with PID {p.Id}");
        }
    }
}
