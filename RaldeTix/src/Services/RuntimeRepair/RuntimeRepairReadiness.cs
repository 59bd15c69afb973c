/*
 * Builds the runtime-repair readiness report. ReadAsync gathers live facts: the installer
 * preflight snapshot, whether the game process is running, repair-protection state, pending
 * installs, free disk space and write probes. It packs them into a RuntimeRepairReadinessInput,
 * then Evaluate turns that input into an ordered list of named items, each marked passed, warning,
 * blocked or unknown, with detail and suggestion text. A query that throws does not abort the
 * read; its message goes into QueryError and the matching item becomes unknown. Cancellation is
 * the one failure that propagates.
 */
namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Nullable fields use null for "could not determine". The Known flags say whether
/// ProtectionBlocker and PendingOperation are real results or defaults left after a failed query.
/// </summary>
internal sealed record RuntimeRepairReadinessInput(
    bool Windows,
    bool X64,
    bool Elevated,
    RuntimePreflightSnapshot Preflight,
    bool? GameRunning,
    string? ProtectionBlocker,
    string? PendingOperation,
    long? SystemFreeBytes,
    long? TempFreeBytes,
    string? TempWriteError,
    string? DiagnosticWriteError,
    string QueryError = "",
    bool ProtectionKnown = true,
    bool PendingKnown = true,
    bool EndedUnknown = false);

internal static class RuntimeRepairReadiness
{
    /// <summary>
    /// Equals 2 GiB (2 × 1024³). It is the free-space threshold below which a drive item is
    /// blocked.
    /// </summary>
    internal const long MinimumFreeBytes = 2_147_483_648;

    /// <summary>
    /// Items are appended in a fixed order, so the report always lists checks in the same sequence.
    /// A failing preflight also makes the transaction, reboot and component-cache items unknown.
    /// </summary>
    internal static RuntimeRepairEnvironmentReport Evaluate(RuntimeRepairReadinessInput input)
    {
        var items = new List<RuntimeRepairEnvironmentItem>();
        Add("系统与架构",
            input.Windows && input.X64 ? "passed" : "blocked",
            input.Windows && input.X64 ? "当前为支持的 Windows x64 环境。" : "当前修复资源与流程要求 Windows x64。");
        Add("管理员权限",
            input.Elevated ? "passed" : "blocked",
            input.Elevated ? "已取得管理员权限。" : "未取得管理员权限。",
            input.Elevated ? string.Empty : "以管理员身份重新运行工具。");

        var preflight = input.Preflight;
        // Two services are expected. A preflight error or any other count collapses the
        // per-service items into one unknown item.
        if (preflight.Error.Length > 0 || preflight.Services.Count != 2)
        {
            Add("安装服务状态",
                "unknown",
                preflight.Error.Length > 0 ? preflight.Error : "Windows Installer/TrustedInstaller 查询不完整。",
                "检查系统服务和日志，确认状态后重新检测。");
        }
        else
        {
            foreach (var service in preflight.Services)
            {
                // A service is unknown if it reported an error or its StartType or State falls
                // outside the ranges this code recognises. Unknown takes precedence over blocking.
                var unknown = service.Error.Length > 0 ||
                    service.StartType is < 2 or > 4 ||
                    service.State is < 1 or > 7;
                // Start type 4 is reported as disabled. States 2, 3, 5, 6 and 7 are reported as
                // switching or paused. Any other valid combination passes.
                var blocking = service.StartType == 4 || service.State is 2 or 3 or 5 or 6 or 7;
                Add(service.Name,
                    unknown ? "unknown" : blocking ? "blocked" : "passed",
                    unknown ? "无法可靠读取服务配置：" + service.Error :
                        service.StartType == 4 ? "服务已禁用。" :
                        blocking ? "服务正在切换状态或已暂停。" :
                        "服务可用；按需启动的服务处于停止状态也是正常情况。",
                    unknown ? "确认服务配置可读取后再试。" :
                        blocking ? "先在 Windows 服务管理中核对并恢复正常配置，或等待状态切换结束；不会自动修改。" : "");
            }
        }

        // Status precedence is unknown, then blocked, then warning, then passed. A pending
        // operation blocks even if the installer itself is idle.
        Add("安装事务",
            preflight.Error.Length > 0 || !input.PendingKnown ? "unknown" :
                preflight.InstallerBusy || input.PendingOperation is not null ? "blocked" :
                input.EndedUnknown ? "warning" : "passed",
            input.PendingKnown ? input.PendingOperation ?? (preflight.InstallerBusy
                ? "Windows Installer 正在处理其他事务。"
                : input.EndedUnknown
                    ? "上次安装进程已退出，但旧结果尚未确认；原始证据保留，正式修复仍需重新扫描。"
                    : "未发现正在运行或启动结果未确认的安装事务。") : "安装事务身份无法确认。",
            preflight.InstallerBusy || input.PendingOperation is not null
                ? "等待相关安装器结束；若有未确认记录，请先核对。不要强杀 msiexec 或删除事务记录。" : "");
        // A servicing reboot blocks, while a general reboot record only warns. When the preflight
        // failed, the status is unknown but the detail text still reflects the flags.
        Add("重启状态",
            preflight.Error.Length > 0 ? "unknown" :
                preflight.ServicingRebootPending ? "blocked" :
                preflight.RebootPending ? "warning" : "passed",
            preflight.ServicingRebootPending ? "Windows 组件维护或更新要求重启。" :
                preflight.RebootPending ? "存在文件重命名等一般待重启记录。" : "未发现待重启记录。",
            preflight.ServicingRebootPending ? "保存工作并重启电脑后再检测，避免先卸载再遇到系统维护冲突。" :
                preflight.RebootPending ? "建议先重启再修复；该记录不直接证明安装必定失败。" : "");
        Add("组件缓存访问",
            preflight.WinSxSWarning.Length == 0 && preflight.Error.Length == 0 ? "passed" : "unknown",
            preflight.WinSxSWarning.Length == 0 ? "WinSxS 基础访问检查通过；不代表系统组件完整性验证。" : preflight.WinSxSWarning,
            preflight.WinSxSWarning.Length > 0 ? "先核对 Windows 组件维护状态；不要批量接管 WinSxS 权限。" : "");
        // The suggestion depends only on the blocker. An unknown protection state therefore gets
        // no suggestion.
        Add("运行库防护",
            input.ProtectionKnown ? input.ProtectionBlocker is null ? "passed" : "blocked" : "unknown",
            input.ProtectionKnown ? input.ProtectionBlocker ?? "未发现阻止安装/卸载的运行库防护配置。" : "防护状态无法确认。",
            input.ProtectionBlocker is null ? "" : "先通过工具关闭防护并按记录恢复，再重新检查。");
        Add("三角洲运行状态",
            input.GameRunning is null ? "unknown" : input.GameRunning.Value ? "blocked" : "passed",
            input.GameRunning is null ? "游戏进程状态无法确认。" : input.GameRunning.Value ? "三角洲主进程仍在运行。" : "三角洲主进程未运行。",
            input.GameRunning == true ? "先退出游戏；也建议关闭其他依赖 C++ 运行库的软件。" : "");
        // Both drives are judged against the same threshold, even when they are the same disk.
        AddSpace("系统盘空间", input.SystemFreeBytes);
        AddSpace("临时目录所在盘空间", input.TempFreeBytes);
        Add("临时目录读写",
            input.TempWriteError.Length == 0 ? "passed" : "blocked",
            input.TempWriteError.Length == 0 ? "专用临时文件写入、回读和清理通过。" : input.TempWriteError,
            input.TempWriteError.Length > 0 ? "检查 TEMP 目录权限、磁盘空间与安全软件拦截日志。" : "");
        Add("诊断目录读写",
            input.DiagnosticWriteError.Length == 0 ? "passed" : "blocked",
            input.DiagnosticWriteError.Length == 0 ? "可以保存安装日志与恢复诊断。" : input.DiagnosticWriteError,
            input.DiagnosticWriteError.Length > 0 ? "确认工具数据目录可写，避免操作后没有诊断依据。" : "");
        // Only added when some query failed. It carries the combined messages gathered by
        // ReadAsync.
        if (input.QueryError.Length > 0) Add("其他预检", "unknown", input.QueryError, "处理查询失败后重新检测。");
        return new RuntimeRepairEnvironmentReport(items);

        void Add(string name, string status, string detail, string suggestion = "") =>
            items.Add(new RuntimeRepairEnvironmentItem(name, status, detail, suggestion));
        void AddSpace(string name, long? free)
        {
            // Example: free = 1_073_741_824 gives 1.00 GiB and is blocked. free = 3_221_225_472
            // gives 3.00 GiB and passes.
            var status = free is null ? "unknown" : free.Value < MinimumFreeBytes ? "blocked" : "passed";
            Add(name, status,
                free is null ? "可用空间无法确认。" : $"可用 {free.Value / (1024.0 * 1024 * 1024):0.00} GiB；修复前保守预留至少 2 GiB。",
                free is null ? "确认目录所在磁盘可访问。" : free.Value < MinimumFreeBytes ? "先清理磁盘空间。该阈值为工具的保守预留，不是安装成功保证。" : "");
        }
    }

    /// <summary>
    /// Only cancellation escapes. Every other query failure is recorded and still yields a full
    /// report.
    /// </summary>
    internal static async Task<RuntimeRepairEnvironmentReport> ReadAsync(
        RuntimeGuardService service, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var snapshot = RuntimeRepairPreflight.Read();
        bool? game = null;
        var queryError = "";
        try
        {
            // Each returned Process is disposed whether or not reading Length succeeds.
            var processes = System.Diagnostics.Process.GetProcessesByName("DeltaForceClient-Win64-Shipping");
            try { game = processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch (Exception ex) { queryError = "游戏状态查询失败：" + ex.Message; }

        string? protection = null;
        string? pending = null;
        var protectionKnown = true;
        var pendingKnown = true;
        var endedUnknown = false;
        // WaitAsync only stops waiting when the token fires; it does not cancel the underlying
        // call. OperationCanceledException is rethrown so cancellation is not recorded as an
        // unknown protection state.
        try { protection = await service.RepairProtectionBlockerAsync().WaitAsync(token); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            protectionKnown = false;
            queryError += "\n防护状态无法确认：" + ex.Message;
        }
        try
        {
            // Passes the preflight's busy flag in. The out parameter reports a previous installer
            // that exited without a confirmed result.
            pending = new RuntimeRepairProcessRunner(AppDataPaths.Root).InspectPending(snapshot.InstallerBusy, out endedUnknown);
        }
        catch (Exception ex)
        {
            pendingKnown = false;
            queryError += "\n安装事务无法确认：" + ex.Message;
        }

        token.ThrowIfCancellationRequested();
        var temp = Path.GetTempPath();
        // Trim removes the leading newline left when the game query succeeded but a later query
        // failed. The OS check requires Windows build 17763 or later.
        var input = new RuntimeRepairReadinessInput(
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0),
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64,
            ElevationHelper.IsElevated,
            snapshot,
            game,
            protection,
            pending,
            FreeSpace(Environment.SystemDirectory),
            FreeSpace(temp),
            ProbeWrite(temp),
            ProbeWrite(Path.Combine(AppDataPaths.Root, "logs")),
            queryError.Trim(),
            protectionKnown,
            pendingKnown,
            endedUnknown);
        return Evaluate(input);
    }

    /// <summary>
    /// Returns null, shown as unknown, for non-fixed or not-ready drives and for any exception.
    /// </summary>
    private static long? FreeSpace(string directory)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
            return drive.DriveType == DriveType.Fixed && drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns an empty string on success, or a message describing why writing could not be
    /// confirmed.
    /// </summary>
    internal static string ProbeWrite(string directory)
    {
        string? path = null;
        var created = false;
        try
        {
            // Relative paths and paths starting with two backslashes are rejected before anything
            // is touched on disk.
            if (!Path.IsPathFullyQualified(directory) || directory.StartsWith("\\\\", StringComparison.Ordinal))
                return "临时/诊断目录不是本地绝对路径。";
            // Walks from the target up to the root. Any existing directory on that chain that is a
            // reparse point aborts the probe, so the write lands where the path says.
            for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    return "目录含重解析点，无法可靠确认写入目标。";
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "runtime-preflight-" + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew fails if the randomly named file already exists, so an existing file is
            // never overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // Set only after this method created the file. The finally block then never
                // deletes a file it did not create.
                created = true;
                stream.WriteByte(0x5A);
                stream.Flush(flushToDisk: true);
                stream.Position = 0;
                if (stream.ReadByte() != 0x5A) return "专用临时文件回读不一致。";
            }
            File.Delete(path);
            // Cleared after a successful delete so the finally block does not try to delete the
            // file again.
            path = null;
            return "";
        }
        catch (Exception ex) { return ex.Message; }
        finally { if (created && path is not null) try { File.Delete(path); } catch { } }
    }
}
