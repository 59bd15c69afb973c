using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Services;

namespace RaldeTix.ViewModels;

/// <summary>
/// The GPU page: the DLSS indicator (read here, set through gpu.dlss-indicator.set) and the NVIDIA
/// display container service (gpu.nv-display-container.status/.change), over INvProfileService.
/// </summary>
public sealed partial class GpuOptimizeViewModel : ObservableObject
{
    private readonly INvProfileService _nv;
    private NvDlssIndicatorStatus? _dlss;
    private NvDisplayContainerStatus? _container;

    public GpuOptimizeViewModel() : this(ServiceLocator.NvProfile) { }

    internal GpuOptimizeViewModel(INvProfileService nv) => _nv = nv;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string dlssText = "正在读取 DLSS 指示器…";
    [ObservableProperty] private string containerText = "正在读取显示容器…";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private bool canEnableDlss;
    [ObservableProperty] private bool canDisableDlss;
    [ObservableProperty] private bool canChangeContainer;
    [ObservableProperty] private string containerActionText = "停用显示容器";

    /// <summary>What the confirmation of the display container switch says, by the direction the status allows.</summary>
    public string ContainerConfirmText => _container?.Restore == true
        ? "按备份恢复 NVIDIA 显示容器服务原来的启动方式；原来在运行的会重新启动。请先退出游戏。"
        : "将把 NVIDIA 显示容器服务设为禁用并停止，先备份原设置，可在本页恢复。停用期间 NVIDIA 控制面板等无法打开。请先退出游戏。";

    private void UpdateState()
    {
        // A non-standard stored value (Enabled null) can be set either way.
        CanEnableDlss = !IsBusy && _dlss is { CanSet: true, Enabled: not true };
        CanDisableDlss = !IsBusy && _dlss is { CanSet: true, Enabled: not false };
        // Only a status with a fingerprint may be switched, and only in the direction it names.
        CanChangeContainer = !IsBusy && _container?.Fingerprint is not null;
        ContainerActionText = _container?.Restore == true ? "恢复显示容器原设置" : "停用显示容器";
    }

    partial void OnIsBusyChanged(bool value) => UpdateState();

    private async Task RunAsync(Func<Task> work)
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await work(); }
        catch (Exception ex) { StatusText = ex.Message; }
        finally { IsBusy = false; }
    }

    public Task LoadAsync() => RunAsync(ReadAsync);

    /// <summary>Each part is read on its own, so a failed container read still shows the indicator.</summary>
    private async Task ReadAsync()
    {
        _dlss = null;
        _container = null;
        try
        {
            _dlss = await _nv.ReadDlssIndicatorAsync();
            DlssText = _dlss.Detail;
        }
        catch (Exception ex) { DlssText = "无法读取 DLSS 指示器：" + ex.Message; }
        try
        {
            _container = await _nv.ReadDisplayContainerAsync();
            ContainerText = _container.Detail;
        }
        catch (Exception ex) { ContainerText = "无法读取显示容器：" + ex.Message; }
        UpdateState();
    }

    public Task SetDlssIndicatorAsync(bool enabled) => RunAsync(async () =>
    {
        var result = await _nv.SetDlssIndicatorAsync(enabled);
        await ReadAsync();
        StatusText = result.Message;
    });

    /// <summary>Sends back the direction and fingerprint of the status shown, so a state changed since is refused.</summary>
    public Task ChangeDisplayContainerAsync() => RunAsync(async () =>
    {
        if (_container is not { Fingerprint: { } fingerprint } status) return;
        var result = await _nv.ChangeDisplayContainerAsync(new NvDisplayContainerChange(status.Restore, fingerprint));
        await ReadAsync();
        StatusText = result.Message;
    });
}
