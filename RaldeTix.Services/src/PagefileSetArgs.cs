namespace RaldeTix.Services;

/// <summary>自定义虚拟内存参数，单位 MB。</summary>
public sealed class PagefileSetArgs
{
    public string DriveLetter { get; init; } = "";
    public int MinMb { get; init; }
    public int MaxMb { get; init; }
}
