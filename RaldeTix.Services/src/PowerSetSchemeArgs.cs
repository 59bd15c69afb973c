namespace RaldeTix.Services;

/// <summary>电源计划切换参数。</summary>
public sealed class PowerSetSchemeArgs
{
    public string SchemeGuid { get; init; } = "";
}
