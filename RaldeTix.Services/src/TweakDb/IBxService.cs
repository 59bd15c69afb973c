using RaldeTix.Infrastructure;

namespace RaldeTix.Services.TweakDb;

public enum BxState
{
    /// <summary>
    /// Mixed covers a group whose members disagree; NotApplicable covers items absent on this
    /// system; Uncertain covers a state that could not be read. Applied is another name for On.
    /// </summary>
    Off, On, Mixed, Unknown, NotApplicable, Uncertain, Applied = On
}

public interface IBxService
{
    Task<List<string>> ResolveServiceGroupAsync(BxServiceGroup group);
    Task<BxState> GetItemStateAsync(BxItem item);
    Task<Dictionary<BxItem, BxState>> GetItemStatesAsync(IReadOnlyList<BxItem> items);
    Task<BxState> GetServiceGroupStateAsync(BxServiceGroup group);
    /// <summary>
    /// Drops cached app package results so the next state read is fresh after changes.
    /// </summary>
    Task InvalidateAppxCacheAsync();
    /// <summary>
    /// Drops cached scheduled task results for the same reason.
    /// </summary>
    Task InvalidateTaskCacheAsync();
    Task<OperationResult> ApplyItemAsync(BxItem item, bool turnOn);
    Task<OperationResult> ApplyServiceGroupAsync(BxServiceGroup group, bool turnOn);
    Task<BxGearInfo?> GetGearInfoAsync(BxItem item);
    /// <summary>
    /// gearIndex selects one of the gears reported by GetGearInfoAsync.
    /// </summary>
    Task<OperationResult> ApplyGearAsync(BxItem item, int gearIndex);
    /// <summary>
    /// Restores every backed-up item and reports the outcome in a summary.
    /// </summary>
    Task<BxRestoreSummary> RestoreAllAsync();
    Task<BxBackupStatus> GetBackupStatusAsync();
}
