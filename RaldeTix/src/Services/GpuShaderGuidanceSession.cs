namespace RaldeTix.Services;

/// <summary>
/// A GPU or driver change that leaves the game's shader cache stale posts a notice here, and every
/// GpuShaderGuidanceBar shows it until the user dismisses that revision; a newer notice replaces it
/// and shows again.
/// </summary>
internal sealed class GpuShaderGuidanceSession
{
    internal sealed record Guidance(Guid Revision, string Message);

    internal static GpuShaderGuidanceSession Shared { get; } = new();
    private Guidance? _current;
    internal event Action? Changed;
    internal Guidance? Current => Volatile.Read(ref _current);

    internal void Publish(string message)
    {
        Volatile.Write(ref _current, new Guidance(Guid.NewGuid(), message));
        Changed?.Invoke();
    }

    /// <summary>
    /// Dismissing an older revision leaves a newer notice in place.
    /// </summary>
    internal void Dismiss(Guid revision)
    {
        var current = Volatile.Read(ref _current);
        if (current?.Revision == revision && Interlocked.CompareExchange(ref _current, null, current) == current)
            Changed?.Invoke();
    }
}
