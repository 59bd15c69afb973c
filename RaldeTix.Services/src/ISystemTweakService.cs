namespace RaldeTix.Services;

public interface ISystemTweakService
{
    Task<List<TweakStatus>> GetStatusesAsync();
    /// <summary>
    /// Null when the hypervisor launch setting or the VBS state cannot be read.
    /// </summary>
    Task<bool?> IsHyperVFullyDisabledAsync();
    /// <summary>
    /// Applies the tweak (its name reads as "disable" because most tweaks switch a feature off).
    /// </summary>
    Task<OperationResult> DisableAsync(SystemTweak tweak);
    Task<OperationResult> RestoreAsync(SystemTweak tweak);
    IReadOnlyList<SystemTweak> GetBackedUpTweaks();
    Task<IReadOnlyList<SystemTweak>> GetBackedUpTweaksAsync();
    Task<string> GetVbsRuntimeSummaryAsync();
}
