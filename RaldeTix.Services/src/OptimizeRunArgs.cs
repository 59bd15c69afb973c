namespace RaldeTix.Services;

/// <summary>一键优化所选步骤。</summary>
public sealed class OptimizeRunArgs
{
    public bool UltimatePower { get; init; }
    public bool DisableMouseAcceleration { get; init; }
    public bool PurgeStandbyList { get; init; }
}
