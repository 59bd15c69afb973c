/*
 * Defines the immutable outcome of a plugin invocation, carrying success, status and code strings,
 * result items, a restore flag and backup ids, plus factories for failures that return nothing.
 */
namespace RaldeTix.Services.Plugins;

/// <summary>
/// As a record, results compare by value, but the two list members compare by reference, not by
/// their contents.
/// </summary>
public sealed record PluginInvokeResult(
    bool Succeeded,
    string Status,
    string Code,
    string Message,
    IReadOnlyList<PluginIpcResultItem> Items,
    bool PendingRestore,
    IReadOnlyList<string> BackupIds)
{
    /// <summary>
    /// The three factories set the same failed status, no pending restore and empty arrays, so
    /// callers tell failures apart only by Code and Message.
    /// </summary>
    public static PluginInvokeResult ProtocolError(string message) =>
        new(
            Succeeded: false,
            Status: "failed",
            Code: "PROTOCOL_ERROR",
            Message: message,
            Items: Array.Empty<PluginIpcResultItem>(),
            PendingRestore: false,
            BackupIds: Array.Empty<string>());

    public static PluginInvokeResult BackendCrashed(string message) =>
        new(
            Succeeded: false,
            Status: "failed",
            Code: "BACKEND_CRASHED",
            Message: message,
            Items: Array.Empty<PluginIpcResultItem>(),
            PendingRestore: false,
            BackupIds: Array.Empty<string>());

    public static PluginInvokeResult ResultUnknown(string message) =>
        new(
            Succeeded: false,
            Status: "failed",
            Code: "RESULT_UNKNOWN",
            Message: message,
            Items: Array.Empty<PluginIpcResultItem>(),
            PendingRestore: false,
            BackupIds: Array.Empty<string>());
}
