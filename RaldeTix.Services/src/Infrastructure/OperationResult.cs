namespace RaldeTix.Models;

/// <summary>
/// Outcome of one user-visible operation; the backends send it as JSON result data and the app
/// reads it back with BackendJson.
/// </summary>
public sealed class OperationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public bool IsPartial { get; init; }
    public bool OutcomeUnknown { get; init; }
    public bool IsSkipped { get; init; }
    public bool RequiresReboot { get; init; }
    public bool RequiresLogoff { get; init; }
    public bool RequiresDisplayConfirm { get; init; }
    /// <summary>
    /// False when the operation only checked or confirmed the current state.
    /// </summary>
    public bool StateChanged { get; init; } = true;
    public string? DiagnosticsDirectory { get; init; }

    public static OperationResult Ok(string message = "", bool requiresReboot = false, bool requiresLogoff = false,
        bool requiresDisplayConfirm = false, bool stateChanged = true)
        => new() { Success = true, Message = message, RequiresReboot = requiresReboot, RequiresLogoff = requiresLogoff,
            RequiresDisplayConfirm = requiresDisplayConfirm, StateChanged = stateChanged };

    public static OperationResult Fail(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Nothing needed doing; counts as success without a state change.
    /// </summary>
    public static OperationResult Skip(string message) => new() { Success = true, IsSkipped = true, Message = message, StateChanged = false };
}
