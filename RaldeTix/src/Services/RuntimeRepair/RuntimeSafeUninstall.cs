/*
 * Previews and runs a safe-mode removal of the registered C++ runtimes, and refuses unless Windows
 * is in safe mode and the process is elevated. PreviewAsync scans, builds the entry list through
 * RuntimeBulkUninstall.Preview, works out whether Windows Installer must be enabled temporarily,
 * and hashes the rows and Installer state into a SHA-256 fingerprint. RunAsync runs inside
 * RuntimeGuardProtection.Exclusive, rescans, rebuilds the preview, and continues only if the new
 * fingerprint equals the one the caller confirmed. Removal runs under one 90-minute budget, and a
 * temporarily enabled Installer is restored in a finally block whose outcome is merged into the
 * returned result.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Services.RuntimeRepair;

public static class RuntimeSafeUninstall
{
    /// <summary>
    /// One budget shared by every uninstall step of a run: the timeout callback in RunCoreAsync
    /// subtracts the elapsed time from it, so later steps only get what is left.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromMinutes(90);

    public static Task<RuntimeSafeUninstallPreview> PreviewAsync(CancellationToken token) => Task.Run(async () =>
    {
        // RunCoreAsync repeats these checks because the preview and the run are separate calls,
        // and the state can change between them.
        if (!Vc14InstallerReadiness.IsSafeMode)
            return new RuntimeSafeUninstallPreview(false,
                "该操作只在 Windows 安全模式下可用；请先通过全量修复的安全模式引导进入。",
                "", Array.Empty<RuntimeSafeUninstallEntry>());
        if (!ElevationHelper.IsElevated)
            return new RuntimeSafeUninstallPreview(false,
                "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。",
                "", Array.Empty<RuntimeSafeUninstallEntry>());
        token.ThrowIfCancellationRequested();
        // WaitAsync ends the wait when the token is cancelled even if the scan ignores the token;
        // in that case the scan task itself may keep running.
        VcRedistScanReport scan = await new RuntimeGuardService().ScanVcRedistsAsync().WaitAsync(token);
        return BuildPreview(scan, token);
    }, token);

    private static RuntimeSafeUninstallPreview BuildPreview(VcRedistScanReport scan, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        IReadOnlyList<VcRedistEntry> entries;
        // A failure to build the list becomes a preview that cannot run, not an exception.
        try { entries = RuntimeBulkUninstall.Preview(scan.All, false).Entries; }
        catch (Exception ex)
        { return new RuntimeSafeUninstallPreview(false,
            "无法生成 C++ 卸载清单：" + ex.Message, "", Array.Empty<RuntimeSafeUninstallEntry>()); }
        // An empty list makes the preview non-runnable, and RunCoreAsync then stops on CanRun
        // before touching anything.
        if (entries.Count == 0)
            return new RuntimeSafeUninstallPreview(false,
                "未发现可安全核验的 C++ 运行库登记，未执行卸载。", "",
                Array.Empty<RuntimeSafeUninstallEntry>());
        SafeInstallerPreparation preparation;
        try { preparation = new SafeInstallerEngine(new SafeInstallerWindowsPlatform(),
            new SafeInstallerFileStore(AppDataPaths.Root)).Preview(); }
        catch (Exception ex)
        { return new RuntimeSafeUninstallPreview(false,
            "无法核对临时 Installer 状态：" + ex.Message, "", Array.Empty<RuntimeSafeUninstallEntry>()); }
        // An empty blocker means the preview can run, and the first non-empty reason wins. The
        // Installer preparation is checked first, or the readiness check when no temporary enable
        // is needed. The preflight blocker is read only if nothing has blocked yet.
        var blocker = "";
        if (preparation.Required)
        {
            // When the Installer can be enabled temporarily, its current state is not checked
            // here, because RunCoreAsync enables it before removal.
            if (!preparation.CanEnable) blocker = preparation.Detail;
        }
        else
        {
            var installerState = Vc14InstallerReadiness.Check();
            if (installerState != null) blocker = installerState;
        }
        if (blocker.Length == 0)
        {
            try { blocker = RuntimeRepairPreflight.Read().Blocker ?? ""; }
            catch (Exception ex) { blocker = "运行库卸载环境无法确认：" + ex.Message; }
        }
        // Blank or whitespace versions are shown as "未知", and these display rows are what the
        // fingerprint hashes.
        RuntimeSafeUninstallEntry[] rows = entries.Select(e => new RuntimeSafeUninstallEntry(
            e.DisplayName, e.Architecture,
            string.IsNullOrWhiteSpace(e.DisplayVersion) ? "未知" : e.DisplayVersion,
            e.UninstallKind)).ToArray();
        // CanRun is true only for an empty blocker. The fingerprint is computed even for a blocked
        // preview.
        return new RuntimeSafeUninstallPreview(blocker.Length == 0, blocker, Fingerprint(rows, preparation), rows)
        {
            RequiresTemporaryInstaller = preparation.Required,
            TemporaryInstallerCanEnable = preparation.CanEnable,
            TemporaryInstallerDetail = preparation.Detail
        };
    }

    private static string Fingerprint(IReadOnlyList<RuntimeSafeUninstallEntry> entries,
        SafeInstallerPreparation preparation)
    {
        // The serialized payload covers the row order, every row field, both Installer flags and
        // the Installer's own fingerprint. A reordered list, a changed entry or a changed
        // Installer state therefore gives a different hash.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            entries,
            requiresTemporaryInstaller = preparation.Required,
            canEnable = preparation.CanEnable,
            installerFingerprint = preparation.Fingerprint
        });
        // Uppercase hex of a 32-byte digest, 64 characters, which RunCoreAsync compares ordinally.
        return Convert.ToHexString(SHA256.HashData(payload));
    }

    /// <summary>
    /// Exclusive takes a synchronous delegate, so the async core is blocked on with GetResult. This
    /// keeps the whole scan-and-remove sequence inside the exclusive section.
    /// </summary>
    public static Task<OperationResult> RunAsync(string fingerprint, bool allowTemporaryInstaller,
        IProgress<string>? progress, CancellationToken token) => Task.Run(() =>
        RuntimeGuardProtection.Exclusive(() =>
            RunCoreAsync(fingerprint, allowTemporaryInstaller, progress, token).GetAwaiter().GetResult()),
        token);

    private static async Task<OperationResult> RunCoreAsync(string fingerprint, bool allowTemporaryInstaller,
        IProgress<string>? progress, CancellationToken token)
    {
        if (!Vc14InstallerReadiness.IsSafeMode) return OperationResult.Fail("该操作只在 Windows 安全模式下可用。");
        if (!ElevationHelper.IsElevated)
            return OperationResult.Fail("当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。");
        RuntimeRepairDiagnostics diagnostics;
        // Diagnostics are created first so that every later refusal can report its directory. If
        // creation fails, nothing has been changed yet.
        try { diagnostics = new RuntimeRepairDiagnostics(AppDataPaths.Root); }
        catch (Exception ex) { return OperationResult.Fail("无法创建运行库诊断目录，未执行卸载：" + ex.Message); }
        // These are declared outside the try so the finally block and the merge after the catches
        // can both see them.
        OperationResult? result = null;
        var temporary = false;
        OperationResult? restore = null;
        try
        {
            var service = new RuntimeGuardService();
            var scan = await service.ScanVcRedistsAsync().WaitAsync(token);
            // A fresh scan and preview are compared against the confirmed fingerprint, so the run
            // removes exactly what was previewed. The same scan is then passed to the removal
            // below.
            RuntimeSafeUninstallPreview fresh = BuildPreview(scan, token);
            if (!fresh.CanRun) return Fail(diagnostics, fresh.Blocker);
            if (!string.Equals(fingerprint, fresh.Fingerprint, StringComparison.Ordinal))
                return Fail(diagnostics, "C++ 卸载清单或 Installer 状态已变化，请重新预览确认。");

            var safe = new SafeInstallerEngine(new SafeInstallerWindowsPlatform(),
                new SafeInstallerFileStore(AppDataPaths.Root));
            // The fingerprint already matched, so Required and CanEnable here equal the hashed
            // values. preparation.Fingerprint is handed to Enable.
            SafeInstallerPreparation preparation = safe.Preview();
            try
            {
                if (preparation.Required)
                {
                    if (!allowTemporaryInstaller)
                        return Fail(diagnostics, "必须明确同意临时启用 Windows Installer 后才能安全模式卸载全部 C++。");
                    if (!preparation.CanEnable)
                        return Fail(diagnostics, "无法临时启用 Windows Installer：" + preparation.Detail);
                    // This is set before Enable so that the finally block still calls Restore if
                    // Enable throws partway.
                    temporary = true;
                    safe.Enable(preparation.Fingerprint, true, token);
                }
                else
                {
                    // Without a temporary enable, Installer readiness is checked again right
                    // before removal starts.
                    var installerState = Vc14InstallerReadiness.Check();
                    if (installerState != null) return Fail(diagnostics, installerState);
                }

                var environment = new RuntimeRepairEnvironment(service, diagnostics, false, false);
                Stopwatch clock = Stopwatch.StartNew();
                // RuntimePreUninstall.RunAsync drives the removal through four callbacks: batch
                // preparation, per-entry execution wrapped as an "uninstall" RuntimeRepairStep,
                // rescanning, and the timeout calculator below. MapRemoval turns its
                // RuntimeRemovalResult into an OperationResult.
                result = MapRemoval(await RuntimePreUninstall.RunAsync(scan,
                    (entries, ct) => environment.PrepareUninstallBatchAsync(entries, ct),
                    (entry, timeout, p, ct) => environment.ExecuteAsync(new RuntimeRepairStep(entry.KeyName,
                        entry.DisplayName, entry.Architecture, "uninstall", "", entry), timeout, p, ct),
                    ct => environment.ScanAsync(ct),
                    maximum => {
                        token.ThrowIfCancellationRequested();
                        // For example, at 80 minutes elapsed with a step maximum of 30, remaining
                        // is 10, so the step gets 10 minutes. At 90 minutes or later the step
                        // throws, and the catch below reports the run as cancelled.
                        TimeSpan remaining = Budget - clock.Elapsed;
                        if (remaining <= TimeSpan.Zero) throw new OperationCanceledException(token);
                        return remaining < maximum ? remaining : maximum;
                    }, diagnostics, progress, token), diagnostics);
            }
            finally
            {
                // Restore runs only if enabling was attempted. A restore exception is captured
                // instead of thrown so the removal result is not lost.
                if (temporary)
                {
                    try { restore = safe.Restore(); }
                    catch (Exception ex)
                    { restore = new OperationResult { Success = false, OutcomeUnknown = true, Message = "临时 Installer 恢复失败，记录保留：" + ex.Message }; }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including running out of budget, is reported with OutcomeUnknown false
            // and without IsPartial, though some uninstalls may already have finished.
            result = new OperationResult
            {
                Success = false,
                OutcomeUnknown = false,
                DiagnosticsDirectory = diagnostics.DirectoryPath,
                Message = "C++ 全量卸载已取消；已完成的卸载不会自动回滚。请核对诊断目录后回正常模式重新确认。"
            };
        }
        catch (Exception ex)
        {
            // Any other exception marks the run as both partial and of unknown outcome.
            result = new OperationResult
            {
                Success = false,
                OutcomeUnknown = true,
                IsPartial = true,
                DiagnosticsDirectory = diagnostics.DirectoryPath,
                Message = "C++ 全量卸载未完成：" + ex.Message + "\n已执行的卸载无法自动回滚；请核对诊断目录，不要重复强制卸载。"
            };
        }
        // A failed restore turns the whole result into a partial failure of unknown outcome. The
        // two messages are joined by a newline, and only RequiresReboot and the diagnostics
        // directory are carried over from the removal result.
        if (restore != null)
        {
            result ??= OperationResult.Fail("C++ 全量卸载结果未确认。");
            result = new OperationResult
            {
                Success = result.Success && restore.Success,
                IsPartial = result.IsPartial || !restore.Success,
                OutcomeUnknown = result.OutcomeUnknown || !restore.Success,
                RequiresReboot = result.RequiresReboot,
                DiagnosticsDirectory = result.DiagnosticsDirectory,
                Message = result.Message + "\n" + restore.Message
            };
        }
        return result ?? OperationResult.Fail("C++ 全量卸载结果未确认。");
    }

    /// <summary>
    /// Used for refusals before removal, so IsPartial and OutcomeUnknown keep their defaults.
    /// </summary>
    private static OperationResult Fail(RuntimeRepairDiagnostics diagnostics, string message) =>
        new()
        {
            Success = false,
            DiagnosticsDirectory = diagnostics.DirectoryPath,
            Message = message
        };

    /// <summary>
    /// The cases are checked in order: stopped, then reboot, then success. For a stop, the result
    /// is partial only if execution started or at least one item completed; a stop with Completed 0
    /// before execution is not partial.
    /// </summary>
    private static OperationResult MapRemoval(RuntimeRemovalResult removal, RuntimeRepairDiagnostics diagnostics)
    {
        var diagnosticsDirectory = diagnostics.DirectoryPath;
        var stopped = removal.Stopped;
        if (stopped != null)
            return new OperationResult
            {
                Success = false,
                IsPartial = removal.ExecutionStarted || removal.Completed > 0,
                OutcomeUnknown = stopped.OutcomeUnknown,
                RequiresReboot = removal.Reboot || stopped.RequiresReboot,
                DiagnosticsDirectory = diagnosticsDirectory,
                Message = $"C++ 全量卸载未完成：已处理 {removal.Completed} 项，随后停止。\n" +
                          $"{stopped.Details}\n请核对诊断目录；不要重复强制卸载。"
            };
        // This path runs only when nothing stopped the removal. Even so, a reboot request is
        // reported as a partial failure, because installation has to wait until after the restart.
        if (removal.Reboot)
            return new OperationResult
            {
                Success = false,
                IsPartial = true,
                RequiresReboot = true,
                DiagnosticsDirectory = diagnosticsDirectory,
                Message = $"已处理 {removal.Completed} 项 C++ 运行库，但卸载器要求重启；未执行后续安装。" +
                          "请重启后回正常模式重新预览全量修复。"
            };
        // Success only reports the count; it neither reboots nor continues to installation.
        return new OperationResult
        {
            Success = true,
            DiagnosticsDirectory = diagnosticsDirectory,
            Message = $"已在安全模式卸载 {removal.Completed} 项 C++ 运行库（2005–2013 / 2015–2022 / 14.x，按核验清单处理）。" +
                      "\n请手动重启回正常模式，再点击“预览全量修复”重新确认，由正常模式安装 C++ 基线；不会自动重启或续跑。"
        };
    }
}
