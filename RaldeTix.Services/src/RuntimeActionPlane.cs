/*
 * Declares the request and result shapes for two runtime actions: scanning for and closing
 * processes that hold files in use, and previewing or requesting a high-FPS repair. Scan results
 * carry a snapshot id, and the close request has its own SnapshotId field alongside the chosen
 * process ids.
 */
using System.Text.Json.Serialization;

namespace RaldeTix.Services;

public sealed record RuntimeFileUseProcess(
    int Pid,
    long StartFileTime,
    string Name,
    string ImagePath,
    bool CanClose,
    string ProtectionReason);

public sealed class RuntimeFileUseScanArgs
{
    /// <summary>
    /// The converter writes and reads this enum as its member name instead of a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RuntimeFileUseScope Scope { get; set; }
}

/// <summary>
/// SnapshotId defaults to an empty string, and Scope can only be set with an object initializer
/// because it is not a constructor parameter.
/// </summary>
public sealed record RuntimeFileUseScan(
    bool Success,
    string Message,
    IReadOnlyList<RuntimeFileUseProcess> Processes,
    string SnapshotId = "")
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RuntimeFileUseScope Scope { get; init; }
}

public sealed class RuntimeFileUseCloseArgs
{
    public bool Confirmed { get; set; }
    public bool Force { get; set; }
    public bool ForceConfirmed { get; set; }
    public string SnapshotId { get; set; } = "";
    /// <summary>
    /// If the property is absent from the JSON, this stays an empty list instead of null.
    /// </summary>
    public List<int> ProcessIds { get; set; } = [];
}

public sealed record RuntimeFileUseAction(int Pid, string Status, string Message);

public sealed record RuntimeFileUseCloseResult(
    bool Success,
    string Message,
    IReadOnlyList<RuntimeFileUseAction> Actions);

public sealed record RuntimeHighFpsPreview(
    bool CanRepair,
    string Blocker,
    string Fingerprint,
    bool StrongMode,
    IReadOnlyList<string> Entries)
{
    /// <summary>
    /// These init-only values sit outside the constructor and default to empty strings or false
    /// when not set.
    /// </summary>
    public string CppFingerprint { get; init; } = "";
    public string V14Fingerprint { get; init; } = "";
    public bool HasUninstallSteps { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Vc14Baseline Baseline { get; init; } = Vc14Baseline.V144;
}

public sealed class RuntimeHighFpsArgs
{
    public bool StrongMode { get; set; }
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// The default V144 is the same as in RuntimeHighFpsPreview, so both types agree when no
    /// baseline is given.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Vc14Baseline Baseline { get; set; } = Vc14Baseline.V144;
}
