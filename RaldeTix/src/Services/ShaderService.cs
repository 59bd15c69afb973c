using System.Globalization;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>
/// 着色器缓存：显卡驱动状态、PSOCache 诊断与清理。读取显卡经 WMI Win32_VideoController；
/// 清理只作用于当前安装目录范围，系统 D3DSCache 仅在全部目录且实测 NVIDIA 621.xx 时同步清理。
/// </summary>
public sealed class ShaderService
{
    internal sealed record DisplayAdapter(string Name, string PnpDeviceId, string DriverVersionRaw);

    /// <summary>经 NvidiaDriverSeriesInspection 读取 Win32_VideoController；读取不完整时返回 null。</summary>
    internal static List<DisplayAdapter>? ReadAdapters()
    {
        var samples = NvidiaDriverSeriesInspection.ReadSamples(out var complete);
        return complete ? [.. samples.Select(s => new DisplayAdapter(s.Name ?? "", s.DeviceId ?? "", s.Version ?? ""))] : null;
    }

    /// <summary>Windows 驱动版本的末五位数字即 NVIDIA 版本：32.0.15.6205 → 562.05。</summary>
    internal static string NvidiaVersion(string raw)
    {
        if (!Version.TryParse(raw, out var v) || v.Build < 0 || v.Revision is < 0 or > 9999) return "";
        var digits = v.Build.ToString(CultureInfo.InvariantCulture) + v.Revision.ToString("D4", CultureInfo.InvariantCulture);
        return digits.Length < 5 ? "" : digits[^5..^2] + "." + digits[^2..];
    }

    internal static ShaderStatus Evaluate(List<DisplayAdapter>? adapters, bool gameRunning)
    {
        if (adapters is null)
            return new ShaderStatus { GpuDetectionState = ShaderGpuDetectionState.Unknown, DriverAdvice = "无法读取显卡信息，请稍后重试。", IsGameRunning = gameRunning };
        var nvidia = adapters.FirstOrDefault(a => ShaderInspection.IsNvidiaAdapter(null, a.Name, a.PnpDeviceId));
        if (nvidia is null)
            return new ShaderStatus { GpuDetectionState = ShaderGpuDetectionState.NotPresent, DriverState = ShaderDriverState.NotApplicable,
                DriverAdvice = "未检测到 NVIDIA 显卡，驱动版本建议不适用。", IsGameRunning = gameRunning };
        var version = NvidiaVersion(nvidia.DriverVersionRaw);
        // 596 分支为已知问题分支：任一 NVIDIA 显卡在 596 上即为问题驱动（NvidiaDriverSeriesInspection）。
        var series = NvidiaDriverSeriesInspection.Evaluate([.. adapters.Select(a => new DisplayDriverSample(a.Name, a.PnpDeviceId, a.DriverVersionRaw))], true);
        var state = series.Has596Series ? ShaderDriverState.ProblemSeries : version.Length == 0 ? ShaderDriverState.NotApplicable : ShaderDriverState.Ok;
        return new ShaderStatus
        {
            GpuDetectionState = ShaderGpuDetectionState.Nvidia, IsNvidia = true, DriverVersion = version, DriverVersionRaw = nvidia.DriverVersionRaw,
            DriverState = state, IsGameRunning = gameRunning,
            DriverAdvice = state switch
            {
                ShaderDriverState.ProblemSeries => $"NVIDIA 驱动 {version} 属于已知问题分支，建议更换驱动版本。",
                ShaderDriverState.Ok => $"NVIDIA 驱动 {version}，版本正常。",
                _ => "无法识别 NVIDIA 驱动版本：" + nvidia.DriverVersionRaw,
            },
        };
    }

    public Task<ShaderStatus> GetStatusAsync() => Task.Run(() => Evaluate(ReadAdapters(), DeltaForceLocator.IsGameRunning()));

    public Task<ShaderDiagnosis> DiagnoseAsync() => new ShaderInspection().DiagnoseAsync();

    /// <summary>
    /// 按证据给出诊断等级：596 问题驱动为 OldDriver，游戏运行中为 Unverified；各安装的 PSOCache 无法读取或有
    /// 0 字节（写入中断）文件为 Bad，目录不存在为 Missing，总量超过驱动着色器缓存大小（NvShaderInspection）为
    /// CacheOverGiant，尚无缓存文件为 Cold；之后按显卡给出 Warning、NotApplicable、B 或 Good。
    /// </summary>
    internal static ShaderDiagnosis Diagnose(List<DisplayAdapter>? adapters, bool gameRunning, Func<NvShaderCacheReport> readCacheSizes)
    {
        var status = Evaluate(adapters, gameRunning);
        var details = new List<string> { status.DriverAdvice };
        var psoDirs = DeltaForceLocator.FindPsoCachePaths().ToList();
        int files = 0, missing = 0, cold = 0, bad = 0;
        long bytes = 0;
        if (psoDirs.Count == 0) { missing++; details.Add("未找到三角洲安装目录，没有 PSOCache。"); }
        foreach (var dir in psoDirs)
        {
            if (!Directory.Exists(dir)) { missing++; details.Add(dir + "：不存在（尚未生成或已清理）。"); continue; }
            try
            {
                var found = new DirectoryInfo(dir).EnumerateFiles("*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false }).ToList();
                int empty = found.Count(f => f.Length == 0);
                long size = found.Sum(f => f.Length);
                files += found.Count; bytes += size;
                if (found.Count == 0) cold++;
                if (empty > 0) bad++;
                details.Add($"{dir}：{found.Count} 个文件，{size / 1048576d:0.0} MB" + (empty > 0 ? $"，其中 {empty} 个为 0 字节（写入中断）。" : "。"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { bad++; details.Add(dir + "：无法读取（" + ex.Message + "）。"); }
        }
        // 驱动设置的着色器缓存大小（MB）即缓存上限；关闭、无限制或读取不到时不设上限。
        long bound = status.IsNvidia && files > 0 ? readCacheSizes().Scopes.Where(s => s.Value is > 0 and < uint.MaxValue)
            .Select(s => s.Value!.Value * 1048576L).DefaultIfEmpty(long.MaxValue).Min() : long.MaxValue;
        // 621.xx 为 ASD 驱动：仍有本地 PSOCache 时先记为 B 层，再由 D3DSCache 落盘证据判定 ASD 是否已激活。
        bool asd = status.IsNvidia && ShaderCacheCleanupPolicy.IncludesSystemD3DCache(status.GpuDetectionState, status.DriverVersion);
        var layout = !status.IsNvidia ? ShaderCacheLayout.Unspecified : asd && files == 0 ? ShaderCacheLayout.Asd : ShaderCacheLayout.Legacy;
        var level = status.DriverState == ShaderDriverState.ProblemSeries ? ShaderDiagLevel.AbnormalDriverIssue
            : status.IsGameRunning ? ShaderDiagLevel.Info
            : bad > 0 ? ShaderDiagLevel.Bad
            : missing > 0 ? ShaderDiagLevel.Missing
            : bytes > bound ? ShaderDiagLevel.CacheOverGiant
            : cold > 0 ? ShaderDiagLevel.Cold
            : status.GpuDetectionState == ShaderGpuDetectionState.Unknown ? ShaderDiagLevel.Warning
            : !status.IsNvidia ? ShaderDiagLevel.NotApplicable
            : asd ? ShaderDiagLevel.B
            : ShaderDiagLevel.Normal;
        var diagnosis = new ShaderDiagnosis
        {
            Level = level, CacheLayout = layout, IsLayoutUncertain = status.IsNvidia && status.DriverVersion.Length == 0,
            Summary = level switch
            {
                ShaderDiagLevel.AbnormalDriverIssue => "驱动版本存在问题：" + status.DriverAdvice,
                ShaderDiagLevel.Warning => "显卡信息读取失败，诊断不完整。",
                ShaderDiagLevel.NotApplicable => "非 NVIDIA 显卡，仅列出本地 PSOCache。",
                ShaderDiagLevel.Info => "游戏正在运行，缓存仍可能写入。",
                ShaderDiagLevel.Bad => "PSOCache 无法读取或有写入中断的文件，缓存可能已损坏。",
                ShaderDiagLevel.Missing => "未找到 PSOCache（尚未生成或已清理）。",
                ShaderDiagLevel.CacheOverGiant => $"PSOCache 共 {bytes / 1048576d:0.0} MB，超过驱动着色器缓存大小 {bound / 1048576} MB。",
                ShaderDiagLevel.Cold => "PSOCache 中还没有缓存文件，着色器尚未预热。",
                ShaderDiagLevel.B => $"ASD 驱动下仍有本地 PSOCache（B 层，共 {files} 个文件）。",
                _ => $"着色器缓存正常（PSOCache 共 {files} 个文件）。",
            },
            Details = details,
            Advice = level switch
            {
                ShaderDiagLevel.AbnormalDriverIssue => "先更换驱动版本，再清理 PSOCache 并进入游戏重新预热。",
                ShaderDiagLevel.Missing or ShaderDiagLevel.Cold => "进入游戏完成着色器预热后再检测；预热期间首局可能卡顿。",
                ShaderDiagLevel.Bad => "清理 PSOCache 后进入游戏重新预热。",
                ShaderDiagLevel.CacheOverGiant => "清理 PSOCache 后进入游戏重新预热，并核对驱动的着色器缓存大小设置。",
                _ => "遇到频繁卡顿时可清理 PSOCache 后重新预热；清理后首局可能卡顿。",
            },
        };
        var nvidia = adapters?.FirstOrDefault(a => ShaderInspection.IsNvidiaAdapter(null, a.Name, a.PnpDeviceId));
        return asd && psoDirs.Count > 0 ? D3dsCacheInspection.Combine(diagnosis, D3dsCacheInspection.Read(psoDirs[0], nvidia?.PnpDeviceId ?? "")) : diagnosis;
    }

    /// <summary>
    /// 清理当前范围内各安装的 PSOCache；全部目录且确认共享清理时，实测 NVIDIA 621.xx 再同步清理 D3DSCache。
    /// </summary>
    public async Task<OperationResult> ClearPsoCacheAsync(CancellationToken token)
    {
        if (DeltaForceLocator.IsGameRunning()) return OperationResult.Fail("三角洲正在运行，请退出游戏后再清理。");
        var dirs = DeltaForceLocator.FindPsoCachePaths().ToList();
        if (GameInstallationScope.AllowsSharedCleanup)
        {
            var status = await GetStatusAsync();
            if (ShaderCacheCleanupPolicy.IncludesSystemD3DCache(status.GpuDetectionState, status.DriverVersion))
                dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache"));
        }
        return ToResult(await Task.Run(() => CleanupService.ClearCaches(dirs, null, token)));
    }

    internal static OperationResult ToResult(ShaderCacheCleanupResult result)
        => result.Cancelled || result.GameStarted || result.FailedItems > 0 && result.DeletedFiles == 0
            ? OperationResult.Fail(result.Message)
            : new OperationResult { Success = true, IsPartial = result.Partial, Message = result.Message };
}
