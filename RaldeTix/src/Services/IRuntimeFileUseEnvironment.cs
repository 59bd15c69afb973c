namespace RaldeTix.Services;

internal interface IRuntimeFileUseEnvironment
{
    Task<RuntimeFileUseScan> InspectAsync(CancellationToken token, RuntimeFileUseScope scope);
    string? Blocker();
    IRuntimeFileUseHandle Open(RuntimeFileUseProcess process);
}

/// <summary>An opened process: its identity re-read through the handle, and the ways to end it.</summary>
internal interface IRuntimeFileUseHandle : IDisposable
{
    RuntimeFileUseProcess Identity { get; }
    bool RequestClose();
    void ForceEnd();
    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token);
}
