using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// 显卡伪装页：经 gpu 后端读取默认游戏显卡的驱动名称与型号备份、预览并写入要让游戏读到的型号、
/// 重新加载驱动，以及按型号备份恢复（只写回名称，或写回并重新加载驱动）。
/// </summary>
public sealed partial class GpuSpoofViewModel : ObservableObject
{
    private readonly Func<string, object, Task<BackendResult>> _invoke;
    private GpuSpoofStatus? _status;
    private GpuSpoofStatus? _preview;

    public GpuSpoofViewModel() : this(new BackendCaller("gpu", PageBackendSessions.Manager.Current)) { }

    private GpuSpoofViewModel(BackendCaller caller) : this((command, args) => caller.InvokeAsync(command, args)) { }

    internal GpuSpoofViewModel(Func<string, object, Task<BackendResult>> invoke) => _invoke = invoke;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModelError), nameof(CanApply))]
    private string model = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRefresh), nameof(CanApply), nameof(CanReload), nameof(CanRestore))]
    private bool isBusy;
    [ObservableProperty] private string statusText = "正在读取显卡型号…";
    [ObservableProperty] private InfoBarSeverity statusSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private string currentName = "";
    [ObservableProperty] private string originalName = "";
    [ObservableProperty] private string watchText = "";
    [ObservableProperty] private InfoBarSeverity watchSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private string resultText = "";
    [ObservableProperty] private bool rebootRequired;

    /// <summary>GpuSpoofService.Refuse's rule, shown once something is typed.</summary>
    public string ModelError => Model.Length == 0 ? "" : GpuSpoofService.Refuse(Model) ?? "";
    public bool CanRefresh => !IsBusy;
    public bool CanApply => !IsBusy && _status?.Available == true && GpuSpoofService.Refuse(Model) is null;
    public bool CanReload => !IsBusy && _status?.Available == true;
    /// <summary>Restoring needs a model backup; the backup also outlives a removed adapter, whose record restore then drops.</summary>
    public bool CanRestore => !IsBusy && _status?.OriginalName is not null;

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await ReadAsync(); }
        finally { IsBusy = false; }
    }

    private async Task ReadAsync()
    {
        try
        {
            Show(BackendResults.RequireData<GpuSpoofStatus>(await _invoke("gpu.spoof.status", new { }), "读取显卡型号"));
            var watch = BackendResults.RequireData<GpuSpoofWatch>(await _invoke("gpu.watch.evaluate", new { }), "核对显卡伪装");
            WatchText = watch.Detail;
            // A recorded spoof whose name went back (a driver update or reinstall) has lapsed.
            WatchSeverity = !watch.Active ? InfoBarSeverity.Informational : watch.Holds ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            StatusSeverity = InfoBarSeverity.Error;
        }
    }

    private void Show(GpuSpoofStatus status)
    {
        _status = status;
        StatusText = status.Detail;
        StatusSeverity = !status.Available ? InfoBarSeverity.Warning : status.Spoofed ? InfoBarSeverity.Informational : InfoBarSeverity.Success;
        CurrentName = status.CurrentName;
        OriginalName = status.OriginalName ?? "无备份（未伪装过）";
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanReload));
        OnPropertyChanged(nameof(CanRestore));
    }

    /// <summary>
    /// The preview of the typed model for the confirmation; null when the model is refused or the
    /// preview failed (ResultText says why).
    /// </summary>
    public async Task<GpuSpoofStatus?> PreviewAsync()
    {
        _preview = null;
        if (IsBusy || !CanApply) return null;
        IsBusy = true;
        try
        {
            _preview = BackendResults.RequireData<GpuSpoofStatus>(
                await _invoke("gpu.spoof.driver-name.preview", new GpuSpoofArgs { Model = Model.Trim() }), "预览显卡型号");
            if (_preview.Available) return _preview;
            ResultText = _preview.Detail;
            return null;
        }
        catch (Exception ex) { ResultText = ex.Message; return null; }
        finally { IsBusy = false; }
    }

    /// <summary>Writes the model of the confirmed preview, not whatever the box holds by now.</summary>
    public Task<OperationResult> ApplyAsync() => _preview?.Target is { } target
        ? RunAsync("gpu.spoof.apply", new GpuSpoofArgs { Model = target }, "伪装显卡型号")
        : Task.FromResult(OperationResult.Fail("请先确认要写入的显卡型号。"));

    /// <summary>Restarts the display adapter so the driver reads its name again; 3010 asks for a reboot.</summary>
    public Task<OperationResult> ReloadAsync() => RunAsync("gpu.spoof.reload", new { }, "重新加载显卡驱动");

    /// <summary>Writes the original model back and reloads the driver.</summary>
    public Task<OperationResult> RestoreAsync() => RunAsync("gpu.spoof.restore", new { }, "恢复原显卡型号");

    /// <summary>Writes the original model back only; it takes effect at the next driver reload.</summary>
    public Task<OperationResult> RestoreNameAsync() => RunAsync("gpu.spoof.driver-name.restore", new { }, "恢复驱动名称");

    private async Task<OperationResult> RunAsync(string command, object args, string what)
    {
        if (IsBusy) return OperationResult.Fail("另一项显卡伪装操作仍在进行，请稍后重试。");
        IsBusy = true;
        try
        {
            OperationResult result;
            try { result = BackendResults.Map(await _invoke(command, args), what); }
            catch (Exception ex) { result = OperationResult.Fail($"{what}未完成：{ex.Message}"); }
            _preview = null;
            ResultText = result.Message;
            RebootRequired |= result.RequiresReboot;
            await ReadAsync();
            return result;
        }
        finally { IsBusy = false; }
    }
}
