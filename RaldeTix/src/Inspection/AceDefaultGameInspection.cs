/*
 * Builds the list of game candidates: recognized Delta Force roots first, then manually added
 * roots merged in, and finally, under a partial installation selection, candidates from unselected
 * installations are removed. Each stage turns its own failures into notes, so a failure in one
 * stage does not drop the results of the other. Cancellation is checked between stages and
 * rethrown.
 */
using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>默认检查的游戏来源：软件已识别的三角洲安装目录 + 用户显式添加的游戏目录。</summary>
internal static class AceDefaultGameInspection
{
    /// <summary>
    /// AceCoreOwnershipInspection compares a candidate's source with this value to choose its note
    /// for a Delta Force folder without ACE components.
    /// </summary>
    internal const string DeltaSource = "软件已识别的三角洲";

    internal static IReadOnlyList<AceGameCandidate> Read(List<string> notes, Func<bool> blocked) =>
        Read(notes, blocked, DeltaForceLocator.FindRoots,
            () => AppSettingsStore.ReadRequired().AceGameSearchRoots);

    internal static IReadOnlyList<AceGameCandidate> Read(List<string> notes, Func<bool> blocked,
        Func<IEnumerable<string>> knownDeltaRoots, Func<IEnumerable<string>> manualRoots)
    {
        if (blocked()) throw new OperationCanceledException();
        var list = new List<AceGameCandidate>();
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var roots = 0;
            // The value is passed by reference into TryGetValidGameRoot and is not read afterwards
            // in this method.
            string found = null!;
            foreach (var root in knownDeltaRoots())
            {
                if (blocked()) throw new OperationCanceledException();
                // The 33rd root triggers the note and stops the loop, so at most 32 roots are
                // checked.
                if (++roots > 32)
                {
                    notes.Add("已识别三角洲目录超过读取上限，部分安装位置待核对。");
                    break;
                }
                // 先做最小路径校验，再确认目录包含游戏内容。
                if (!AceManualGameInspection.ValidateRoot(root, out var fullPath, out var reason))
                {
                    notes.Add($"已识别三角洲目录待核对（{root}）：{reason}");
                    continue;
                }
                if (!DeltaForceLocator.TryGetValidGameRoot(fullPath, ref found))
                {
                    notes.Add("已识别三角洲目录已失效或缺少游戏内容，未计入 ACE 游戏数：" + fullPath);
                    continue;
                }
                if (!existing.Add(fullPath)) continue;  // 重复根节点只检测一次
                list.Add(new AceGameCandidate("三角洲行动", fullPath, DeltaSource));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { notes.Add("已识别三角洲目录读取不完整，待核对：" + ex.Message); }

        if (blocked()) throw new OperationCanceledException();
        try
        {
            var manual = AceManualGameInspection.ReadRoots(manualRoots(), notes, blocked);
            AceGameDiscovery.MergeManual(list, manual);

            var selection = GameInstallationScope.CurrentSelection;
            if (selection is not null && !selection.AllInstallations)
            {
                var inventory = GameInstallationScope.CurrentInventory;
                if (inventory is not null)
                {
                    // Excludes only the inventory entries that are outside the selection, matched
                    // by PayloadKey. Candidates that match no inventory entry, such as manual
                    // folders, are kept.
                    var excluded = inventory.Where(p =>
                            !selection.Roots.Contains(p, StringComparer.OrdinalIgnoreCase))
                        .Select(GameInstallationScope.PayloadKey)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    list.RemoveAll(c => excluded.Contains(GameInstallationScope.PayloadKey(c.Root)));
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { notes.Add("手动 ACE 检索目录配置无法读取，待核对：" + ex.Message); }

        if (blocked()) throw new OperationCanceledException();
        return list;
    }
}
