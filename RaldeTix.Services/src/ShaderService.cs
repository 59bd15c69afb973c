using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public enum ShaderDiagLevel
{
    NotApplicable,
    Info,
    Normal,
    Abnormal,
    /// <summary>
    /// Separates abnormal results blamed on the driver from other abnormal results.
    /// </summary>
    AbnormalDriverIssue,
    Warning,
    /// <summary>
    /// Levels of the cache evidence diagnosis: B is a local B-layer cache, Bicd an ASD cache proven
    /// for the current adapter, Cold a cache not yet warmed, Bad and Missing a broken or absent
    /// cache, CacheOverGiant a cache grown past its bound. Good, Unverified and OldDriver name the
    /// levels above.
    /// </summary>
    B,
    Bicd,
    Cold,
    Bad,
    Missing,
    CacheOverGiant,
    Good = Normal,
    Unverified = Info,
    OldDriver = AbnormalDriverIssue
}

public enum ShaderDriverState
{
    NotApplicable,
    TooOld,
    ProblemSeries,
    Ok,
    Problematic = ProblemSeries
}

public enum ShaderGpuDetectionState
{
    Unknown,
    NotPresent,
    Nvidia,
    /// <summary>
    /// The adapter games run on by default (the high-performance one) is NVIDIA.
    /// </summary>
    DefaultNvidia,
    Unavailable = Unknown
}

public enum ShaderCacheLayout
{
    Unspecified,
    /// <summary>
    /// Tells which on-disk shader cache arrangement was found; Unspecified when none was
    /// identified.
    /// </summary>
    Legacy,
    Asd,
    /// <summary>
    /// A layout read from evidence too weak to trust. Unknown, BPath and AsdPath are other names
    /// for Unspecified, Legacy and Asd.
    /// </summary>
    LowTrust,
    Unknown = Unspecified,
    BPath = Legacy,
    AsdPath = Asd
}
