/*
 * Immutable records carrying data for a VC14 removal and repair flow: installer preparation
 * status, a continuation holding a verification flag and a baseline, and removal plan items that
 * can nest bundle children wrapping Vc14Entry products.
 */
namespace RaldeTix.Services;

public sealed record SafeInstallerPreparation(bool Required, bool CanEnable, string Fingerprint, string Detail);
public sealed record Vc14BundleChild(Vc14Entry Product, string DependencyFingerprint, string DependencyArgument);
public sealed record Vc14Continuation(string Id, DateTimeOffset CreatedUtc)
{
    public bool UninstallVerified { get; init; }
    public Vc14Baseline Baseline { get; init; }
}
public sealed record Vc14RemovalPlanItem(string Key,string Architecture,string Name,string Version,string Kind,string Identity,string Method,string Detail,string Role = "",string UpgradeCode = "",string Command = "",string Hive = "",string View = "",string DependencyFingerprint = "",string CacheSha256 = "",IReadOnlyList<Vc14BundleChild>? BundleChildren = null)
{
    /// <summary>
    /// True only for the exact, case-sensitive Kind values listed; any other Kind, including an
    /// empty string, gives false.
    /// </summary>
    public bool CanRemove=>Kind is "msi" or "bundle" or "registry" or "inf";
}
