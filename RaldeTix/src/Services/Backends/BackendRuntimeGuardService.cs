/*
 * Implements the runtime guard service by sending most operations as named commands to the
 * "runtime" backend. Status and the 14.x catalog scan run locally through inspection classes
 * instead. Each gated command goes through InvokeAsync, which waits on the module gate, lazily
 * starts or replaces the shared client, and afterwards lets the page session finish an unowned
 * client before releasing the gate. The two restore methods use a fresh BackendCaller and reset it
 * when done. Backend results become typed data through RequireData or an OperationResult through
 * Map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>运行库防护操作逐一转入 runtime 官方通信。查询继续经本地检测套件。</summary>
internal sealed class BackendRuntimeGuardService : IRuntimeGuardService
{
    /// <summary>
    /// The lease is captured when the instance is constructed. It is passed to gate waits, client
    /// start and FinishUnownedAsync, and is checked by the restore methods before starting work.
    /// </summary>
    private readonly PageBackendLease? _owner = PageBackendSessions.ConstructionOwner;
    /// <summary>
    /// The gate is obtained by the module name "runtime". InvokeAsync holds it across client setup,
    /// the command and cleanup.
    /// </summary>
    private readonly SemaphoreSlim _gate = PageBackendSessions.ModuleGate("runtime");
    private readonly BackendCaller _caller = new("runtime");

    #region client
    /// <summary>
    /// The client is stored on _caller rather than in this class, so reads and writes here go
    /// through the caller's SharedClient.
    /// </summary>
    private BackendClient? _client
    {
        get => _caller.SharedClient;
        set => _caller.SharedClient = value;
    }

    /// <summary>
    /// Reuses a usable client. If the existing client needs attention, it throws instead of
    /// starting a second backend over an unconfirmed result. Any other stale client is quiesced
    /// with the runtime stop timeout and dropped before a new one starts. Callers hold the gate.
    /// </summary>
    private async System.Threading.Tasks.Task<BackendClient> EnsureClientAsync(CancellationToken cancellationToken)
    {
        if (_client is { IsUsable: true }) return _client;
        if (_client is not null)
        {
            if (_client.RequiresAttention)
            {
                throw new RaldeTix.Backends.BackendContractException(
                    "上次运行库操作结果未确认，请先核对安装器是否退出及恢复证据，禁止自动启动第二份后端。");
            }
            await _client.QuiesceAsync(BackendSessions.StopTimeoutFor("runtime"));
            _client = null;
        }
        _client = await BackendClient.StartAsync("runtime", cancellationToken, _owner);
        return _client;
    }

    /// <summary>
    /// The gate wait sits outside the try, so a cancelled or failed wait never releases a gate that
    /// was not taken. The nested finally releases the gate even if FinishUnownedAsync throws.
    /// </summary>
    private async System.Threading.Tasks.Task<BackendResult> InvokeAsync(string command, object args,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        await PageBackendSessions.WaitGateAsync(_gate, _owner, cancellationToken, "runtime");
        try
        {
            var client = await EnsureClientAsync(cancellationToken);
            return await client.InvokeAsync(command, args, progress, cancellationToken);
        }
        finally
        {
            // This passes _client, which may already be null or a replacement if EnsureClientAsync
            // threw midway.
            try { await PageBackendSessions.FinishUnownedAsync(_client, _owner); }
            finally { _gate.Release(); }
        }
    }
    #endregion

    #region reads and bounded operations

    /// <summary>
    /// Local reads do not touch the gate or the backend, so they can run while a backend command is
    /// in progress.
    /// </summary>
    public System.Threading.Tasks.Task<RuntimeGuardStatus> GetStatusAsync()
        => new RaldeTix.Inspection.RuntimeGuardInspection().GetStatusAsync();

    public System.Threading.Tasks.Task<Vc14Scan> Scan14Async() => RaldeTix.Inspection.InspectionScheduler.Run(Vc14CatalogInspection.Scan);

    public async System.Threading.Tasks.Task<RuntimeFileUseScan> ScanFileUseAsync(
        CancellationToken token, RuntimeFileUseScope scope = RuntimeFileUseScope.AllPatched)
    {
        var result = await InvokeAsync("runtime.file-use.scan", new RuntimeFileUseScanArgs { Scope = scope }, null, token);
        return RequireData<RuntimeFileUseScan>(result, "运行库文件占用检测");
    }

    public async System.Threading.Tasks.Task<RuntimeFileUseCloseResult> CloseFileUseAsync(
        RuntimeFileUseCloseArgs args, CancellationToken token)
    {
        var result = await InvokeAsync("runtime.file-use.close", args, null, token);
        return RequireData<RuntimeFileUseCloseResult>(result, "处理运行库文件占用");
    }

    public async System.Threading.Tasks.Task<Vc14ReinstallPreview> Preview14RepairAsync(
        Vc14RepairMode mode = Vc14RepairMode.StandardRepair, bool allowTemporaryInstaller = false,
        Vc14Baseline baseline = Vc14Baseline.V14_50)
    {
        // The preview passes CancellationToken.None, so it cannot be cancelled once the gate is
        // acquired.
        var result = await InvokeAsync("runtime.vc14.preview",
            new Vc14RepairArgs { Mode = mode, AllowTemporaryInstaller = allowTemporaryInstaller, Baseline = baseline }, null, CancellationToken.None);
        return RequireData<Vc14ReinstallPreview>(result, "14.x 阶段预览");
    }
    public async System.Threading.Tasks.Task<OperationResult> Repair14Async(
        string fingerprint, IProgress<string>? progress, CancellationToken token,
        Vc14RepairMode mode = Vc14RepairMode.StandardRepair, bool allowTemporaryInstaller = false,
        Vc14Baseline baseline = Vc14Baseline.V14_50)
    {
        var result = await InvokeAsync("runtime.vc14.repair",
            new Vc14RepairArgs { Fingerprint = fingerprint, Mode = mode,
                AllowTemporaryInstaller = allowTemporaryInstaller, Baseline = baseline }, progress, token);
        return Map(result, "14.x 阶段修复");
    }

    public async System.Threading.Tasks.Task<Vc14ForceReplacePreview> PreviewForceReplace14Async(
        CancellationToken token, Vc14Baseline baseline = Vc14Baseline.V14_50)
    {
        var result = await InvokeAsync("runtime.vc14.force-replace.preview", new Vc14ForceReplaceArgs { Baseline = baseline }, null, token);
        return RequireData<Vc14ForceReplacePreview>(result, "强制替换 14.x 预览");
    }
    public async System.Threading.Tasks.Task<OperationResult> ForceReplace14Async(
        string fingerprint, IProgress<string>? progress, CancellationToken token,
        Vc14Baseline baseline = Vc14Baseline.V14_50)
    {
        var result = await InvokeAsync("runtime.vc14.force-replace",
            new Vc14ForceReplaceArgs { Fingerprint = fingerprint, Baseline = baseline }, progress, token);
        return Map(result, "强制替换 14.x");
    }

    public async System.Threading.Tasks.Task<OperationResult> RestoreTemporaryInstallerAsync()
    {
        // A paused page returns a failure without starting a backend. A null owner does not block.
        if (_owner is { IsAvailable: false })
            return OperationResult.Fail("栏目已暂停，未启动新的恢复操作。");
        // A separate caller is used instead of the shared client, and the gate is not taken for
        // recovery.
        var caller = new BackendCaller("runtime");
        try
        {
            var outcome = RequireData<RecoverOutcome>(
                await caller.InvokeReconcileAsync("runtime.recover",
                    new RecoverArgs { Scope = "safe-installer" }, null, CancellationToken.None),
                "恢复临时 Installer 设置");
            // Success requires both Success and Verified from the backend. An unverified outcome
            // is reported as unknown rather than as a plain failure.
            return new OperationResult { Success = outcome.Success && outcome.Verified,
                Message = outcome.Message, OutcomeUnknown = !outcome.Verified };
        }
        finally
        {
            // If the backend's exit cannot be confirmed, this throw replaces the returned result
            // or any exception from the try block.
            if (!await caller.ResetAsync()) throw new InvalidOperationException("恢复后端退出未确认，证据保留。");
        }
    }

    public async System.Threading.Tasks.Task<NonCppRuntimePreview> PreviewNonCppAsync(CancellationToken token)
    {
        var result = await InvokeAsync("runtime.non-cpp.preview", new { }, null, token);
        return RequireData<NonCppRuntimePreview>(result, "非 C++ 运行库检测");
    }

    public async System.Threading.Tasks.Task<OperationResult> RepairNonCppAsync(
        string fingerprint, IProgress<string>? progress, CancellationToken token)
    {
        var result = await InvokeAsync("runtime.non-cpp.repair",
            new NonCppRuntimeRepairArgs { Fingerprint = fingerprint }, progress, token);
        return Map(result, "非 C++ 运行库修复");
    }

    public async System.Threading.Tasks.Task<OperationResult> RestoreNonCppAsync(
        IProgress<string>? progress, CancellationToken token)
    {
        if (_owner is { IsAvailable: false })
            return OperationResult.Fail("栏目已暂停，未启动新的恢复操作。");
        var caller = new BackendCaller("runtime");
        try
        {
            var result = await caller.InvokeReconcileAsync("runtime.recover",
                new RecoverArgs { Scope = "non-cpp" }, progress, token);
            var outcome = RequireData<RecoverOutcome>(result, "非 C++ 运行库原文件恢复");
            return new OperationResult { Success = outcome.Success && outcome.Verified,
                Message = outcome.Message,
                OutcomeUnknown = result.PendingRestore || !outcome.Verified };
        }
        finally
        {
            if (!await caller.ResetAsync()) throw new InvalidOperationException("恢复后端退出未确认，证据保留。");
        }
    }

    public async System.Threading.Tasks.Task<RuntimeHighFpsPreview> PreviewHighFpsAsync(
        bool strongMode, Vc14Baseline baseline = Vc14Baseline.V14_50)
    {
        var result = await InvokeAsync("runtime.high-fps.preview", new RuntimeHighFpsArgs { StrongMode = strongMode, Baseline = baseline }, null, CancellationToken.None);
        return RequireData<RuntimeHighFpsPreview>(result, "完整重装 C++ 运行库预览");
    }

    public async System.Threading.Tasks.Task<OperationResult> RepairHighFpsAsync(
        string fingerprint, bool strongMode, IProgress<string>? progress, CancellationToken token,
        Vc14Baseline baseline = Vc14Baseline.V14_50)
    {
        var result = await InvokeAsync("runtime.high-fps.repair",
            new RuntimeHighFpsArgs { StrongMode = strongMode, Fingerprint = fingerprint, Baseline = baseline }, progress, token);
        return Map(result, "完整重装 C++ 运行库");
    }

    public async System.Threading.Tasks.Task<RuntimeSafeUninstallPreview> PreviewSafeUninstallAsync(CancellationToken token)
    {
        var result = await InvokeAsync("runtime.safe-uninstall.preview", new { }, null, token);
        return RequireData<RuntimeSafeUninstallPreview>(result, "安全模式 C++ 全量卸载预览");
    }

    public async System.Threading.Tasks.Task<OperationResult> SafeUninstallAllCppAsync(
        string fingerprint, bool allowTemporaryInstaller, IProgress<string>? progress, CancellationToken token)
    {
        var result = await InvokeAsync("runtime.safe-uninstall",
            new RuntimeSafeUninstallArgs { Fingerprint = fingerprint, AllowTemporaryInstaller = allowTemporaryInstaller }, progress, token);
        return Map(result, "安全模式 C++ 全量卸载");
    }

    public async System.Threading.Tasks.Task<OperationResult> EnableAsync()
        => Map(await InvokeAsync("runtime.guard.enable", new { }, null, CancellationToken.None), "开启运行库拦截");

    public async System.Threading.Tasks.Task<OperationResult> DisableAsync()
        => Map(await InvokeAsync("runtime.guard.disable", new { }, null, CancellationToken.None), "关闭运行库拦截");

    public async System.Threading.Tasks.Task<OperationResult> SelectModeAsync(RuntimeGuardMode mode)
        => Map(await InvokeAsync("runtime.guard.select-mode", new RuntimeSelectModeArgs { Mode = mode }, null,
            CancellationToken.None), "保存防护范围");

    public async System.Threading.Tasks.Task<OperationResult> CleanupLegacyIfeoAsync(
        IReadOnlyList<RuntimeGuardLegacyEntry> confirmedEntries)
        => Map(await InvokeAsync("runtime.guard.cleanup-legacy",
            new RuntimeCleanupLegacyArgs { Entries = confirmedEntries.ToList() }, null, CancellationToken.None), "清理旧拦截");

    public async System.Threading.Tasks.Task<OperationResult> RepairLegacyUe4AclAsync(string expectedPath)
        => Map(await InvokeAsync("runtime.ue4.repair-acl",
            new RuntimeUe4RepairArgs { ExpectedPath = expectedPath }, null, CancellationToken.None), "修复 UE4 前置包 ACL");

    #endregion

    /// <summary>
    /// Only status "ok" with data counts. A "partial" status throws here even when data is present,
    /// with the message built from what plus the backend message.
    /// </summary>
    private static T RequireData<T>(BackendResult result, string what)
    {
        if (result.Status != "ok" || result.Data is null)
            throw new InvalidOperationException(what + "失败：" + result.Message);
        return BackendJson.Deserialize<T>(result.Data.Value);
    }

    /// <summary>
    /// Map has three paths: a data payload, an unconfirmed transport or pending state, or a plain
    /// status. With data, Success needs the payload's Success and status "ok" or "partial".
    /// IsSkipped is kept only for "ok". For example, status "partial" with Success and IsSkipped
    /// both true yields Success true and IsSkipped false.
    /// </summary>
    internal static OperationResult Map(BackendResult result, string what)
    {
        if (result.Data is { } dataValue)
        {
            var operation = BackendJson.Deserialize<OperationResult>(dataValue);
            return new OperationResult
            {
                Success = operation.Success && result.Status is "ok" or "partial",
                Message = operation.Message,
                IsSkipped = operation.IsSkipped && result.Status == "ok",
                OutcomeUnknown = operation.OutcomeUnknown || result.PendingRestore,
                RequiresReboot = operation.RequiresReboot,
                RequiresLogoff = operation.RequiresLogoff,
                RequiresDisplayConfirm = operation.RequiresDisplayConfirm,
                IsPartial = operation.IsPartial,
                DiagnosticsDirectory = operation.DiagnosticsDirectory
            };
        }
        // With no data, a pending restore or a timeout, unconfirmed cancel, unconfirmed transport
        // or disconnect leaves the backend's effect unknown. These are reported with
        // OutcomeUnknown set instead of as a definite failure.
        if (result.PendingRestore || result.Code is "backend.timeout" or "backend.cancel-unconfirmed" or
            "backend.transport-unconfirmed" or "backend.disconnected")
        {
            return new OperationResult { Success = false, OutcomeUnknown = true, Message = result.Message };
        }
        // Any other status except "ok" or "partial" fails. "ok" or "partial" without data succeeds
        // with the backend message.
        if (result.Status is not ("ok" or "partial"))
            return OperationResult.Fail(what + "失败：" + result.Message);
        return OperationResult.Ok(result.Message);
    }
}
