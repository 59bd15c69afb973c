/*
 * Wraps runtime-library repair in four operations: an environment preflight, a VC++
 * redistributable scan, a check of the bundled repair package, and uninstalling verified entries.
 * Preflight reads a snapshot and, only when that read succeeded, adds any pending-operation error
 * from the process runner. Preparing a batch and running a step each build a fresh backend and
 * uninstaller. Both point at the same pending directory, whose name depends on the
 * nonstandard-uninstall flag. The records carry preflight state, step descriptions and step
 * outcomes, and their Blocker, Warning, Success and RequiresReboot properties turn raw values into
 * decisions.
 */
using System.Text.Json;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed class RuntimeRepairEnvironment
{
    private RuntimeGuardService service;
    private RuntimeRepairDiagnostics diagnostics;
    private bool repairInstallerServices;
    private bool allowNonstandardUninstall;
    private readonly RuntimeRepairProcessRunner _runner;
    private readonly HashSet<string> _retainedBranches;

    public RuntimeRepairEnvironment(
        RuntimeGuardService service,
        RuntimeRepairDiagnostics diagnostics,
        bool repairInstallerServices = false,
        bool allowNonstandardUninstall = false)
    {
        this.service = service;
        this.diagnostics = diagnostics;
        this.repairInstallerServices = repairInstallerServices;
        this.allowNonstandardUninstall = allowNonstandardUninstall;
        _runner = new RuntimeRepairProcessRunner(AppDataPaths.Root, null);
        _retainedBranches = new();
    }

    private string PackageRoot => Path.Combine(BackendEnvironment.AssetsRoot, "RuntimeHighFps");

    /// <summary>
    /// Forced and normal uninstall modes keep pending state in separate directories under the app
    /// data root, so neither mode picks up the other's records.
    /// </summary>
    private string UninstallPendingRoot => Path.Combine(
        AppDataPaths.Root,
        allowNonstandardUninstall
            ? "runtime-unified-uninstall-force-pending"
            : "runtime-unified-uninstall-pending");

    public Task<RuntimePreflightSnapshot> PreflightAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RuntimePreflightSnapshot snapshot = RuntimeRepairPreflight.Read();
        // The pending check runs only after a clean read, so an existing read error is kept rather
        // than replaced.
        if (snapshot.Error.Length == 0)
        {
            string? pendingError = _runner.CheckPending(snapshot.InstallerBusy);
            if (pendingError is not null)
            {
                // The with-expression yields a new snapshot that differs only in Error.
                snapshot = snapshot with { Error = pendingError };
            }
        }
        _ = repairInstallerServices;
        Log.Info($"运行库环境预检：{JsonSerializer.Serialize(snapshot)}");
        return Task.FromResult(snapshot);
    }

    public async Task<VcRedistScanReport> ScanAsync(CancellationToken token)
    {
        // The scan call does not take the token; WaitAsync only lets the caller stop waiting when
        // cancellation is requested.
        return await service.ScanVcRedistsAsync().WaitAsync(token);
    }

    public async Task<OperationResult> VerifyAsync(IProgress<string> progress, CancellationToken token)
    {
        // Verification runs on the thread pool, and the token is used both before it starts and
        // for the wait.
        return await Task.Run(
            () => RuntimeGuardService.VerifyRepairPackage(BackendEnvironment.AssetsRoot, PackageRoot, progress),
            token).WaitAsync(token);
    }

    public Task<IReadOnlyList<VcRedistEntry>> PrepareUninstallBatchAsync(
        IReadOnlyList<VcRedistEntry> entries, CancellationToken token)
    {
        // Each call builds its own backend and uninstaller, so preparation and execution share
        // state only through the pending directory.
        var backend = new RuntimeUnifiedUninstallBackend(diagnostics, allowNonstandardUninstall);
        var uninstaller = new RuntimeUnifiedUninstaller(backend, diagnostics, UninstallPendingRoot);
        return Task.FromResult(uninstaller.PrepareBatch(entries, token));
    }

    public Task<RuntimeStepResult> ExecuteAsync(
        RuntimeRepairStep step,
        TimeSpan timeout,
        IProgress<string> progress,
        CancellationToken token)
    {
        // Any step that is not an uninstall with an entry gets a null exit code and a failed
        // postcheck, so its Success is false.
        if (step.Kind != "uninstall" || step.UninstallEntry == null)
        {
            return Task.FromResult(new RuntimeStepResult(
                null,
                "此适配器只执行已核验的旧 C++ 卸载。",
                PostcheckPassed: false));
        }
        var backend = new RuntimeUnifiedUninstallBackend(diagnostics, allowNonstandardUninstall);
        var uninstaller = new RuntimeUnifiedUninstaller(backend, diagnostics, UninstallPendingRoot);
        return uninstaller.RunAsync(step.UninstallEntry, step.Id, timeout, progress, token);
    }
}

internal sealed record RuntimeServiceState(
    string Name,
    int StartType,
    int State,
    string Error = "");

internal sealed record RuntimePreflightSnapshot(
    IReadOnlyList<RuntimeServiceState> Services,
    bool InstallerBusy,
    bool RebootPending,
    string Error = "",
    string WinSxSWarning = "",
    bool ServicingRebootPending = false)
{
    /// <summary>
    /// Checks run in order and the first match wins: read error, exactly two services, each
    /// service's query error, start type (4 is disabled, only 2 or 3 pass) and state (only 1 or 4
    /// pass), installer busy, then servicing reboot. Null means the operation may proceed.
    /// </summary>
    internal string? Blocker
    {
        get
        {
            if (Error.Length > 0)
                return $"环境状态无法确认：{Error}";
            if (Services.Count != 2)
                return "安装服务查询不完整，尚未卸载运行库。";
            var service = Services.FirstOrDefault(s =>
                s.Error.Length > 0 || s.StartType == 4 || (s.StartType is not (2 or 3)) || s.State is not (1 or 4));
            if (service is not null)
                return service.Error.Length > 0 ? $"服务 {service.Name} 无法查询：{service.Error}" : service.StartType == 4 ? $"服务 {service.Name} 已禁用；请先确认并恢复服务启动配置，尚未卸载运行库。" : $"服务 {service.Name} 的配置/状态无效，未执行运行库操作。";
            if (InstallerBusy)
                return "Windows Installer 正在处理其他事务（可能返回 1618）；等待其结束，不要强杀所有 msiexec。";
            return ServicingRebootPending ? "Windows 系统组件或更新要求重启，请先保存工作并重启后重新检查，尚未卸载运行库。" : null;
        }
    }
    /// <summary>
    /// A WinSxS warning takes precedence over the reboot-pending note, so at most one message is
    /// returned.
    /// </summary>
    internal string? Warning
    {
        get
        {
            string? pending = WinSxSWarning.Length > 0
                ? $"WinSxS 权限警告：{WinSxSWarning}"
                : null;
            return pending ?? (RebootPending
                ? "Windows 存在待重启记录（可能来自 Windows Update 或其他软件）。若运行库修复失败，建议重启后重试。"
                : null);
        }
    }

    internal static string GetOSDescription()
    {
        var v = Environment.OSVersion;
        // Builds below 22000 are labelled Windows 10, so build 19045 gives "Windows 10 Build
        // 19045" and 22631 gives "Windows 11 Build 22631".
        return v.Version.Build < 22000
            ? $"Windows 10 Build {v.Version.Build}"
            : $"Windows 11 Build {v.Version.Build}";
    }
}

internal sealed record RuntimeRepairStep(
    string Id,
    string Label,
    string Branch,
    string Kind,
    string RelativeFile,
    VcRedistEntry? UninstallEntry = null);

internal sealed record RuntimeStepResult(
    int? ExitCode,
    string Details = "",
    bool OutcomeUnknown = false,
    bool Skipped = false,
    bool PostcheckPassed = true,
    bool RebootPending = false,
    bool RetainedNewer = false)
{
    /// <summary>
    /// Windows Installer returns 3010 when a reboot is required and 1641 when it has started one.
    /// </summary>
    internal bool RequiresReboot =>
        RebootPending || ExitCode is 1641 or 3010;

    /// <summary>
    /// All conditions must hold. For example, exit code 3010 with a passed postcheck gives Success
    /// true and RequiresReboot true, while a null exit code always gives false.
    /// </summary>
    internal bool Success =>
        !OutcomeUnknown &&
        PostcheckPassed &&
        !Skipped &&
        ExitCode is 0 or 1641 or 3010;
}

internal static class RuntimeRepairCoordinator
{
    /// <summary>
    /// Overall time allowance for a repair run: 80 minutes.
    /// </summary>
    internal static readonly TimeSpan TotalBudget = TimeSpan.FromMinutes(80);
}
