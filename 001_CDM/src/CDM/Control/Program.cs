/*
 * A command-line tool with one subcommand, "shutdown", which requires admin rights and then asks
 * ShutdownHandler to shut down all CDM instances with a fixed retry budget. The outcome is stored
 * in the invocation context's exit code, which Main prints as failure or success and returns as
 * the process exit code.
 */
using System.CommandLine;
using System.CommandLine.Invocation;

namespace CDM.Control;

class Control
{
    /// <summary>
    /// Together these give ShutdownAll up to 30 retries, one second apart.
    /// </summary>
    public const int MaxRetryCount = 30;
    public const int RetryIntervalSec = 1;

    public enum ExitCode
    {
        OK = 0,
        MissingAdminRights = 100,
        ExecutionFailed = 101,
        InvalidArgs = 255
    }

    public static async Task<int> Main(string[] args)
    {
        //CLI references: https://learn.microsoft.com/en-us/dotnet/standard/commandline/get-started-tutorial
        var shutdownCommand = new Command("shutdown", "Shutdown CDM instance(s)");
        shutdownCommand.SetHandler(async (context) => await Shutdown(context));

        var rootCommand = new RootCommand("CDM control tool") { shutdownCommand };
        // The value returned here is whatever Shutdown wrote to context.ExitCode, or zero if it
        // left it unset.
        var exitCode = await rootCommand.InvokeAsync(args);
        if (exitCode != 0) 
        {
            Console.WriteLine($"Failed to execute. Error code {exitCode}");
        }
        else
        {
            Console.WriteLine("All actions are finished with success");
        }

        return exitCode;
    }

    static async Task Shutdown(InvocationContext context) 
    {
        //Since shut down requires admin rights we need to check
        if (!PathHelpers.IsAdmin()) 
        {
            Console.WriteLine("Admin rights are mandatory!");
            // Exits with 100 before any shutdown is attempted.
            context.ExitCode = (int)ExitCode.MissingAdminRights;
            return;
        }

        try
        {
            var handler = new ShutdownHandler();
            var status = await handler.ShutdownAll(MaxRetryCount, TimeSpan.FromSeconds(RetryIntervalSec));
            if (status != ExitCode.OK)
            {
                // A non-OK status from the handler is passed on unchanged as the exit code.
                context.ExitCode = (int)status;
                return;
            }
        }
        catch (Exception ex) 
        {
            Console.WriteLine($"Unable to shutdown correctly: {ex.Message}");
            // Any exception becomes 101 after its message is printed.
            context.ExitCode = (int)ExitCode.ExecutionFailed;
        }
    }
}
