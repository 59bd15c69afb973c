namespace RaldeTix.Services;

/// <summary>异构调度策略写入参数：交流与电池分别取值。</summary>
public sealed class PowerHeteroSetArgs
{
    public string SettingGuid { get; init; } = "";
    public int AcValue { get; init; }
    public int DcValue { get; init; }
}
