namespace RaldeTix.Services.TweakDb;

/// <summary>开启（停用服务）或关闭（按备份恢复）一个服务组。</summary>
public sealed class BxServiceGroupApplyArgs
{
    /// <summary>
    /// FindServiceGroup matches this ordinally, so the case must match.
    /// </summary>
    public string GroupId { get; init; } = "";
    public bool TurnOn { get; init; }
}
