/*
 * Exposes power-plan, hibernation, heterogeneous-scheduling and P-core operations by sending named
 * commands through one backend caller bound to the "system" module. Each result is turned into
 * data or an OperationResult by BackendResults, with a short action label. Restoring the P-core
 * policy takes one of two paths. If a pending "system" entry exists in BackendUnconfirmedStore, it
 * is restored through BackendRecovery. Otherwise the backend is asked to reconcile with the
 * "intel-pcore" scope.
 */
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

internal sealed class BackendPowerService : IPowerService
{
    /// <summary>
    /// All methods share this single caller, so every command goes to the "system" module.
    /// </summary>
    private readonly BackendCaller _caller = new("system");

    public async Task<List<PowerSchemeInfo>> GetSchemesAsync()
        => BackendResults.RequireData<List<PowerSchemeInfo>>(await _caller.InvokeAsync("system.power.schemes"), "读取电源计划");

    public async Task<OperationResult> SetSchemeAsync(string schemeGuid)
        => BackendResults.Map(await _caller.InvokeAsync("system.power.set-scheme", new PowerSetSchemeArgs { SchemeGuid = schemeGuid }), "切换电源计划");

    public async Task<OperationResult> ImportNoPowerSaveSchemeAsync()
        => BackendResults.Map(await _caller.InvokeAsync("system.power.import-nopowersave"), "导入无省电电源计划");

    public async Task<OperationResult> EnsureNoPowerSaveSchemeNameAsync()
        => BackendResults.Map(await _caller.InvokeAsync("system.power.ensure-name"), "迁移电源计划名称");

    public async Task<bool> IsHibernateEnabledAsync()
        => BackendResults.RequireData<HibernateStateDto>(await _caller.InvokeAsync("system.power.hibernate.get"), "查询休眠状态").Enabled;

    public async Task<OperationResult> SetHibernateAsync(bool enable)
    {
        var result = await _caller.InvokeAsync("system.power.hibernate.set", new PowerHibernateSetArgs { Enable = enable });
        return BackendResults.Map(result, enable ? "开启休眠" : "关闭休眠");
    }

    public async Task<List<HeteroPolicyInfo>> GetHeteroPoliciesAsync()
        => BackendResults.RequireData<List<HeteroPolicyInfo>>(await _caller.InvokeAsync("system.power.hetero.list"), "读取异构调度策略");

    public async Task<OperationResult> PreferIntelPcoresAsync()
        => BackendResults.Map(await _caller.InvokeAsync("system.power.intel-pcores.apply"), "优先 P 核负载");

    public async Task<OperationResult> RestoreIntelPcoresAsync()
    {
        // At most one pending entry per module is expected here, because SingleOrDefault throws if
        // two "system" entries exist.
        var approved = BackendUnconfirmedStore.ReviewAll().SingleOrDefault(r => r.Module == "system");
        if (approved is not null)
        {
            // Only a pending P-core apply that is marked restorable is replayed. Any other pending
            // system operation blocks the restore until it is handled in review.
            if (approved.Command != "system.power.intel-pcores.apply" || !approved.CanRestore)
                return OperationResult.Fail("系统维护仍有待核对操作或执行者未确认退出，请先在核对与恢复中处理。");
            var outcome = await BackendRecovery.RestoreAsync(
                approved, "intel-pcore");
            // The restore counts as success only if it succeeded, was verified and produced a
            // complete snapshot. A null snapshot counts as failure.
            return outcome.Success && outcome.Verified && outcome.VerifiedSnapshot?.Complete == true
                ? OperationResult.Ok(outcome.Message)
                : OperationResult.Fail(outcome.Message);
        }
        // With nothing pending, the backend reconciles the P-core state itself instead of
        // replaying a recorded entry.
        var result = await _caller.InvokeReconcileAsync(
            "system.recover", new RecoverArgs { Scope = "intel-pcore" });
        // When the reconcile returns an outcome payload, its Success and Verified flags decide the
        // result. Without a payload, the raw backend result is mapped instead.
        if (result.Data is { } data)
        {
            var o = BackendJson.Deserialize<RecoverOutcome>(data);
            return o.Success && o.Verified
                ? OperationResult.Ok(o.Message) : OperationResult.Fail(o.Message);
        }
        return BackendResults.Map(result, "还原 P 核策略");
    }

    /// <summary>
    /// Applies one value to both the AC (plugged-in) and DC (battery) settings.
    /// </summary>
    public Task<OperationResult> SetHeteroPolicyAsync(string settingGuid, int value)
        => SetHeteroPolicyValuesAsync(settingGuid, value, value);

    public async Task<OperationResult> SetHeteroPolicyValuesAsync(string settingGuid, int acValue, int dcValue)
        => BackendResults.Map(await _caller.InvokeAsync("system.power.hetero.set", new PowerHeteroSetArgs { SettingGuid = settingGuid, AcValue = acValue, DcValue = dcValue }), "设置异构调度策略");
}
