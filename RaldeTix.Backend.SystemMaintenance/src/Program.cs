/*
 * Entry point that passes the command-line arguments and SystemCommands options to BackendHost.
 */
using System.Threading.Tasks;
using RaldeTix.Backends;

namespace RaldeTix.Backend.SystemMaintenance;

internal static class Program
{
    private static Task<int> Main(string[] args)
    {
        // The task's integer result becomes the process exit code.
        return BackendHost.RunAsync(options: SystemCommands.Options, args: args);
    }
}
