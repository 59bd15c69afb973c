namespace RaldeTix.Services;

internal interface INonCppRuntimeEnvironment
{
    string Assets { get; }
    string State { get; }
    string Target(NonCppSource f);
    Task<string?> BlockerAsync(CancellationToken token);
    bool Trusted(string path);
    Task RegisterAsync(NonCppSource f, string path, CancellationToken token);
}
