/*
 * Checks and resets the graphics driver's shader cache size, and deletes old shader caches, for
 * one game and globally. Every action runs through RunAsync, so only one runs at a time, and
 * SyncButtons turns the busy flag plus _ready and _canClean into enabled states. RefreshAsync
 * recomputes those flags and the status banner from the driver environment and the shader status.
 * Apply, restore and verify each call it again afterwards. Size changes go through
 * INvProfileService, while cache deletion is a backend call on the system channel whose payload is
 * deserialized into an OperationResult.
 */
using System;
using System.Threading.Tasks;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RaldeTix.Views;

public sealed partial class ShaderRecoveryPage : Page
{
    /// <summary>
    /// Read once when the page is created, so confirmation dialogs use the backend session that was
    /// current at that moment.
    /// </summary>
    private readonly PageBackendLease _pageOwner = PageBackendSessions.Manager.Current;
    private readonly INvProfileService _nv = ServiceLocator.NvProfile;
    private readonly BackendCaller _system = new("system", PageBackendSessions.Manager.Current);
    /// <summary>
    /// _ready gates the size pickers and the apply and restore buttons, and _canClean gates
    /// deletion; RefreshAsync recomputes both and SyncButtons reads them.
    /// </summary>
    private bool _busy, _ready, _canClean;
    private string _returnTag = "nvsettings";

    public ShaderRecoveryPage()
    {
        InitializeComponent();
        // Both pickers share one label list, so a selected index maps to the matching entry in
        // NvShaderCacheChoices.Values.
        GlobalSize.ItemsSource = GameSize.ItemsSource = NvShaderCacheChoices.Labels;
        GlobalSize.SelectedIndex = GameSize.SelectedIndex = 0;
        // The first check runs through RunAsync so the controls stay disabled while it loads.
        Loaded += async (_, _) => await RunAsync(RefreshAsync);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter, including null or a non-string, sends Back to the driver settings
        // page.
        _returnTag = (e.Parameter as string) switch { "shader" => "shader", "dashboard" => "dashboard", _ => "nvsettings" };
    }

    private void SyncButtons()
    {
        RefreshButton.IsEnabled = VerifyButton.IsEnabled = !_busy;
        ApplyGlobalButton.IsEnabled = ApplyGameButton.IsEnabled = RestoreButton.IsEnabled = !_busy && _ready;
        CleanButton.IsEnabled = !_busy && _canClean;
        GlobalSize.IsEnabled = GameSize.IsEnabled = !_busy && _ready;
        GameCacheChoice.IsEnabled = NvidiaCacheChoice.IsEnabled = !_busy;
    }

    /// <summary>
    /// Serializes page actions: a call made while another runs returns without running. Any
    /// exception becomes an error banner instead of escaping the async void handlers.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; SyncButtons();
        try { await action(); }
        catch (Exception ex)
        {
            StatusBar.Severity = InfoBarSeverity.Error; StatusBar.Title = "操作未完成"; StatusBar.Message = ex.Message;
        }
        finally { _busy = false; SyncButtons(); }
    }

    private async Task RefreshAsync()
    {
        // Cleared first, so a query that throws leaves the controls disabled instead of keeping
        // the previous permissions.
        _ready = _canClean = false;
        var env = await _nv.GetEnvironmentAsync();
        var shader = await ServiceLocator.Shader.GetStatusAsync();
        // Applying sizes needs an NVIDIA GPU with NVAPI available and the game closed; cleaning
        // only needs the game closed.
        _ready = env.IsNvidia && env.NvApiAvailable && !shader.IsGameRunning;
        _canClean = !shader.IsGameRunning;
        CurrentText.Text = env.ShaderCache?.Details ?? "后端未返回缓存大小，无法确认。";
        // Precedence: a non-default size is an error. Otherwise an incomplete reading, a running
        // game or locked profile files is a warning. Only a complete reading with none of these is
        // informational.
        StatusBar.Severity = env.ShaderCache?.HasNonDefault == true ? InfoBarSeverity.Error
            : env.ShaderCache?.Complete != true || shader.IsGameRunning || env.DrsFilesLocked ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
        StatusBar.Title = shader.IsGameRunning ? "请先完全退出三角洲" : env.ShaderCache?.HasNonDefault == true ? "缓存大小非默认，请恢复默认" : "缓存设置检测";
        StatusBar.Message = (env.ShaderCache?.Advice ?? "无法确认缓存大小，请重新检测。") +
                            (env.DrsFilesLocked ? "\n数据库只读锁定：请先返回 N 卡设置页解除只读，再应用大小。" : "");
        // Locked profile database files block applying sizes even when everything else is ready,
        // matching the unlock hint added to the message.
        if (env.DrsFilesLocked) _ready = false;
    }

    private async Task<bool> ConfirmAsync(string title, string message, string button)
    {
        // Close is the default button, so pressing Enter cancels instead of confirming.
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = message, PrimaryButtonText = button, CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
        return await dialog.ShowWithBackendRecoveryAsync(pageOwner: _pageOwner) == ContentDialogResult.Primary;
    }

    private async Task ApplyAsync(string scope, ComboBox combo)
    {
        int index = combo.SelectedIndex;
        // Rejects no selection (-1) or an index beyond the value list; RunAsync shows the message
        // as an error banner.
        if (index < 0 || index >= NvShaderCacheChoices.Values.Length) throw new InvalidOperationException("请选择缓存大小。");
        // Null means driver default and is sent as such. For 0 the dialog adds the disabled-cache
        // note, for any other value it adds the non-default warning, and for null it adds nothing.
        uint? value = NvShaderCacheChoices.Values[index];
        bool ok = await ConfirmAsync("应用着色器缓存大小？", $"{(scope == "global" ? "将修改全局及基础配置，会影响其他游戏。" : "仅修改三角洲程序配置。")}\n选择：{NvShaderCacheChoices.Labels[index]}{(value == 0 ? "\n暂时关闭后，请清理缓存并恢复驱动默认，再进入游戏预热。" : value.HasValue ? "\n非默认大小有三角洲抽帧反馈，建议选择驱动默认。" : "")}\n只修改缓存大小，不重置其他驱动设置；操作前原值会记录到工具日志。", "应用");
        if (!ok) return;
        var result = await _nv.SetShaderCacheSizeAsync(scope, value);
        // Refresh runs before the result is shown, so the error banner below overrides the status
        // RefreshAsync just wrote.
        await RefreshAsync();
        CleanupText.Text = result.Message;
        if (!result.Success)
        {
            StatusBar.Severity = InfoBarSeverity.Error; StatusBar.Title = "设置未确认生效"; StatusBar.Message = result.Message;
        }
    }

    private async void ApplyGlobal_Click(object sender, RoutedEventArgs e) => await RunAsync(() => ApplyAsync("global", GlobalSize));
    private async void ApplyGame_Click(object sender, RoutedEventArgs e) => await RunAsync(() => ApplyAsync("game", GameSize));
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(RefreshAsync);
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Navigation is ignored while an action is running.
        if (!_busy) Frame.Navigate(_returnTag switch { "shader" => typeof(ShaderPage), "dashboard" => typeof(DashboardPage), _ => typeof(NvSettingsPage) });
    }
    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers selection events raised before DisabledWarning is assigned; the
        // warning opens when either picker sits at index 1.
        if (DisabledWarning != null)
            DisabledWarning.IsOpen = GlobalSize.SelectedIndex == 1 || GameSize.SelectedIndex == 1;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!await ConfirmAsync("恢复缓存大小默认？", "仅恢复全局、基础与三角洲的着色器缓存大小，不重置其他驱动选项。全局变化会影响其他游戏。缓存不会在此步删除。", "恢复默认")) return;
        // Global is restored first; the game profile is changed only if that succeeded, otherwise
        // a failed result is reported for it without calling the service.
        var global = await _nv.SetShaderCacheSizeAsync("global", null);
        var game = global.Success ? await _nv.SetShaderCacheSizeAsync("game", null) : OperationResult.Fail("全局未确认恢复，未继续修改三角洲。");
        await RefreshAsync();
        CleanupText.Text = $"全局：{global.Message}\n三角洲：{game.Message}";
        // The pickers return to index 0 only when both scopes succeed; any failure keeps the
        // selections and shows both messages as an error.
        if (global.Success && game.Success) GlobalSize.SelectedIndex = GameSize.SelectedIndex = 0;
        else { StatusBar.Severity = InfoBarSeverity.Error; StatusBar.Title = "默认恢复未全部完成"; StatusBar.Message = CleanupText.Text; }
    });

    private async void Clean_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        bool game = GameCacheChoice.IsChecked == true;
        bool nvidia = NvidiaCacheChoice.IsChecked == true;
        // The NVIDIA choice is also passed to the installation picker below.
        if (!game && !nvidia) throw new InvalidOperationException("请至少选择一种缓存。");
        var selection = await GameInstallationPicker.PickAsync(XamlRoot, "清理恢复页缓存", nvidia);
        // A null selection means the picker was cancelled, so nothing is deleted.
        if (selection is null)
            return;
        if (!await ConfirmAsync("删除所选旧缓存？", GameInstallationPicker.Describe(selection) +
            $"{(game ? "· 所选三角洲安装目录内 PSOCache\n" : "")}{(nvidia ? "· 当前用户 NVIDIA DXCache 与 Windows D3DSCache，其他游戏也将重新编译\n" : "")}" +
            $"{(game && !nvidia ? (selection.AllInstallations ? "执行时确认 NVIDIA 621.xx 驱动后，还会同步清理当前用户的 %LOCALAPPDATA%\\D3DSCache。该目录包含其他游戏与应用的系统着色器缓存，清理后也会重新编译。" : "仅清理本地缓存，保留系统和驱动共享缓存。") + "\n" : "")}请退出三角洲和其他图形应用。删除无法撤销；占用或链接项会跳过并报告。清理后恢复驱动默认，再进入游戏重新预热。", "删除缓存")) return;
        var result = await _system.InvokeAsync(
            "system.shader.recovery-clean",
            new ShaderRecoveryCleanArgs
            {
                Selection = GameInstallationPicker.ConfirmShared(selection),
                GameCache = game,
                NvidiaCache = nvidia
            });
        // With no payload, the backend's top-level message becomes a failed result, so the banner
        // still shows a warning.
        var local = result.Data is { } data ? BackendJson.Deserialize<OperationResult>(data) : OperationResult.Fail(result.Message);
        CleanupText.Text = local.Message;
        StatusBar.Title = local.Success ? "所选缓存已处理，请恢复默认并重新预热" : "部分缓存未完成，请核对后重试";
        StatusBar.Severity = local.Success ? InfoBarSeverity.Informational : InfoBarSeverity.Warning;
        StatusBar.Message = local.Message;
    });

    private async void Verify_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await RefreshAsync();
        // Reads the environment again after RefreshAsync; verification passes only when that
        // reading is complete and reports no non-default size.
        var cache = (await _nv.GetEnvironmentAsync()).ShaderCache;
        WarmupText.Text = cache?.Complete == true && !cache.HasNonDefault
            ? "缓存大小检测通过。现在可以手动启动游戏，等待着色器编译结束，并在训练或非排位场景逐步加载地图。首次加载可能卡顿；工具不能检测游戏内预热是否完成。"
            : "尚不能确认全局和三角洲都已恢复默认。请先恢复默认并重新检测；不要在缓存仍关闭时预热。";
    });
}
