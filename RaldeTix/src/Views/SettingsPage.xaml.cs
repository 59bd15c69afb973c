using System.Net.Http;
using RaldeTix.Services;
using RaldeTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RaldeTix.Views;

/// <summary>设置页：各项设置的规则在 SettingsViewModel，更新区在 UpdateViewModel；这里只接对话框与核对流程。</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Without a main window, the view model gets a null agent host and the theme callback does
    /// nothing.
    /// </summary>
    public SettingsViewModel ViewModel { get; } = new(App.MainWindow?.AgentHost, theme => App.MainWindow?.ApplyTheme(theme));
    public UpdateViewModel Update { get; } = new();
    public string[] ThemeOptions => SettingsViewModel.ThemeNames;
    /// <summary>
    /// Evaluated once from AppVersion.Text when the page is built, so it does not follow later
    /// changes.
    /// </summary>
    public Visibility LimitedUpdateTestVisibility { get; } = SettingsViewModel.LimitedTestVisibility(AppVersion.Text);

    public SettingsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Changed is static. Subscribing here and removing the handler in Unloaded keeps each
            // load and unload balanced, and stops the event from holding an unloaded page.
            EmergencyPolicyUpdateService.Changed += OnEmergencyChanged;
            ViewModel.RefreshEmergencyStatus();
            ViewModel.RefreshPendingReviews();
            await ViewModel.LoadGameRootsAsync();
        };
        Unloaded += (_, _) => EmergencyPolicyUpdateService.Changed -= OnEmergencyChanged;
    }

    // Raised from the policy check's thread.
    private void OnEmergencyChanged() => DispatcherQueue.TryEnqueue(ViewModel.RefreshEmergencyStatus);

    private async void Mcp_Toggled(object sender, RoutedEventArgs e) => await ViewModel.SetMcpAccessAsync(McpToggle.IsOn);

    private void EmergencyCheck_Click(object sender, RoutedEventArgs e) => ViewModel.CheckEmergencyPolicy();

    private async void RefreshRoots_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadGameRootsAsync();

    private async void RemoveRoot_Click(object sender, RoutedEventArgs e) => await ViewModel.RemoveGameRootAsync();

    private async void ClearRoots_Click(object sender, RoutedEventArgs e) => await ViewModel.ClearGameRootsAsync();

    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        await BackendReviewFlow.RunAsync(XamlRoot);
        // The pending list is read again after the flow ends, so the page reflects whatever the
        // flow changed.
        ViewModel.RefreshPendingReviews();
    }

    /// <summary>The form checks the input; the preview shows exactly what is sent, and only the user's send sends it.</summary>
    private async void Feedback_Click(object sender, RoutedEventArgs e)
    {
        if (!FeedbackForm.ValidateAndFocus()) return;
        BugFeedbackPackage package;
        try
        {
            // Preparation runs off the UI thread. Only I/O, access and argument errors are shown
            // in the form; any other exception escapes this async void handler.
            var input = FeedbackForm.ReadInput();
            package = await Task.Run(() => BugFeedbackService.Prepare(input));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            FeedbackForm.ShowPreparationError(ex.Message);
            return;
        }
        var preview = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "反馈预览（附带日志 " + package.LogCount + " 份）",
            Content = new TextBox { Text = package.Preview, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 420 },
            PrimaryButtonText = "发送",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        if (await preview.ShowWithBackendRecoveryAsync() != ContentDialogResult.Primary) return;
        // The button is disabled during the send so a second click cannot submit twice. The
        // finally re-enables it even when sending throws.
        FeedbackButton.IsEnabled = false;
        BugFeedbackResult result;
        try { result = await BugFeedbackService.SubmitAsync(package, CancellationToken.None); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { result = new(false, "反馈未发送：" + ex.Message); }
        finally { FeedbackButton.IsEnabled = true; }
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = result.Success ? "反馈已提交" : "反馈未发送",
            Content = result.Message + (result.Receipt.Length > 0 ? "\n收据：" + result.Receipt : ""),
            CloseButtonText = "知道了"
        }.ShowWithBackendRecoveryAsync();
    }

    private async void FactoryReset_Click(object sender, RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "恢复出厂设置？",
            Content = "将先备份当前配置与进程控制记录（数据目录下的 factory-reset-backups，不会删除），关闭全部自动功能并还原进程控制；确认还原完成后才写入默认配置，程序随后退出。\n还原未完成时，保留已暂停的自动功能与全部备份。",
            PrimaryButtonText = "恢复出厂设置",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        if (await confirm.ShowWithBackendRecoveryAsync() != ContentDialogResult.Primary) return;
        // A false result ends here, with no exit dialog, and the app keeps running.
        if (!await ViewModel.FactoryResetAsync()) return;
        await new ContentDialog { XamlRoot = XamlRoot, Title = "已恢复出厂设置", Content = ViewModel.ResetText, CloseButtonText = "退出程序" }.ShowWithBackendRecoveryAsync();
        // Exit is requested only after the user closes the notice.
        App.MainWindow?.RequestExit();
    }
}
