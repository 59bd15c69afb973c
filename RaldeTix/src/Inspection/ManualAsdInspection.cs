/*
 * Runs a manual check of whether ASD is active by watching the system D3DSCache folder for a file
 * larger than 100 MB after a cache cleanup. ReadContext captures a snapshot of the environment: a
 * driver key, an owner hash, the installation selection and the D3DSCache path. Matches compares a
 * stored session with that snapshot, and Read, Finish and Cancel load the session from
 * ManualAsdStore and judge it against a fresh snapshot each time the delegate is called. Finish
 * and Cancel hold ShaderCacheOperationGate while they read and save the session.
 */
using System.IO;
using System.Diagnostics;
using System.Threading;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

public static class ManualAsdInspection
{
    /// <summary>
    /// Supported is true only when the target is not custom, the inventory has at least one
    /// installation and ManualAsdPolicy accepts the driver state and version. Without a current
    /// selection, one is built from the inventory with Select(inventory, null, true, true).
    /// </summary>
    public static ManualAsdContext ReadContext()
    {
        var target = GameTargetService.Default;
        var shader = ShaderInspection.ReadCurrentDriver();
        var inventory = GameInstallationScope.ReadInventory();
        var selection = GameInstallationScope.CurrentSelection
            ?? GameInstallationScope.Select(inventory, null, true, true);
        var host = target.IsCustom;
        var d3d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        // The five driver fields are hashed together, so a change in any of them gives a different
        // key and makes Matches fail.
        var driverKey = ManualAsdStore.Hash($"{shader.State}|{shader.Version}|{shader.Raw}|{shader.Adapter}|{shader.PnpDeviceId}");
        return new ManualAsdContext(!host && inventory.Length > 0 && ManualAsdPolicy.Supported(shader.State, shader.Version),
            driverKey, ManualAsdStore.Hash(Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName),
            selection, DeltaForceLocator.FindPsoCachePaths().ToArray(), d3d);
    }

    /// <summary>
    /// The stored selection must cover all installations and have shared cleanup confirmed. The
    /// inventory id is also recomputed from the stored roots, so the session fails if those roots
    /// no longer hash to the current inventory. System roots are compared as full paths, ignoring
    /// case.
    /// </summary>
    public static bool Matches(ManualAsdSession session, ManualAsdContext current) =>
        current.Supported &&
        session.Owner == current.Owner &&
        session.DriverKey == current.DriverKey &&
        session.Selection.InventoryId == current.Selection.InventoryId &&
        session.Selection.AllInstallations &&
        session.Selection.SharedCleanupConfirmed &&
        GameInstallationScope.InventoryId(session.Selection.Roots) == current.Selection.InventoryId &&
        Path.GetFullPath(session.SystemRoot).Equals(Path.GetFullPath(current.SystemRoot), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stored session that no longer matches is returned as an Expired copy with a message. That
    /// copy is not saved, so the store keeps the original stage.
    /// </summary>
    public static ManualAsdSession? Read(ManualAsdStore store, Func<ManualAsdContext> context)
    {
        var session = store.Read();
        if (session is null) return null;
        return Matches(session, context()) ? session : session with
        {
            Stage = ManualAsdStage.Expired,
            Message = "驱动、游戏模式或安装目录已变化，请重新开始手动 ASD 判定。"
        };
    }

    public static ManualAsdSession Finish(ManualAsdStore store, string id, Func<ManualAsdContext> context, CancellationToken token = default)
    {
        using var gate = ShaderCacheOperationGate.Acquire();
        var session = store.Read() ?? throw new InvalidOperationException("请先开始手动 ASD 判定并完成缓存清理。");
        // Only the CleanupDetected and Warming stages with a recorded CleanedUtc can be finished.
        // Warming is allowed so the check can be repeated after more warm-up.
        if (session.Id != id || session.Stage is not ManualAsdStage.CleanupDetected and not ManualAsdStage.Warming || session.CleanedUtc is null || !Matches(session, context()))
            throw new InvalidOperationException("判定进度已失效或清理未完成，请重新开始。");
        token.ThrowIfCancellationRequested();
        var (file, bytes) = FindLargeFile(session.SystemRoot, token);
        token.ThrowIfCancellationRequested();
        // The scan can take up to 10 seconds. The environment and the stored session id are
        // checked again so that a result is not saved onto a session that was replaced or
        // invalidated meanwhile.
        if (!Matches(session, context()) || store.Read()?.Id != session.Id)
            throw new InvalidOperationException("判定期间环境或进度已变化，未保存结论。");
        // The threshold is 100 × 1024 × 1024 = 104,857,600 bytes and the comparison is strict. An
        // empty scan returns 0 bytes, so the session stays Warming.
        bool active = bytes > 100L * 1024 * 1024;
        var result = session with
        {
            Stage = active ? ManualAsdStage.Active : ManualAsdStage.Warming,
            CheckedUtc = DateTimeOffset.UtcNow,
            MatchedFile = file,
            MatchedBytes = bytes,
            Message = active
                ? $"ASD已激活：本次清理后 D3DSCache 出现大于 100MB 的文件（{bytes / 1024d / 1024:0.00} MB）。"
                : "本次未检测到大于 100MB 的文件，尚未确认 ASD 激活。可继续预热后再次点击“预热完成”。"
        };
        store.Save(result);
        return result;
    }

    public static ManualAsdSession Cancel(ManualAsdStore store, string id)
    {
        using var gate = ShaderCacheOperationGate.Acquire();
        var session = store.Read() ?? throw new InvalidOperationException("没有正在进行的 ASD 判定。");
        // Every stage except Checking can be cancelled, including already finished ones.
        if (session.Id != id || session.Stage == ManualAsdStage.Checking)
            throw new InvalidOperationException("判定进度已变化，请刷新后重试。");
        var cancelled = session with { Stage = ManualAsdStage.Cancelled, Message = "手动 ASD 判定已取消；已清理的缓存不会恢复。" };
        store.Save(cancelled);
        return cancelled;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. It returns the first file over 100 MB as
    /// a path relative to root, together with its size. A missing root yields ("", 0), and a root
    /// that is not a directory throws.
    /// </summary>
    public static (string File, long Bytes) FindLargeFile(string root, CancellationToken token = default)
    {
        ManualAsdStore.RejectLinks(root);
        try { if ((File.GetAttributes(root) & FileAttributes.Directory) == 0) throw new IOException("D3DSCache 不是目录。"); }
        catch (DirectoryNotFoundException) { return ("", 0); }
        catch (FileNotFoundException) { return ("", 0); }
        var pending = new Stack<string>();
        pending.Push(root);
        var clock = Stopwatch.StartNew();
        int directories = 0, entries = 0;
        var errors = new List<string>();
        while (pending.TryPop(out var current))
        {
            token.ThrowIfCancellationRequested();
            // The directory counter includes the root. Exceeding 4096 directories or 10 seconds
            // throws here, outside the per-directory handler, so the scan stops without a result.
            if (++directories > 4096 || clock.Elapsed > TimeSpan.FromSeconds(10))
                throw new IOException("D3DSCache 检测达到上限，请关闭其他图形应用后重试。");
            try
            {
                ManualAsdStore.RejectLinks(current);
                foreach (string item in Directory.EnumerateFileSystemEntries(current))
                {
                    token.ThrowIfCancellationRequested();
                    // Entries are counted across the whole scan. This exception is caught by the
                    // directory-level handler below and recorded as an error, so the scan ends in
                    // the aggregate IOException unless the limit at the top of the loop throws
                    // first.
                    if (++entries > 50000 || clock.Elapsed > TimeSpan.FromSeconds(10))
                        throw new IOException("D3DSCache 文件过多，本次检测未完成。");
                    try
                    {
                        ManualAsdStore.RejectLinks(item);
                        if ((File.GetAttributes(item) & FileAttributes.Directory) != 0)
                        {
                            pending.Push(item);
                            continue;
                        }
                        long bytes = new FileInfo(item).Length;
                        // Returning here discards any errors collected so far, because one large
                        // file is enough to decide.
                        if (bytes > 100L * 1024 * 1024) return (Path.GetRelativePath(root, item), bytes);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Only the first eight failures are kept for the message. A failing entry
                        // is skipped and the scan continues.
                        if (errors.Count < 8)
                            errors.Add(Path.GetFileName(item) + "：" + ex.Message);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (errors.Count < 8)
                    errors.Add(Path.GetFileName(current) + "：" + ex.Message);
            }
        }
        // Any unreadable entry or directory prevents a "not active" result, so Finish never
        // records Warming from a partial scan.
        if (errors.Count > 0)
            throw new IOException("系统缓存未能完整读取，未作未激活判定：" + string.Join("；", errors));
        return ("", 0);
    }
}
