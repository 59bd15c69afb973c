using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>低内存项目状态的共享读取；系统修改后由 InspectionInvalidation 作废。</summary>
internal static class LowMemoryHealthCache
{
    private static readonly object Gate = new();
    private static Task<LowMemoryStatus>? _read;

    internal static Task<LowMemoryStatus> ReadAsync(bool refresh = false)
    {
        lock (Gate)
        {
            // A pending read is shared even when a refresh is requested.
            if (_read is { IsCompleted: false }) return _read;
            if (_read is null || refresh) _read = LowMemoryInspection.ReadAsync();
            return _read;
        }
    }

    internal static void Invalidate() { lock (Gate) _read = null; }
}
