using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// One original value saved by TweakBackupStore. Hive is "HKLM" unless set ("HKCU", or "State" for
/// a non-registry state such as an MMAgent switch); ValueKind None with empty Data records a value
/// that did not exist.
/// </summary>
public sealed record RegistryValueBackup
{
    public string Id { get; init; } = "";
    public string Hive { get; init; } = "HKLM";
    public string KeyPath { get; init; } = "";
    public string ValueName { get; init; } = "";
    public RegistryValueKind ValueKind { get; init; }
    public string Data { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// The features that changed a value more than one of them writes; the record (and its
    /// original) stays until the last of them reverts.
    /// </summary>
    public List<string> Owners { get; init; } = [];
}
