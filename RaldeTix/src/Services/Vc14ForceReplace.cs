/*
 * Compares the 14.x runtime DLLs under System32 and SysWOW64 with a per-baseline manifest embedded
 * as JSON and, once a preview is confirmed, overwrites the mismatching ones with files unpacked
 * from the bundled CAB packages. PreviewCore gathers host blockers, each target's version, ACL and
 * lock state, and a SHA-256 fingerprint of all of it; RunCoreAsync reruns the preview and acts
 * only if the caller hands back that same fingerprint. Before any DLL byte is written it snapshots
 * ACLs to acl.json, copies and hash-checks every target into a timestamped backup directory,
 * exports registry keys and writes README.txt, restore.ps1 and inventory.json. Each file then
 * passes through ExecuteItem and ApplyReplacement (direct copy, staged rename or reboot-time
 * move), and when any item fails, every attempted file that is not waiting for a reboot is rolled
 * back from the backup.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// 高级模式：强制替换存在但版本不匹配的 14.x DLL，使之与当前预期运行库基线一致。
///
/// 设计要点：
/// ① 只处理存在且可见的“差异文件”；文件不存在时禁止该项并提示先用官方安装器补齐。
/// ② 写入前先把当前 14.x DLL 连同 inventory.json、restore.ps1 一并备份。
/// ③ 预览指纹随预期版本变化，旧预览会被拒绝。
/// ④ 文件被锁时不硬改、不 kill 进程，走 MOVEFILE_DELAY_UNTIL_REBOOT 下次启动前替换。
/// ⑤ 强制检查写入版本，结果页列出现有版本→基线版（低于基线即降级）。
/// ⑥ 管理员、正常模式、无安装事务、无待核对事项。
/// </summary>
public static class Vc14ForceReplace
{
    /// <summary>
    /// 强制替换写入后必须读回的版本。
    /// </summary>
    internal const string ExpectedVersion = "14.44.35211.0";
    /// <summary>
    /// Upper limit for one RunAsync call; RunAsync links it with the caller's token, so whichever
    /// fires first cancels the run.
    /// </summary>
    private static readonly TimeSpan OperationBudget = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Shared by acl.json and inventory.json so both are written indented and stay readable when
    /// checked by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Built on first access from the embedded catalogs. Lazy with a factory caches an exception
    /// from LoadPayloadSets, so a broken catalog fails every later access the same way rather than
    /// being retried.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<Vc14Baseline, Vc14ForceReplacePayloadSet>> PayloadSets =
        new(LoadPayloadSets);
    /// <summary>
    /// Exact number of entries each catalog must hold; LoadPayloadSets also demands a split of 26
    /// x64 and 25 x86 entries, which adds up to this value.
    /// </summary>
    private const int PayloadCount = 51;

    /// <summary>
    /// SetLastError is set so Marshal.GetLastWin32Error, read right after each failed call in
    /// ApplyReplacement, returns that call's own error code.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);

    /// <summary>
    /// Lets the move overwrite an existing target; on its own the move happens at once.
    /// </summary>
    private const uint MoveFileReplaceExisting = 0x1;
    /// <summary>
    /// Combined with the replace flag, the move is queued to run at the next boot instead of now,
    /// which is how locked DLLs get swapped.
    /// </summary>
    private const uint MoveFileDelayUntilReboot = 0x4;

    /// <summary>
    /// Resolves a baseline to its validated manifest; a baseline that has no catalog entry surfaces
    /// as an IOException carrying the baseline's label rather than as a KeyNotFoundException.
    /// </summary>
    internal static Vc14ForceReplacePayloadSet PayloadSet(Vc14Baseline baseline) =>
        PayloadSets.Value.TryGetValue(baseline, out var payload)
            ? payload
            : throw new IOException(
                $"缺少 {Vc14BaselineInfo.For(baseline).Label} 的强制替换载荷清单。");

    /// <summary>
    /// Shortcut fixed to the VisualStudio2017 manifest; it does not follow a baseline chosen
    /// elsewhere.
    /// </summary>
    internal static IReadOnlyList<Vc14ForceReplacePayload> Payload => PayloadSet(Vc14Baseline.VisualStudio2017).Files;
    /// <summary>
    /// Manifest-only fingerprint for the VisualStudio2017 set; it is the per-entry hash from
    /// LoadPayloadSets, not the host-dependent preview fingerprint.
    /// </summary>
    internal static string PayloadFingerprint => PayloadSet(Vc14Baseline.VisualStudio2017).Fingerprint;
    /// <summary>
    /// Folder that TargetDirectory extends with System32 or SysWOW64.
    /// </summary>
    internal static string WindowsRoot => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// “只读”预览：枚举 14.x DLL 的版本、权限与占用状态；不备份、不替换、不写状态。
    /// </summary>
    public static Vc14ForceReplacePreview Preview(CancellationToken token = default)
    {
        // Uses Vc14FileRepairSource.InstalledRoot as the media root together with the default
        // VisualStudio2017 baseline, while the overload below uses the chosen baseline's own
        // FileRepairRoot.
        return PreviewCore(
            Vc14FileRepairSource.InstalledRoot, WindowsRoot, enforceHostChecks: true, versionReader: null, token,
            inspectAcl: true);
    }

    /// <summary>
    /// Same read-only scan against a chosen baseline; the fingerprint it returns is what RunAsync
    /// must receive for that same baseline.
    /// </summary>
    public static Vc14ForceReplacePreview Preview(
        Vc14Baseline baseline, CancellationToken token = default) =>
        PreviewCore(Vc14BaselineInfo.For(baseline).FileRepairRoot, WindowsRoot,
            enforceHostChecks: true, versionReader: null, token, baseline, inspectAcl: true);

    /// <summary>
    /// 实际执行强制替换。
    /// 唯一修改范围：%SystemRoot%\System32 与 %SystemRoot%\SysWOW64 的差异 DLL。
    /// </summary>
    public static Task<OperationResult> RunAsync(
        string fingerprint,
        IProgress<string>? progress,
        CancellationToken token,
        Vc14Baseline baseline = Vc14Baseline.VisualStudio2017) =>
        Task.Run(() => RuntimeGuardProtection.Exclusive(() =>
        {
            // Linked source: cancelling the caller's token or reaching OperationBudget both cancel
            // operationSpan.Token, and disposing it at the end removes the timer and the link.
            using var operationSpan = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Starts the 15-minute countdown only after the work has reached this point inside
            // Task.Run.
            operationSpan.CancelAfter(OperationBudget);
            // RunCoreAsync is waited on synchronously here so the whole run stays inside the
            // delegate given to RuntimeGuardProtection.Exclusive; the token passed to Task.Run
            // only stops the delegate from starting if it is already cancelled.
            return RunCoreAsync(
                fingerprint,
                progress,
                operationSpan.Token,
                Vc14BaselineInfo.For(baseline).FileRepairRoot,
                WindowsRoot,
                enforceHostChecks: true,
                versionReader: null,
                baseline: baseline,
                inspectAcl: true).GetAwaiter().GetResult();
        }), token);

    /// <summary>
    /// Builds the preview that RunCoreAsync also uses as its own first step. The string blocker
    /// keeps only the first reason found, but every manifest file is still inspected so the result
    /// lists all items even when running is refused. enforceHostChecks, versionReader and
    /// inspectAcl let callers skip the host checks, swap the version source or skip ACL reads.
    /// </summary>
    internal static Vc14ForceReplacePreview PreviewCore(
        string sourceRoot,
        string windowsRoot,
        bool enforceHostChecks,
        Func<string, string?>? versionReader,
        CancellationToken token,
        Vc14Baseline baseline = Vc14Baseline.VisualStudio2017,
        bool inspectAcl = false)
    {
        // Falls back to reading the file's version resource when no reader is injected.
        versionReader ??= ReadVersion;
        // Unsupported baselines stop the preview with an exception instead of producing a blocked
        // preview.
        if (!Vc14BaselineOption.IsSupported(baseline))
            throw new IOException(Vc14BaselineOption.UnsupportedMessage(baseline));
        var payload = PayloadSet(baseline);
        var expectedVersion = payload.ExpectedVersion;
        var baselineInfo = payload.Baseline;
        // An empty string means "can run"; each later check writes only while it is still empty,
        // so the first reason found wins.
        var blocker = "";
        if (enforceHostChecks)
        {
            // Order matters: safe mode, then elevation, then a running installer transaction, then
            // pending results of an earlier runtime operation; only the first that applies is
            // reported.
            if (Vc14InstallerReadiness.IsSafeMode)
                blocker = "强制替换只能在正常模式执行；请先重启回正常模式。";
            else if (!ElevationHelper.IsElevated)
                blocker = "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
            else if (RuntimeInstallationReview.InstallerBusy())
                blocker = "Windows Installer 仍在执行事务，请结束后重试。";
            else
                try
                {
                    // Pending-state inspection runs only after the installer-busy check passed,
                    // and it receives a fresh InstallerBusy reading.
                    var repair = new RuntimeInstallationReview(AppDataPaths.Root, null, null);
                    var state = repair.InspectPending(RuntimeInstallationReview.InstallerBusy(), out var repairDetail);
                    // A non-null state is shown as is; a true repairDetail with no state gets the
                    // generic "check the pending operation" text.
                    if (state != null || repairDetail)
                        blocker = state ?? "上次运行库操作结果待核对，请先核对未完成操作。";
                }
                catch (Exception ex)
                {
                    // If the pending state cannot be read the run is refused, since it cannot be
                    // shown that nothing is pending.
                    blocker = "运行库事务状态无法确认：" + ex.Message;
                }
        }
        try
        {
            // Checks the bundled media for both architectures; a failure only becomes the blocker
            // when no host blocker was set before it.
            VerifyMedia(sourceRoot, baseline);
        }
        catch (Exception ex)
        {
            if (blocker.Length == 0) blocker = "内置官方 " + baselineInfo.Label + " 载荷无法核验：" + ex.Message;
        }

        var items = new List<Vc14ForceReplaceItem>(payload.Files.Count);
        foreach (var expected in payload.Files)
        {
            // Checked per file so a long scan can be stopped between targets.
            token.ThrowIfCancellationRequested();
            var target = TargetPath(windowsRoot, expected.Architecture, expected.File);
            var currentVersion = "";
            // Default outcome; branches below overwrite it with absent, blocked, ok or acl.
            var status = "replace";
            var detail = "";
            var inUse = false;
            var downgrade = false;
            var aclBroken = false;
            var locked = false;
            try
            {
                // A missing DLL is never created by this feature; any absent item later blocks the
                // whole run.
                if (!File.Exists(target))
                {
                    status = "absent";
                    detail = "文件不存在；强制替换不会创建文件，请先用官方安装器补齐。";
                }
                else if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                {
                    status = "blocked";
                    detail = "目标是重解析点/链接，拒绝替换。";
                }
                else
                {
                    // Null from the reader becomes "", which the comparisons below treat as an
                    // unreadable version.
                    currentVersion = versionReader(target) ?? "";
                    if (inspectAcl)
                    {
                        try
                        {
                            var current = Vc14ForceReplaceAcl.Inspect(target);
                            // Two separate flags: aclBroken means ordinary users cannot read the
                            // file, locked means Administrators cannot write it.
                            aclBroken = !current.UsersCanRead;
                            locked = !current.AdminsCanWrite;
                        }
                        catch (Exception ex)
                        {
                            // When the ACL itself cannot be read both flags are set, so the run
                            // will reset permissions and take write access before replacing.
                            aclBroken = true;
                            locked = true;
                            detail = "文件权限无法读取（" + ex.Message + "），执行时先尝试修复权限。";
                        }
                    }
                    // Only major, minor and build are compared; a file at the expected version
                    // with an unreadable ACL becomes "acl" instead of "ok".
                    if (IsExpectedVersion(currentVersion, expectedVersion))
                    {
                        if (aclBroken)
                        {
                            status = "acl";
                            detail = AppendDetail(detail,
                                "内容已是 " + expectedVersion + "，但普通用户无法读取（权限被改坏）；" +
                                "将重置为目录继承权限。");
                        }
                        else
                        {
                            status = "ok";
                            detail = AppendDetail(detail,
                                locked ? "已是 " + expectedVersion + "；管理员只读的属主不影响普通程序加载。" :
                                "已是 " + expectedVersion + "。");
                        }
                    }
                    else if (inspectAcl && aclBroken && currentVersion.Length == 0)
                    {
                        status = "acl";
                        detail = AppendDetail(detail, "权限被改坏导致版本无法读取；将先重置权限再复判是否需要替换。");
                    }
                    else
                    {
                        status = "replace";
                        // An unreadable version is not treated as a match; the file is replaced
                        // and its version checked after the write.
                        if (currentVersion.Length == 0)
                            detail = AppendDetail(detail, "版本无法读取；将尝试替换并复检。");
                        else if (IsNewerThanExpected(currentVersion, expectedVersion))
                        {
                            downgrade = true;
                            detail = AppendDetail(detail, "当前 " + currentVersion + " 较新；强制替换会降级到 " + expectedVersion + "。");
                        }
                        else detail = AppendDetail(detail, "当前 " + currentVersion + "；将替换为 " + expectedVersion + "。");
                        if (aclBroken) detail = AppendDetail(detail, "普通用户无法读取该文件，将一并修复权限。");
                        if (locked) detail = AppendDetail(detail, "管理员组无写权限，替换前将临时接管所有权。");
                    }
                    // Probed for every existing non-link file whatever its status, so the detail
                    // can warn that the swap will wait for a reboot.
                    inUse = IsInUse(target);
                    if (inUse)
                    {
                        detail = AppendDetail(detail, "文件被占用，将安排到下次启动替换。");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while inspecting this one file marks only it as blocked; the loop
                // goes on with the rest.
                status = "blocked";
                detail = "无法检查目标文件：" + ex.Message;
            }

            items.Add(new Vc14ForceReplaceItem(
                expected.Architecture, expected.File, currentVersion, expectedVersion, status, detail,
                inUse, downgrade, aclBroken, locked));
        }

        // Checked once more after the loop so a cancellation during the last file does not yield a
        // preview.
        token.ThrowIfCancellationRequested();
        var missing = items.Count(i => i.Status == "absent");
        var blockedItems = items.Count(i => i.Status == "blocked");
        // Missing files outrank inspection failures, and both yield to any host or media blocker
        // set earlier.
        if (blocker.Length == 0 && missing > 0)
            blocker = $"有 {missing} 个 14.x DLL 不存在，强制替换不会创建文件；请先用官方安装器安装 " +
                      baselineInfo.Label + " 基线。";
        if (blocker.Length == 0 && blockedItems > 0)
            blocker = $"有 {blockedItems} 个 14.x DLL 无法检查或是链接，已停止。";

        // CanRun is true only when no blocker was set. The trailing counts are replace, ok,
        // absent, downgrade, acl, and locked files among the items that will be touched ("replace"
        // or "acl").
        return new Vc14ForceReplacePreview(blocker.Length == 0,
            blocker,
            ComputeFingerprint(items, windowsRoot, payload),
            items,
            expectedVersion,
            items.Count(i => i.Status == "replace"),
            items.Count(i => i.Status == "ok"),
            missing,
            items.Count(i => i.Downgrade),
            items.Count(i => i.Status == "acl"),
            items.Count(i => i.Status is "replace" or "acl" && i.Locked))
        {
            Baseline = baseline
        };
    }

    /// <summary>
    /// Joins detail sentences with a single space, with no leading space when the first text is
    /// empty.
    /// </summary>
    private static string AppendDetail(string current, string addition) =>
        current.Length == 0 ? addition : current + " " + addition;

    /// <summary>
    /// Hashes every fact that changes what RunCoreAsync would do: the normalized Windows root, the
    /// baseline version, the manifest fingerprint and, per item, version, status and the two ACL
    /// flags. If any file changes between preview and run, the recomputed value differs and the run
    /// is refused.
    /// </summary>
    private static string ComputeFingerprint(
        IReadOnlyList<Vc14ForceReplaceItem> items,
        string windowsRoot,
        Vc14ForceReplacePayloadSet set)
    {
        var builder = new StringBuilder();
        // The full path is lowercased so the same root written with different casing gives the
        // same fingerprint.
        builder.Append("root:").Append(
            Path.GetFullPath(windowsRoot).ToLowerInvariant()).Append('\n');
        builder.Append("baseline:").Append(set.Baseline.Version).Append('\n');
        builder.Append("payload:").Append(set.Fingerprint).Append('\n');
        foreach (var item in items)
        {
            // Items appear in manifest order, so the same machine state always gives the same text
            // and the same hash.
            builder.Append(item.Architecture).Append('|')
                .Append(item.File).Append('|')
                .Append(item.CurrentVersion).Append('|')
                .Append(item.Status).Append('|')
                .Append(item.AclBroken ? '1' : '0').Append('|')
                .Append(item.Locked ? '1' : '0').Append('\n');
        }

        // Convert.ToHexString returns uppercase hex; RunCoreAsync compares without regard to case.
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// Runs the whole replacement. It refuses unless a fresh preview can run and matches the given
    /// fingerprint, then backs everything up before any DLL is written and rolls back attempted
    /// files when any item fails. Every path after the backup directory exists returns a result
    /// pointing at it, so the backups stay findable. afterReplacementForTests is called right after
    /// a file is written, before the version check.
    /// </summary>
    internal static async Task<OperationResult> RunCoreAsync(
        string fingerprint,
        IProgress<string>? progress,
        CancellationToken token,
        string sourceRoot,
        string windowsRoot,
        bool enforceHostChecks,
        Func<string, string?>? versionReader,
        Action<string>? afterReplacementForTests = null,
        Vc14Baseline baseline = Vc14Baseline.VisualStudio2017,
        bool inspectAcl = false)
    {
        versionReader ??= ReadVersion;
        // The preview is taken again here rather than trusted from the caller, so host checks and
        // file state are current at the moment of writing.
        var preview = PreviewCore(sourceRoot, windowsRoot, enforceHostChecks, versionReader, token, baseline, inspectAcl);
        if (!preview.CanRun)
            return OperationResult.Fail(preview.Blocker);

        // Example: if a DLL was updated elsewhere after the preview, its CurrentVersion line
        // changes, the hash no longer matches and nothing is modified.
        if (!string.Equals(preview.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            return OperationResult.Fail("14.x DLL 清单已变化，请重新预览确认；本次未修改任何文件。");
        var payloadSet = PayloadSet(baseline);
        var baselineInfo = payloadSet.Baseline;
        var expectedVersion = payloadSet.ExpectedVersion;
        // Replacements come first in the work list, permission-only repairs after; ok items are
        // left out entirely.
        var actionable = preview.Items.Where(item => item.Status == "replace").ToArray();
        var aclRepairs = preview.Items.Where(item => item.Status == "acl").ToArray();
        var work = actionable.Concat(aclRepairs).ToArray();
        // Nothing to do: no backup directory is created and success is returned at once.
        if (work.Length == 0)
        {
            return OperationResult.Ok(
                payloadSet.Files.Count + " 个 14.x DLL 已全部为 " + expectedVersion + "，无需强制替换。");
        }

        token.ThrowIfCancellationRequested();
        // The local timestamp plus eight hex characters of a new GUID keeps two runs in the same
        // second from sharing a backup directory.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var directory = Path.Combine(AppDataPaths.Root, "Vc14ForceReplace",
            stamp + "-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("无法创建备份目录，未修改系统文件：" + ex.Message);
        }

        // 先于任何替换保存原权限快照；读取失败就停止，不在缺少恢复依据时改系统文件。
        var aclSnapshots = new Dictionary<string, Vc14FileAcl>(StringComparer.OrdinalIgnoreCase);
        // Snapshots are taken for every work item before anything is changed, because rollback and
        // FinalizeAcl restore from them.
        if (inspectAcl)
        {
            var unreadable = new List<string>();
            foreach (var item in work)
            {
                token.ThrowIfCancellationRequested();
                var target = TargetPath(windowsRoot, item.Architecture, item.File);
                try
                {
                    aclSnapshots[Key(item.Architecture, item.File)] =
                        Vc14ForceReplaceAcl.Inspect(target);
                }
                catch (Exception ex)
                {
                    unreadable.Add(item.File + "（" + ex.Message + "）");
                }
            }
            // One unreadable ACL is enough to stop the run, which at this point has only created
            // the backup directory.
            if (unreadable.Count > 0)
                return OperationResult.Fail(
                    "无法读取以下文件的 ACL/属主，缺少恢复依据，未修改任何系统文件：" +
                    string.Join("；", unreadable) + "。请先用官方安装器或管理员权限修复这些文件的权限后重试。");
            try
            {
                // acl.json is written before any DLL is touched so the original owners and ACLs
                // stay on disk even if the process ends mid-run.
                WriteAclSnapshot(directory, windowsRoot, aclSnapshots);
            }
            catch (Exception ex)
            {
                return OperationResult.Fail("无法保存原 ACL/属主快照，未修改系统文件：" + ex.Message);
            }
        }

        // ② 先备份当前 14.x DLL 并核对备份字节。
        var backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // beforeSha holds the hash of the live file, afterSha the hash of the copy taken; both are
        // checked equal before being stored, and rollback checks restored bytes against afterSha.
        var beforeSha = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var afterSha = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys of files whose permissions had to be reset just to back them up; only these are
        // restored if the backup stage fails.
        var repairedItems = new List<string>();
        progress?.Report($"正在备份当前 14.x DLL 到 {directory}…");
        try
        {
            token.ThrowIfCancellationRequested();
            foreach (var item in work)
            {
                var current = TargetPath(windowsRoot, item.Architecture, item.File);
                var backup = Path.Combine(directory, item.Architecture, item.File);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                try
                {
                    // Overwrites any earlier copy in this run's directory; the hash check below
                    // proves the copy matches the live file byte for byte.
                    File.Copy(current, backup, true);
                    var beforeHash = HashFile(current);
                    var backupHash = HashFile(backup);
                    if (!beforeHash.Equals(backupHash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("备份字节校验不一致：" + item.File);
                    backups[Key(item.Architecture, item.File)] = backup;
                    beforeSha[Key(item.Architecture, item.File)] = beforeHash;
                    afterSha[Key(item.Architecture, item.File)] = backupHash;
                }
                catch (Exception ex) when (item.Status == "acl")
                {
                    // 权限被改坏导致备份本身失败：先用“目录继承”修复，再备份，保证
                    // 回滚时按修复后的状态恢复；这一步也使用同一份快照保证可逆。
                    progress?.Report($"备份前先修复 {item.Architecture} {item.File} 的权限…");
                    // Recorded before the reset is tried, so the outer catch restores this file's
                    // original ACL even if the retry fails.
                    repairedItems.Add(Key(item.Architecture, item.File));
                    // Resets the file to the folder's inherited permissions so it can be read and
                    // copied.
                    if (!Vc14ForceReplaceAcl.ResetInherited(current, out var repairError))
                    {
                        throw new IOException(
                            "文件权限被改坏且无法备份：" + item.File + "（" + repairError + "；" + ex.Message + "）");
                    }
                    File.Copy(current, backup, true);
                    var beforeHash = HashFile(current);
                    var backupHash = HashFile(backup);
                    if (!beforeHash.Equals(backupHash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("修复权限后备份字节校验不一致：" + item.File);
                    backups[Key(item.Architecture, item.File)] = backup;
                    beforeSha[Key(item.Architecture, item.File)] = beforeHash;
                    afterSha[Key(item.Architecture, item.File)] = backupHash;
                }
            }
        }
        catch (Exception ex)
        {
            // 写任何备份前已经临时重置过权限的文件，若备份失败就恢复其原 ACL/属主。
            var failedRepairs = new List<string>();
            foreach (var key in repairedItems)
            {
                // Files without a usable SDDL snapshot are skipped; restoring them could not be
                // verified.
                if (!inspectAcl || !aclSnapshots.TryGetValue(key, out var original) ||
                    string.IsNullOrEmpty(original.Sddl)) continue;
                // The key is "arch|file", so splitting on '|' gives back the architecture and file
                // name.
                var parts = key.Split('|');
                if (!Vc14ForceReplaceAcl.Restore(
                    TargetPath(windowsRoot, parts[0], parts[1]), original, out var restoreError))
                    failedRepairs.Add(parts[1] + "：" + restoreError);
            }
            // OutcomeUnknown is raised only when a temporary permission reset could not be undone;
            // otherwise the system is back in its state before the run.
            return new OperationResult
            {
                Success = false,
                DiagnosticsDirectory = directory,
                OutcomeUnknown = failedRepairs.Count > 0,
                Message = "备份未完成，未替换任何 DLL 字节：" + ex.Message +
                    (repairedItems.Count == 0 ? "" :
                     "\n备份前临时重置过 " + repairedItems.Count + " 个文件的权限，" +
                     (failedRepairs.Count == 0 ? "已按 acl.json 快照恢复。" :
                      "以下恢复失败，请按 acl.json 人工核对：" + string.Join("；", failedRepairs)))
            };
        }

        progress?.Report("正在导出注册表备份（SharedDLLs / VC Runtimes / Uninstall）…");
        // Registry exports never throw; each key's success is recorded and shown in the summary,
        // and they are stored only as backups.
        var registryExports = ExportRegistryBackups(directory);
        // README and restore.ps1 are written before any replacement so a way back exists even if
        // the process stops midway.
        Vc14ForceReplace.WriteReadme(directory, windowsRoot, preview);
        // First inventory pass with no outcomes, so replace and acl items are listed as "pending"
        // until the final write overwrites the file.
        Vc14ForceReplace.WriteInventory(directory, preview, windowsRoot, backups, beforeSha, afterSha, aclSnapshots, registryExports,
            Array.Empty<Vc14ForceReplaceOutcome>());
        var outcomes = new List<Vc14ForceReplaceOutcome>();
        var extractedItems = new List<Vc14ForceReplaceItem>();
        // Unpacked payload goes to a per-run folder in the user temp directory, removed in the
        // finally block below.
        var temp = Path.Combine(Path.GetTempPath(), "RaldeTix-Vc14ForceReplace-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress?.Report($"正在核验并解包内置官方 {baselineInfo.Label} {expectedVersion} 载荷…");
            var extracted = ExtractPayload(sourceRoot, temp, token, baseline);
            token.ThrowIfCancellationRequested();
            // Staging sits under the Windows Temp folder rather than the user temp folder, because
            // files moved at reboot must still exist then; the README warns not to clean system
            // Temp before restarting.
            var replaceStaging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Temp", "RaldeTix-Vc14ForceReplace-" + stamp + "-" + Guid.NewGuid().ToString("N")[..8]);
            var done = 0;
            foreach (var item in work)
            {
                token.ThrowIfCancellationRequested();
                // One-based counter used only for the "(n/total)" progress text.
                done++;
                var target = TargetPath(windowsRoot, item.Architecture, item.File);
                try
                {
                    // Added before the attempt so that an item that throws halfway is still part
                    // of the rollback below.
                    extractedItems.Add(item);
                    // The indexer throws for a missing key; the catch below records that item as
                    // failed and moves on to the next.
                    var source = extracted[Key(item.Architecture, item.File)];
                    outcomes.Add(ExecuteItem(
                        item, source, target, replaceStaging, aclSnapshots, inspectAcl,
                        versionReader, expectedVersion, progress, done, work.Length,
                        afterReplacementForTests, token));
                }
                catch (Exception ex)
                {
                    // A failure of one item does not stop the loop; rollback is decided after all
                    // items have been attempted.
                    outcomes.Add(new Vc14ForceReplaceOutcome(
                        item.Architecture, item.File, "failed", ex.Message));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as a pseudo-outcome with "-" for architecture and file, so
            // it never matches a real item during rollback.
            outcomes.Add(new Vc14ForceReplaceOutcome(
                "-", "-", "cancelled", "操作已取消；备份目录保留，可手动恢复。"));
        }
        catch (Exception ex)
        {
            // 载荷准备在逐项替换外部（解包/校验）。必须计入 outcomes，否则摘要会把
            // 整批误报成「逐项都成功」，且最终 inventory 写入会被当成已完成。
            outcomes.Add(new Vc14ForceReplaceOutcome(
                "-", "-", "failed", "载荷准备失败，替换未开始：" + ex.Message));
        }
        finally
        {
            // Removes only the unpacked temp copies; staging files and backups stay in place.
            TryDeleteDirectory(temp);
        }

        // An ACL result that cannot be confirmed counts as a failure, which both triggers rollback
        // and is listed under the failures.
        var failed = outcomes.Where(o => o.Outcome is "failed" or "acl-unknown").ToArray();
        var unknownAcl = outcomes.Count(o => o.Outcome == "acl-unknown");
        var cancelled = outcomes.Any(o => o.Outcome == "cancelled");
        var scheduled = outcomes.Count(o => o.Outcome == "scheduled");
        // "renamed" means the staged-rename path succeeded; both forms count as replaced now,
        // while "scheduled" waits for a reboot.
        var replaced = outcomes.Count(o => o.Outcome is "replaced" or "renamed");
        var aclRepairedCount = outcomes.Count(o => o.Outcome == "acl-repaired");
        var autoRestore = "";
        var autoRestoreFailed = false;
        var autoRestored = false;
        // Rollback runs only when something failed and at least one item was attempted; a
        // cancellation alone does not roll back.
        if (failed.Length > 0 && extractedItems.Count > 0)
        {
            var restoreErrors = new List<string>();
            foreach (var item in extractedItems)
            {
                var outcome = outcomes.FirstOrDefault(
                    o => o.Architecture == item.Architecture && o.File == item.File);
                // A scheduled item's live file has not changed yet, and copying over it now would
                // not cancel the queued reboot move.
                if (outcome?.Outcome == "scheduled") continue; // 重启前文件尚未真正替换
                var key = Key(item.Architecture, item.File);
                var target = TargetPath(windowsRoot, item.Architecture, item.File);
                try
                {
                    var restored = false;
                    // Items with no backup entry skip the byte copy, and with inspectAcl set only
                    // their permissions are restored.
                    if (backups.TryGetValue(key, out var backup))
                    {
                        // Write access is taken first where replacement left the file non-writable
                        // for Administrators, so the copy back can succeed.
                        if (inspectAcl && !Vc14ForceReplaceAcl.CanWrite(target))
                            Vc14ForceReplaceAcl.EnsureWritable(target, out _, out _);
                        File.Copy(backup, target, true);
                        // Compared with the backup's hash, which matched the original bytes when
                        // the backup was taken.
                        if (!HashMatches(target, afterSha[key]))
                            throw new IOException("恢复后字节校验不一致。");
                    }
                    if (inspectAcl)
                    {
                        // ACL 与字节一样可逆：恢复原 SDDL/属主，避免失败回滚改变权限。
                        if (!aclSnapshots.TryGetValue(key, out var original) ||
                            string.IsNullOrEmpty(original.Sddl))
                            throw new IOException("缺少原 ACL/属主快照，无法确认权限恢复；请按 acl.json/README 人工核对。");
                        if (!Vc14ForceReplaceAcl.Restore(target, original, out var aclError))
                            throw new IOException("恢复原 ACL/属主失败：" + aclError);
                        restored = true;
                    }
                    // The item's earlier outcome is replaced with restored or restore-failed; the
                    // failed array above was computed before this, so the summary still lists the
                    // original failures.
                    outcomes.RemoveAll(o => o.Architecture == item.Architecture && o.File == item.File);
                    outcomes.Add(new Vc14ForceReplaceOutcome(item.Architecture, item.File,
                        "restored", "本次尝试已按备份恢复字节" + (restored ? "与权限/属主" : "") + "并核验。"));
                }
                catch (Exception ex)
                {
                    restoreErrors.Add(item.File + "：" + ex.Message);
                    outcomes.RemoveAll(o => o.Architecture == item.Architecture && o.File == item.File);
                    outcomes.Add(new Vc14ForceReplaceOutcome(item.Architecture, item.File,
                        "restore-failed", ex.Message));
                }
            }

            autoRestoreFailed = restoreErrors.Count > 0;
            // Only true when every attempted file was restored; it decides whether a failed run is
            // reported as partial.
            autoRestored = !autoRestoreFailed;
            autoRestore = restoreErrors.Count == 0
                ? "已用本目录备份自动回滚本次已写入且未排程重启的文件（含权限）。"
                : "部分文件自动回滚失败：" + string.Join("；", restoreErrors);
        }
        var finalManifestSaveFailed = false;
        try
        {
            // Final inventory with real outcomes; if it cannot be saved the run is reported as not
            // successful and the outcome as unknown.
            Vc14ForceReplace.WriteInventory(directory, preview, windowsRoot, backups, beforeSha, afterSha, aclSnapshots, registryExports, outcomes);
        }
        catch (Exception ex)
        {
            finalManifestSaveFailed = true;
            Log.Error("强制替换：最终 inventory.json 写入失败，保留待核对", ex);
        }
        // Any queued reboot move makes the result ask for a restart, even if everything else
        // succeeded.
        var requiresReboot = scheduled > 0;
        var message = new StringBuilder();
        message.Append($"强制替换 {baselineInfo.Label}：已替换 ").Append(replaced).Append(" 个");
        if (aclRepairedCount > 0) message.Append("，仅修复权限 ").Append(aclRepairedCount).Append(" 个");
        if (scheduled > 0) message.Append("，安排重启后替换 ").Append(scheduled).Append(" 个");
        // SkipCount is taken from the preview and counts files that were already at the expected
        // version.
        message.Append("，失败 ").Append(failed.Length).Append(" 个，跳过 ")
               .Append(preview.SkipCount).Append(" 个（已是 " + expectedVersion + "）。");
        message.Append("\n备份目录（inventory.json、acl.json、restore.ps1）：").Append(directory);
        if (registryExports.Count > 0)
            message.Append("\n注册表备份：").Append(registryExports.Count(r => r.Ok)).Append('/').Append(registryExports.Count).Append(" 个导出成功（registry 子目录，只读备份）。");
        foreach (var failure in failed)
            message.Append("\n失败：").Append(failure.Architecture).Append(' ')
                .Append(failure.File).Append(" · ").Append(failure.Detail);
        if (cancelled)
            message.Append("\n操作已取消；已替换的文件保留在备份目录，可用 restore.ps1 恢复。");
        if (autoRestore.Length > 0)
            message.Append('\n').Append(autoRestore);
        if (finalManifestSaveFailed)
            message.Append("\n最终恢复清单保存失败，备份保留，请人工核对后再继续。");
        if (requiresReboot)
            message.Append("\n有文件被占用，已登记到下次启动替换；请重启后再运行“强制替换 14.x”预览确认。重启前不要清理系统 Temp。")
                .Append("\n重启后换入的文件使用安全默认权限；如需严格核对原 ACL/属主，请重启后再次预览。");
        message.Append("\n安装登记（MSI/ARP）不会改变；如需登记一致，请回正常模式执行“仅修复 C++ 14.x”。");
        // Success requires no failed or unconfirmed item, no cancellation and a saved final
        // inventory; a success with queued reboot moves is marked partial.
        return failed.Length == 0 && !cancelled && !finalManifestSaveFailed && unknownAcl == 0
            ? new OperationResult
            {
                Success = true,
                IsPartial = requiresReboot,
                RequiresReboot = requiresReboot,
                DiagnosticsDirectory = directory,
                Message = message.ToString()
            }
            : new OperationResult
            {
                Success = false,
                IsPartial = !autoRestored &&
                            (extractedItems.Count > 0 || replaced + aclRepairedCount + scheduled > 0),
                RequiresReboot = requiresReboot,
                OutcomeUnknown = autoRestoreFailed || finalManifestSaveFailed || unknownAcl > 0,
                DiagnosticsDirectory = directory,
                Message = message.ToString()
            };
    }

    /// <summary>
    /// Processes one work item and returns its outcome: acl-repaired, replaced, renamed, scheduled
    /// or acl-unknown. Failures throw and are turned into "failed" by the caller. "acl" items are
    /// first repaired in place and return early if their content then matches; otherwise, like
    /// "replace" items, they get write access, the new bytes, a version check on disk and ACL
    /// finalizing against the snapshot.
    /// </summary>
    private static Vc14ForceReplaceOutcome ExecuteItem(
        Vc14ForceReplaceItem item,
        string source,
        string target,
        string stagingRoot,
        IReadOnlyDictionary<string, Vc14FileAcl> aclSnapshots,
        bool inspectAcl,
        Func<string, string?> versionReader,
        string expectedVersion,
        IProgress<string>? progress,
        int index,
        int total,
        Action<string>? afterReplacementForTests,
        CancellationToken token)
    {
        var key = Key(item.Architecture, item.File);
        // Without a snapshot the Unknown placeholder is used; its empty SDDL sends FinalizeAcl and
        // the scheduled branch down their "no snapshot" paths.
        if (!aclSnapshots.TryGetValue(key, out var original)) original = Vc14FileAcl.Unknown;
        var notes = new StringBuilder();
        if (item.Status == "acl")
        {
            progress?.Report($"正在修复 {item.Architecture} {item.File} 的权限…");
            // Write access is taken only when it is missing, so ResetInherited can change the
            // file's security.
            if (!Vc14ForceReplaceAcl.CanWrite(target))
                Vc14ForceReplaceAcl.EnsureWritable(target, out _, out _);
            if (!Vc14ForceReplaceAcl.ResetInherited(target, out var aclError))
                throw new IOException("重置文件权限失败：" + aclError);
            // Read access for ordinary users is checked after the reset; if it is still missing
            // the item fails instead of being reported as repaired.
            if (!Vc14ForceReplaceAcl.InspectOrUnknown(target).UsersCanRead)
                throw new IOException("权限修复后普通用户仍无法读取该文件。");
            // The reset can change owner and group, so the originals from the snapshot are put
            // back when they were captured.
            if (original.OwnerSid.Length > 0 || original.GroupSid.Length > 0)
            {
                if (!Vc14ForceReplaceAcl.RestoreIdentity(target,
                    original.OwnerSid, original.GroupSid, out var idError))
                    return new Vc14ForceReplaceOutcome(item.Architecture, item.File, "acl-unknown",
                        "权限已重置，但原属主/组恢复失败：" + idError);
            }
            // The version is read again now that the file is readable; an "acl" item whose version
            // was unreadable in the preview is decided here.
            var afterVersion = versionReader(target) ?? "";
            if (IsExpectedVersion(afterVersion, expectedVersion))
                return new Vc14ForceReplaceOutcome(item.Architecture, item.File,
                    "acl-repaired", "内容已是 " + expectedVersion + "，仅重置了被改坏的权限。" +
                    (aclError.Length > 0 ? " " + aclError : "") + notes);
            notes.Append("权限修复后版本为 ").Append(afterVersion.Length == 0 ? "无法读取" : afterVersion)
                 .Append("，继续替换。");
        }
        // Also runs for "acl" items whose content turned out wrong after the repair, since those
        // go on to replacement.
        if (inspectAcl && (item.Locked || item.AclBroken || item.Status == "acl"))
        {
            // 属主 TrustedInstaller 且管理员无写权限：普通覆盖会失败（ERROR_ACCESS_DENIED）。
            // 临时接管所有权 + 授予 Administrators 写权限，替换成功后从快照恢复。
            progress?.Report($"正在准备 {item.Architecture} {item.File} 的写权限…");
            // A failure here does not stop the item: ApplyReplacement still tries the rename and
            // reboot-time paths, which may not need write access on the target.
            if (Vc14ForceReplaceAcl.EnsureWritable(target, out var tookOwnership, out var prepError))
            {
                if (tookOwnership) notes.Append("已临时接管所有权并取得写权限。");
                else if (prepError.Length > 0) notes.Append(prepError).Append('。');
            }
            else
            {
                notes.Append("无法提前取得写权限，将尝试改名/重启后替换（")
                     .Append(prepError).Append("）。");
            }
        }

        token.ThrowIfCancellationRequested();
        progress?.Report($"正在替换 {item.Architecture} {item.File}（{index}/{total}）…");
        // Checked after write access has been prepared; a null source throws and is recorded as a
        // failed item.
        if (source == null)
            throw new IOException("缺少载荷文件：" + item.File);
        // The file is checked again right before writing, since it may have been deleted or turned
        // into a link after the preview.
        if (!File.Exists(target))
            throw new IOException("目标文件在替换前消失，已停止替换该文件。");
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("目标文件在替换前变成重解析点/链接，已停止替换该文件。");
        var mode = ApplyReplacement(source, target, stagingRoot, item.Architecture, item.File, inspectAcl);
        // The test hook runs before the version check so tests can change the file and exercise
        // the version-mismatch failure.
        if (mode is "replaced" or "renamed" && afterReplacementForTests != null)
            afterReplacementForTests(target);
        if (mode is "replaced" or "renamed")
        {
            // Reads the written file's version from disk; a mismatch throws, so the item counts as
            // failed and is rolled back.
            var after = ReadVersion(target) ?? "";
            if (!IsExpectedVersion(after, expectedVersion))
                throw new IOException("写入后版本为 " + (after.Length == 0 ? "无法读取" : after) +
                                      "，不是 " + expectedVersion + "。");
            if (inspectAcl)
            {
                // Only for immediate writes; a false result keeps the new bytes but marks the item
                // acl-unknown, which counts as a failure.
                var finalized = FinalizeAcl(target, original, item, out var detail);
                if (detail.Length > 0) notes.Append(detail);
                if (!finalized)
                    return new Vc14ForceReplaceOutcome(item.Architecture, item.File, "acl-unknown",
                        "字节已替换为 " + expectedVersion + "，但权限/属主恢复结果无法确认：" + detail);
            }
            return new Vc14ForceReplaceOutcome(item.Architecture, item.File, mode, notes.ToString());
        }

        // Reached only for "scheduled", the one remaining result of ApplyReplacement.
        notes.Append("文件被占用，已登记到下次启动替换。重启后请重新预览核对权限。");
        // Skipped when no original SDDL was captured, since there would be nothing to compare
        // against or restore.
        if (inspectAcl && original.Sddl.Length > 0)
        {
            // 排程重启替换时不能由本进程再写目标；确认尚未发生字节替换后，恢复我们
            // 为取得写权限而临时加上的所有权/ACL，避免把锁定文件留在宽权限状态。
            var current = Vc14ForceReplaceAcl.InspectOrUnknown(target);
            // Any difference in the read/write flags, DACL protection, or a captured owner or
            // group means the temporary ownership and ACL changes are still in place.
            var changed = current.UsersCanRead != original.UsersCanRead ||
                          current.AdminsCanWrite != original.AdminsCanWrite ||
                          current.DaclProtected != original.DaclProtected ||
                          (original.OwnerSid.Length > 0 && !current.OwnerSid.Equals(original.OwnerSid, StringComparison.OrdinalIgnoreCase)) ||
                          (original.GroupSid.Length > 0 && !current.GroupSid.Equals(original.GroupSid, StringComparison.OrdinalIgnoreCase));
            if (changed && !Vc14ForceReplaceAcl.Restore(target, original, out var restoreError))
            {
                return new Vc14ForceReplaceOutcome(item.Architecture, item.File, "acl-unknown",
                    "已登记重启后替换，但临时取得的所有权/ACL 无法恢复：" + restoreError);
            }
            if (changed) notes.Append("已恢复临时接管的 ACL/属主。");
        }
        return new Vc14ForceReplaceOutcome(item.Architecture, item.File, "scheduled", notes.ToString());
    }

    /// <summary>
    /// Settles a freshly written file's permissions and returns true only when the final state is
    /// acceptable; detail explains which branch applied. Broken-ACL files are reset to inherited
    /// permissions, files without a snapshot need only be readable, and all others must match or be
    /// restored to the snapshot, with a last fallback to inherited permissions.
    /// </summary>
    private static bool FinalizeAcl(
        string target, Vc14FileAcl original, Vc14ForceReplaceItem item, out string detail)
    {
        detail = "";
        // Files that ordinary users could not read are not restored to that state; they get the
        // folder's inherited permissions and keep their original owner and group.
        if (item.AclBroken)
        {
            // 普通用户原本无法读取：恢复“可继承”的目录默认权限，而不是抽象还原。
            if (!Vc14ForceReplaceAcl.ResetInherited(target, out var error))
            {
                detail = "重置继承权限失败：" + error;
                return false;
            }
            // A reset that still leaves the file unreadable for users counts as failed.
            if (!Vc14ForceReplaceAcl.InspectOrUnknown(target).UsersCanRead)
            {
                detail = "重置权限后普通用户仍无法读取。";
                return false;
            }
            if (original.OwnerSid.Length > 0 || original.GroupSid.Length > 0)
            {
                if (!Vc14ForceReplaceAcl.RestoreIdentity(target,
                    original.OwnerSid, original.GroupSid, out var idError))
                {
                    detail = "权限已重置，但原属主/组恢复失败：" + idError;
                    return false;
                }
            }
            detail = "已重置被改坏的权限。";
            return true;
        }

        // The comparison below uses the same summary fields as the snapshot: the two access flags,
        // DACL protection, owner and group.
        var current = Vc14ForceReplaceAcl.InspectOrUnknown(target);
        // No snapshot: a readable file is accepted as is, otherwise permissions are reset and
        // readability decides the result.
        if (original.Sddl.Length == 0)
        {
            if (current.UsersCanRead) { detail = "未取得原 ACL 快照，写入后普通用户可读。"; return true; }
            if (!Vc14ForceReplaceAcl.ResetInherited(target, out var error))
            {
                detail = "未取得原 ACL 快照且重置权限失败：" + error;
                return false;
            }
            detail = "未取得原 ACL 快照，已重置为继承权限。";
            return Vc14ForceReplaceAcl.InspectOrUnknown(target).UsersCanRead;
        }
        // Owner and group count only when the snapshot recorded them, so an empty SID never makes
        // the states differ.
        var same = current.UsersCanRead == original.UsersCanRead
            && current.AdminsCanWrite == original.AdminsCanWrite
            && current.DaclProtected == original.DaclProtected
            && (original.OwnerSid.Length == 0 ||
                current.OwnerSid.Equals(original.OwnerSid, StringComparison.OrdinalIgnoreCase))
            && (original.GroupSid.Length == 0 ||
                current.GroupSid.Equals(original.GroupSid, StringComparison.OrdinalIgnoreCase));
        // Nothing to restore when the state already matches, for example when the plain copy kept
        // the target's security descriptor.
        if (same) return true;
        // Writes back the snapshot's full security descriptor, including any ownership taken over
        // for the write.
        if (Vc14ForceReplaceAcl.Restore(target, original, out var restoreError))
        {
            detail = "已恢复原属主与 ACL。";
            return true;
        }

        // 部分 ACE 可能不适用于当前进程，完整恢复未必可行。至少把不可读/目录决策收敛回
        // 继承权限；没有原生 SDDL 则不能证明已等价恢复。
        if (!Vc14ForceReplaceAcl.InspectOrUnknown(target).UsersCanRead &&
            Vc14ForceReplaceAcl.ResetInherited(target, out var resetError))
        {
            detail = "恢复原 ACL 失败，已改为目录继承权限：" + restoreError;
            return Vc14ForceReplaceAcl.InspectOrUnknown(target).UsersCanRead;
        }
        detail = restoreError;
        return false;
    }

    /// <summary>
    /// 先尝试直接 File.Copy 覆盖；失败则复制到暂存目录，为暂存文件准备访问控制后
    /// 用 MoveFileEx(REPLACE_EXISTING) 改名，仍失败再登记到下次启动替换。
    /// safeStagingAcl 为真时暂存文件写入安全 ACL，否则沿用目标文件的访问规则。
    /// 无法为暂存文件准备访问控制时清理暂存并报错，既不替换也不登记重启。
    /// </summary>
    private static string ApplyReplacement(
        string source,
        string target,
        string stagingRoot,
        string architecture,
        string file,
        bool safeStagingAcl)
    {
        try
        {
            // Works when the target is writable and not in use; access-denied and sharing errors
            // fall through to the staged path, any other exception reaches the caller.
            File.Copy(source, target, overwrite: true);
            return "replaced";
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }

        var staged = Path.Combine(stagingRoot, architecture, file);
        // The staging root is created with the protected SYSTEM/Administrators-only DACL only when
        // it does not exist yet; later items reuse the existing folder.
        if (!Directory.Exists(stagingRoot)) new DirectoryInfo(stagingRoot).Create(StagingRootSecurity());
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        // The staged copy is made from the unpacked payload, whose size and hash ExtractPayload
        // already checked.
        File.Copy(source, staged, overwrite: true);
        try
        {
            // A staged file renamed into place keeps its own security descriptor, so it must have
            // the intended ACL before the move.
            if (safeStagingAcl)
            {
                if (!Vc14ForceReplaceAcl.ApplySafeAcl(staged, out var aclError))
                {
                    throw new IOException("无法为暂存文件写入安全 ACL：" + aclError);
                }
            }
            else
            {
                // 暂存文件沿用目标文件的访问规则。
                var security = new FileInfo(target).GetAccessControl(AccessControlSections.Access);
                new FileInfo(staged).SetAccessControl(security);
            }
        }
        catch (Exception ex)
        {
            // 不能确认暂存文件具有预期权限时，既不做替换也不登记重启；否则
            // 重启后的新 DLL 可能按暂存目录继承到错误 ACL，造成系统不可恢复。
            try { File.Delete(staged); } catch { }
            throw new IOException("无法为暂存文件准备访问控制，已拒绝替换以免留下错误 ACL：" + ex.Message);
        }

        // An immediate replacing rename; it can succeed where the direct copy failed, for example
        // when the target is locked for writing.
        if (MoveFileEx(staged, target, MoveFileReplaceExisting))
        {
            // 已换入，暂存副本理应被消耗；清掉以免误读为有挂起的替换。
            try { File.Delete(staged); } catch { }
            return "renamed";
        }
        // Read right after the failed call, before any further API call can overwrite the
        // last-error value.
        var cannotReplace = Marshal.GetLastWin32Error();
        // Queues the move for the next boot; the staged file has to remain in Windows Temp until
        // then.
        if (MoveFileEx(staged, target, MoveFileReplaceExisting | MoveFileDelayUntilReboot))
            return "scheduled";

        var cannotSchedule = Marshal.GetLastWin32Error();
        // Both error codes are included so the failure of the immediate move and of the queued
        // move can be told apart.
        throw new IOException(
            "CopyFile/改名/重启排程均失败（" + cannotReplace + "/" + cannotSchedule + "）。");
    }

    /// <summary>
    /// Security for the staging root: the protected DACL drops inherited entries, and full control
    /// for SYSTEM and Administrators is inherited by the arch subfolders and staged files.
    /// </summary>
    private static DirectorySecurity StagingRootSecurity()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Reads one embedded catalog per known baseline and rejects any catalog whose shape is wrong.
    /// Each set gets its own fingerprint built from sorted entries, so reordering the JSON does not
    /// change it, while any change in name, size or hash does.
    /// </summary>
    private static IReadOnlyDictionary<Vc14Baseline, Vc14ForceReplacePayloadSet> LoadPayloadSets()
    {
        var resources = new Dictionary<Vc14Baseline, string>
        {
            [Vc14Baseline.VisualStudio2015] = "Vc14ForceReplace.catalog.json",
            [Vc14Baseline.VisualStudio2017] = "Vc14ForceReplace14.44.catalog.json",
            [Vc14Baseline.VisualStudio2019_14_51] = "Vc14ForceReplace14.51.catalog.json",
            [Vc14Baseline.VisualStudio2019_14_52] = "Vc14ForceReplace14.52.catalog.json"
        };
        var catalog = new Dictionary<Vc14Baseline, Vc14ForceReplacePayloadSet>();
        foreach (var (baseline, resource) in resources)
        {
            var info = Vc14BaselineInfo.For(baseline);
            // A missing resource or a JSON document that deserializes to null raises an
            // IOException naming the baseline.
            using var stream = typeof(Vc14ForceReplace).Assembly.GetManifestResourceStream(resource)
                ?? throw new IOException("缺少 " + info.Label + " 强制替换载荷清单（" + resource + "）。");
            var loaded = JsonSerializer.Deserialize<Vc14ForceReplacePayload[]>(stream)
                ?? throw new IOException(info.Label + " 强制替换载荷清单无效。");
            // Each entry needs x64 or x86, a bare file name with no path separators, a positive
            // size and a 64-character SHA-256 hex string.
            if (loaded.Length != PayloadCount ||
                loaded.Count(f => f.Architecture == "x64") != 26 ||
                loaded.Count(f => f.Architecture == "x86") != 25 ||
                loaded.Any(f =>
                    f.Architecture is not ("x64" or "x86") ||
                    string.IsNullOrWhiteSpace(f.File) ||
                    f.File.Contains('\\') || f.File.Contains('/') ||
                    f.Bytes <= 0 || f.Sha256.Length != 64))
                throw new IOException($"{info.Label} 强制替换载荷清单范围无效。");
            // Duplicates are detected case-insensitively, since Windows file names ignore case.
            if (loaded.Select(f => Key(f.Architecture, f.File))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != loaded.Length)
            {
                throw new IOException($"{info.Label} 强制替换载荷清单存在重复项。");
            }
            // Each line is "arch|file|bytes|sha256", joined with newlines after sorting by
            // architecture, then file name ignoring case.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join("\n", loaded
                    .OrderBy(p => p.Architecture, StringComparer.Ordinal)
                    .ThenBy(p => p.File, StringComparer.OrdinalIgnoreCase)
                    .Select(p => $"{p.Architecture}|{p.File}|{p.Bytes}|{p.Sha256}")))));
            catalog[baseline] = new Vc14ForceReplacePayloadSet(info, loaded, fingerprint);
        }
        return catalog;
    }

    /// <summary>
    /// Delegates checking of the bundled media to Vc14FileRepairSource once per architecture; any
    /// exception propagates.
    /// </summary>
    private static void VerifyMedia(string sourceRoot, Vc14Baseline baseline)
    {
        Vc14FileRepairSource.Verify(sourceRoot, "x64", baseline);
        Vc14FileRepairSource.Verify(sourceRoot, "x86", baseline);
    }

    /// <summary>
    /// 只解包并校验强制替换清单涉及的 DLL。
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ExtractPayload(
        string sourceRoot,
        string destination,
        CancellationToken token,
        Vc14Baseline baseline = Vc14Baseline.VisualStudio2017)
    {
        // The media is verified again here, separately from the preview, right before the CABs are
        // opened.
        VerifyMedia(sourceRoot, baseline);
        var payload = PayloadSet(baseline);
        var expected = payload.Files.ToDictionary(
            p => Key(p.Architecture, p.File), StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var architecture in new[] { "x64", "x86" })
        {
            foreach (var package in Vc14FileRepairSource.PackagesFor(baseline)
                         .Where(p => p.Architecture == architecture))
            {
                token.ThrowIfCancellationRequested();
                // Single throws when a package lists no .cab file or more than one.
                var cab = package.Files.Single(file => file.Path.EndsWith(
                    ".cab", StringComparison.OrdinalIgnoreCase));
                var cabinet = RuntimeRepair.OfficialCppCatalog.Resolve(
                    sourceRoot, cab.Path);
                // Each package gets its own folder, so files with the same name from different
                // packages cannot overwrite each other before the duplicate check.
                var destinationDir = Path.Combine(destination, architecture, package.Role);
                Directory.CreateDirectory(destinationDir);
                RunExpand(cabinet, destinationDir);
                foreach (var path in Directory.EnumerateFiles(destinationDir))
                {
                    var extractedName = Path.GetFileName(path);
                    // Example: a file named foo.dll_amd64 found while unpacking an x86 package
                    // yields architecture x64, does not match, and aborts the unpack.
                    if (!TryParsePayloadName(extractedName, out var name, out var arch) ||
                        arch != architecture)
                        throw new IOException("内置载荷解包出现未预期文件：" + extractedName);
                    var key = Key(architecture, name);
                    if (!expected.TryGetValue(key, out var expectedPayload))
                        throw new IOException("内置载荷包含清单外文件：" + extractedName);
                    if (new FileInfo(path).Length != expectedPayload.Bytes ||
                        !HashMatches(path, expectedPayload.Sha256))
                        throw new IOException("内置载荷校验失败：" + key);
                    // The same DLL turning up in two packages is treated as an error rather than
                    // one silently winning.
                    if (!result.TryAdd(key, path))
                        throw new IOException("内置载荷出现重复文件：" + key);
                }
            }
        }

        token.ThrowIfCancellationRequested();
        // Catches manifest entries that no package supplied; with 51 entries, 50 extracted files
        // fail here.
        if (result.Count != payload.Files.Count)
            throw new IOException(
                $@"内置载荷数量不符：{result.Count}/{payload.Files.Count}。");
        return result;
    }

    /// <summary>
    /// 将 *.dll_&lt;amd64|x86&gt; 解释为 dll + 清单架构（amd64→x64）。
    /// </summary>
    private static bool TryParsePayloadName(string fileName, out string dll, out string architecture)
    {
        // Outputs are set to empty first so they are always assigned, also on the false path.
        dll = "";
        architecture = "";
        // The last occurrence is used so a name that contains ".dll_" more than once still splits
        // at the final suffix.
        var i = fileName.LastIndexOf(".dll_", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return false;
        // Example: "foo.dll_amd64" has ".dll_" at index 3, so dll = "foo.dll" and suffix =
        // "amd64", which maps to x64. Any suffix other than amd64 or x86 returns false.
        dll = fileName[..(i + 4)];
        var suffix = fileName[(i + 5)..];
        architecture = suffix.Equals("amd64", StringComparison.OrdinalIgnoreCase) ? "x64" :
            suffix.Equals("x86", StringComparison.OrdinalIgnoreCase) ? "x86" : "";
        return architecture.Length > 0;
    }

    private static void RunExpand(string cabinet, string destination)
    {
        // The System directory copy of expand.exe is preferred; only when it is missing is the
        // bare name resolved through the search path.
        var expand = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "expand.exe");
        // ArgumentList passes each argument separately, so paths containing spaces need no manual
        // quoting.
        using var process = Process.Start(new ProcessStartInfo(
            File.Exists(expand) ? expand : "expand.exe")
        {
            ArgumentList = { "-F:*", cabinet, destination },
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        }) ?? throw new IOException("无法启动 expand.exe。");
        // Both pipes are drained in the background while waiting, so a full output buffer cannot
        // block the child process until the timeout.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // Waits up to two minutes; on timeout the process tree is killed and the unpack fails.
        if (!process.WaitForExit(120_000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new IOException("内置 CAB 解包超时。");
        }
        // The stdout result is waited for but not used; only stderr is quoted in the error
        // message.
        _ = stdout.Result;
        if (process.ExitCode != 0)
            throw new IOException("内置 CAB 解包失败：" + stderr.Result.Trim());
    }

    /// <summary>
    /// Streams the file through SHA-256 and compares ignoring case, so manifests may store the hash
    /// in lowercase or uppercase.
    /// </summary>
    private static bool HashMatches(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns uppercase hex; callers compare these values ignoring case.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// 写入机器上实际 ACL/属主快照（SDDL）及人类可读摘要。恢复机制需要据此把原值
    /// 还原，所以必须保存原生可解析的 SDDL；不能仅靠猜测。
    /// </summary>
    private static void WriteAclSnapshot(
        string directory,
        string windowsRoot,
        IReadOnlyDictionary<string, Vc14FileAcl> snapshots)
    {
        // Rebuilds architecture and file from each "arch|file" key, and adds readable owner and
        // group names next to the raw SIDs and SDDL.
        var entries = snapshots.Select(pair =>
        {
            var parts = pair.Key.Split('|');
            var item = pair.Value;
            return new
            {
                Architecture = parts[0],
                File = parts[1],
                Path = TargetPath(windowsRoot, parts[0], parts[1]),
                OwnerSid = item.OwnerSid,
                OwnerName = Vc14ForceReplaceAcl.DescribeOwnerSid(item.OwnerSid),
                GroupSid = item.GroupSid,
                GroupName = Vc14ForceReplaceAcl.DescribeOwnerSid(item.GroupSid),
                DaclProtected = item.DaclProtected,
                UsersCanRead = item.UsersCanRead,
                AdminsCanWrite = item.AdminsCanWrite,
                Sddl = item.Sddl
            };
        }).ToArray();
        var manifest = new
        {
            Product = "RaldeTix",
            Kind = "vc14-force-replace-acl",
            CapturedAt = DateTimeOffset.UtcNow,
            WindowsRoot = windowsRoot,
            Entries = entries
        };
        // Written as UTF-8 without a BOM, like inventory.json.
        File.WriteAllText(Path.Combine(directory, "acl.json"),
            JsonSerializer.Serialize(manifest, JsonOptions),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Runs reg export once per RegistryBackups entry and always returns one result per entry,
    /// success or failure; it never throws, so a failed export cannot stop the run.
    /// </summary>
    private static IReadOnlyList<Vc14ForceReplaceRegistryExport> ExportRegistryBackups(string directory)
    {
        var results = new List<Vc14ForceReplaceRegistryExport>(RegistryBackups.Length);
        var destination = Path.Combine(directory, "registry");
        try
        {
            Directory.CreateDirectory(destination);
        }
        catch (Exception ex)
        {
            // Without the registry folder every export is reported as failed with the same reason.
            return RegistryBackups.Select(r => new Vc14ForceReplaceRegistryExport(
                r.FileName, r.RegistryPath, false, "无法创建 registry 备份目录：" + ex.Message)).ToArray();
        }

        // The full path to reg.exe in the System directory is used when it exists, as with
        // expand.exe.
        var reg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe");
        foreach (var (registryPath, fileName) in RegistryBackups)
        {
            var target = Path.Combine(destination, fileName);
            try
            {
                using var process = Process.Start(new ProcessStartInfo(
                    File.Exists(reg) ? reg : "reg.exe")
                {
                    ArgumentList = { "export", registryPath, target, "/y" },
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                }) ?? throw new IOException("无法启动 reg.exe。");
                // Both streams are read in the background so the wait below cannot be blocked by
                // full pipes.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60_000))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    throw new IOException("reg export 超时。");
                }
                // A zero exit code is accepted only if the .reg file really exists.
                if (process.ExitCode != 0 || !File.Exists(target))
                    throw new IOException("reg export 退出码 " + process.ExitCode + "：" + stderr.Result.Trim());
                results.Add(new Vc14ForceReplaceRegistryExport(fileName, registryPath, true, ""));
            }
            catch (Exception ex)
            {
                // 导出失败不得留下脏的部分 .reg：那会像可用备份一样骗过恢复与审计。
                try { if (File.Exists(target)) File.Delete(target); } catch { }
                results.Add(new Vc14ForceReplaceRegistryExport(fileName, registryPath, false, ex.Message));
            }
        }
        return results;
    }

    /// <summary>
    /// SharedDLLs, the VC runtime keys in both the 64-bit and 32-bit registry views, and Uninstall
    /// are exported; the files are only backups that the restore script does not use.
    /// </summary>
    private static readonly (string RegistryPath, string FileName)[] RegistryBackups =
    [
        ("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs", "SharedDLLs.reg"),
        ("HKLM\\SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes", "VCRuntimes-x64view.reg"),
        ("HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes", "VCRuntimes-x86view.reg"),
        ("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "Uninstall.reg")
    ];

    /// <summary>
    /// Writes README.txt and restore.ps1 into the backup directory. The README describes what will
    /// be replaced and how to recover. The script copies every file under x64 and x86 back into
    /// System32 and SysWOW64 and does not restore ACLs, registry values or queued reboot moves.
    /// </summary>
    private static void WriteReadme(string directory, string windowRoot, Vc14ForceReplacePreview preview)
    {
        // The permission section is added only when the preview has locked or permission-only
        // items.
        var aclNote = preview.LockedCount > 0 || preview.AclRepairCount > 0
            ? "\n权限处理：\n" +
              "  - " + preview.AclRepairCount + " 个文件的内容已匹配但普通用户无法读取，将重置为目录继承权限。\n" +
              "  - " + preview.LockedCount + " 个文件属主为 TrustedInstaller / 管理员只读，替换前临时接管所有权，\n" +
              "    替换成功后恢复原属主与 ACL。\n" +
              "  - 原 ACL/属主快照见 acl.json；restore.ps1 只写回文件字节，不还原 ACL/属主。"
            : "";
        var text =
$@"RaldeTix 强制替换 14.x 备份目录
================================

本目录保存了强制替换前的 14.x DLL、原 ACL/属主快照与注册表导出的只读备份，
以及 inventory.json、restore.ps1。
目标：用内置官方 {preview.PayloadVersion}（{Vc14BaselineOption.Display(preview.Baseline)}）文件覆盖
%SystemRoot%\System32 与 %SystemRoot%\SysWOW64 中的 14.x DLL（本次预览待替换 {preview.ReplaceCount} 个，
仅修复权限 {preview.AclRepairCount} 个）。{aclNote}

恢复方法（需要管理员）：
  1. 如果本次结果提示“已登记到下次启动替换”，先重启 Windows 让替换完成。
  2. 右键“以管理员身份运行”本目录中的 restore.ps1。
  3. 恢复后重新运行 RaldeTix 的 14.x 检测。

注意：
  - 强制替换不改变 Windows Installer/ARP 的安装登记；文件与登记可能不一致。
  - 恢复只写回文件字节，不还原 ACL/属主、SharedDLLs 计数或已登记的待重启操作；
    原 ACL/属主保存在 acl.json，registry 子目录是替换前的只读注册表快照。
  - 被占用文件会登记到下次启动替换；重启后换入的文件使用安全默认 ACL，
    无法在重启前恢复原 ACL，请重启后再次预览核对。
  - 本目录是恢复凭据，操作后请保留；不要只删除目录。

预览指纹：{preview.Fingerprint}
目标根目录：{windowRoot}";
        // Both files carry a UTF-8 BOM; Windows PowerShell 5.1 reads a BOM-less script in the
        // legacy code page, which would garble the Chinese text in restore.ps1.
        File.WriteAllText(Path.Combine(directory, "README.txt"), text, new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(directory, "restore.ps1"),
@"#Requires -Version 5.1
# RaldeTix 强制替换 14.x 的备份恢复脚本。请以管理员身份运行。
$ErrorActionPreference = 'Stop'
$identity = [Security.Principal.WindowsIdentity]::GetCurrent()
if (-not (New-Object Security.Principal.WindowsPrincipal($identity)).IsInRole(
    [Security.Principal.WindowsBuiltInRole]::Administrator)) {
    Write-Host '请以管理员身份运行此脚本。' -ForegroundColor Red
    exit 5
}
$root = Split-Path -Parent $MyInvocation.MyCommand.Path
$pairs = @(
    @{ Source = (Join-Path $root 'x64'); Target = (Join-Path $env:SystemRoot 'System32') },
    @{ Source = (Join-Path $root 'x86'); Target = (Join-Path $env:SystemRoot 'SysWOW64') }
)
$failed = @()
foreach ($pair in $pairs) {
    if (-not (Test-Path -LiteralPath $pair.Source)) { continue }
    foreach ($file in Get-ChildItem -LiteralPath $pair.Source -File) {
        try {
            Copy-Item -LiteralPath $file.FullName -Destination (Join-Path $pair.Target $file.Name) -Force
        } catch {
            $failed += ($file.Name + '：' + $_.Exception.Message)
        }
    }
}
if ($failed.Count -gt 0) {
    Write-Host ('部分文件恢复失败：' + ($failed -join '；')) -ForegroundColor Red
    exit 2
}
Write-Host '备份 DLL 已写回；ACL/属主未自动还原（原值见 acl.json）。若文件被占用，请重启后重新运行本脚本。' -ForegroundColor Green", new UTF8Encoding(true));
    }

    /// <summary>
    /// Writes inventory.json with one entry per preview item, joining the backup path, hashes, ACL
    /// snapshot and outcome by the "arch|file" key. It is called once before replacement with no
    /// outcomes and once at the end with the final outcomes, which overwrites the file.
    /// </summary>
    private static void WriteInventory(
        string directory,
        Vc14ForceReplacePreview preview,
        string windowsRoot,
        IReadOnlyDictionary<string, string> backups,
        IReadOnlyDictionary<string, string> currentHashes,
        IReadOnlyDictionary<string, string> backupHashes,
        IReadOnlyDictionary<string, Vc14FileAcl> aclSnapshots,
        IReadOnlyList<Vc14ForceReplaceRegistryExport> registryExports,
        IReadOnlyList<Vc14ForceReplaceOutcome> outcomes)
    {
        var entries = preview.Items.Select(item =>
        {
            var key = Key(item.Architecture, item.File);
            // At most one outcome per item is expected, since rollback removes the old one before
            // adding its result.
            var outcome = outcomes.FirstOrDefault(o =>
                o.Architecture == item.Architecture && o.File == item.File);
            aclSnapshots.TryGetValue(key, out var acl);
            // Items without a snapshot (ok items, or runs without ACL inspection) show the Unknown
            // placeholder's values.
            acl ??= Vc14FileAcl.Unknown;
            return new
            {
                item.Architecture,
                item.File,
                TargetPath = TargetPath(windowsRoot, item.Architecture, item.File),
                item.CurrentVersion,
                item.ExpectedVersion,
                item.Status,
                item.InUse,
                item.Downgrade,
                item.AclBroken,
                item.Locked,
                OwnerSid = acl.OwnerSid,
                OwnerName = Vc14ForceReplaceAcl.DescribeOwnerSid(acl.OwnerSid),
                GroupSid = acl.GroupSid,
                GroupName = Vc14ForceReplaceAcl.DescribeOwnerSid(acl.GroupSid),
                AclDaclProtected = acl.DaclProtected,
                AclUsersCanRead = acl.UsersCanRead,
                AclAdminsCanWrite = acl.AdminsCanWrite,
                AclSddl = acl.Sddl,
                BeforeSha256 = currentHashes.TryGetValue(key, out var before) ? before : "",
                BackupPath = backups.TryGetValue(key, out var backup) ? backup : "",
                BackupSha256 = backupHashes.TryGetValue(key, out var backupHash) ? backupHash : "",
                Outcome = outcome?.Outcome ?? (item.Status is "replace" or "acl" ? "pending" : "skipped"),
                Detail = outcome?.Detail ?? "",
                PreviewDetail = item.Detail
            };
        }).ToArray();
        var inventory = new
        {
            SchemaVersion = 2,
            Product = "RaldeTix",
            Kind = "vc14-force-replace",
            CreatedAt = DateTimeOffset.UtcNow,
            Baseline = preview.Baseline,
            ExpectedVersion = preview.PayloadVersion,
            WindowsRoot = windowsRoot,
            PreviewFingerprint = preview.Fingerprint,
            PayloadVersion = preview.PayloadVersion,
            ReplaceCount = preview.ReplaceCount,
            AclRepairCount = preview.AclRepairCount,
            AclManifest = "acl.json",
            InstallerRegistryExports = registryExports,
            Entries = entries
        };
        // Serialized with the indented options and UTF-8 without a BOM.
        File.WriteAllText(Path.Combine(directory, "inventory.json"),
            JsonSerializer.Serialize(inventory, JsonOptions),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Deletes recursively if the folder exists; a failure is only logged, since leftover temp
    /// files do not change the result.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        catch (Exception ex)
        {
            Log.Warn("强制替换：清理临时载荷失败：" + directory + "：" + ex.Message);
        }
    }

    /// <summary>
    /// Maps manifest architectures to target folders; any other value throws, which PreviewCore
    /// records as a blocked item.
    /// </summary>
    internal static string TargetDirectory(string windowsRoot, string architecture) =>
        architecture switch
        {
            // Windows 的 "System32" 在 64 位系统上是 x64 文件，"SysWOW64" 是 x86 文件。
            "x64" => Path.Combine(windowsRoot, "System32"),
            "x86" => Path.Combine(windowsRoot, "SysWOW64"),
            _ => throw new IOException("架构无效：" + architecture)
        };

    /// <summary>
    /// The manifest guarantees a bare file name, so the combined path stays inside the chosen
    /// system folder.
    /// </summary>
    internal static string TargetPath(string windowsRoot, string architecture, string file) =>
        Path.Combine(TargetDirectory(windowsRoot, architecture), file);

    /// <summary>
    /// Returns the version resource's FileVersion string, or null when it has none or the file
    /// cannot be read; failures are never thrown.
    /// </summary>
    private static string? ReadVersion(string path)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: 14.44.35211.7 matches 14.44.35211.0 because the revision is ignored, while
    /// 14.44.35210.0 does not. Null, empty or unparsable versions never match.
    /// </summary>
    private static bool IsExpectedVersion(string? version, string expectedVersion)
    {
        return Version.TryParse(version, out var current) &&
               Version.TryParse(expectedVersion, out var expected) &&
               current.Major == expected.Major && current.Minor == expected.Minor && current.Build == expected.Build;
    }

    /// <summary>真正高版本才解释为降级；无法解析的版本都允许并交由写后枚举复检。</summary>
    private static bool IsNewerThanExpected(string? version, string expectedVersion)
    {
        // Compares all four parts; values whose first three parts match have already passed
        // IsExpectedVersion, so only a higher major, minor or build reaches this check.
        return Version.TryParse(version, out var current) &&
               Version.TryParse(expectedVersion, out var expected) &&
               current > expected;
    }

    /// <summary>
    /// Predicts whether the file can be overwritten now by opening it for read/write with no
    /// sharing. A sharing violation arrives as an IOException and means it is in use; access denied
    /// is not counted as in use.
    /// </summary>
    private static bool IsInUse(string path)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
            return false;
        }
        catch (IOException)
        {
            // Common DLLs can be loaded by a running app. Do not force-close
            // that process; ask MoveFileEx to retry after Windows can release it.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Let the later operation produce a precise permission error if the
            // file still cannot be replaced. This check only predicts the path.
            return false;
        }
    }

    /// <summary>
    /// Composite dictionary key "arch|file", split back on '|' wherever the two parts are needed
    /// again.
    /// </summary>
    private static string Key(string architecture, string file) => architecture + "|" + file;
}
