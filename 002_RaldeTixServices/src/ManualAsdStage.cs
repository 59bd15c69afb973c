using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

/// <summary>
/// Cancelled is a user stop; Interrupted is a run that ended some other way.
/// </summary>
public enum ManualAsdStage
{
    Idle,
    Cleaning,
    Warmup,
    Activated,
    NotDetected,
    Cancelled,
    Interrupted
}
