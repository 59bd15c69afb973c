namespace RaldeTix.Services;

/// <summary>休眠查询结果。</summary>
public sealed class HibernateStateDto
{
    /// <summary>
    /// False by default, so an unset result reads as hibernation disabled.
    /// </summary>
    public bool Enabled { get; init; }
}
