/*
 * Performs a factory reset of three configuration files under one root directory, in guarded
 * steps. Backup must come first: it copies those files plus five evidence files into a new folder,
 * verifies each copy, and writes a manifest with SHA-256 hashes. PauseAutomation and
 * CommitDefaults refuse to run until that manifest exists. PauseAutomation switches automation
 * flags off in settings.json. CommitDefaults, called directly or through CommitAfterRecoveryAsync
 * after a fully successful recovery, replaces the three files with defaults and rolls back on
 * failure. Reads reject linked directories and non-regular files, and writes go through a temp
 * file after checking the target is unchanged.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq;

namespace RaldeTix.Services;

internal sealed class FactoryResetConfiguration
{
    /// <summary>
    /// Backed up, then replaced with defaults by CommitDefaults.
    /// </summary>
    private static readonly string[] ConfigurationFiles =
    [
        "settings.json",
        "procman-rules.json",
        "procman-background.json"
    ];
    /// <summary>
    /// Only backed up; nothing here rewrites them.
    /// </summary>
    private static readonly string[] EvidenceFiles =
    [
        "offline-mode.json",
        "procman-changes.json",
        "frame-game-priority.json",
        "frame-nvidia-gpu-share.json",
        "frame-game-timer-ignore.json"
    ];
    private readonly string _root;

    public FactoryResetConfiguration(string root)
    {
        // Resolved once, so a relative root does not follow later changes of the current
        // directory.
        _root = Path.GetFullPath(root);
    }

    /// <summary>
    /// Stays empty until Backup picks a folder; RequireBackup also needs the manifest inside it.
    /// </summary>
    internal string BackupDirectory { get; private set; } = "";
    /// <summary>
    /// Called before each file is replaced in CommitDefaults, letting a test alter a file
    /// mid-commit.
    /// </summary>
    internal Action<string>? BeforeReplaceForTests { get; set; }

    internal void Backup()
    {
        CheckDirectory(_root);
        // A first pass reads every file before anything is created, so a link, a non-regular file
        // or an oversized file aborts before a backup folder exists.
        foreach (var name in ConfigurationFiles.Concat(EvidenceFiles)) ReadOptional(name);
        var backups = Path.Combine(_root, "factory-reset-backups");
        if (Directory.Exists(backups)) CheckDirectory(backups);
        // The GUID keeps two backups made in the same second from sharing a folder.
        BackupDirectory = Path.Combine(backups,
            DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BackupDirectory);
        var entries = new List<object>();
        foreach (var name in ConfigurationFiles.Concat(EvidenceFiles))
        {
            var bytes = ReadOptional(name);
            if (bytes is null)
            {
                // Missing files are recorded with exists false and an empty hash.
                entries.Add(new { name, exists = false, sha256 = "" });
                continue;
            }
            var target = Path.Combine(BackupDirectory, name);
            File.WriteAllBytes(target, bytes);
            // The copy is read back and compared byte for byte before it counts.
            if (!File.ReadAllBytes(target).SequenceEqual(bytes))
                throw new IOException("恢复出厂设置备份复检失败：" + name);
            entries.Add(new
            {
                name,
                exists = true,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes))
            });
        }
        // Written last, so its presence is what RequireBackup takes as proof the backup completed.
        File.WriteAllText(Path.Combine(BackupDirectory, "manifest.json"),
            JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    internal void PauseAutomation()
    {
        RequireBackup();
        var bytes = ReadOptional("settings.json");
        // A missing settings file starts from defaults, but a file whose JSON is null throws
        // rather than guessing.
        var settings = bytes is null
            ? new AppSettings()
            : JsonSerializer.Deserialize<AppSettings>(bytes) ?? throw new InvalidDataException("设置文件为空，未猜测恢复配置。");
        settings.GamePriorityEnabled = settings.GameAffinityRuleEnabled =
            settings.FrameModeActive = settings.DwmRestartOnGameStart = false;
        settings.DualCcdImmediateEnabled = settings.SingleCcdExcludeCpu0Enabled =
            settings.FrameAutomaticMemoryEnabled = settings.FrameGamePriorityEnabled =
            settings.FrameGamePowerThrottlingDisabled =
            settings.FrameGameTimerIgnoreEnabled = false;
        settings.OptimalClockEnabled = false;
        settings.OptimalClockResolution100ns = 5130;
        settings.CloseToTrayEnabled = false;
        WriteAtomic("settings.json", JsonSerializer.SerializeToUtf8Bytes(settings));
    }

    internal void CommitDefaults()
    {
        RequireBackup();
        // Snapshots current contents, with null for a missing file. These are used to detect
        // outside changes and to roll back.
        var previous = ConfigurationFiles.ToDictionary(name => name, ReadOptional);
        // Copies the pre-commit state into a subfolder; missing files get no copy.
        var afterRecovery = Path.Combine(BackupDirectory, "after-recovery");
        Directory.CreateDirectory(afterRecovery);
        foreach (var pair in previous.Where(pair => pair.Value is not null))
            File.WriteAllBytes(Path.Combine(afterRecovery, pair.Key), pair.Value!);
        var defaults = new Dictionary<string, byte[]>
        {
            ["settings.json"] = JsonSerializer.SerializeToUtf8Bytes(new AppSettings()),
            ["procman-rules.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, rules = Array.Empty<ProcmanRuleEntry>() }),
            ["procman-background.json"] = JsonSerializer.SerializeToUtf8Bytes(new ProcmanBackgroundConfig())
        };
        var replaced = new List<string>();
        try
        {
            foreach (var item in defaults)
            {
                BeforeReplaceForTests?.Invoke(item.Key);
                // The file must still match the snapshot; otherwise the commit stops without
                // overwriting it.
                if (!Same(ReadOptional(item.Key), previous[item.Key]))
                    throw new IOException("配置在恢复期间发生外部变化，未覆盖：" + item.Key);
                WriteAtomic(item.Key, item.Value);
                replaced.Add(item.Key);
                // Read back after writing to confirm the default landed.
                if (!Same(ReadOptional(item.Key), item.Value))
                    throw new IOException("默认配置写入复检失败：" + item.Key);
            }
        }
        catch (Exception ex)
        {
            var rollbackFailures = new List<string>();
            // Undoes only files this call replaced, newest first. A file is restored only if it
            // still holds the default written here; a file that did not exist before is deleted.
            foreach (var name in replaced.AsEnumerable().Reverse())
            {
                try
                {
                    if (!Same(ReadOptional(name), defaults[name]))
                        throw new IOException("出现外部修改，未回写覆盖。");
                    var bytes = previous[name];
                    if (bytes is not null) WriteAtomic(name, bytes);
                    else File.Delete(Path.Combine(_root, name));
                }
                catch (Exception rollbackEx)
                {
                    rollbackFailures.Add(name + "：" + rollbackEx.Message);
                }
            }
            // Keeps the original message and exception, adding whether every rollback succeeded or
            // listing those that failed.
            throw new IOException(ex.Message + (rollbackFailures.Count == 0
                ? "；已回退本次配置重置，保留恢复后的安全状态。"
                : "；部分配置回退未完成，备份保留：" + string.Join("；", rollbackFailures)), ex);
        }
    }

    internal async Task CommitAfterRecoveryAsync(Func<Task<OperationResult>> recover)
    {
        RequireBackup();
        var result = await recover();
        // A failed, partial or unknown recovery throws, so defaults are written only after a
        // confirmed full recovery.
        if (!result.Success || result.IsPartial || result.OutcomeUnknown)
            throw new InvalidOperationException("恢复尚未确认完成，未写入默认配置：" + result.Message);
        CommitDefaults();
    }

    private static bool Same(byte[]? first, byte[]? second)
    {
        // Two nulls count as equal; null against content counts as different.
        return first is null ? second is null : second is not null && first.SequenceEqual(second);
    }

    private void RequireBackup()
    {
        if (BackupDirectory.Length == 0 ||
            !File.Exists(Path.Combine(BackupDirectory, "manifest.json")))
            throw new InvalidOperationException("原配置备份尚未完成，不能重置。");
    }

    private byte[]? ReadOptional(string name)
    {
        CheckDirectory(_root);
        var source = Path.Combine(_root, name);
        FileAttributes attributes;
        // Only a missing file yields null; other errors propagate.
        try { attributes = File.GetAttributes(source); }
        catch (FileNotFoundException) { return null; }
        // Directories and reparse points are refused, so a reset never follows a link.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("配置路径不是普通文件：" + name);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files over 16 MiB are refused instead of loaded.
        if (input.Length > 16 * 1024 * 1024) throw new IOException("配置过大，未自动处理：" + name);
        using var memory = new MemoryStream();
        input.CopyTo(memory);
        return memory.ToArray();
    }

    private void WriteAtomic(string name, byte[] bytes)
    {
        // Snapshot taken before the temp file is written, for the unchanged check just before the
        // move.
        var before = ReadOptional(name);
        var target = Path.Combine(_root, name);
        // The temp file sits in the root, so the final move is a rename in the same directory.
        var temp = Path.Combine(_root, ".factory-reset-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move.
                output.Flush(true);
            }
            // Rechecked after the slow write, so a change made meanwhile by another process stops
            // the overwrite.
            if (!Same(ReadOptional(name), before))
                throw new IOException("配置文件被其他进程修改，未覆盖：" + name);
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static void CheckDirectory(string path)
    {
        // Walks from the path up to its filesystem root; any ancestor that is a reparse point
        // aborts.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("配置目录包含链接，未执行重置。");
        }
    }
}
