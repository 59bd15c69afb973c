namespace RaldeTix.Services;

/// <summary>
/// 手动 ASD 判定的缓存清理：游戏 PSOCache 按 PsoCache 选项（解除只读、删除清空的子目录、占用时重试），
/// 系统 D3DSCache 按默认选项；游戏启动即停止，结束后复核剩余文件数。
/// </summary>
internal static class ShaderCacheCleanup
{
    internal static ShaderCacheCleanupResult CleanMixedRoots(IEnumerable<string> psoRoots, IEnumerable<string> systemRoots,
        Func<bool> gameRunning, CancellationToken token)
        => CleanupService.ClearCaches([.. psoRoots.Select(root => (root, ShaderCacheCleanupOptions.PsoCache)),
            .. systemRoots.Select(root => (root, new ShaderCacheCleanupOptions()))], gameRunning, null, token);
}
