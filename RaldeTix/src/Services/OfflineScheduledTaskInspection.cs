/*
 * Immutable result of inspecting a scheduled task, whose Arguments defaults to empty.
 */
namespace RaldeTix.Services;

public sealed record OfflineScheduledTaskInspection(OfflineScheduledTaskState State, string ExecutablePath, bool Enabled, string Message)
{
    public string Arguments { get; init; } = "";
}
