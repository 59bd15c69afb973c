/*
 * Shows the boot timer settings disabledynamictick and useplatformtick as read by
 * TimerHealthCache, and lets the user remove them through a backend call. Every action goes
 * through RunAsync. It uses _busy to ignore overlapping requests, disables both buttons while work
 * runs, and turns any exception into an error in the status bar. Recovery re-reads the status
 * first, asks for confirmation, then sends the fingerprint of that read with the request. It
 * refreshes again afterwards.
 */
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace RaldeTix.Views;
public sealed partial class TimerRecoveryPage : Page
{
    /// <summary>
    /// Lease captured when the page is built; it is passed to the confirmation dialog.
    /// </summary>
    private readonly PageBackendLease _owner = PageBackendSessions.Manager.Current;
    private readonly BackendCaller _caller = new("system", PageBackendSessions.Manager.Current);
    private TimerRecoveryStatus? _status;
    private bool _busy;
    public TimerRecoveryPage() { InitializeComponent(); Loaded += async (_, _) => await RunAsync(RefreshAsync); }
    private async Task RunAsync(Func<Task> work)
    {
        // A second click while work is running is dropped, not queued.
        if (_busy) return;
        _busy = true; RefreshButton.IsEnabled = RecoverButton.IsEnabled = false;
        try { await work(); } catch (Exception ex) { StatusBar.Title = "未完成，请重新检测"; StatusBar.Message = ex.Message; StatusBar.Severity = InfoBarSeverity.Error; }
        finally
        {
            _busy = false;
            RefreshButton.IsEnabled = true;
            // Recover is enabled only when the last read found the settings readable and nothing
            // blocks writes. A failed first load leaves _status null, so the button stays off.
            RecoverButton.IsEnabled = _status?.BcdReadable == true && PageBackendSessions.SystemWriteBlocker is null;
        }
    }
    private async Task RefreshAsync()
    {
        _status = await TimerHealthCache.ReadAsync(true);
        // Skips the UI updates if the page was navigated away from during the read.
        if (Frame?.Content != this) return;
        // When the settings are unreadable, that is shown for both values; an empty value shows as
        // not configured.
        CurrentText.Text = $"disabledynamictick：{(!_status.BcdReadable ? "不可读" : _status.DynamicTick.Length == 0 ? "未配置" : _status.DynamicTick)}\nuseplatformtick：{(!_status.BcdReadable ? "不可读" : _status.PlatformTick.Length == 0 ? "未配置" : _status.PlatformTick)}{(_status.Error.Length > 0 ? "\n" + _status.Error : "")}";
        var notice = TimerHealthPresentation.Create(_status);
        StatusBar.Title = notice.Title;
        // An error outranks an open warning, which outranks success.
        StatusBar.Severity = notice.IsError ? InfoBarSeverity.Error : notice.IsOpen ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
        StatusBar.Message = notice.Message + (PageBackendSessions.SystemWriteBlocker is { } blocked ? "\n" + blocked : "");
    }
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(RefreshAsync);
    private void Back_Click(object sender, RoutedEventArgs e) { if (!_busy) App.MainWindow?.NavigateByTag("dashboard"); }
    private async void Recover_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (PageBackendSessions.SystemWriteBlocker is { } blocked) throw new InvalidOperationException(blocked);
        // Reads again so the decision uses the current state, not the one from page load.
        await RefreshAsync();
        if (_status?.BcdReadable != true) throw new InvalidOperationException("无法读取启动配置，未执行恢复。");
        // The fingerprint sent later comes from this snapshot taken before the dialog.
        var selected = _status;
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "恢复默认计时器配置？", Content = "将逐项移除当前启动项的 disabledynamictick 和 useplatformtick 覆盖。\n操作前保存当前状态；完成后必须手动重启电脑。不会安装运行库、修改其他启动项或自动重启。", PrimaryButtonText = "确认恢复", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowWithBackendRecoveryAsync(false, _owner) != ContentDialogResult.Primary) return;
        var response = await _caller.InvokeAsync("system.timer.recover", new RaldeTix.Services.TimerRecoveryArgs(selected.Fingerprint, false), cancellationToken: default);
        // Without data, the response message becomes a failed result.
        var result = response.Data is { } data ? RaldeTix.Backends.BackendJson.Deserialize<RaldeTix.Models.OperationResult>(data) : OperationResult.Fail(response.Message);
        ResultText.Text = result.Message;
        await RefreshAsync();
    });
}
