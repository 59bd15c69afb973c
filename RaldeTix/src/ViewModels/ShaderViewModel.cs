using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// The shader page: the NVIDIA cache-size check, the driver advice, the PSO cache clear and
/// diagnosis through ServiceLocator.Shader, the system shader cache clean through the cleanup
/// service, and the manual ASD check (started by the system backend, finished and cancelled on its
/// local record).
/// </summary>
public sealed partial class ShaderViewModel : ObservableObject
{
    private static readonly Lazy<ICleanupService> SharedCleanup = new(() => new BackendCleanupService());
    private readonly Func<IShaderService> _shader;
    private readonly Func<ICleanupService> _cleanup;
    private readonly Func<Task<NvGpuEnvironmentInfo>> _readGpu;
    private readonly ManualAsdStore _store;
    /// <summary>The check's context under a picked selection, or under every installation for null.</summary>
    private readonly Func<GameInstallationSelection?, ManualAsdContext> _readContext;
    private ManualAsdSession? _session;
    private bool _manualAsdSupported;

    public ShaderViewModel() : this(() => ServiceLocator.Shader,
        () => PageBackendSessions.Service(SharedCleanup, () => new BackendCleanupService(), "shader"),
        NvEnvironmentInspection.ReadAsync, ManualAsdStore.Default, ReadContext) { }

    internal ShaderViewModel(Func<IShaderService> shader, Func<ICleanupService> cleanup, Func<Task<NvGpuEnvironmentInfo>> readGpu,
        ManualAsdStore store, Func<GameInstallationSelection?, ManualAsdContext> readContext)
    {
        _shader = shader; _cleanup = cleanup; _readGpu = readGpu; _store = store; _readContext = readContext;
    }

    private static ManualAsdContext ReadContext(GameInstallationSelection? selection)
    {
        // With a null selection no scope is entered and the context is read as it currently
        // stands. The scope is disposed when the method returns, after the read.
        using var scope = selection is null ? null : GameInstallationScope.Enter(selection);
        return ManualAsdInspection.ReadContext();
    }

    [ObservableProperty] private bool shaderCacheNonDefault;
    [ObservableProperty] private bool shaderCacheCheckFailed;
    [ObservableProperty] private string shaderCacheAdvice = "";
    [ObservableProperty] private string shaderCacheGameText = "";
    [ObservableProperty] private string shaderCacheGlobalText = "";
    [ObservableProperty] private string driverAdvice = "";
    [ObservableProperty] private InfoBarSeverity driverAdviceSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private string cacheText = "";
    [ObservableProperty] private string sysCacheText = "";
    [ObservableProperty] private string diagText = "尚未检测着色器缓存。";
    [ObservableProperty] private ShaderDiagLevel diagLevel = ShaderDiagLevel.NotApplicable;
    [ObservableProperty] private string manualAsdText = "";
    [ObservableProperty] private InfoBarSeverity manualAsdSeverity = InfoBarSeverity.Informational;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClearButtonText), nameof(ClearEnabled), nameof(CanRefresh))]
    private bool isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiagButtonText), nameof(CanDiagnose))]
    private bool diagBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CleanSystemButtonText), nameof(CanCleanSystem))]
    private bool isCleaningSystem;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStartManualAsd), nameof(CanFinishManualAsd), nameof(CanCancelManualAsd))]
    private bool manualAsdBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClearEnabled), nameof(CanCleanSystem), nameof(CanStartManualAsd))]
    private bool gameRunning;

    public string ClearButtonText => IsBusy ? "正在处理…" : "清理旧着色器";
    public bool ClearEnabled => !IsBusy && !GameRunning;
    public bool CanRefresh => !IsBusy;
    public string DiagButtonText => DiagBusy ? "正在检测…" : "检测着色器";
    public bool CanDiagnose => !DiagBusy;
    public string CleanSystemButtonText => IsCleaningSystem ? "正在清理…" : "清理系统着色器缓存";
    public bool CanCleanSystem => !IsCleaningSystem && !GameRunning;
    /// <summary>
    /// A new check may start unless one is cleaning or checking right now; a session left warming
    /// can be restarted.
    /// </summary>
    public bool CanStartManualAsd => !ManualAsdBusy && _manualAsdSupported && !GameRunning
        && _session?.Stage is not (ManualAsdStage.Cleaning or ManualAsdStage.Checking);
    /// <summary>Finishing scans for the large file, so it needs a cleaned, warming session.</summary>
    public bool CanFinishManualAsd => !ManualAsdBusy && _session?.Stage is ManualAsdStage.Warmup or ManualAsdStage.NotDetected;
    public bool CanCancelManualAsd => !ManualAsdBusy
        && _session?.Stage is ManualAsdStage.Cleaning or ManualAsdStage.Warmup or ManualAsdStage.NotDetected;

    public async Task LoadAsync()
    {
        // IsBusy is shared with ClearAsync, so a load and a clear never overlap, and a second load
        // is dropped.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            try
            {
                var status = await _shader().GetStatusAsync();
                GameRunning = status.IsGameRunning;
                DriverAdvice = status.DriverAdvice;
                // An unknown GPU detection with no driver verdict warns; otherwise the advice
                // stays informational.
                DriverAdviceSeverity = status.DriverState switch
                {
                    ShaderDriverState.TooOld or ShaderDriverState.ProblemSeries => InfoBarSeverity.Error,
                    ShaderDriverState.Ok => InfoBarSeverity.Success,
                    _ => status.GpuDetectionState == ShaderGpuDetectionState.Unknown ? InfoBarSeverity.Warning : InfoBarSeverity.Informational
                };
                CacheText = status.IsGameRunning
                    ? "三角洲正在运行：请完全退出游戏后再清理或判定。"
                    : $"显卡驱动：{(status.DriverVersion.Length > 0 ? status.DriverVersion : "未识别")}。清理会删除所选安装的 PSOCache，进入游戏后需重新预热。";
            }
            catch (Exception ex)
            {
                CacheText = "着色器状态读取失败：" + ex.Message;
                DriverAdvice = "驱动状态未能读取，请刷新重试。";
                DriverAdviceSeverity = InfoBarSeverity.Warning;
            }
            // The cache-size and manual ASD reads run even when the status read failed.
            await LoadShaderCacheAsync();
            LoadManualAsd();
        }
        finally { IsBusy = false; }
    }

    private async Task LoadShaderCacheAsync()
    {
        try
        {
            var gpu = await _readGpu();
            var report = gpu.ShaderCache;
            // For a non-NVIDIA GPU both flags are false, so neither bar shows.
            ShaderCacheNonDefault = gpu.IsNvidia && report?.HasNonDefault == true;
            // Only a complete report clears the check; a non-default finding shows in its own bar.
            ShaderCacheCheckFailed = gpu.IsNvidia && !ShaderCacheNonDefault && report?.Complete != true;
            ShaderCacheAdvice = !gpu.IsNvidia ? "" : report?.Advice ?? "着色器缓存大小无法读取，不能确认是否为驱动默认。";
            ShaderCacheGameText = !gpu.IsNvidia ? "默认游戏显卡不是 NVIDIA，无需检查着色器缓存大小。" : Lines(report, "三角洲");
            ShaderCacheGlobalText = !gpu.IsNvidia ? "" : Lines(report, "全局");
        }
        catch (Exception ex)
        {
            ShaderCacheNonDefault = false;
            ShaderCacheCheckFailed = true;
            ShaderCacheAdvice = "着色器缓存大小读取失败：" + ex.Message;
            ShaderCacheGameText = ShaderCacheGlobalText = "";
        }

        // The scope names are matched by ordinal prefix. A null report yields an empty string.
        static string Lines(NvShaderCacheReport? report, string scope)
            => string.Join("\n", report?.Scopes.Where(s => s.Scope.StartsWith(scope, StringComparison.Ordinal)).Select(s => $"{s.Scope}：{s.Detail}") ?? []);
    }

    private void LoadManualAsd()
    {
        try
        {
            // Supported is read before the session is shown, because the empty-session text and
            // CanStartManualAsd depend on it. A null selection reads the context under every
            // installation.
            _manualAsdSupported = _readContext(null).Supported;
            ShowManualAsd(ManualAsdInspection.Read(_store, () => _readContext(null)));
        }
        catch (Exception ex)
        {
            // Clearing the session closes finish and cancel, since they need a session id.
            _session = null;
            ManualAsdText = "手动 ASD 判定进度读取失败：" + ex.Message;
            ManualAsdSeverity = InfoBarSeverity.Warning;
            NotifyManualAsd();
        }
    }

    private void ShowManualAsd(ManualAsdSession? session)
    {
        _session = session;
        ManualAsdText = session is null
            ? _manualAsdSupported
                ? "尚未开始。开始后会清理 PSOCache 与当前用户的 D3DSCache；预热完成后检查是否出现大于 100MB 的缓存文件。"
                : "手动 ASD 判定仅适用于 NVIDIA 621 及以上驱动，且需识别到三角洲安装目录（自定义游戏模式不适用）。"
            : session.Message;
        // No session at all shows as informational.
        ManualAsdSeverity = session?.Stage switch
        {
            ManualAsdStage.Activated => InfoBarSeverity.Success,
            ManualAsdStage.NotDetected or ManualAsdStage.Expired or ManualAsdStage.Cleaning => InfoBarSeverity.Warning,
            ManualAsdStage.Interrupted => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational
        };
        NotifyManualAsd();
    }

    private void NotifyManualAsd()
    {
        OnPropertyChanged(nameof(CanStartManualAsd));
        OnPropertyChanged(nameof(CanFinishManualAsd));
        OnPropertyChanged(nameof(CanCancelManualAsd));
    }

    /// <summary>
    /// The backend cleans and saves the session only when the driver, user and folders still match
    /// the context the user confirmed, which travels as its id.
    /// </summary>
    public async Task StartManualAsdAsync(GameInstallationSelection selection)
    {
        if (!CanStartManualAsd) return;
        ManualAsdBusy = true;
        ManualAsdText = "正在清理 PSOCache 和 D3DSCache，请勿启动游戏…";
        ManualAsdSeverity = InfoBarSeverity.Informational;
        try
        {
            var context = _readContext(selection);
            // The context is read under the chosen selection before the call. Its id is the one
            // the backend compares against.
            ShowManualAsd(await _shader().StartManualAsdAsync(new ManualAsdStartArgs { ExpectedContextId = ManualAsdStore.ContextId(context), Selection = selection }));
        }
        catch (Exception ex) { ManualFailed("手动 ASD 判定未开始：", ex); }
        finally { ManualAsdBusy = false; }
    }

    public async Task FinishManualAsdAsync()
    {
        // The session is held in a local, so the id sent is the one the check passed for, even if
        // _session changes during the await.
        if (!CanFinishManualAsd || _session is not { } session) return;
        ManualAsdBusy = true;
        ManualAsdText = "正在检查 D3DSCache 中的缓存文件…";
        // Finishing runs off the UI thread and rechecks the context under every installation.
        try { ShowManualAsd(await Task.Run(() => ManualAsdInspection.Finish(_store, session.Id, () => _readContext(null)))); }
        catch (Exception ex) { ManualFailed("判定未完成：", ex); }
        finally { ManualAsdBusy = false; }
    }

    public async Task CancelManualAsdAsync()
    {
        if (!CanCancelManualAsd || _session is not { } session) return;
        ManualAsdBusy = true;
        try { ShowManualAsd(await Task.Run(() => ManualAsdInspection.Cancel(_store, session.Id))); }
        catch (Exception ex) { ManualFailed("取消未完成：", ex); }
        finally { ManualAsdBusy = false; }
    }

    /// <summary>The saved record stays the truth after a failure, so the buttons follow it again.</summary>
    private void ManualFailed(string what, Exception ex)
    {
        // The record is reloaded first so the buttons follow it. The error text and severity are
        // set afterwards, so they replace the text that ShowManualAsd wrote.
        LoadManualAsd();
        ManualAsdText = what + ex.Message;
        ManualAsdSeverity = InfoBarSeverity.Error;
    }

    public async Task<OperationResult?> ClearAsync()
    {
        // Null means the clean was not allowed to start, which is distinct from a failed result.
        if (!ClearEnabled) return null;
        IsBusy = true;
        try
        {
            var result = await _shader().ClearPsoCacheAsync();
            CacheText = result.Message;
            return result;
        }
        catch (Exception ex)
        {
            CacheText = "清理未完成：" + ex.Message;
            return OperationResult.Fail(CacheText);
        }
        finally { IsBusy = false; }
    }

    public async Task DiagnoseAsync()
    {
        if (DiagBusy) return;
        DiagBusy = true;
        try
        {
            var diagnosis = await _shader().DiagnoseAsync();
            DiagLevel = diagnosis.Level;
            // Empty lines are dropped, so an empty Advice or detail adds nothing.
            DiagText = string.Join("\n", new[] { LevelTitle(diagnosis.Level) + "：" + diagnosis.Summary }
                .Concat(diagnosis.Details).Append(diagnosis.Advice).Where(line => line.Length > 0));
        }
        catch (Exception ex)
        {
            DiagLevel = ShaderDiagLevel.Warning;
            DiagText = "检测未完成：" + ex.Message;
        }
        finally { DiagBusy = false; }
    }

    /// <summary>The levels as ShaderDiagLevel describes them; Good, Unverified and OldDriver are Normal, Info and AbnormalDriverIssue.</summary>
    internal static string LevelTitle(ShaderDiagLevel level) => level switch
    {
        ShaderDiagLevel.Normal => "正常",
        ShaderDiagLevel.Info => "未核实",
        ShaderDiagLevel.Abnormal => "异常",
        ShaderDiagLevel.AbnormalDriverIssue => "驱动问题",
        ShaderDiagLevel.Warning => "需注意",
        ShaderDiagLevel.B => "本地 B 层缓存",
        ShaderDiagLevel.Bicd => "已证实当前显卡的 ASD 缓存",
        ShaderDiagLevel.Cold => "缓存尚未预热",
        ShaderDiagLevel.Bad => "缓存损坏",
        ShaderDiagLevel.Missing => "缓存缺失",
        ShaderDiagLevel.CacheOverGiant => "缓存超过上限",
        _ => "不适用"
    };

    /// <summary>
    /// Complete only when nothing failed, remained or was interrupted; a clean that deleted files
    /// but not all of them is partial.
    /// </summary>
    public async Task<OperationResult?> CleanSystemShadersAsync()
    {
        if (!CanCleanSystem) return null;
        IsCleaningSystem = true;
        try
        {
            // The progress writes land on the UI context, and the final message replaces the last
            // of them.
            var clean = await _cleanup().CleanShaderCachesAsync(new Progress<string>(text => SysCacheText = text));
            // Even with nothing failed or remaining, the clean counts as complete only when
            // verification finished.
            bool complete = !clean.Partial && !clean.Cancelled && !clean.GameStarted && clean.FailedItems == 0
                && clean.RemainingFiles == 0 && clean.VerificationComplete;
            var result = new OperationResult
            {
                Success = complete, IsPartial = !complete && clean.DeletedFiles > 0,
                Message = clean.Message + (clean.Skipped.Count > 0 ? "\n" + string.Join("\n", clean.Skipped.Take(8)) : "")
            };
            SysCacheText = result.Message;
            return result;
        }
        catch (Exception ex)
        {
            SysCacheText = "清理未完成：" + ex.Message;
            return OperationResult.Fail(SysCacheText);
        }
        finally { IsCleaningSystem = false; }
    }
}
