using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

/// <summary>
/// Cancelled is a user stop; Interrupted is a run that ended some other way. The second names
/// are those of the session flow (ManualAsdStart, ManualAsdInspection); Expired marks a session
/// whose driver, owner or installations changed.
/// </summary>
public enum ManualAsdStage
{
    Idle,
    Cleaning,
    Warmup,
    Activated,
    NotDetected,
    Cancelled,
    Interrupted,
    Checking,
    Expired,
    Empty = Idle,
    CleaningCache = Cleaning,
    AwaitingGameWarmup = Warmup,
    CleanupDetected = Warmup,
    Active = Activated,
    Warming = NotDetected,
    Failed = Interrupted
}
