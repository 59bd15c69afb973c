/*
 * Counts shared ACE-CORE driver files under a root folder, collects the game folders that contain
 * ACE components, and weighs the two counts against each other. The core walk runs first, and its
 * notes decide whether the driver count is complete. After that, the candidate games are resolved
 * to their ACE folders. Games that share a folder are merged and counted as one. A single Budget
 * of directory entries is shared by the core walk and the game searches. A throttled Stop check
 * turns a blocked state into an OperationCanceledException, which becomes the Blocked result; any
 * other failure gives an Error result.
 */
using System.Diagnostics;

namespace RaldeTix.Inspection;

/// <summary>
/// 读取 ACE-CORE 驱动数量及软件已识别三角洲目录 / 已手动关联游戏信息。
/// 只统计文件数量，不验签驱动、不读取签名证书、不创建或删除目标。
/// </summary>
internal static class AceCoreOwnershipInspection
{
    internal static RaldeTix.Services.AceCoreCheckResult Read(
        string root, Func<bool> blocked,
        Func<List<string>, Func<bool>, IReadOnlyList<AceGameCandidate>>? discover = null)
    {
        if (blocked()) return Blocked();
        var notes = new List<string>();
        var budget = new Budget();
        var watch = Stopwatch.StartNew();
        long lastCheck = 0;

        // Calls blocked at most once per 100 ms of elapsed time. For example, calls at 30 ms and
        // 90 ms return false without asking, and a call at 120 ms asks and records 120 as the new
        // mark.
        bool Stop()
        {
            if (watch.ElapsedMilliseconds - lastCheck < 100) return false;
            lastCheck = watch.ElapsedMilliseconds;
            return blocked();
        }

        try
        {
            var files = ReadCoreFiles(root, budget, notes, Stop);
            // Read before discovery adds its own notes, so only notes from the core walk mark the
            // count incomplete: skipped links, the depth limit, read errors or budget exhaustion.
            var coreInventoryComplete = notes.Count == 0;
            var candidates = (discover ?? AceDefaultGameInspection.Read)(notes, Stop);
            var games = new List<RaldeTix.Services.AceGameInstallation>();
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Stopwatch? manualWatch = null;
            foreach (var candidate in candidates)
            {
                if (Stop()) throw new OperationCanceledException();
                // A negative count means Touch has already thrown for the entry limit, so the
                // remaining candidates are skipped.
                if (budget.Entries < 0) break;
                try
                {
                    // Trimming the trailing separator lets "D:\Game\" and "D:\Game" fall on the
                    // same key in the case-insensitive roots set.
                    var directory = Path.GetFullPath(candidate.Root).TrimEnd(Path.DirectorySeparatorChar);
                    // For a repeated root, only the manual flag is carried over. If the first
                    // occurrence was skipped, no game matches and nothing changes.
                    if (!roots.Add(directory))
                    {
                        if (candidate.ManuallyAssociated)
                        {
                            var existingIndex = games.FindIndex(g => g.InstallDirectory.Equals(
                                directory, StringComparison.OrdinalIgnoreCase));
                            if (existingIndex >= 0) games[existingIndex].ManuallyAssociated = true;
                        }
                        continue;
                    }
                    if (!AceGameDiscovery.SafeDirectory(directory) || IsContainer(directory)) continue;
                    if (candidate.SearchChildren)
                    {
                        // The watch starts at the first candidate that searches child folders and
                        // is never reset. The 5 s limit is therefore cumulative across all such
                        // candidates, and the same limit is also passed into the search as an
                        // extra stop check.
                        manualWatch ??= Stopwatch.StartNew();
                        if (manualWatch.Elapsed >= TimeSpan.FromSeconds(5))
                        {
                            notes.Add("手动目录检索达到累计时间预算，部分游戏目录未读全。");
                            continue;
                        }
                    }
                    var paths = candidate.SearchChildren
                        ? AceManualGameInspection.FindAceDirectories(
                            directory, Stop, budget.Touch, notes,
                            () => manualWatch!.Elapsed >= TimeSpan.FromSeconds(5))
                        : AceGameDiscovery.FindAceDirectories(
                            directory, Stop, budget.Touch, notes);
                    if (paths.Count == 0)
                    {
                        if (candidate.SearchChildren)
                            notes.Add("手动目录未发现可识别的 ACE 组件；可能未安装或超出检索范围，未据此判定异常："
                                + directory);
                        else if (candidate.Source == AceDefaultGameInspection.DeltaSource)
                            notes.Add("已识别三角洲目录中未发现可识别的 ACE 组件，未计入 ACE 游戏数："
                                + directory);
                        continue;
                    }
                    // Install folders that resolve to an overlapping ACE folder count as one game.
                    // For example, game A with [X\ACE] and a candidate with [X\ACE, Y\ACE] leaves
                    // one game, and Y\ACE is added to A.
                    var existing = games.FindIndex(g => g.AceDirectories.Intersect(
                        paths, StringComparer.OrdinalIgnoreCase).Any());
                    if (existing >= 0)
                    {
                        games[existing].ManuallyAssociated |= candidate.ManuallyAssociated;
                        foreach (var path in paths.Except(
                            games[existing].AceDirectories, StringComparer.OrdinalIgnoreCase))
                            games[existing].AceDirectories.Add(path);
                        continue;
                    }
                    games.Add(new RaldeTix.Services.AceGameInstallation
                    {
                        Name = candidate.Name,
                        InstallDirectory = directory,
                        Source = candidate.Source,
                        AceDirectories = paths,
                        ManuallyAssociated = candidate.ManuallyAssociated
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failure in one candidate becomes a note and the loop moves on;
                    // cancellation is still rethrown above.
                    notes.Add("安装位置读取不完整（" + candidate.Name + "）：" + ex.Message);
                }
            }
            // Asks blocked directly, bypassing the 100 ms throttle, so a state change late in the
            // run is not missed.
            if (blocked()) return Blocked();

            var manuallyAssociatedGames = games.Count(g => g.ManuallyAssociated);
            var selection = RaldeTix.Services.GameInstallationScope.CurrentSelection;
            // With a partial selection, the driver count is not compared with the number of games.
            // The level stays Unknown and no manual association is requested.
            var limitedScope = selection is not null && !selection.AllInstallations;
            // For example, 3 driver files and 2 deduplicated games means that more games must be
            // associated before the count can be judged.
            var needsManualAssociation = !limitedScope && files.Count > games.Count;
            var level = limitedScope
                ? RaldeTix.Services.AceCoreCheckLevel.Unknown
                : AceCoreCountPolicy.Evaluate(
                files.Count, games.Count, manuallyAssociatedGames, !coreInventoryComplete);
            var scopeSummary =
                $"检测到 {games.Count} 个包含 ACE 组件的游戏安装目录、{files.Count} 个共享 ACE-CORE 驱动文件；已手动关联 {manuallyAssociatedGames} 个游戏。";
            // The branches are tested in order: limited scope, Abnormal, missing association,
            // Unknown, and then whether any driver file was found.
            var scopeAdvice = limitedScope
                ? "本次只检测所选安装，共享 CORE 数量仅作参考，不与所选游戏数比较，也不据此报冗余。选择全部目录可进行完整数量核对。"
                : level == RaldeTix.Services.AceCoreCheckLevel.Abnormal
                    ? $"手动关联后 CORE 数量仍偏多（{files.Count} > {games.Count}），按本工具计数规则判定异常。"
                    : needsManualAssociation
                        ? $"CORE 数量偏多（{files.Count} > {games.Count}），尚未完成有效手动关联，请先添加/关联 ACE 游戏。"
                        : level == RaldeTix.Services.AceCoreCheckLevel.Unknown
                            ? $"当前已读 CORE 数量未超出已识别游戏数（{files.Count} ≤ {games.Count}）；共享 CORE 目录尚未读全，驱动总数待核对。"
                            : files.Count > 0
                            ? "CORE 数量未超过已识别的 ACE 游戏数量，数量核对正常。"
                            : "未发现共享 ACE-CORE 文件，不代表游戏内没有 ACE。";
            if (level == RaldeTix.Services.AceCoreCheckLevel.Abnormal && notes.Count > 0)
                scopeAdvice += "部分目录或安装信息仍待核对，请查看明细。";

            return new RaldeTix.Services.AceCoreCheckResult
            {
                Level = level,
                SysCount = files.Count,
                CoreInventoryComplete = coreInventoryComplete,
                InstallationScopeLimited = limitedScope,
                Files = [.. files.Select(path => "· " + Path.GetRelativePath(root, path))],
                Games = games,
                Notes = notes.Distinct().Take(32).ToList(),
                ManuallyAssociatedGameCount = manuallyAssociatedGames,
                Summary = scopeSummary + scopeAdvice,
                Advice = limitedScope
                    ? "共享 CORE 无法按安装目录隔离；仅清理所选目录本地 ACE 时保留共享组件，需共享清理时请选择全部目录并再次确认。"
                    : needsManualAssociation
                        ? "请确认所有含 ACE 的游戏均已添加/关联，并重新检测。计数提醒不证明多余文件已失效或可删除，目录读取缺口请查看明细。"
                        : !coreInventoryComplete
                            ? "共享 CORE 目录未读全，不能确认驱动总数，请查看读取明细后重试。检测不会自动删除组件。"
                            : "默认检查软件已识别的三角洲及玩家手动添加的游戏目录，并按去重游戏数核对共享 CORE 数量；其他游戏仍需手动添加。检测不会自动删除组件。"
            };
        }
        catch (OperationCanceledException) { return Blocked(); }
        catch (Exception ex)
        {
            // Any exception other than cancellation lands here, and no partial counts are
            // returned.
            return new RaldeTix.Services.AceCoreCheckResult
            {
                Level = RaldeTix.Services.AceCoreCheckLevel.Error,
                SysCount = 0,
                Files = [],
                Summary = "ACE 游戏与 CORE 数量检测未完成。",
                Advice = "请稍后重试，读取失败不代表组件异常。",
                Notes = [ex.Message]
            };
        }
    }

    /// <summary>
    /// Tests for a drive root, the Windows folder or anything below it, or exactly one of the
    /// Program Files folders, whose subfolders are not matched. For example, "C:\" trims to "C:" on
    /// both sides and matches.
    /// </summary>
    private static bool IsContainer(string path)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
        return Path.GetPathRoot(path)?.TrimEnd('\\') == path.TrimEnd('\\')
            || path.Equals(windows, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)
            || new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Any(folder => string.Equals(path, Environment.GetFolderPath(folder).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks depth-first with an explicit stack and counts only files named ACE-CORE*.sys. A
    /// missing root returns an empty list with no note, so it still counts as complete.
    /// </summary>
    private static List<string> ReadCoreFiles(string root, Budget budget,
        List<string> notes, Func<bool> blocked)
    {
        var files = new List<string>();
        // Probes the root so that missing and unreadable cases can be told apart before the walk.
        try { _ = File.GetAttributes(root); }
        catch (FileNotFoundException) { return files; }
        catch (DirectoryNotFoundException) { return files; }
        catch (Exception ex)
        {
            notes.Add($"组件目录无法读取：{root}（{ex.Message}）");
            return files;
        }
        if (!AceGameDiscovery.SafeDirectory(root))
        {
            notes.Add("跳过链接或不支持的组件目录：" + root);
            return files;
        }

        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((root, 0));
        // An exhausted budget makes Touch throw inside the try. The catch below records a note,
        // and this condition then ends the walk.
        while (stack.Count > 0 && budget.Entries >= 0)
        {
            if (blocked()) throw new OperationCanceledException();
            var item = stack.Pop();
            try
            {
                if (!AceGameDiscovery.SafeDirectory(item.Path))
                {
                    notes.Add("跳过链接目录：" + item.Path);
                    continue;
                }
                foreach (var child in Directory.EnumerateFileSystemEntries(item.Path))
                {
                    budget.Touch();
                    if (blocked()) throw new OperationCanceledException();
                    var attributes = File.GetAttributes(child);
                    // Reparse points are noted and never followed, whether they are files or
                    // folders.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        notes.Add("跳过链接：" + child);
                    else if ((attributes & FileAttributes.Directory) != 0)
                    {
                        // Folders at depth 16 are still listed, but their subfolders are not
                        // pushed, so depths 0 to 16 are read.
                        if (item.Depth >= 16) notes.Add("目录层级超过读取上限：" + child);
                        else stack.Push((child, item.Depth + 1));
                    }
                    else if (Path.GetExtension(child).Equals(".sys", StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(child).StartsWith("ACE-CORE", StringComparison.OrdinalIgnoreCase))
                    {
                        // The parent is checked again before each match is counted. If it is no
                        // longer a safe folder, the thrown IOException ends the listing of that
                        // folder and becomes a note.
                        if (!AceGameDiscovery.SafeDirectory(item.Path))
                            throw new IOException("读取期间目录路径发生变化，数量待核对。");
                        files.Add(child);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { notes.Add($"组件目录读取不完整：{item.Path}（{ex.Message}）"); }
        }
        // Sorted case-insensitively so the listed files keep a stable order between runs.
        return files.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static RaldeTix.Services.AceCoreCheckResult Blocked() => new()
    {
        Level = RaldeTix.Services.AceCoreCheckLevel.Blocked,
        SysCount = 0,
        Files = [],
        Summary = "三角洲正在运行，已暂停 ACE 游戏与 CORE 数量检测。",
        Advice = "退出游戏后重新检测。"
    };

    /// <summary>
    /// A single instance is shared by the core walk and the game searches, which receive Touch.
    /// Once the count falls below zero, every later Touch throws as well.
    /// </summary>
    private sealed class Budget
    {
        internal int Entries = 20_000;

        internal void Touch()
        {
            if (--Entries < 0)
                throw new IOException("达到目录读取上限，部分数量待核对。");
        }
    }
}
