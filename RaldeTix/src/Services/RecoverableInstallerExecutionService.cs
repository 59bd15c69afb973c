/*
 * Checks whether an installer transaction recorded under the app data root has ended, reads the
 * current Visual C++ runtime registrations, and offers two recovery scopes: reviewing the pending
 * record, or building a restart checkpoint. InspectAsync combines the installer busy flag, the
 * runner's pending inspection and the registry scan with a guard snapshot into one
 * ReconcileSnapshot, and its recovery scopes say which action is available. ReviewAsync reinspects
 * and requires the runner's fingerprint to stay unchanged. It then either prepares a checkpoint,
 * or calls CheckPending and reinspects to verify. The public entry points run the review on a
 * thread-pool thread inside RuntimeGuardProtection.Exclusive.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RaldeTix.Services;

public static class RuntimeLegacyInstallationReview
{
    /// <summary>
    /// These ids tag both the added ReconcileItem and the RecoveryScope entries, and ReviewAsync
    /// finds the permitted action by matching them.
    /// </summary>
    public const string Scope = "repair-review";
    public const string RestartScope = "repair-restart-checkpoint";

    static async Task<IReadOnlyList<VcRedistInfo>> ReadRegistrationsAsync()
        => (await new RuntimeGuardService().GetStatusAsync()).InstalledRedists;

    /// <summary>
    /// The public paths pass this fixed snapshot as the guard, so guard.Complete is true and its
    /// summary ends every combined summary.
    /// </summary>
    static ReconcileSnapshot TransactionBasis()
        => new()
        {
            Module = "runtime",
            Complete = true,
            Summary = "本次核对安装事务与当前 C++ 登记，不修改或还原运行库防护。"
        };

    public static Task<ReconcileSnapshot> InspectAsync()
        => InspectAsync(TransactionBasis(), new RuntimeInstallationReview(AppDataPaths.Root, null, null),
            RuntimeInstallationReview.InstallerBusy, () => ReadRegistrationsAsync());

    internal static async Task<ReconcileSnapshot> InspectAsync(ReconcileSnapshot guard,
        RuntimeInstallationReview runner, Func<bool> busy,
        Func<Task<IReadOnlyList<VcRedistInfo>>> scan)
    {
        string? pendingProblem;
        bool pendingUnknown = false;
        bool checkpointReady = false;
        try
        {
            // Busy is sampled once here, so the pending inspection and the checkpoint check see
            // the same value.
            bool installerBusy = busy();
            pendingProblem = runner.InspectPending(installerBusy, out pendingUnknown);
            checkpointReady = runner.CanPrepareRestartCheckpoint(installerBusy);
            // A busy installer with no other reported problem still counts as a problem, which
            // keeps the review scope unavailable.
            if (installerBusy && pendingProblem == null)
                pendingProblem = "Windows Installer 事务仍忙，请等待结束后重新核对。";
        }
        catch (Exception exception)
        {
            // A throw from the busy check or the runner leaves pendingProblem set. checkpointReady
            // keeps whatever it held before the throw, and stays false if
            // CanPrepareRestartCheckpoint never ran.
            pendingProblem = "安装事务无法确认：" + exception.Message;
        }

        IReadOnlyList<VcRedistInfo>? installed = null;
        string registryProblem = "";
        try { installed = await scan(); }
        catch (Exception exception) { registryProblem = "运行库扫描未完成：" + exception.Message; }

        // This gates the review scope: no pending problem, a finished scan and a complete guard
        // are all required.
        bool complete = pendingProblem == null && registryProblem.Length == 0 &&
                        installed != null && guard.Complete;
        // pendingUnknown only changes the wording, and only when there is no pending problem.
        string summary = pendingProblem
            ?? (pendingUnknown
                ? "上次进程已退出，结果未知；可核对当前状态并归档。"
                : "未发现未结束的安装进程记录。");
        string registry = installed == null
            ? registryProblem
            : $"当前读取到 {installed.Count} 项安装登记；不据此判断 DLL 完整性或性能。";

        // Snapshot Complete does not look at pendingProblem, so a busy installer can give Complete
        // true while the review scope is unavailable. Callers check both.
        return new ReconcileSnapshot
        {
            Module = "runtime",
            Complete = guard.Complete && installed != null && registryProblem.Length == 0,
            Summary = summary + "\n" + registry + "\n" + guard.Summary,
            Items = guard.Items.Concat(new[]
            {
                new ReconcileItem
                {
                    Id = Scope,
                    Kind = "installation-review",
                    State = summary,
                    Detail = registry
                }
            }).ToArray(),
            RecoveryScopes = guard.RecoveryScopes.Concat(new[]
            {
                new RecoveryScope
                {
                    Id = Scope,
                    Available = complete,
                    Description = "核对安装事务已结束，归档记录并恢复可用（不回滚、不重新安装）",
                    Reason = complete
                        ? ""
                        : pendingProblem ?? (registryProblem.Length > 0 ? registryProblem : "运行库防护状态尚未完整核对。"),
                    AffectedCount = 1
                },
                new RecoveryScope
                {
                    Id = RestartScope,
                    Available = checkpointReady && installed != null && registryProblem.Length == 0 && guard.Complete,
                    Description = "建立重启核对点（保留阻塞，不自动重启）",
                    Reason = checkpointReady ? "" : summary,
                    AffectedCount = 1
                }
            }).ToArray()
        };
    }

    public static Task<RecoverOutcome> ReviewAsync()
        => RunExclusiveAsync(false);

    public static Task<RecoverOutcome> PrepareRestartCheckpointAsync()
        => RunExclusiveAsync(true);

    private static Task<RecoverOutcome> RunExclusiveAsync(bool restartCheckpoint)
        => Task.Run(() =>
        {
            RecoverOutcome? outcome = null;
            // Exclusive takes a synchronous delegate, so the async review is blocked on with
            // GetResult, and Task.Run keeps that wait off the caller's thread.
            OperationResult protected_ = RuntimeGuardProtection.Exclusive(() =>
            {
                outcome = ReviewAsync(new RuntimeInstallationReview(AppDataPaths.Root, null, null),
                    RuntimeInstallationReview.InstallerBusy,
                    () => ReadRegistrationsAsync(),
                    () => Task.FromResult(TransactionBasis()), restartCheckpoint).GetAwaiter().GetResult();
                return new OperationResult { Success = outcome.Success, Message = outcome.Message };
            });
            // If Exclusive never ran the delegate, outcome stays null and Exclusive's own message
            // is returned as a failure.
            return outcome ?? new RecoverOutcome
            {
                Scope = restartCheckpoint ? RestartScope : Scope,
                Success = false,
                Verified = false,
                Message = protected_.Message
            };
        });

    internal static async Task<RecoverOutcome> ReviewAsync(RuntimeInstallationReview runner,
        Func<bool> busy, Func<Task<IReadOnlyList<VcRedistInfo>>> scan,
        Func<Task<ReconcileSnapshot>> guard, bool restartCheckpoint = false)
    {
        // Taken before the slow inspection, so a record that changes during the scan is caught by
        // the comparison below.
        string fingerprint = runner.Fingerprint();
        string scope = restartCheckpoint ? RestartScope : Scope;
        // The guard delegate is awaited again for each inspection, so each pass sees a fresh guard
        // snapshot.
        ReconcileSnapshot basis = await InspectAsync(await guard(), runner, busy, scan);
        if (!basis.RecoveryScopes.Any(item => item.Id == scope && item.Available))
        {
            return new RecoverOutcome
            {
                Scope = scope,
                Success = false,
                Verified = false,
                VerifiedSnapshot = basis,
                Message = "安装事务尚未满足核对条件，记录保留。\n" + basis.Summary
            };
        }

        if (runner.Fingerprint() != fingerprint)
        {
            return new RecoverOutcome
            {
                Scope = scope,
                Success = false,
                Verified = false,
                Message = "安装记录已变化，请重新核对；原始证据保留。",
                VerifiedSnapshot = basis
            };
        }

        if (restartCheckpoint)
        {
            // Busy is sampled again for the checkpoint. Verified stays false because no
            // reinspection follows.
            string checkpoint = runner.PrepareRestartCheckpoint(busy(), fingerprint);
            return new RecoverOutcome
            {
                Scope = scope,
                Success = true,
                Verified = false,
                Message = checkpoint,
                VerifiedSnapshot = basis
            };
        }

        // Busy is rechecked just before CheckPending because the scan may have taken time. A null
        // from CheckPending means no problem was reported.
        string? archiveProblem = busy() ? "Windows Installer 事务仍忙，尚未解除阻塞。"
            : runner.CheckPending(false, fingerprint);
        if (archiveProblem != null)
        {
            return new RecoverOutcome
            {
                Scope = Scope,
                Success = false,
                Verified = false,
                VerifiedSnapshot = basis,
                Message = archiveProblem
            };
        }

        // The reinspection must show both a complete snapshot and a still-available review scope
        // for ok, so a record that reappears or a failed scan yields failure.
        ReconcileSnapshot verified = await InspectAsync(await guard(),
            runner, busy, scan);
        bool ok = verified.Complete &&
                  verified.RecoveryScopes.Any(item => item.Id == Scope && item.Available);
        return new RecoverOutcome
        {
            Scope = Scope,
            Success = ok,
            Verified = ok,
            VerifiedSnapshot = verified,
            Message = ok
                ? "已确认安装事务结束并扫描当前运行库；活动记录已归档，可解除操作待核对。\n这不表示上次修复成功，也不表示组件已回滚。\n" + verified.Summary
                : "归档后复检未完成，仍保留模块待核对记录。\n" + verified.Summary
        };
    }
}

internal static class RuntimeOperationJournal
{
    /// <summary>
    /// Serializes to UTF-8 JSON, writes it with WriteThrough and Flush(true), then moves it into
    /// place. A failed write therefore never replaces path with partial content. When overwrite is
    /// false, the move throws if path already exists.
    /// </summary>
    internal static void Write(string path, object value, bool overwrite = false)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        // The GUID suffix together with FileMode.CreateNew keeps two concurrent writers from ever
        // sharing one temporary file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite);
        }
        finally
        {
            // After a successful move the temporary file is gone. After any failure it is removed,
            // and the exception still propagates.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

internal sealed record ShaderCacheCleanupOptions(bool ClearReadOnlyFiles = false,
    bool RemoveEmptyDirectories = false, int SharingViolationRetries = 0)
{
    /// <summary>
    /// Preset for the PSO cache: clear read-only flags, remove emptied directories, and retry
    /// sharing violations twice. The defaults do none of these.
    /// </summary>
    internal static readonly ShaderCacheCleanupOptions PsoCache = new(
        ClearReadOnlyFiles: true,
        RemoveEmptyDirectories: true,
        SharingViolationRetries: 2);
}
