namespace RaldeTix.Services;

/// <summary>发布类型：由版本前缀或清单通道字段判定；Local 为本地预发布，不参与更新。</summary>
internal enum UpdateReleaseKind
{
    /// <summary>
    /// First member, so it is the enum's default value; Apply ignores this kind.
    /// </summary>
    Unknown,
    Local,
    Alpha,
    Beta,
    Release
}
