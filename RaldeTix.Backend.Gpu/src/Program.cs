using RaldeTix.Backends;

namespace RaldeTix.Backend.Gpu;

internal static class Program
{
    /// <summary>
    /// All behaviour, including the two NVIDIA protocol versions of the ready frame, comes from
    /// GpuCommands.Options.
    /// </summary>
    private static Task<int> Main(string[] args)
    {
        return BackendHost.RunAsync(GpuCommands.Options, args);
    }
}
