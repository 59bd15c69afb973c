using System.IO;
using System.Text.Json;

namespace RaldeTix.Services.Backends;

/// <summary>证据文件写入：先写临时文件并落盘，再原子移动到目标；replace 为 false 时已存在则抛 IOException。</summary>
internal static class BackendEvidenceFiles
{
    internal static void WriteJson(string path, object value, bool replace) =>
        WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, value.GetType()), replace);

    internal static void WriteBytes(string path, byte[] bytes, bool replace)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID keeps concurrent writers apart, and CreateNew fails instead of reusing a
        // leftover temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, replace);
        }
        finally
        {
            // Only a failed write or move leaves the temp file for this cleanup.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
