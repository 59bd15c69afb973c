namespace RaldeTix.Services.TweakDb;

/// <summary>按 Id 引用一个服务组。</summary>
public sealed class BxServiceGroupArgs
{
    public string GroupId { get; init; } = "";
}
