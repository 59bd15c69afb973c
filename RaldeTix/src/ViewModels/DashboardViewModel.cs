using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// 控制面板：内存、低内存配置、启动计时器与着色器缓存的健康卡片，以及后台预读优化项目的进度。
/// 每张卡片给出状态等级与说明，需要处理时提示进入对应的恢复页。
/// </summary>
internal sealed class DashboardViewModel : ObservableObject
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

    private DashboardHealthState _memoryState = DashboardHealthState.Information;
    public DashboardHealthState MemoryState { get => _memoryState; set => SetProperty(ref _memoryState, value); }
    private string _memoryText = "正在读取内存…";
    public string MemoryText { get => _memoryText; set => SetProperty(ref _memoryText, value); }
    private string _lowMemoryText = "";
    public string LowMemoryText { get => _lowMemoryText; set => SetProperty(ref _lowMemoryText, value); }
    private bool _showMemoryRecovery;
    public bool ShowMemoryRecovery { get => _showMemoryRecovery; set => SetProperty(ref _showMemoryRecovery, value); }
    private DashboardHealthState _timerState = DashboardHealthState.Information;
    public DashboardHealthState TimerState { get => _timerState; set => SetProperty(ref _timerState, value); }
    private string _timerTitle = "计时器配置";
    public string TimerTitle { get => _timerTitle; set => SetProperty(ref _timerTitle, value); }
    private string _timerText = "正在检测…";
    public string TimerText { get => _timerText; set => SetProperty(ref _timerText, value); }
    private bool _showTimerRecovery;
    public bool ShowTimerRecovery { get => _showTimerRecovery; set => SetProperty(ref _showTimerRecovery, value); }
    private DashboardHealthState _shaderState = DashboardHealthState.Information;
    public DashboardHealthState ShaderState { get => _shaderState; set => SetProperty(ref _shaderState, value); }
    private string _shaderText = "正在检测…";
    public string ShaderText { get => _shaderText; set => SetProperty(ref _shaderText, value); }
    private bool _showShaderRecovery;
    public bool ShowShaderRecovery { get => _showShaderRecovery; set => SetProperty(ref _showShaderRecovery, value); }
    private bool _showShaderPage;
    public bool ShowShaderPage { get => _showShaderPage; set => SetProperty(ref _showShaderPage, value); }
    private bool _shaderPaused;
    public bool ShaderPaused { get => _shaderPaused; set => SetProperty(ref _shaderPaused, value); }
    private string _pausedText = "";
    public string PausedText { get => _pausedText; set => SetProperty(ref _pausedText, value); }
    private string _scanText = OptimizationScan.ProgressText;
    public string ScanText { get => _scanText; set => SetProperty(ref _scanText, value); }
    private bool _isChecking;
    public bool IsChecking { get => _isChecking; set => SetProperty(ref _isChecking, value); }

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
