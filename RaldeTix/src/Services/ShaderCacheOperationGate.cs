using System.IO;

namespace RaldeTix.Services;

/// <summary>
/// 着色器缓存操作（清理、判定、扫描）的跨进程互斥：持有期间其他进程的缓存操作等待。
/// 同一执行流内再次获取时直接通过，外层释放时才解除。
/// </summary>
public static class ShaderCacheOperationGate
{
    private static readonly AsyncLocal<bool> Held = new();

    public static IDisposable Acquire()
    {
        // A nested acquire in the same async flow gets a release with no file. Only the outer
        // Dispose clears the flag and closes the lock file.
        if (Held.Value) return new Release(null);
        Directory.CreateDirectory(AppDataPaths.Root);
        var path = Path.Combine(AppDataPaths.Root, "shader-cache.lock");
        // While another process holds the file open with FileShare.None, this retries every 100 ms
        // for up to 30 s, about 300 attempts. After that the IOException carries a user-facing
        // message.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            try
            {
                var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                Held.Value = true;
                return new Release(file);
            }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(100); }
            catch (IOException) { throw new IOException("另一个着色器缓存操作仍在进行，请稍后重试。"); }
        }
    }

    private sealed class Release(FileStream? file) : IDisposable
    {
        public void Dispose()
        {
            if (file is null) return;
            // The flag is cleared before the file closes, so this flow never sees itself as
            // holding a lock it has already given up.
            Held.Value = false;
            file.Dispose();
        }
    }
}
