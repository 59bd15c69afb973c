using System.Globalization;
using System.Management;

namespace RaldeTix.Services;

/// <summary>
/// 着色器缓存：显卡驱动状态、PSOCache 诊断与清理。读取显卡经 WMI Win32_VideoController；
/// 清理只作用于当前安装目录范围，系统 D3DSCache 仅在全部目录且实测 NVIDIA 621.xx 时同步清理。
/// </summary>
public sealed class ShaderService
{
    internal sealed record DisplayAdapter(string Name, string PnpDeviceId, string DriverVersionRaw);

    internal static List<DisplayAdapter>? ReadAdapters()
    {
        try
        {
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5) };
            using var searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"),
                new ObjectQuery("SELECT Name, PNPDeviceID, DriverVersion FROM Win32_VideoController"), options);
            using var results = searcher.Get();
            var list = new List<DisplayAdapter>();
            foreach (ManagementObject item in results)
                using (item) list.Add(new(item["Name"] as string ?? "", item["PNPDeviceID"] as string ?? "", item["DriverVersion"] as string ?? ""));
            return list;
        }
        catch { return null; }
    }

    /// <summary>Windows 驱动版本的末五位数字即 NVIDIA 版本：32.0.15.6205 → 562.05。</summary>
    internal static string NvidiaVersion(string raw)
    {
        if (!Version.TryParse(raw, out var v) || v.Build < 0 || v.Revision is < 0 or > 9999) return "";
        var digits = v.Build.ToString(CultureInfo.InvariantCulture) + v.Revision.ToString("D4", CultureInfo.InvariantCulture);
        return digits.Length < 5 ? "" : digits[^5..^2] + "." + digits[^2..];
    }

    /// <summary>低于 531 判为过旧；596 分支为已知问题分支。</summary>
    internal static ShaderDriverState Classify(string version)
        => !int.TryParse(version.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) ? ShaderDriverState.NotApplicable
            : major < 531 ? ShaderDriverState.TooOld
            : major == 596 ? ShaderDriverState.ProblemSeries
            : ShaderDriverState.Ok;

    internal static ShaderStatus Evaluate(List<DisplayAdapter>? adapters, bool gameRunning)
    {
        if (adapters is null)
            return new ShaderStatus { GpuDetectionState = ShaderGpuDetectionState.Unknown, DriverAdvice = "无法读取显卡信息，请稍后重试。", IsGameRunning = gameRunning };
        var nvidia = adapters.FirstOrDefault(a => a.PnpDeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase));
        if (nvidia is null)
            return new ShaderStatus { GpuDetectionState = ShaderGpuDetectionState.NotPresent, DriverState = ShaderDriverState.NotApplicable,
                DriverAdvice = "未检测到 NVIDIA 显卡，驱动版本建议不适用。", IsGameRunning = gameRunning };
        var version = NvidiaVersion(nvidia.DriverVersionRaw);
        var state = Classify(version);
        return new ShaderStatus
        {
            GpuDetectionState = ShaderGpuDetectionState.Nvidia, IsNvidia = true, DriverVersion = version, DriverVersionRaw = nvidia.DriverVersionRaw,
            DriverState = state, IsGameRunning = gameRunning,
            DriverAdvice = state switch
            {
                ShaderDriverState.TooOld => $"NVIDIA 驱动 {version} 过旧，建议更新后再清理并预热着色器。",
                ShaderDriverState.ProblemSeries => $"NVIDIA 驱动 {version} 属于已知问题分支，建议更换驱动版本。",
                ShaderDriverState.Ok => $"NVIDIA 驱动 {version}，版本正常。",
                _ => "无法识别 NVIDIA 驱动版本：" + nvidia.DriverVersionRaw,
            },
        };
    }

    public Task<ShaderStatus> GetStatusAsync() => Task.Run(() => Evaluate(ReadAdapters(), DeltaForceLocator.IsGameRunning()));

    public Task<ShaderDiagnosis> DiagnoseAsync() => Task.Run(() =>
    {
        var adapters = ReadAdapters();
        var status = Evaluate(adapters, DeltaForceLocator.IsGameRunning());
        var details = new List<string> { status.DriverAdvice };
        var psoDirs = DeltaForceLocator.FindPsoCachePaths().ToList();
        int files = 0;
        foreach (var dir in psoDirs)
        {
            if (!Directory.Exists(dir)) { details.Add(dir + "：不存在（尚未生成或已清理）。"); continue; }
            var count = Directory.EnumerateFiles(dir, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).Count();
            files += count;
            details.Add($"{dir}：{count} 个文件，{CleanupService.Measure(dir) / 1048576d:0.0} MB。");
        }
        // 621.xx 为 ASD 驱动：仍有本地 PSOCache 时先记为 B 层，再由 D3DSCache 落盘证据判定 ASD 是否已激活。
        bool asd = status.IsNvidia && ShaderCacheCleanupPolicy.IncludesSystemD3DCache(status.GpuDetectionState, status.DriverVersion);
        var layout = !status.IsNvidia ? ShaderCacheLayout.Unspecified : asd && files == 0 ? ShaderCacheLayout.Asd : ShaderCacheLayout.Legacy;
        var level = status.GpuDetectionState == ShaderGpuDetectionState.Unknown ? ShaderDiagLevel.Warning
            : !status.IsNvidia ? ShaderDiagLevel.NotApplicable
            : status.DriverState is ShaderDriverState.TooOld or ShaderDriverState.ProblemSeries ? ShaderDiagLevel.AbnormalDriverIssue
            : status.IsGameRunning ? ShaderDiagLevel.Info
            : asd && files > 0 ? ShaderDiagLevel.B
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
                ShaderDiagLevel.B => $"ASD 驱动下仍有本地 PSOCache（B 层，共 {files} 个文件）。",
                _ => $"着色器缓存正常（PSOCache 共 {files} 个文件）。",
            },
            Details = details,
            Advice = level == ShaderDiagLevel.AbnormalDriverIssue ? "先更换驱动版本，再清理 PSOCache 并进入游戏重新预热。" : "遇到频繁卡顿时可清理 PSOCache 后重新预热；清理后首局可能卡顿。",
        };
        var nvidia = adapters?.FirstOrDefault(a => a.PnpDeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase));
        return asd && psoDirs.Count > 0 ? RaldeTix.Inspection.D3dsCacheInspection.Combine(diagnosis, RaldeTix.Inspection.D3dsCacheInspection.Read(psoDirs[0], nvidia?.PnpDeviceId ?? "")) : diagnosis;
    });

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
