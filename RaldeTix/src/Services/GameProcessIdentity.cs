namespace RaldeTix.Services;

/// <summary>
/// One observed instance of the target game, tied to the target generation it was found under.
/// Pid plus start time tell the instance apart from a process that reuses the PID.
/// </summary>
public sealed record GameProcessIdentity(int Id, DateTime StartTimeUtc, string ExecutablePath, long Generation);
