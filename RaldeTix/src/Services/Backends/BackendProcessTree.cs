/*
 * Builds the list of descendants of a root process from a snapshot of (name, pid, parent pid,
 * start ticks) entries, walking parent links breadth-first. It also reports whether that list is
 * complete. Start times are compared at microsecond granularity (ticks / 10) to keep out processes
 * that merely reuse a PID.
 */
namespace RaldeTix.Services.Backends;

/// <summary>退出树纯逻辑（无可变状态）。</summary>
internal static class BackendProcessTree
{
    internal sealed record Entry(string Name, int Pid, int ParentPid, long StartTicks);

    /// <summary>
    /// 退出前记录外部子进程树（纯逻辑）：广度遍历 ParentPid == rootPid，
    /// 身份（StartTicks）须在退出时间窗内；<paramref name="snapshot"/> 由调用方在
    /// Process/管理对象仍存活时采集。参数自校验：root 身份无效 → 不登记。
    /// </summary>
    internal static (IReadOnlyList<BackendUnconfirmedStore.ChildProcess> Children, bool Complete) Capture(
        int rootPid, long rootStartTicks, IReadOnlyList<Entry> snapshot, long? rootExitTicks = null)
    {
        // An unknown root identity, or an exit earlier than the start, yields an empty list marked
        // incomplete.
        if (rootPid <= 0 || rootStartTicks <= 0) return (Array.Empty<BackendUnconfirmedStore.ChildProcess>(), false);
        if (rootExitTicks is { } re && re < rootStartTicks) return (Array.Empty<BackendUnconfirmedStore.ChildProcess>(), false);
        var children = new List<BackendUnconfirmedStore.ChildProcess>();
        // Entries are grouped by PID so that duplicate snapshot entries for one PID can be
        // detected below.
        var byPid = snapshot.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.ToArray());
        var byParent = snapshot.ToLookup(p => p.ParentPid);
        var queue = new Queue<(int Pid, long Start)>();
        queue.Enqueue((rootPid, rootStartTicks));
        // The seen set keeps a PID from being recorded or expanded twice, which also stops cycles
        // in parent links.
        var seen = new HashSet<int> { rootPid };
        var complete = true;
        while (queue.TryDequeue(out var item))
        {
            // 时间比较按微秒粒度进行。PID 当前没有活进程时仍按登记值遍历；
            // 当前进程晚于登记值启动说明 PID 已被重用，其后出生的子进程不属于本树。
            long? verifiedReusedStart = null;
            if (byPid.TryGetValue(item.Pid, out var hit))
            {
                // An ambiguous entry, an unknown start, or a start earlier than the recorded one
                // cannot be matched to this tree. The node is then skipped and the result is
                // marked incomplete.
                if (hit.Length != 1 || hit[0].StartTicks <= 0 ||
                    hit[0].StartTicks / 10 < item.Start / 10) { complete = false; continue; }
                // A later start means the PID was reused. For example, recorded 1000 and current
                // 5000 give reused = 5000, so children starting at or after 5000 are excluded.
                if (hit[0].StartTicks / 10 > item.Start / 10) verifiedReusedStart = hit[0].StartTicks;
            }
            foreach (var child in byParent[item.Pid])
            {
                if (child.Pid <= 0) { complete = false; continue; }
                // Direct children of the root that started after the root exited are skipped,
                // since they cannot belong to the tree.
                if (item.Pid == rootPid && rootExitTicks is { } rootExit &&
                    child.StartTicks > 0 && child.StartTicks / 10 > rootExit / 10) continue;
                // 子进程出生不得早于父进程登记值（按微秒粒度比较）。
                if (child.StartTicks > 0)
                {
                    if (child.StartTicks / 10 < item.Start / 10) continue;
                    if (verifiedReusedStart is { } reused &&
                        child.StartTicks / 10 >= reused / 10) continue;
                }
                if (seen.Add(child.Pid))
                {
                    children.Add(new BackendUnconfirmedStore.ChildProcess(child.Name, child.Pid, child.StartTicks));
                    // A child with an unknown start is recorded but not expanded, because its own
                    // children cannot be verified.
                    if (child.StartTicks <= 0) complete = false;
                    else queue.Enqueue((child.Pid, child.StartTicks));
                }
            }
        }
        return (children, complete);
    }
}
