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
    Warning
}

public enum ShaderDriverState
{
    NotApplicable,
    TooOld,
    ProblemSeries,
    Ok
}

public enum ShaderGpuDetectionState
{
    Unknown,
    NotPresent,
    Nvidia
}

public enum ShaderCacheLayout
{
    Unspecified,
    /// <summary>
    /// Tells which on-disk shader cache arrangement was found; Unspecified when none was
    /// identified.
    /// </summary>
    Legacy,
    Asd
}
