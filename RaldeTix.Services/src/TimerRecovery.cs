namespace RaldeTix.Services;

/// <summary>Arguments for live timer recovery.</summary>
public sealed record TimerRecoveryArgs(string Fingerprint, bool RestoreDisabledDevices);

/// <summary>A journal record for one timer recovery attempt.</summary>
public sealed record TimerRecoveryRecord
{
    /// <summary>
    /// Defaults to a new GUID in "N" format: 32 hex digits with no hyphens, so each record gets a
    /// distinct id unless one is set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Set once at construction in UTC; stays fixed when Completed, Changed or Steps are updated
    /// later.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;

    public TimerRecoveryStatus Before { get; init; } = new();

    public bool Completed { get; set; }

    public bool Changed { get; set; }

    public List<string> Steps { get; init; } = [];
}
