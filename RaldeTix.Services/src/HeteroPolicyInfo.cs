namespace RaldeTix.Services;

/// <summary>当前电源计划中一项异构调度策略的交流/电池取值。</summary>
public sealed class HeteroPolicyInfo
{
    public string SettingGuid { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Both values are plain ints; no range is enforced here.
    /// </summary>
    public int AcValue { get; init; }
    public int DcValue { get; init; }
}
