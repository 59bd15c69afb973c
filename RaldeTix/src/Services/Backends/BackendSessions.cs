/*
 * Tracks started backend clients in a lock-guarded list so the app can tell whether any backend is
 * still live and can drain them all at exit. Clients are added and removed through Register and
 * Unregister. DrainAllAsync snapshots the list, quiesces every client concurrently with a
 * per-module or explicit stop timeout, and returns the module ids that still need the user to
 * check them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>退出时排空全部已启动后端，并汇总确需核对者。</summary>
internal static class BackendSessions
{
    /// <summary>
    /// Gate guards every access to Active. Readers copy the list under the lock instead of handing
    /// it out.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<BackendClient> Active = [];

    /// <summary>显式退出须覆盖后端自身的停止超时（含请求超时 + 宽限），否则会看起来被卡住。</summary>
    internal static TimeSpan StopTimeoutFor(string module) => module switch
    {
        // 在 cpuframe.restore 自身的请求上限外再留 30 秒余量。
        "cpuframe" => BackendModules.TimeoutFor(module, "cpuframe.restore") + TimeSpan.FromSeconds(30),
        // 系统界面暂缓切换可能连续恢复两个页面；内部总上限在 AppService，这里留出余量。
        "system" => TimeSpan.FromMinutes(5),
        _ => TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// List.Remove drops only the first matching entry, so a client registered twice stays listed
    /// once after a single Unregister.
    /// </summary>
    public static void Register(BackendClient client) { lock (Gate) Active.Add(client); }
    public static void Unregister(BackendClient client) { lock (Gate) Active.Remove(client); }

    /// <summary>是否存在已启动的后端进程；用于控制界面在长操作中阻止放弃。</summary>
    // 与 DrainAllAsync 的快照口径一致：覆盖"进程仍在、但 IsUsable/RequiresAttention
    // 均已转假"的停止确认窗口，避免该瞬间取消按钮短暂亮起（与阻断逻辑漂移）。
    public static bool AnyActive
    {
        get { lock (Gate) return Active.Any(c => c.IsUsable || c.RequiresAttention || !c.ExitConfirmed); }
    }
    /// <summary>
    /// This returns a copy, so callers can iterate without holding the lock while clients register
    /// or unregister.
    /// </summary>
    public static IReadOnlyList<BackendClient> Snapshot() { lock (Gate) return [.. Active]; }

    /// <summary>非阻塞排空全部后端；返回仍需用户核对的模块名（无则空）。</summary>
    public static async Task<IReadOnlyList<string>> DrainAllAsync(TimeSpan? perBackendTimeout)
    {
        BackendClient[] snapshot;
        lock (Gate) snapshot = [.. Active];
        var work = snapshot.Select(async client =>
        {
            // 必须把每个后端的停止超时告诉 QuiesceAsync：它默认走 5 秒，若放任默认，
            // cpuframe（停止上限为 request+30≈45s）与 system 暂缓切换（内部总上限 5 分钟）
            // 都会被强制判为【需核对】——这正是显式退出被卡住的直接原因——并清掉本会恢复
            // 的进程记录。未指定超时的调用点（如撤销授权的停止）仍用默认值。
            try
            {
                // An explicit timeout applies to every client and overrides the per-module values
                // from StopTimeoutFor.
                var stop = perBackendTimeout ?? StopTimeoutFor(client.ModuleId);
                await client.QuiesceAsync(stop);
                // A client that quiesced but still needs attention is reported; one that quiesced
                // cleanly yields null.
                return client.RequiresAttention ? client.ModuleId : null;
            }
            catch (Exception ex)
            {
                // 单个后端超过宽限时不能让整体退出被卡住；仅记录原因并继续排空其余后端。
                // 已确认退出者不计入核对名单；仍可能存活者保留记录并在下次启动核对。
                Log.Warn($"官方后端排空失败：module={client.ModuleId}；需核对={client.RequiresAttention}；已确认退出={client.ExitConfirmed}；原因={ex.Message}");
                return client.ModuleId;
            }
        });
        // Each lambda catches its own exceptions, so WhenAll does not fault on a single failure.
        // Null entries are removed, and no registered clients gives an empty array.
        return (await Task.WhenAll(work)).Where(m => m is not null).ToArray()!;
    }
}
