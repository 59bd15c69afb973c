namespace RaldeTix.Services;

public enum Vc14Baseline
{
    /// <summary>
    /// Baselines are ordered oldest to newest; code comparing by enum order relies on this order.
    /// </summary>
    V142,
    V144,
    V151,
    V152,
    // Other names the callers use for the same four baselines (catalog order: the unversioned
    // catalogs are the historical 14.42 baseline).
    V14_38_34 = V142, VisualStudio2015 = V142, V438 = V142,
    V14_44 = V144, VisualStudio2017 = V144,
    V14_51_35 = V151, VisualStudio2019_14_51 = V151,
    V14_52_36 = V152, VisualStudio2019_14_52 = V152,
    // The default baseline (Vc14BaselineOption.Default, 14.44) under the names its callers give it.
    V14_50 = V144, Full = V144, Ideal = V144, Approved = V144, Experimental14 = V144, Beta14431 = V144,
    V2022 = V144, Baseline2022 = V144
}

public enum Vc14Severity
{
    Normal,
    Warning,
    Abnormal,
    Evaluation,
    // Names the catalog rules use: a 14.44 build is healthy, a CI-only build is an evaluation build,
    // any other build or an unmatched registration is stale.
    Healthy = Normal, CiOnly = Evaluation, Stale = Abnormal
}

public enum Vc14RepairMode
{
    Full,
    UninstallOnly,
    InstallOnly,
    RegistrationCleanup,
    // Other names the callers use for the same modes.
    Complete = Full, Repair = Full, StandardRepair = Full,
    Uninstall = UninstallOnly, Install = InstallOnly,
    CleanupRegistrations = RegistrationCleanup, CleanupOnly = RegistrationCleanup, RemoveVerifiedRegistered = RegistrationCleanup
}
