/*
 * Starts a manual ASD judgement by clearing the shader caches and recording each stage of the
 * session in a store. RunAsync runs Run on a thread-pool task while it holds a game-target
 * operation and a writable installation scope, and passes in the real context reader, game-running
 * check and cache cleanup. Run validates the context, saves a CleaningCache session, cleans, then
 * checks again that nothing changed and no cache files remain before it saves AwaitingGameWarmup.
 * Any failure after the first save is saved as Failed and rethrown.
 */
using RaldeTix.Inspection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace RaldeTix.Services;

public static class ManualAsdStart
{
    public static Task<ManualAsdSession> RunAsync(ManualAsdStartArgs args, CancellationToken token) =>
        Task.Run(() => {
            using var target = GameTargetService.Default.BeginOperation();
            using var installation = GameInstallationScope.Enter(args.Selection, writable: true);
            // Both conditions are checked only after the scope is entered, so the scope is
            // disposed even when this throws.
            if (args.Selection is null || !GameInstallationScope.AllowsSharedCleanup)
                throw new InvalidOperationException("手动 ASD 判定需要选择全部安装目录并确认系统共享缓存清理。");
            return Run(ManualAsdStore.Default, ManualAsdInspection.ReadContext, DeltaForceLocator.IsGameRunning,
                (context, cancellation) => ShaderCacheCleanup.CleanMixedRoots(context.PsoPaths,
                    [context.SystemRoot], DeltaForceLocator.IsGameRunning, cancellation), token, args.ExpectedContextId);
        }, token);

    internal static ManualAsdSession Run(ManualAsdStore store, Func<ManualAsdContext> readContext,
        Func<bool> gameRunning, Func<ManualAsdContext, CancellationToken, ShaderCacheCleanupResult> clean,
        CancellationToken token = default, string? expectedContextId = null)
    {
        // The gate stays held until Run returns or throws, so it also covers the Failed save in
        // the catch block.
        using var _ = ShaderCacheOperationGate.Acquire();
        token.ThrowIfCancellationRequested();
        var initial = readContext();
        // When no expected id is given, this comparison is skipped; otherwise the current context
        // must produce the same id as the one the user confirmed.
        if (expectedContextId != null && expectedContextId != ManualAsdStore.ContextId(initial))
            throw new InvalidOperationException("驱动、用户或缓存目录与确认时不同，未执行清理。请刷新后重试。");
        if (!initial.Supported || initial.Selection.Roots.Length == 0 || !initial.Selection.AllInstallations ||
            !initial.Selection.SharedCleanupConfirmed)
            throw new InvalidOperationException("手动 ASD 判定仅适用于已确认的 NVIDIA 621 及以上驱动和全部已识别安装目录。");
        if (gameRunning()) throw new InvalidOperationException("请完全退出游戏后再开始清理与判定。");
        var session = new ManualAsdSession
        {
            Id = Guid.NewGuid().ToString("N"), Owner = initial.Owner, DriverKey = initial.DriverKey,
            Selection = initial.Selection,
            SystemRoot = initial.SystemRoot, StartedUtc = DateTimeOffset.UtcNow,
            Stage = ManualAsdStage.CleaningCache, Message = "正在清理 PSOCache 和 D3DSCache；尚未允许预热判定。"
        };
        // The session is saved before cleaning so that an interrupted clean leaves a CleaningCache
        // record, which the catch block replaces with Failed.
        store.Save(session);
        try
        {
            var result = clean(initial, token);
            token.ThrowIfCancellationRequested();
            // Any sign of an incomplete clean aborts the session; at most the first 8 skipped
            // items are appended to the message.
            if (result.Partial || result.Cancelled || result.GameStarted || result.FailedItems > 0 ||
                result.SkippedLinks > 0 || !result.VerificationComplete || result.RemainingFiles != 0)
                throw new IOException("缓存清理未完整完成，未进入预热判定。" + result.Message + " " +
                    string.Join("；", result.Skipped.Take(8)));
            // The context is read again so that driver, owner or directory changes made during
            // cleaning are caught.
            if (gameRunning() || !ManualAsdInspection.Matches(session, readContext()))
                throw new IOException("清理期间游戏已启动或驱动/目录发生变化，请退出游戏后重新开始。");
            // This scan runs separately from the cleanup's own verification, to catch caches that
            // were regenerated afterwards.
            if (HasAnyFile([.. initial.PsoPaths, initial.SystemRoot]))
                throw new IOException("清理后仍有缓存文件或已重新生成，未进入预热判定，请关闭其他图形应用后重试。");
            session = session with { Stage = ManualAsdStage.AwaitingGameWarmup, CleanedUtc = DateTimeOffset.UtcNow,
                Message = "第 2 步：缓存已清理。请进入三角洲完成着色器预热，然后返回点击“预热完成”。" };
            store.Save(session);
            return session;
        }
        catch (Exception ex)
        {
            // Cancellation also lands here and is recorded as Failed; a bare throw keeps the
            // original stack.
            store.Save(session with { Stage = ManualAsdStage.Failed, Message = "本次判定未开始：" + ex.Message });
            throw;
        }
    }

    /// <summary>
    /// Walks each root depth-first and returns true at the first entry that is not a directory, so
    /// trees of only empty folders count as empty. More than 4096 folders in one root throws
    /// instead of answering.
    /// </summary>
    private static bool HasAnyFile(IEnumerable<string> roots)
    {
        foreach (var root in roots)
        {
            ManualAsdStore.RejectLinks(root);
            // A missing root counts as holding no files.
            if (!Directory.Exists(root)) continue;
            var pending = new Stack<string>();
            pending.Push(root);
            var folders = 0;
            while (pending.TryPop(out var folder))
            {
                if (++folders > 4096) throw new IOException("缓存空目录核对达到上限。");
                ManualAsdStore.RejectLinks(folder);
                foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
                {
                    ManualAsdStore.RejectLinks(entry);
                    if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) pending.Push(entry);
                    else return true;
                }
            }
        }
        return false;
    }
}
