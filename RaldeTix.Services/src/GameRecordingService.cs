/*
 * Replaces a game's recording component with a read-only empty placeholder and can put the
 * original back. For each installation root and known component, Inspect combines the file on disk
 * with a record.json kept in a per-root, per-component directory under the store. From these it
 * derives a state text, capability flags and a fingerprint. Change inspects again and acts only if
 * the caller's fingerprint still matches; it then archives the record, restores or replaces.
 * Replace backs up and verifies the original and writes a "backed-up" record before it truncates
 * the game file. Restore verifies the backup, copies it back with the saved attributes and deletes
 * the record directory.
 */
using System.Text.Json;
using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

/// <summary>
/// 游戏录制组件的替换与恢复：原件逐字备份到数据目录并记录哈希、长度与属性，再以只读空文件占位；
/// 恢复时核对占位文件与备份哈希后写回原字节和原属性。记录与当前文件都不符时只报告“待核对”，不猜测。
/// </summary>
public sealed class GameRecordingModification
{
    internal sealed record Component(string Id, string Title, string RelativePath);
    /// <summary>
    /// Phase is "backed-up" once the backup is verified and "replaced" once the game file is
    /// truncated; Inspect treats only "replaced" plus a placeholder file as managed.
    /// </summary>
    internal sealed record Record(string InstallationRoot, string ComponentId, string FilePath, string Sha256, long Length, FileAttributes Attributes, string Phase);

    /// <summary>
    /// Read and RestoreAll iterate this list; Change and RestoreAll look entries up by Id, so with
    /// duplicate Ids only the first would be found.
    /// </summary>
    internal static readonly Component[] Components =
    [
        new("gfe-highlights", "NVIDIA 精彩时刻录制组件（GfeSDK）", Path.Combine("Binaries", "Win64", "GfeSDK.dll")),
    ];

    /// <summary>
    /// Change accepts only a root from this list, matched case-insensitively.
    /// </summary>
    private readonly IReadOnlyList<string> _roots;
    private readonly string _store;

    internal GameRecordingModification(IReadOnlyList<string> roots, string store) { _roots = roots; _store = store; }

    /// <summary>当前安装目录范围内的各安装；记录存放在数据目录 GameRecording 下。</summary>
    public static GameRecordingModification CreateDefault()
        => new(DeltaForceLocator.FindRoots().ToList(), Path.Combine(AppDataPaths.Root, "GameRecording"));

    /// <summary>
    /// The root is upper-cased before hashing, so "d:\games" and "D:\Games" share one directory;
    /// the 64-hex-digit SHA-256 is cut to its first 32 characters, giving a fixed-length name
    /// whatever the path length.
    /// </summary>
    private string RecordDir(string root, string componentId) => Path.Combine(_store, Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root.ToUpperInvariant() + "|" + componentId)))[..32]);

    internal static string Hash(string path)
    {
        // Opening with FileShare.Read makes this throw while another process holds the file open
        // for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static Record? ReadRecord(string dir)
    {
        var path = Path.Combine(dir, "record.json");
        // Returns null when no record exists, but a file that deserializes to null throws, as does
        // malformed JSON; Read turns such throws into per-item errors.
        return File.Exists(path) ? JsonSerializer.Deserialize<Record>(File.ReadAllText(path)) ?? throw new InvalidDataException("恢复记录为空。") : null;
    }

    private static void WriteRecord(string dir, Record record)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "record.json");
        // The JSON goes to a .tmp file first and is then moved over record.json, so an
        // interruption during writing leaves the previous record intact.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>占位文件：长度为 0 且只读。</summary>
    private static bool IsPlaceholder(FileInfo file) => file.Exists && file.Length == 0 && file.IsReadOnly;

    /// <summary>
    /// Example: a record in phase "replaced" whose file was deleted gives managed false, hash null,
    /// original false and review true, so the state is "文件与记录不符，待核对", yet CanRestore is still true
    /// because the file is missing.
    /// </summary>
    private GameRecordingItem Inspect(string root, Component component)
    {
        var file = new FileInfo(Path.Combine(GameInstallationScope.PayloadKey(root), component.RelativePath));
        var record = ReadRecord(RecordDir(root, component.Id));
        bool managed = record is { Phase: "replaced" } && IsPlaceholder(file);
        // Missing or empty files get no hash, which keeps CanApply false for them.
        string? hash = file.Exists && file.Length > 0 ? Hash(file.FullName) : null;
        bool original = record is not null && hash == record.Sha256;
        bool review = record is not null && !managed;
        string state = managed ? "已替换为只读空文件（可恢复）"
            : review ? original ? "原件已在位，旧记录待归档" : "文件与记录不符，待核对"
            : !file.Exists ? "未找到该组件" : file.Length == 0 ? "空文件（非本工具替换）" : "原文件";
        return new GameRecordingItem
        {
            ComponentId = component.Id, Title = component.Title, InstallationRoot = root, FilePath = file.FullName, State = state,
            Detail = record is null ? "" : $"原件 {record.Length} 字节，SHA256 {record.Sha256[..16]}…",
            Fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                $"{root}|{component.Id}|{state}|{(file.Exists ? file.Length : -1)}|{hash}|{record?.Sha256}|{record?.Phase}"))),
            IsManaged = managed, HasRecord = record is not null, NeedsReview = review,
            CanApply = record is null && hash is not null, CanRestore = managed || record is { Phase: "replaced" } && !file.Exists,
            CanArchiveRecord = review && original,
        };
    }

    public GameRecordingSnapshot Read()
    {
        var items = new List<GameRecordingItem>();
        var errors = new List<string>();
        foreach (var root in _roots)
            foreach (var component in Components)
                try { items.Add(Inspect(root, component)); }
                catch (Exception ex) { errors.Add(root + "：" + ex.Message); }
        int records = 0; bool recoveryFailed = false;
        // Counts every record.json under the store except those whose path contains an archive
        // directory segment, so archived records are not counted.
        try { records = Directory.Exists(_store) ? Directory.EnumerateFiles(_store, "record.json", SearchOption.AllDirectories).Count(p => !p.Contains(Path.DirectorySeparatorChar + "archive" + Path.DirectorySeparatorChar)) : 0; }
        catch (Exception ex) { recoveryFailed = true; errors.Add("恢复记录读取失败：" + ex.Message); }
        return new GameRecordingSnapshot
        {
            Items = items, Complete = errors.Count == 0, RecordCount = records, RecoveryReadFailed = recoveryFailed,
            Message = errors.Count > 0 ? "录制组件状态未完整读取：" + string.Join("；", errors) : $"录制组件恢复记录 {records} 条。",
        };
    }

    public OperationResult Change(GameRecordingArgs args)
    {
        var component = Components.FirstOrDefault(c => c.Id == args.ComponentId);
        var root = _roots.FirstOrDefault(r => r.Equals(args.InstallationRoot, StringComparison.OrdinalIgnoreCase));
        if (component is null || root is null) return OperationResult.Fail("组件或安装目录不在当前选择范围内，未修改。");
        // Checks run in order: scope, then game process, then fingerprint, so nothing on disk is
        // read or changed while the game runs.
        if (DeltaForceLocator.IsGameRunning()) return OperationResult.Fail("请先退出三角洲再修改录制组件。");
        var item = Inspect(root, component);
        if (item.Fingerprint != args.ExpectedFingerprint) return OperationResult.Fail("组件状态已变化，请刷新后重试。");
        var dir = RecordDir(root, component.Id);
        if (args.ArchiveRecord)
        {
            if (!item.CanArchiveRecord) return OperationResult.Fail("当前文件与原件记录不符，不能归档旧记录。");
            // The archive name is the UTC time formatted as yyyyMMddHHmmssfff, a dash, and the
            // 32-character record directory name.
            var archive = Path.Combine(_store, "archive", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Path.GetFileName(dir));
            Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
            Directory.Move(dir, archive);
            return OperationResult.Ok("旧记录已归档，游戏文件未修改。");
        }
        // ArchiveRecord takes precedence: when it is set, Restore is ignored.
        return args.Restore ? Restore(root, component, item) : Replace(root, component, item, dir);
    }

    private static OperationResult Replace(string root, Component component, GameRecordingItem item, string dir)
    {
        if (!item.CanApply) return OperationResult.Fail("该组件当前不可替换：" + item.State);
        var file = new FileInfo(item.FilePath);
        var backup = Path.Combine(dir, "original.bin");
        // The hash, length and attributes are captured before the read-only flag is cleared, so
        // the record holds the original attributes.
        var record = new Record(root, component.Id, file.FullName, Hash(file.FullName), file.Length, file.Attributes, "backed-up");
        Directory.CreateDirectory(dir);
        File.Copy(file.FullName, backup, overwrite: true);
        // On a mismatch the game file is untouched, but original.bin stays in the directory.
        if (Hash(backup) != record.Sha256) return OperationResult.Fail("原件备份核对失败，未替换。");
        // 先落记录再改游戏文件，中断后也能按记录恢复。
        WriteRecord(dir, record);
        try
        {
            file.IsReadOnly = false;
            // FileMode.Truncate cuts the file to zero bytes; the empty using block only opens and
            // closes it, and FileShare.None makes the open fail if another process has the file
            // open.
            using (new FileStream(file.FullName, FileMode.Truncate, FileAccess.Write, FileShare.None)) { }
            // Attributes become ReadOnly alone, which is what IsPlaceholder checks; the original
            // attributes live only in the record.
            File.SetAttributes(file.FullName, FileAttributes.ReadOnly);
            WriteRecord(dir, record with { Phase = "replaced" });
        }
        catch (Exception ex) { return new OperationResult { OutcomeUnknown = true, Message = "替换未完成，原件备份保留：" + ex.Message }; }
        return OperationResult.Ok("已备份原件并替换为只读空文件。");
    }

    private OperationResult Restore(string root, Component component, GameRecordingItem item)
    {
        if (!item.CanRestore) return OperationResult.Fail("该组件当前不可恢复：" + item.State);
        var dir = RecordDir(root, component.Id);
        // The record is read again from disk instead of trusting the item, and its FilePath is
        // where the backup is written back.
        var record = ReadRecord(dir) ?? throw new InvalidDataException("恢复记录缺失。");
        var backup = Path.Combine(dir, "original.bin");
        if (!File.Exists(backup) || Hash(backup) != record.Sha256) return OperationResult.Fail("原件备份缺失或哈希不符，未恢复，记录保留。");
        try
        {
            // Clears the placeholder's read-only flag so File.Copy can overwrite it.
            if (File.Exists(record.FilePath)) File.SetAttributes(record.FilePath, FileAttributes.Normal);
            File.Copy(backup, record.FilePath, overwrite: true);
            File.SetAttributes(record.FilePath, record.Attributes);
            if (Hash(record.FilePath) != record.Sha256) throw new IOException("恢复后哈希不符。");
        }
        catch (Exception ex) { return new OperationResult { OutcomeUnknown = true, Message = "恢复未完成，备份与记录保留：" + ex.Message }; }
        // Runs only after the restored file's hash matches, and removes the backup together with
        // the record.
        Directory.Delete(dir, recursive: true);
        return OperationResult.Ok("已恢复原文件及原属性。");
    }

    /// <summary>恢复当前范围内所有可恢复的替换；待核对的记录只报告，不改动。</summary>
    public OperationResult RestoreAll()
    {
        var snapshot = Read();
        // Items with any record are taken, including those needing review, so they show up in the
        // messages.
        var managed = snapshot.Items.Where(i => i.HasRecord).ToList();
        if (managed.Count == 0) return snapshot.Complete ? OperationResult.Skip("没有录制组件恢复记录。") : OperationResult.Fail(snapshot.Message);
        var messages = new List<string>();
        // Starts false when Read was incomplete, so the result fails even if every listed restore
        // succeeds.
        bool ok = snapshot.Complete;
        foreach (var item in managed)
        {
            var component = Components.First(c => c.Id == item.ComponentId);
            // Items that cannot be restored are not touched and count as failures, with their
            // state text as the message.
            var r = item.CanRestore ? Restore(item.InstallationRoot, component, item) : OperationResult.Fail(item.State);
            messages.Add(item.FilePath + "：" + r.Message);
            ok &= r.Success;
        }
        return ok ? OperationResult.Ok(string.Join("；", messages)) : OperationResult.Fail(string.Join("；", messages));
    }
}
