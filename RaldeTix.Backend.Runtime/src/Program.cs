using RaldeTix.Backends;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Backend.Runtime;

internal static class Program
{
    /// <summary>
    /// The read-only system probe of the C++ repair is this executable started with
    /// --runtime-system-probe and a nonce; every other start runs the backend host.
    /// </summary>
    private static Task<int> Main(string[] args)
        => args.FirstOrDefault() == "--runtime-system-probe"
            ? Task.FromResult(RuntimeSystemProbeProcess.Run(args))
            : BackendHost.RunAsync(RuntimeCommands.Options, args);
}
