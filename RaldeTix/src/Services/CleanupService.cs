namespace RaldeTix.Services;

/// <summary>
/// 电脑清理与着色器缓存清理。只删除目录内容、保留目录本身；重解析点（链接）一律跳过不跟随，
/// 占用或无权删除的项逐项报告。
/// </summary>
public sealed class CleanupService : ICleanupService
{
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>电脑清理的固定目标：临时文件、更新下载缓存、崩溃转储与错误报告。</summary>
    internal static IReadOnlyList<CleanupTarget> Targets() =>
    [
        new() { Name = "用户临时文件", Path = Path.GetTempPath() },
        new() { Name = "系统临时文件", Path = Path.Combine(Windows, "Temp") },
        new() { Name = "Windows 更新下载缓存", Path = Path.Combine(Windows, "SoftwareDistribution", "Download") },
        new() { Name = "应用崩溃转储", Path = Path.Combine(Local, "CrashDumps") },
        new() { Name = "错误报告存档", Path = Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportArchive") },
        new() { Name = "错误报告队列", Path = Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportQueue") },
    ];

    /// <summary>系统级着色器缓存（当前用户），与 ShaderPage 的说明一致。</summary>
    internal static IReadOnlyList<string> SystemShaderCaches() =>
    [
        Path.Combine(Local, "D3DSCache"),
        Path.Combine(Local, "NVIDIA", "DXCache"), Path.Combine(Local, "NVIDIA", "GLCache"),
        Path.Combine(Local, "AMD", "DxCache"), Path.Combine(Local, "AMD", "DxcCache"), Path.Combine(Local, "AMD", "GLCache"),
        Path.Combine(Local, "Intel", "ShaderCache"),
    ];

    /// <summary>电脑清理与系统着色器缓存清理的选项：解除只读并删除清空的子目录。</summary>
    private static readonly ShaderCacheCleanupOptions Contents = new(ClearReadOnlyFiles: true, RemoveEmptyDirectories: true);

    /// <summary>
    /// Missing targets are left out of the result. For example, 3,670,016 bytes is shown as 3.5 MB.
    /// </summary>
    public Task<List<CleanupTarget>> ScanAsync() => Task.Run(() =>
    {
        var list = new List<CleanupTarget>();
        foreach (var target in Targets())
        {
            if (!Directory.Exists(target.Path)) continue;
            // Targets() builds new objects on each call, so SizeMb set here does not carry over to
            // later scans or cleans.
            target.SizeMb = Math.Round(Measure(target.Path) / 1048576d, 1);
            list.Add(target);
        }
        return list;
    });

    /// <summary>统计目录内普通文件大小，不进入重解析点。</summary>
    internal static long Measure(string dir)
    {
        long total = 0;
        try
        {
            foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // Subfolders add their own totals, and reparse entries add nothing.
                total += entry is FileInfo file ? file.Length : Measure(entry.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>
    /// The stop check never fires and no token is passed, so a clean runs to the end once started.
    /// </summary>
    public Task<(double FreedMb, List<string> Skipped)> CleanAsync(IProgress<string>? progress = null) => Task.Run(() =>
    {
        long freed = 0;
        var skipped = new List<string>();
        foreach (var target in Targets())
        {
            if (!Directory.Exists(target.Path)) continue;
            progress?.Report("正在清理：" + target.Name);
            var counter = new ClearCounter();
            ClearContents(target.Path, counter, () => false, CancellationToken.None, Contents);
            freed += counter.FreedBytes;
            skipped.AddRange(counter.Skipped.Select(s => target.Name + "：" + s));
        }
        return (Math.Round(freed / 1048576d, 1), skipped);
    });

    public Task<ShaderCacheCleanupResult> CleanShaderCachesAsync(IProgress<string>? progress = null, CancellationToken token = default)
        => Task.Run(() => ClearCaches(SystemShaderCaches(), progress, token));

    internal sealed class ClearCounter
    {
        public long FreedBytes;
        public int Deleted, Failed, Links;
        public bool GameStarted, Cancelled;
        public List<string> Skipped { get; } = [];
    }

    /// <summary>
    /// 删除 dir 之下的内容；遇到链接跳过并记“链接”，删除失败逐项记录。stop 返回真（游戏已启动）或取消时立即停止。
    /// </summary>
    internal static void ClearContents(string dir, ClearCounter counter, Func<bool> stop, CancellationToken token,
        ShaderCacheCleanupOptions options)
    {
        IEnumerable<FileSystemInfo> entries;
        // Entries are listed up front so deletions do not disturb enumeration. A folder that
        // cannot be listed counts as one failed item.
        try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { counter.Failed++; counter.Skipped.Add(dir + "：无法读取（" + ex.Message + "）"); return; }
        foreach (var entry in entries)
        {
            if (token.IsCancellationRequested) { counter.Cancelled = true; return; }
            if (stop()) { counter.GameStarted = true; return; }
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                counter.Links++; counter.Skipped.Add(entry.FullName + "：链接/重解析项，已跳过");
                continue;
            }
            if (entry is DirectoryInfo sub)
            {
                ClearContents(sub.FullName, counter, stop, token, options);
                // A stop inside a subfolder propagates upward without trying to delete that
                // subfolder.
                if (counter.Cancelled || counter.GameStarted) return;
                // A non-recursive delete only removes an empty folder. One still holding failed
                // files or links stays, and nothing is recorded.
                if (options.RemoveEmptyDirectories) try { sub.Delete(false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                continue;
            }
            var file = (FileInfo)entry;
            try
            {
                // The length is read before deleting because it cannot be read afterwards.
                long length = file.Length;
                if (options.ClearReadOnlyFiles && file.IsReadOnly) file.IsReadOnly = false;
                // 被占用（共享冲突，Win32 错误 32）的文件按选项稍候重试。
                for (int attempt = 0; ; attempt++)
                    try { file.Delete(); break; }
                    catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 && attempt < options.SharingViolationRetries) { Thread.Sleep(200); }
                // This is reached only after a delete succeeds. With three retries, a locked file
                // is tried four times, waiting up to 600 ms in total.
                counter.FreedBytes += length; counter.Deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                counter.Failed++; counter.Skipped.Add(file.FullName + "：" + ex.Message);
            }
        }
    }

    private static int CountFiles(string dir)
    {
        // -1 means the count failed. Links are skipped, matching the clearing rule.
        try { return new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).Count(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return -1; }
    }

    /// <summary>
    /// 依次清空各缓存目录；三角洲运行时停止，结束后复核剩余文件数。清理期间持有着色器缓存操作互斥。
    /// </summary>
    internal static ShaderCacheCleanupResult ClearCaches(IEnumerable<string> dirs, IProgress<string>? progress, CancellationToken token)
        => ClearCaches(dirs.Select(dir => (dir, Contents)), DeltaForceLocator.IsGameRunning, progress, token);

    /// <summary>同上，每个目录按自己的清理选项；stop 返回真（游戏已启动）时停止。</summary>
    internal static ShaderCacheCleanupResult ClearCaches(IEnumerable<(string Dir, ShaderCacheCleanupOptions Options)> roots,
        Func<bool> stop, IProgress<string>? progress, CancellationToken token)
    {
        // The gate is held through clearing and the recount, so another cache operation cannot
        // change the numbers in between.
        using var gate = ShaderCacheOperationGate.Acquire();
        var counter = new ClearCounter();
        var existing = roots.Where(root => Directory.Exists(root.Dir)).ToList();
        foreach (var (dir, options) in existing)
        {
            progress?.Report("正在清理：" + dir);
            ClearContents(dir, counter, stop, token, options);
            if (counter.Cancelled || counter.GameStarted) break;
        }
        // All existing roots are recounted even after a stop, so RemainingFiles reflects roots
        // that were never reached.
        var counts = existing.Select(root => CountFiles(root.Dir)).ToList();
        // A failed count makes the result unverified, and its -1 is left out of the sum.
        bool verified = counts.All(c => c >= 0);
        int remaining = counts.Where(c => c > 0).Sum();
        double freedMb = Math.Round(counter.FreedBytes / 1048576d, 1);
        // Cancellation takes precedence over a game start, which takes precedence over finding no
        // folders.
        string message = counter.Cancelled ? $"已取消，已删除 {counter.Deleted} 个文件（{freedMb:0.0} MB）。"
            : counter.GameStarted ? $"检测到三角洲已启动，已停止清理；此前删除 {counter.Deleted} 个文件。"
            : existing.Count == 0 ? "没有找到可清理的着色器缓存目录。"
            : $"已删除 {counter.Deleted} 个缓存文件，释放 {freedMb:0.0} MB" + (counter.Failed + counter.Links > 0 ? $"；{counter.Failed} 项占用或失败，{counter.Links} 个链接跳过。" : "。");
        return new ShaderCacheCleanupResult
        {
            FreedMb = freedMb, DeletedFiles = counter.Deleted, FailedItems = counter.Failed, SkippedLinks = counter.Links,
            RemainingFiles = remaining, VerificationComplete = verified, GameStarted = counter.GameStarted, Cancelled = counter.Cancelled,
            Partial = counter.Failed + counter.Links > 0 || !verified, Message = message, Skipped = counter.Skipped,
        };
    }
}
