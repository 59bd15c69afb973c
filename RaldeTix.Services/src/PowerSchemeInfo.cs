namespace RaldeTix.Services;

/// <summary>一个电源计划；Guid 为小写带连字符的形式。</summary>
public sealed class PowerSchemeInfo
{
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsActive { get; init; }
}
