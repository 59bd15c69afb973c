namespace RaldeTix.Services;

public enum Vc14Baseline
{
    /// <summary>
    /// Baselines are ordered oldest to newest; code comparing by enum order relies on this order.
    /// </summary>
    V142,
    V144,
    V151,
    V152
}

public enum Vc14Severity
{
    Normal,
    Warning,
    Abnormal,
    Evaluation
}

public enum Vc14RepairMode
{
    Full,
    UninstallOnly,
    InstallOnly,
    RegistrationCleanup
}
