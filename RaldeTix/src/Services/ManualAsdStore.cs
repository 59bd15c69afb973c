using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>手动 ASD 判定进度：数据目录 ManualAsd\session.json，一次只保留当前一次判定。</summary>
public sealed class ManualAsdStore(string directory)
{
    /// <summary>
    /// Each access builds a new instance, and all of them share the same session.json.
    /// </summary>
    public static ManualAsdStore Default => new(Path.Combine(AppDataPaths.Root, "ManualAsd"));

    public string Directory { get; } = directory;
    private string SessionPath => Path.Combine(Directory, "session.json");

    /// <summary>
    /// SHA-256 gives 32 bytes, so the result is always 64 uppercase hex characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>判定环境的身份：驱动、用户、安装目录清单与缓存目录任一变化都会得到新值。</summary>
    public static string ContextId(ManualAsdContext context) => Hash(string.Join("|", context.Supported, context.DriverKey,
        context.Owner, context.Selection.InventoryId, string.Join(";", context.Selection.Roots), context.Selection.AllInstallations,
        context.Selection.SharedCleanupConfirmed, string.Join(";", context.PsoPaths), context.SystemRoot));

    /// <summary>路径本身或任一上级是重解析点（链接、联接）时拒绝。</summary>
    public static void RejectLinks(string path) => StartupItemStore.RejectLinks(path);

    public ManualAsdSession? Read()
    {
        if (!File.Exists(SessionPath)) return null;
        RejectLinks(SessionPath);
        // The limit is 256 * 1024 = 262144 bytes; larger files are refused before being read.
        if (new FileInfo(SessionPath).Length > 256 * 1024) throw new IOException("手动 ASD 记录大小异常。");
        return JsonSerializer.Deserialize<ManualAsdSession>(File.ReadAllBytes(SessionPath)) ?? throw new IOException("手动 ASD 记录为空。");
    }

    public void Save(ManualAsdSession session)
    {
        System.IO.Directory.CreateDirectory(Directory);
        RejectLinks(Directory);
        // The temp file sits beside the target and is opened with CreateNew, so it never
        // overwrites an existing file.
        var temp = SessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { JsonSerializer.Serialize(stream, session); stream.Flush(true); }
        // Overwriting replaces the previous session, so only the latest save survives.
        File.Move(temp, SessionPath, true);
    }
}
