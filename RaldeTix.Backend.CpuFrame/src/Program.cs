/*
 * Entry point that runs BackendHost with the cpuframe command options and the command-line
 * arguments.
 */
using RaldeTix.Backends;

namespace RaldeTix.Backend.CpuFrame;

internal static class Program
{
    private static Task<int> Main(string[] args)
    {
        return BackendHost.RunAsync(CpuFrameCommands.Options, args);
    }
}
