namespace RaldeTix.Services;

/// <summary>
/// 旧版脱机模式留有记录（或记录不可读）时，普通自动化暂停，直到恢复流程完成并移除记录。
/// </summary>
public static class OfflineModeGuard
{
    public static bool BlocksNormalAutomation
    {
        get
        {
            var store = OfflineModeStateStore.Default;
            if (!store.Exists) return false;
            // A record that cannot be read blocks too, as does any non-Inactive status or leftover
            // CPU Sets changes.
            return !store.TryRead(out var state, out _) || state.Status != OfflineModeStatus.Inactive || state.CpuSetChanges.Count > 0;
        }
    }
}
