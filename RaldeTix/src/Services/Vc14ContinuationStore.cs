using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// 14.x 分阶段修复的待安装记录（卸载阶段与安装阶段之间，可能跨安全模式重启），保存在应用数据目录；
/// 完成后移入历史目录。
/// </summary>
internal sealed class Vc14ContinuationStore(string root)
{
    private string PathName => Path.Combine(root, "vc14-continuation.json");

    /// <summary>
    /// A file that deserializes to null throws instead of returning null, so a null result always
    /// means no record is stored. Malformed JSON also throws.
    /// </summary>
    internal Vc14Continuation? Read() => File.Exists(PathName)
        ? JsonSerializer.Deserialize<Vc14Continuation>(File.ReadAllBytes(PathName)) ?? throw new InvalidDataException("14.x 待安装记录为空。")
        : null;

    internal void Save(Vc14Continuation record)
    {
        Directory.CreateDirectory(root);
        RuntimeOperationJournal.Write(PathName, record, true);
    }

    internal void Complete()
    {
        if (!File.Exists(PathName)) return;
        var history = Path.Combine(root, "runtime-repair-history");
        Directory.CreateDirectory(history);
        // Each finished record gets a fresh GUID name, so earlier history files are never
        // overwritten. Afterwards Read returns null.
        File.Move(PathName, Path.Combine(history, "vc14-continuation-" + Guid.NewGuid().ToString("N") + ".json"));
    }
}
