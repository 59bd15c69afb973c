using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// 控制面板：内存、低内存配置、启动计时器与着色器缓存的健康卡片，以及后台预读优化项目的进度。
/// 每张卡片给出状态等级与说明，需要处理时提示进入对应的恢复页。
/// </summary>
internal sealed partial class DashboardViewModel : ObservableObject
{
    private const string ShaderPauseReason = "三角洲运行中，着色器检测已暂停，退出游戏后自动重新检测";
    private readonly DashboardMemoryObserver _memory;
    private readonly Func<bool?> _game;
    private readonly Func<Action, bool> _dispatch;
    private readonly Func<bool, Task<TimerRecoveryStatus>> _timer;
    private readonly Func<bool, Task<LowMemoryStatus>> _lowMemory;
    private readonly Func<Func<bool>, Task<DashboardShaderHealthResult>> _shader;
    private LowMemoryStatus? _lowMemoryStatus;
    private bool _active;
    // Bumped by Stop and by every new shader check, so an older check stops between its reads.
    private int _shaderGeneration;

    [ObservableProperty] private DashboardHealthState memoryState = DashboardHealthState.Information;
    [ObservableProperty] private string memoryText = "正在读取内存…";
    [ObservableProperty] private string lowMemoryText = "";
    [ObservableProperty] private bool showMemoryRecovery;
    [ObservableProperty] private DashboardHealthState timerState = DashboardHealthState.Information;
    [ObservableProperty] private string timerTitle = "计时器配置";
    [ObservableProperty] private string timerText = "正在检测…";
    [ObservableProperty] private bool showTimerRecovery;
    [ObservableProperty] private DashboardHealthState shaderState = DashboardHealthState.Information;
    [ObservableProperty] private string shaderText = "正在检测…";
    [ObservableProperty] private bool showShaderRecovery;
    [ObservableProperty] private bool showShaderPage;
    [ObservableProperty] private bool shaderPaused;
    [ObservableProperty] private string pausedText = "";
    [ObservableProperty] private string scanText = OptimizationScan.ProgressText;
    [ObservableProperty] private bool isChecking;

    /// <param name="dispatch">Runs an action on the page's UI thread; false when it could not be queued.</param>
    public DashboardViewModel(IShaderService shader, INvProfileService nv, Func<Action, bool> dispatch)
        : this(PhysicalMemoryInspection.Read, () => PageBackendSessions.Manager.DeltaRunning, dispatch,
            TimerHealthCache.ReadAsync, refresh => LowMemoryHealthCache.ReadAsync(refresh),
            canContinue => DashboardShaderHealth.CheckAsync(shader, nv, canContinue))
    { }

    internal DashboardViewModel(Func<PhysicalMemoryReadResult> memory, Func<bool?> game, Func<Action, bool> dispatch,
        Func<bool, Task<TimerRecoveryStatus>> timer, Func<bool, Task<LowMemoryStatus>> lowMemory,
        Func<Func<bool>, Task<DashboardShaderHealthResult>> shader)
    {
        _game = game;
        _dispatch = dispatch;
        _timer = timer;
        _lowMemory = lowMemory;
        _shader = shader;
        _memory = new DashboardMemoryObserver(new DashboardMemorySampler(memory), game, dispatch);
        _memory.Updated += OnMemory;
    }

    /// <summary>The page is shown: follow memory, the game state and the optimization scan, and run every check.</summary>
    public void Start()
    {
        if (_active) return;
        _active = true;
        PageBackendSessions.Manager.Changed += OnSessionsChanged;
        OptimizationScan.Changed += OnScanChanged;
        _memory.Start();
        UpdateScan();
        _ = RefreshAsync();
    }

    public void Stop()
    {
        if (!_active) return;
        _active = false;
        _shaderGeneration++;
        PageBackendSessions.Manager.Changed -= OnSessionsChanged;
        OptimizationScan.Changed -= OnScanChanged;
        _memory.Stop();
    }

    /// <summary>Samples memory again; the page calls it on its refresh timer.</summary>
    public void PulseMemory() => _memory.Pulse();

    /// <summary>Reads the timer, low-memory and shader state afresh; a check already running is not repeated.</summary>
    public async Task RefreshAsync()
    {
        if (IsChecking) return;
        IsChecking = true;
        try
        {
            _memory.Pulse(true);
            await Task.WhenAll(CheckTimerAsync(), CheckLowMemoryAsync(), CheckShaderAsync());
        }
        finally { IsChecking = false; }
    }

    private void OnMemory(DashboardMemoryReading reading)
    {
        MemoryState = reading.State;
        MemoryText = reading.Text;
        UpdateMemoryRecovery();
        UpdatePaused();
    }

    private async Task CheckLowMemoryAsync()
    {
        try { _lowMemoryStatus = await _lowMemory(true); }
        catch (Exception ex) { _lowMemoryStatus = new LowMemoryStatus(null, Error: ex.Message); }
        LowMemoryText = LowMemoryDescription(_lowMemoryStatus);
        UpdateMemoryRecovery();
    }

    /// <summary>
    /// The low-memory page is offered when memory runs short (warning or abnormal) or a PC at or
    /// below 16 GB still has a setting to adjust.
    /// </summary>
    private void UpdateMemoryRecovery() => ShowMemoryRecovery =
        DashboardMemoryHealth.SuggestRecovery(MemoryState) || _lowMemoryStatus is { NeedsAttention: true };

    /// <summary>Empty above 16 GB, where the low-memory settings do not apply.</summary>
    internal static string LowMemoryDescription(LowMemoryStatus status)
    {
        if (!status.CapacityKnown) return "物理内存容量未确认" + (status.Error.Length > 0 ? "：" + status.Error : "。");
        if (!status.IsLowCapacity) return "";
        if (status.NeedsAttention)
            return "低内存配置待调整：" + string.Join("、", Enum.GetValues<LowMemoryAction>()
                .Where(action => status.Needs(action) == true).Select(action => action switch
                {
                    LowMemoryAction.SysMain => "SysMain",
                    LowMemoryAction.MemoryCompression => "内存压缩",
                    LowMemoryAction.PageCombining => "分页合并",
                    _ => "预读取",
                }));
        return status.Complete ? "低内存配置已就绪。" : "低内存配置待核对：" + status.Error;
    }

    private async Task CheckTimerAsync()
    {
        try
        {
            var notice = TimerHealthPresentation.Create(await _timer(true));
            TimerState = notice.IsError ? DashboardHealthState.Abnormal
                : notice.IsOpen ? DashboardHealthState.Warning : DashboardHealthState.Normal;
            TimerTitle = notice.Title;
            TimerText = notice.Message;
            ShowTimerRecovery = notice.IsOpen;
        }
        catch (Exception ex)
        {
            // The recovery page reads the configuration again, so it stays reachable after a failed check.
            TimerState = DashboardHealthState.CheckFailed;
            TimerTitle = "计时器检测失败";
            TimerText = ex.Message;
            ShowTimerRecovery = true;
        }
    }

    private async Task CheckShaderAsync()
    {
        int generation = ++_shaderGeneration;
        try
        {
            var result = await _shader(() => generation == _shaderGeneration);
            if (generation != _shaderGeneration) return;
            ShaderPaused = false;
            ShaderState = result.State;
            ShaderText = result.Text;
            ShowShaderRecovery = result.OpenCacheRecovery;
            ShowShaderPage = result.ShowAction;
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer check or by Stop, or paused because the game runs.
            if (generation != _shaderGeneration) return;
            ShaderPaused = true;
            ShaderState = DashboardHealthState.Information;
            ShaderText = ShaderPauseReason + "。";
            ShowShaderRecovery = ShowShaderPage = false;
        }
        catch (Exception ex)
        {
            if (generation != _shaderGeneration) return;
            ShaderPaused = false;
            ShaderState = DashboardHealthState.CheckFailed;
            ShaderText = "着色器检测未完成：" + ex.Message;
            ShowShaderRecovery = false;
            ShowShaderPage = true;
        }
        UpdatePaused();
    }

    private void UpdatePaused() =>
        PausedText = ShaderPaused ? DashboardMemoryHealth.PausedSummary(MemoryState, ShaderPauseReason) : "";

    /// <summary>
    /// The game state changed: memory is judged against the new state, and a shader check paused
    /// by the game runs again once the game is confirmed closed.
    /// </summary>
    internal void OnGameChanged()
    {
        if (!_active) return;
        _memory.Pulse(true);
        if (ShaderPaused && _game() == false) _ = CheckShaderAsync();
    }

    private void OnSessionsChanged() => _dispatch(OnGameChanged);

    private void OnScanChanged() => _dispatch(UpdateScan);

    private void UpdateScan() =>
        ScanText = OptimizationScan.ProgressText + (OptimizationScan.Error.Length > 0 ? "：" + OptimizationScan.Error : "");
}
