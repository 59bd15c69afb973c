using RaldeTix.Backends;

namespace RaldeTix.Backend.Ace;

internal static class Program
{
    /// <summary>
    /// The host exits on its own after ace.clean and ace.core.clean (the module's exitAfter list).
    /// </summary>
    private static Task<int> Main(string[] args)
    {
        return BackendHost.RunAsync(AceCommands.Options, args);
    }
}
