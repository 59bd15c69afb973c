/*
 * Two services send changes to the "system" backend while reading state locally. Tweak apply and
 * restore, and advanced group apply and revert, go through each class's own BackendCaller. Status,
 * Hyper-V, VBS and backup reads use inspection classes or caches. The system tweak service also
 * caches the backup list, and the synchronous getter works only after GetBackedUpTweaksAsync has
 * filled it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>系统优化改由 system 后端；恢复记录的读取暂保持本地检测。</summary>
internal sealed class BackendSystemTweakService : ISystemTweakService
{
    private readonly BackendCaller _caller = new("system");
    /// <summary>
    /// Null means the backups have not been read yet, which is different from an empty list.
    /// </summary>
    private IReadOnlyList<SystemTweak>? _backups;

    /// <summary>
    /// Null arguments are replaced with an empty object. The call has no progress reporter and
    /// cannot be cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task<BackendResult> Call(string command, object? args = null)
        => await _caller.InvokeAsync(command, args ?? new { }, null, CancellationToken.None);

    public System.Threading.Tasks.Task<List<TweakStatus>> GetStatusesAsync()
        => OptimizationScan.ReadTweaksAsync();

    public System.Threading.Tasks.Task<bool?> IsHyperVFullyDisabledAsync()
        => new RaldeTix.Inspection.SystemTweakInspection().IsHyperVFullyDisabledAsync();

    public async System.Threading.Tasks.Task<OperationResult> DisableAsync(SystemTweak tweak)
        => BackendResults.Map(await Call("system.tweaks.apply", new { Tweak = tweak }), "系统优化");

    public async System.Threading.Tasks.Task<OperationResult> RestoreAsync(SystemTweak tweak)
        => BackendResults.Map(await Call("system.tweaks.restore", new { Tweak = tweak }), "系统恢复");

    /// <summary>
    /// This throws instead of returning an empty list, so an unread cache is never mistaken for "no
    /// backups".
    /// </summary>
    public IReadOnlyList<SystemTweak> GetBackedUpTweaks()
        => _backups ?? throw new InvalidOperationException("请先异步读取后端恢复记录，不能将未知缓存视为无备份。");

    public System.Threading.Tasks.Task<IReadOnlyList<SystemTweak>> GetBackedUpTweaksAsync()
    {
        // The inspection runs synchronously on the calling thread, and an already completed task
        // is returned.
        _backups = new RaldeTix.Inspection.SystemTweakInspection().GetBackedUpTweaks();
        return System.Threading.Tasks.Task.FromResult(_backups);
    }

    public System.Threading.Tasks.Task<string> GetVbsRuntimeSummaryAsync()
        => new RaldeTix.Inspection.SystemTweakInspection().GetVbsRuntimeSummaryAsync();
}

/// <summary>高级优化改由 system 后端；状态读取暂保持本地检测。</summary>
internal sealed class BackendAdvancedTweakService : IAdvancedTweakService
{
    /// <summary>
    /// This class keeps its own caller for "system", separate from the one in
    /// BackendSystemTweakService.
    /// </summary>
    private readonly BackendCaller _caller = new("system");

    public System.Threading.Tasks.Task<List<AdvancedTweakGroup>> GetGroupsAsync()
        => SystemInspectionCache.Groups();

    public async System.Threading.Tasks.Task<OperationResult> ApplyAsync(string groupId)
        => BackendResults.Map(await _caller.InvokeAsync("system.advanced.apply", new { GroupId = groupId }, null, CancellationToken.None), "高级优化");

    public async System.Threading.Tasks.Task<OperationResult> RevertAsync(string groupId)
        => BackendResults.Map(await _caller.InvokeAsync("system.advanced.restore", new { GroupId = groupId }, null, CancellationToken.None), "高级优化恢复");
}
