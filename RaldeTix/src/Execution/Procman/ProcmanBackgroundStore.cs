using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 后台内存回收设置文件。文件不存在时使用默认设置；无法解析时抛出 InvalidDataException，
/// 由引擎暂停自动回收而不是按默认值继续。
/// </summary>
internal sealed class ProcmanBackgroundStore(string path)
{
    private static readonly string[] Modes = [ProcmanMemoryModes.Normal, ProcmanMemoryModes.Aggressive, ProcmanMemoryModes.DeltaStable];

    internal ProcmanBackgroundConfig Load()
    {
        if (!File.Exists(path)) return new ProcmanBackgroundConfig();
        try
        {
            // A file that holds JSON null deserializes to null and is rejected; it does not fall
            // back to the defaults.
            var config = JsonSerializer.Deserialize<ProcmanBackgroundConfig>(File.ReadAllText(path))
                ?? throw new InvalidDataException("内容为空。");
            return Validate(config);
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Every read failure is rethrown as InvalidDataException, so the caller catches a
            // single type and pauses automatic collection.
            throw new InvalidDataException("后台管理设置文件无法读取，自动回收已暂停：" + ex.Message, ex);
        }
    }

    internal void Save(ProcmanBackgroundConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The config is written to a fresh temp file and then moved over the target, so an
        // interrupted save leaves the old file intact. CreateNew refuses to reuse a leftover file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, Validate(config));
                stream.Flush(true);
            }
            // After a successful move the temp file no longer exists, so the finally block only
            // cleans up after a failure.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Clamps the numbers to the ranges the page offers (pressure 30–95 %, batch 1–256, interval
    /// 1–1440 minutes), maps an unknown mode to normal and drops blank or repeated exclusions.
    /// </summary>
    internal static ProcmanBackgroundConfig Validate(ProcmanBackgroundConfig config) => config with
    {
        SchemaVersion = 1,
        MemoryPressurePercent = Math.Clamp(config.MemoryPressurePercent, 30, 95),
        MemoryBatchLimit = Math.Clamp(config.MemoryBatchLimit, 1, 256),
        MemoryCooldownSeconds = Math.Clamp(config.MemoryCooldownSeconds, 60, 1440 * 60),
        MemoryMode = Modes.FirstOrDefault(m => m == config.MemoryMode) ?? ProcmanMemoryModes.Normal,
        ExcludedExecutablePaths = (config.ExcludedExecutablePaths ?? []).Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
    };
}
