namespace RaldeTix.Services;

/// <summary>休眠开关参数。</summary>
public sealed class PowerHibernateSetArgs
{
    public bool Enable { get; init; }
}
