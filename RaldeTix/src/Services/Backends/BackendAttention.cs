using System.Collections.Concurrent;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>待核对模块的一条提示；指纹随记录内容变化。</summary>
internal sealed record BackendAttentionItem(string Module, string Fingerprint);

/// <summary>
/// 后端未确认结果的提示状态：记录文件决定哪些模块待核对，已向用户展示过的指纹不再主动弹出。
/// </summary>
internal static class BackendAttention
{
    /// <summary>
    /// Keyed by module, holding the last fingerprint shown for it. A changed record for the same
    /// module differs in fingerprint and pops up again. Lives for the process only.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Shown = new(StringComparer.Ordinal);

    /// <summary>有新的失败或未展示的待核对记录时通知界面。</summary>
    internal static event Action? Changed;

    internal static void Report(string module)
    {
        Log.Info("官方后端调用异常，检查待核对记录：" + module);
        // Only logs and notifies. What is shown is decided by the record files that Snapshot
        // reads.
        PageBackendSessions.Notify(Changed);
    }

    /// <summary>unsolicited 为 true 时只返回尚未展示过的记录。</summary>
    internal static IReadOnlyList<BackendAttentionItem> Snapshot(bool unsolicited) =>
        BackendModules.All.Keys.Concat(BackendModules.Retired.Keys)
            .Select(m => BackendUnconfirmedStore.AttentionFingerprint(m) is { } f ? new BackendAttentionItem(m, f) : null)
            .OfType<BackendAttentionItem>()
            .Where(item => !unsolicited || !Shown.TryGetValue(item.Module, out var seen) || seen != item.Fingerprint)
            .ToArray();

    internal static void Presented(IEnumerable<BackendAttentionItem> items)
    {
        // Overwrites any earlier fingerprint for the module.
        foreach (var item in items) Shown[item.Module] = item.Fingerprint;
    }

    /// <summary>已展示但仍未核对的记录不会再弹出；通知一次，让当前页显示无消息框的恢复提示。</summary>
    internal static void NotifyUnshown()
    {
        if (Snapshot(false).Count > 0) PageBackendSessions.Notify(Changed);
    }
}
