using System.IO;

namespace RaldeTix.Services;

/// <summary>脱机助手实例租约：取得它说明没有助手实例仍在持有脱机记录。</summary>
public sealed class OfflineModeHelperInstanceLease : IDisposable
{
    private readonly FileStream _file;
    private OfflineModeHelperInstanceLease(FileStream file) => _file = file;

    public static OfflineModeHelperInstanceLease? TryAcquire(OfflineModeStateStore store, out string error)
    {
        error = "";
        try
        {
            // A null from TryLock means another handle holds helper.lock open.
            if (store.TryLock("helper.lock") is { } file) return new OfflineModeHelperInstanceLease(file);
            error = "脱机助手实例仍在运行。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = ex.Message; }
        return null;
    }

    public void Dispose() => _file.Dispose();
}
