namespace RaldeTix.Services;

/// <summary>
/// 着色器恢复页的缓存清理：游戏本地 PSOCache（所选安装），以及当前用户的 NVIDIA DXCache 与 Windows D3DSCache（共享缓存）。
/// </summary>
public static class ShaderRecoveryCleanup
{
    public static async Task<OperationResult> RunAsync(bool gameCache, bool nvidiaCache, CancellationToken token)
    {
        // When nothing is selected, this fails before the game check or any directory lookup.
        if (!gameCache && !nvidiaCache) return OperationResult.Fail("未选择要清理的缓存。");
        if (DeltaForceLocator.IsGameRunning()) return OperationResult.Fail("三角洲正在运行，请退出游戏后再清理。");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dirs = new List<string>();
        if (gameCache) dirs.AddRange(DeltaForceLocator.FindPsoCachePaths());
        // Selecting the NVIDIA cache always adds D3DSCache. The driver-version check below
        // therefore runs only when it is not selected.
        if (nvidiaCache) dirs.AddRange([Path.Combine(local, "NVIDIA", "DXCache"), Path.Combine(local, "D3DSCache")]);
        else if (GameInstallationScope.AllowsSharedCleanup)
        {
            // 只选游戏缓存且为全部目录时，与着色器页一致：实测 621.xx 才同步清理 D3DSCache。
            var status = await new ShaderService().GetStatusAsync();
            if (ShaderCacheCleanupPolicy.IncludesSystemD3DCache(status.GpuDetectionState, status.DriverVersion))
                dirs.Add(Path.Combine(local, "D3DSCache"));
        }
        // The game-running check happens once, up front. Cleanup then runs on the thread pool.
        return ShaderService.ToResult(await Task.Run(() => CleanupService.ClearCaches(dirs, null, token)));
    }
}
