using System;
using System.Runtime.InteropServices;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed record RuntimeMsiProduct(string Code, int State, string Name = "", string Publisher = "", string Version = "", string Architecture = "");

internal sealed record RuntimeRegistrationSnapshot(string KeyPath, int View, string Content);
internal sealed record RuntimeUnifiedUninstallPlan(VcRedistEntry Entry, string[] Products, RuntimeRegistrationSnapshot[] Registrations)
{
    /// <summary>
    /// Defaults to an empty array, never null, so a plan built without an initializer can be
    /// enumerated without a null check.
    /// </summary>
    public string[] RetainedProducts { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each related bundle is a full plan of its own and may list further bundles.
    /// </summary>
    public RuntimeUnifiedUninstallPlan[] RelatedBundles { get; init; } = Array.Empty<RuntimeUnifiedUninstallPlan>();
    public bool AllowNonstandard { get; init; }
}
