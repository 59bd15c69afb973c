namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Outcome of a verified bulk removal: how many entries were removed, whether any uninstaller ran,
/// whether one asked for a reboot, and the step result that stopped the run, if any.
/// </summary>
internal sealed record RuntimeRemovalResult(int Completed, bool ExecutionStarted, bool Reboot, RuntimeStepResult? Stopped);
