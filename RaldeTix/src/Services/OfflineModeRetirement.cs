/*
 * Runs a one-at-a-time recovery that retires the legacy offline mode: it checks the stored state
 * can be read, drains offline plugins, prepares removal, then turns off plugins in offline mode.
 * Every failure path, including exceptions, records its message in LastError, which feeds
 * NeedsRecovery.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Services;

public static class OfflineModeRetirement
{
    /// <summary>
    /// One slot, so concurrent recoveries run in turn. If WaitAsync is cancelled it throws before
    /// the try, so nothing is released.
    /// </summary>
    private static readonly SemaphoreSlim RecoveryGate = new(1, 1);

    public static string LastError { get; private set; } = "";

    public static bool NeedsRecovery => LastError.Length > 0 || OfflineModeGuard.BlocksNormalAutomation;

    public static async Task<OperationResult> RecoverAsync(CancellationToken token = default)
    {
        await RecoveryGate.WaitAsync(token);
        try
        {
            var coordinator = new OfflineModeCoordinator();
            if (!OfflineModeStateStore.Default.TryRead(out _, out var error))
                return Failed(error);
            var failures = await ServiceLocator.PluginRuntime.DrainOfflinePluginsAsync(token);
            if (failures.Count > 0)
                return Failed("旧版插件尚未安全停止：" + string.Join("；", failures));
            var result = await coordinator.PrepareForRemovalAsync(true, token);
            if (!result.Success)
                return Failed(result.Message);
            AppSettingsStore.Update(s => s.AllowPluginsInOfflineMode = false);
            // Checked again after the setting change, so the run only succeeds once the guard no
            // longer blocks.
            if (OfflineModeGuard.BlocksNormalAutomation)
                return Failed("旧版恢复尚未完成，原记录保留。");
            LastError = "";
            return OperationResult.Ok("旧版恢复已完成；脱机模式已移除，未重新开启自动功能。");
        }
        catch (Exception ex)
        {
            Log.Error("旧版脱机恢复未完成", ex);
            return Failed(ex.Message);
        }
        finally
        {
            RecoveryGate.Release();
        }
    }

    /// <summary>
    /// Keeps NeedsRecovery true until a later run clears LastError.
    /// </summary>
    private static OperationResult Failed(string message)
    {
        LastError = message;
        return OperationResult.Fail(message);
    }
}
