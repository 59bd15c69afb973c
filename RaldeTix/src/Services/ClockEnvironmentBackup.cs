using System.Text.Json.Serialization;

namespace RaldeTix.Services;

/// <summary>
/// 计时源（source）或 HPET（hpet）修改前的原始备份与逐项执行记录。Phase 为 Applied/Restored 时记录已收尾。
/// </summary>
public sealed record ClockEnvironmentBackup
{
    public int Schema { get; init; }
    public string Kind { get; init; } = "";
    public string Machine { get; init; } = "";
    public string Sid { get; init; } = "";
    public string EntryId { get; init; } = "";
    public string Inheritance { get; init; } = "";
    public string BootId { get; init; } = "";
    public string Phase { get; init; } = "Captured";
    public DateTimeOffset UpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<ClockEnvironmentStep> Steps { get; init; } = [];

    /// <summary>
    /// True once any step was saved as attempted. After a failure it sets RequiresReboot.
    /// </summary>
    [JsonIgnore] public bool Attempted => Steps.Any(s => s.Attempted);
    [JsonIgnore] public bool Settled => Phase is "Applied" or "Restored";
    [JsonIgnore] public bool Restored => Phase == "Restored";
    [JsonIgnore] public bool HasSource => Steps.Any(s => ClockEnvironmentPolicy.IsBcdKey(s.Key));
    /// <summary>
    /// Hold compares this against the file on disk. JsonIgnore keeps these derived values out of
    /// the file.
    /// </summary>
    [JsonIgnore] public string Digest => ClockEnvironmentPolicy.Digest(this);
}
