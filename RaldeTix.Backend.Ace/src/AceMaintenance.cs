using System.Diagnostics;
using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Backend.Ace;

/// <summary>
/// ACE 组件的磁盘扫描、清理与核对。清理只删除检测到的命名白名单目标：游戏目录中的 AntiCheatExpert 目录，
/// 以及共享目录中的 ACE-CORE*.sys；删除前先把目标清单写入清理记录，核对时按记录逐项复查。
/// </summary>
internal static class AceMaintenance
{
    /// <summary>共享 ACE 组件目录，ACE-CORE 驱动文件在其下。</summary>
    internal static string CoreRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AceGameDiscovery.AceFolder);

    internal static string RecordDirectory => Path.Combine(AppDataPaths.Root, "AceCleanup");

    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>三角洲运行或命令取消时中止读取。</summary>
    internal static Func<bool> Blocked(CancellationToken token)
        => () => token.IsCancellationRequested || DeltaForceLocator.IsGameRunning();

    /// <summary>
    /// 在已识别的三角洲目录与手动检索目录中逐层查找 ACE 组件目录并统计读取范围，再按同一批目录做
    /// ACE-CORE 数量核对；结果为核对结果加上 DiskScan 摘要。
    /// </summary>
    internal static AceCoreCheckResult Scan(string coreRoot, Func<bool> blocked,
        Func<List<string>, Func<bool>, IReadOnlyList<AceGameCandidate>>? discover = null)
    {
        var watch = Stopwatch.StartNew();
        long lastCheck = -100;
        bool Stop()
        {
            if (watch.ElapsedMilliseconds - lastCheck < 100) return false;
            lastCheck = watch.ElapsedMilliseconds;
            return blocked();
        }

        var discoverNotes = new List<string>();
        var walkNotes = new List<string>();
        IReadOnlyList<AceGameCandidate> candidates = [];
        var components = new List<string>();
        long visited = 0, skipped = 0, excluded = 0;
        int completed = 0, withComponents = 0;
        var cancelled = false;
        try
        {
            candidates = (discover ?? AceDefaultGameInspection.Read)(discoverNotes, Stop);
            foreach (var candidate in candidates)
            {
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.Root));
                // 驱动器根目录与经过链接的目录不逐层检索，CORE 核对同样跳过它们。
                if (!AceGameDiscovery.SafeDirectory(root)
                    || string.Equals(Path.GetPathRoot(root), root, StringComparison.OrdinalIgnoreCase))
                {
                    excluded++;
                    continue;
                }
                var before = walkNotes.Count;
                var paths = candidate.SearchChildren
                    ? AceManualGameInspection.FindAceDirectories(root, Stop, () => visited++, walkNotes,
                        () => watch.Elapsed >= TimeSpan.FromSeconds(60))
                    : AceGameDiscovery.FindAceDirectories(root, Stop, () => visited++, walkNotes);
                skipped += walkNotes.Count - before;
                if (walkNotes.Count == before) completed++;
                if (paths.Count > 0) withComponents++;
                components.AddRange(paths);
            }
        }
        catch (OperationCanceledException) { cancelled = true; }

        var core = AceCoreOwnershipInspection.Read(coreRoot, blocked, (notes, _) =>
        {
            notes.AddRange(discoverNotes);
            return candidates;
        });
        cancelled |= core.Level == AceCoreCheckLevel.Blocked;
        var claimed = core.Games.SelectMany(g => g.AceDirectories).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new AceCoreCheckResult
        {
            Level = core.Level,
            SysCount = core.SysCount,
            Files = core.Files,
            Summary = core.Summary,
            Advice = core.Advice,
            Games = core.Games,
            Associations = core.Associations,
            Notes = core.Notes.Concat(walkNotes).Distinct().Take(32).ToList(),
            ManuallyAssociatedGameCount = core.ManuallyAssociatedGameCount,
            InstallationScopeLimited = core.InstallationScopeLimited,
            CoreInventoryComplete = core.CoreInventoryComplete,
            DiskScan = new AceDiskScanSummary
            {
                RootCount = candidates.Count,
                CompletedRoots = completed,
                DirectoriesVisited = visited,
                SkippedDirectories = skipped,
                ExcludedDirectories = excluded,
                GameCandidatesFound = withComponents,
                GamesInspected = core.Games.Count,
                UnconfirmedComponents = components.Distinct(StringComparer.OrdinalIgnoreCase).Count(p => !claimed.Contains(p)),
                ElapsedMilliseconds = watch.ElapsedMilliseconds,
                Cancelled = cancelled,
                Complete = !cancelled && completed + excluded == candidates.Count && core.CoreInventoryComplete
            }
        };
    }

    /// <summary>
    /// 删除核对结果中的 ACE 组件：games 为真时删除各游戏目录中的 AntiCheatExpert 目录；共享 ACE-CORE
    /// 文件只在当前安装范围允许共享清理时删除。先写清理记录，记录写不成则不删除任何组件。
    /// 结果按 AceCleanupResults 读取：全部删除为 ok，部分删除为 partial 并列出已删除项，均未删除为 failed。
    /// </summary>
    internal static BackendResult Clean(string command, AceCoreCheckResult found, bool games, string coreRoot,
        CancellationToken token)
    {
        if (found.Level is AceCoreCheckLevel.Blocked or AceCoreCheckLevel.Error)
            return BackendResult.Failed(command, found.Summary + found.Advice);
        var shared = GameInstallationScope.AllowsSharedCleanup;
        var targets = (games ? found.Games.SelectMany(g => g.AceDirectories.Select(d => (Path: d, Directory: true))) : [])
            .Concat(shared ? found.Files.Select(f => (Path: Path.GetFullPath(Path.Combine(coreRoot, f.TrimStart('·', ' '))), Directory: false)) : [])
            .DistinctBy(t => t.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var kept = shared || found.SysCount == 0 ? "" : "共享 ACE-CORE 文件由所有游戏共享，本次已保留。";
        if (targets.Count == 0)
        {
            var skip = OperationResult.Skip("未发现可清理的 ACE 组件。" + kept);
            return BackendResult.Ok(command, skip.Message, skip);
        }

        var record = new AceCleanupRecord
        {
            Command = command,
            CreatedUtc = DateTime.UtcNow,
            Targets = targets.Select(t => Measure(t.Path, t.Directory)).ToList()
        };
        var recordPath = Path.Combine(RecordDirectory, $"{record.CreatedUtc:yyyyMMddHHmmssfff}-{command}.json");
        try { Save(recordPath, record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return BackendResult.Failed(command, "清理记录无法写入，未删除任何 ACE 组件：" + ex.Message);
        }

        var items = new List<BackendResultItem>();
        var failures = new List<string>();
        for (var i = 0; i < targets.Count && !token.IsCancellationRequested; i++)
        {
            var (path, directory) = targets[i];
            try
            {
                Remove(path, directory, coreRoot);
                items.Add(new BackendResultItem(path, BackendItemStatuses.Ok, "已删除：" + path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(path + "（" + ex.Message + "）");
            }
            var before = record.Targets[i];
            record.Targets[i] = new AcePathInfo { Name = before.Name, Path = path, SizeMb = before.SizeMb, Exists = Path.Exists(path) };
        }
        var message = $"已删除 {items.Count}/{targets.Count} 个 ACE 组件。" + kept
            + (failures.Count > 0 ? "未删除：" + string.Join("；", failures) : "");
        try { Save(recordPath, record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            message += "清理记录未能更新（" + ex.Message + "），核对时按实际文件复查。";
        }

        if (token.IsCancellationRequested)
            return BackendResult.Cancelled(command, "ACE 清理已取消，未处理的组件保留。" + message, items);
        if (failures.Count == 0)
            return BackendResult.Ok(command, message, OperationResult.Ok(message));
        var failed = new OperationResult { Success = false, IsPartial = items.Count > 0, Message = message };
        return items.Count > 0
            ? BackendResult.PartialResult(command, message, items, failed)
            : new BackendResult(BackendItemStatuses.Failed, command, message, [], false,
                JsonSerializer.SerializeToElement(failed, BackendJson.SerializerOptions));
    }

    /// <summary>
    /// 当前 ACE 组件与历次清理记录的只读快照。三角洲运行、另一个 ACE 后端进程仍在运行、CORE 目录未读全
    /// 或记录无法读取时不完整；ACE 没有恢复命令，因此不提供恢复范围。
    /// </summary>
    internal static ReconcileSnapshot Reconcile(AceCoreCheckResult current, bool otherInstanceRunning)
    {
        var records = ReadRecords();
        var items = current.Games
            .SelectMany(g => g.AceDirectories.Select(d => new ReconcileItem { Id = d, Kind = "artifact", State = "present", Detail = g.Name }))
            .Concat(current.Files.Select(f => new ReconcileItem { Id = f.TrimStart('·', ' '), Kind = "artifact", State = "present", Detail = "共享 ACE-CORE" }))
            .Concat((records ?? []).SelectMany(r => r.Targets.Select(t => new ReconcileItem
            {
                Id = t.Path,
                Kind = "cleanup",
                State = Path.Exists(t.Path) ? "present" : "removed",
                Detail = $"{r.Command} {r.CreatedUtc:u}"
            })))
            .ToList();
        var gaps = new List<string>();
        if (otherInstanceRunning) gaps.Add("另一个 ACE 后端进程仍在运行。");
        if (current.Level is AceCoreCheckLevel.Blocked or AceCoreCheckLevel.Error) gaps.Add(current.Summary);
        else if (!current.CoreInventoryComplete) gaps.Add("共享 CORE 目录未读全。");
        if (records is null) gaps.Add("ACE 清理记录无法读取。");
        return new ReconcileSnapshot
        {
            Module = BackendModules.Ace,
            Complete = gaps.Count == 0,
            Summary = $"ACE 组件目录 {current.AceDirectoryCount} 个、ACE-CORE 文件 {current.SysCount} 个；清理记录 {records?.Count ?? 0} 条。"
                + string.Concat(gaps),
            Items = items
        };
    }

    /// <summary>除本进程外是否还有 ACE 后端进程（例如旧的清理进程）在运行。</summary>
    internal static bool OtherInstanceRunning()
    {
        var processes = Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(BackendModules.Require(BackendModules.Ace).ExecutableName));
        var others = processes.Count(p => p.Id != Environment.ProcessId);
        foreach (var process in processes) process.Dispose();
        return others > 0;
    }

    /// <summary>目录只删除名为 AntiCheatExpert 且自身与上级都不是链接的；文件只删除共享目录下的 ACE-CORE*.sys。</summary>
    private static void Remove(string path, bool directory, string coreRoot)
    {
        if (directory)
        {
            if (!Path.GetFileName(path).Equals(AceGameDiscovery.AceFolder, StringComparison.OrdinalIgnoreCase)
                || !AceGameDiscovery.SafeDirectory(path))
                throw new IOException("不是可识别的 ACE 目录或经过链接，已跳过。");
            foreach (var file in Directory.EnumerateFiles(path, "*", Recursive))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, recursive: true);
            return;
        }
        var name = Path.GetFileName(path);
        if (!name.StartsWith("ACE-CORE", StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(name).Equals(".sys", StringComparison.OrdinalIgnoreCase)
            || !path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(coreRoot)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !AceGameDiscovery.SafeDirectory(Path.GetDirectoryName(path)!))
            throw new IOException("不是共享目录中的 ACE-CORE 驱动文件，已跳过。");
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    private static AcePathInfo Measure(string path, bool directory)
    {
        double bytes = 0;
        try
        {
            bytes = directory
                ? new DirectoryInfo(path).EnumerateFiles("*", Recursive).Sum(f => (double)f.Length)
                : new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new AcePathInfo
        {
            Name = directory ? AceGameDiscovery.AceFolder : Path.GetFileName(path),
            Path = path,
            Exists = Path.Exists(path),
            SizeMb = Math.Round(bytes / 1048576, 2)
        };
    }

    private static void Save(string path, AceCleanupRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(record, BackendJson.SerializerOptions));
    }

    /// <summary>任一记录无法读取时返回 null。</summary>
    private static List<AceCleanupRecord>? ReadRecords()
    {
        try
        {
            if (!Directory.Exists(RecordDirectory)) return [];
            return Directory.EnumerateFiles(RecordDirectory, "*.json").Order(StringComparer.Ordinal)
                .Select(file => JsonSerializer.Deserialize<AceCleanupRecord>(File.ReadAllText(file), BackendJson.SerializerOptions)
                    ?? throw new JsonException("空记录：" + file))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}

/// <summary>一次 ACE 清理的目标清单；删除前写入（Exists 为删除前状态），删除后按实际状态改写。</summary>
internal sealed class AceCleanupRecord
{
    public string Command { get; init; } = "";
    public DateTime CreatedUtc { get; init; }
    public List<AcePathInfo> Targets { get; init; } = [];
}
