using RaldeTix.Backends;
using RaldeTix.Execution.OptimalClock;

namespace RaldeTix.Backend.Procman;

internal static class Program
{
    /// <summary>
    /// The pendulum holder and measurement children are this executable started with the probe
    /// arguments; every other start runs the backend host.
    /// </summary>
    private static Task<int> Main(string[] args)
        => OptimalClockProbeHost.TryRun(args, out var exitCode) ? Task.FromResult(exitCode) : BackendHost.RunAsync(ProcmanCommands.Options, args);
}
