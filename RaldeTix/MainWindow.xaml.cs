using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RaldeTix.AgentBridge;
using RaldeTix.Native;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using RaldeTix.Views;

namespace RaldeTix;

/// <summary>
/// 主窗口：导航外壳。路由与栏目会话的规则在 AppShellVm，这里只把路由对应到页面并显示；
/// 另负责托盘与关闭到托盘、主题、MCP 接入（AgentBridgeHost 与确认对话框）、安装/卸载交接通道，以及退出时排空全部后端。
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The page of each menu route; pages other pages open have no route here.</summary>
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["dashboard"] = typeof(DashboardPage), ["frame"] = typeof(FramePage), ["process"] = typeof(ProcessPage),
        ["lab"] = typeof(LabPage), ["pendulum"] = typeof(OptimalClockPage), ["system"] = typeof(SystemOptimizePage),
        ["runtime"] = typeof(RuntimePage), ["crash"] = typeof(CrashDiagnosticsPage), ["shader"] = typeof(ShaderPage),
        ["gpu"] = typeof(GpuOptimizePage), ["nvsettings"] = typeof(NvSettingsPage), ["spoof"] = typeof(GpuSpoofPage),
        ["ace"] = typeof(AcePage), ["gamemods"] = typeof(GameModificationsPage), ["plugins"] = typeof(PluginPage),
        ["settings"] = typeof(SettingsPage),
    };
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };
    private readonly StartupPresentation _presentation = new();
    private AppTray? _tray;
    private IDisposable? _observationPause;
    private bool _closed;

    public AppShellVm ViewModel { get; }

    /// <summary>MCP access; the settings page switches it.</summary>
    internal AgentBridgeHost AgentHost { get; }

    public MainWindow()
    {
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        ViewModel = new AppShellVm(PageBackendSessions.Manager, action => dispatcher.TryEnqueue(() => action()));
        InitializeComponent();
        ApplyTheme(SettingsViewModel.ThemeOf(AppSettingsStore.Read().Theme));
        foreach (var item in MenuItems())
            if (!AppShellVm.Enabled((string)item.Tag)) item.Visibility = Visibility.Collapsed;
        AppWindow.Closing += OnClosing;
        AppWindow.Changed += OnWindowChanged;
        BackendAttention.Changed += () => dispatcher.TryEnqueue(() => _ = ShowNoticesAsync());
        // Created on the UI thread: the game monitor feeds PageBackendSessions.Manager.ObserveDelta.
        _ = ServiceLocator.GameMonitor;
        DeploymentPipe.Start(dispatcher, uninstall => HandOverAsync(() => PrepareDeploymentAsync(uninstall, null)),
            () => HandOverAsync(() => PrepareAsync(DeploymentHandover.PrepareForUninstallAsync)), ExitForDeployment);
        AgentHost = new AgentBridgeHost(ConfirmAgentActionAsync, () => OnUiAsync(async () => { await BackendReviewFlow.RunAsync(Content.XamlRoot); return true; }));
        EmergencyPolicyUpdateService.Start(UpdateChannelInstallation.IsInstalled());
        RefreshFrameRecoveryNotice();
        ViewModel.RefreshAttention();
        // Why an update fallback could not go on (the start modes ran before this window).
        if (FileUpdateStartup.Notice is { } updateNotice) ReportPageOperationResult("更新未完成", updateNotice);
        NavigateByTag("dashboard");
    }

    /// <summary>Visible and not minimized; pages stop polling while it is false.</summary>
    internal bool IsUiPresented => AppWindow.IsVisible && (AppWindow.Presenter as OverlappedPresenter)?.State != OverlappedPresenterState.Minimized;

    /// <summary>An unknown route, or one this build leaves out, shows the dashboard.</summary>
    internal void NavigateByTag(string tag)
    {
        var page = AppShellVm.Enabled(tag) && Pages.TryGetValue(tag, out var type) ? type : Pages["dashboard"];
        if (ContentFrame.CurrentSourcePageType != page) ContentFrame.Navigate(page);
    }

    internal void ReportPageOperationResult(string title, string message) => ViewModel.Report(title, message);

    internal void ApplyTheme(ElementTheme theme)
    {
        if (Content is FrameworkElement root) root.RequestedTheme = theme;
    }

    internal void RefreshFrameRecoveryNotice() => ViewModel.RefreshFrameRecovery(AppSettingsStore.Read());

    internal async Task ShowGameVersionGuideAsync()
    {
        var roots = await Task.Run(DeltaForceLocator.FindAllRoots);
        await new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "游戏版本说明",
            Content = new TextBlock { Text = AppShellVm.GameVersionGuide(roots), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            CloseButtonText = "知道了"
        }.ShowWithBackendRecoveryAsync();
    }

    /// <summary>
    /// Stops the backends for an update, an uninstall or a restart (DeploymentHandover); the caller
    /// owns the permit. Game observation stays paused until the app exits or the caller cancels.
    /// </summary>
    internal Task<DeploymentHandover> PrepareDeploymentAsync(bool uninstall, string? purpose) =>
        PrepareAsync(() => DeploymentHandover.PrepareAsync(uninstall, purpose));

    private async Task<DeploymentHandover> PrepareAsync(Func<Task<DeploymentHandover>> prepare)
    {
        _observationPause ??= ServiceLocator.GameMonitor.PauseConnections();
        try { return await prepare(); }
        catch { CancelDeploymentPreparation(); throw; }
    }

    /// <summary>The installer's pipe: a permit that is not ready leaves the app running as before.</summary>
    private async Task<DeploymentHandover> HandOverAsync(Func<Task<DeploymentHandover>> prepare)
    {
        var permit = await prepare();
        if (!permit.Ready) CancelDeploymentPreparation();
        return permit;
    }

    /// <summary>Backends stopped by the handover stay stopped; only game observation resumes.</summary>
    internal void CancelDeploymentPreparation()
    {
        _observationPause?.Dispose();
        _observationPause = null;
    }

    /// <summary>Exits without a second drain: the handover has already stopped the backends.</summary>
    internal void ExitForDeployment() => _ = ExitAsync(false);

    /// <summary>Exits as closing does without the tray: every backend is drained first.</summary>
    internal void RequestExit() => _ = ExitAsync(true);

    /// <summary>
    /// The user's answer to an agent's mutating action: a dialog on this window with the action and
    /// its arguments; only the accept button says yes. A cancelled token (timeout, cancel, access
    /// closed) closes it unanswered.
    /// </summary>
    private Task<bool> ConfirmAgentActionAsync(AgentAction action, JsonElement arguments, CancellationToken token) => OnUiAsync(async () =>
    {
        if (token.IsCancellationRequested) return false;
        if (!IsUiPresented) Reveal();
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "确认 Agent 操作",
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock
                {
                    Text = action.Description + "\n\n操作：" + action.Name + "\n参数（来自 Agent，不代表你已确认）：\n" + JsonSerializer.Serialize(arguments, IndentedJson),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                }
            },
            PrimaryButtonText = "允许执行",
            CloseButtonText = "拒绝",
            DefaultButton = ContentDialogButton.Close
        };
        // A dialog that waited for another one opens only to close again once the token is cancelled.
        dialog.Opened += (_, _) => { if (token.IsCancellationRequested) dialog.Hide(); };
        using var close = token.Register(() => DispatcherQueue.TryEnqueue(dialog.Hide));
        var accepted = await dialog.ShowWithBackendRecoveryAsync() == ContentDialogResult.Primary;
        return accepted && !token.IsCancellationRequested;
    });

    /// <summary>Runs work on the UI thread for a caller on the thread pool (the agent pipe).</summary>
    private Task<T> OnUiAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        }))
            done.SetException(new InvalidOperationException("主窗口已停止响应。"));
        return done.Task;
    }

    /// <summary>The first presentation: a silent logon start stays in the tray.</summary>
    internal void Present(bool silent) => _presentation.Present(silent, EnsureTray, Activate, () => AppWindow.Hide());

    private bool EnsureTray()
    {
        _tray ??= new AppTray(() => DispatcherQueue.TryEnqueue(Reveal), () => DispatcherQueue.TryEnqueue(() => _ = ExitAsync(true)));
        return true;
    }

    private void Reveal()
    {
        AppWindow.Show();
        Activate();
        _presentation.Reveal();
        _ = ShowNoticesAsync();
    }

    /// <summary>Closing hides to the tray when the setting asks for it and a tray can be made; otherwise the app exits.</summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closed) return;
        args.Cancel = true;
        bool tray = false;
        if (!ViewModel.Exiting && AppSettingsStore.Read().CloseToTrayEnabled)
        {
            try { tray = EnsureTray(); }
            catch (Exception ex) { Log.Warn("托盘不可用，改为退出：" + ex.Message); }
        }
        if (tray) sender.Hide();
        else _ = ExitAsync(true);
    }

    /// <summary>
    /// Drains every backend (BackendSessions) before the process ends; a cpuframe backend whose stop
    /// is unconfirmed leaves the frame mode to the startup recovery of the next launch.
    /// </summary>
    private async Task ExitAsync(bool drain)
    {
        if (ViewModel.Exiting) return;
        ViewModel.Exiting = true;
        // The agent pipe closes first: its unstarted operations are cancelled and nothing new is taken.
        try { await AgentHost.DisposeAsync(); }
        catch (Exception ex) { Log.Warn("MCP 接入关闭失败：" + ex.Message); }
        EmergencyPolicyUpdateService.Stop();
        IReadOnlyList<string> unconfirmed = drain ? await BackendSessions.DrainAllAsync(null) : [];
        if (unconfirmed.Count > 0) Log.Warn("退出时仍需核对的后端：" + string.Join("、", unconfirmed));
        AppSettingsStore.Update(unconfirmed.Contains("cpuframe") ? FrameSessionState.BeginShutdown : FrameSessionState.CompleteExit);
        _tray?.Dispose();
        _closed = true;
        Close();
        Application.Current.Exit();
    }

    private void OnWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidVisibilityChange && !args.DidPresenterChange && !args.DidSizeChange) return;
        if (ContentFrame.Content is ProcessPage process) process.SetWindowPresented(IsUiPresented);
        else if (ContentFrame.Content is OptimalClockPage clock) clock.SetWindowPresented(IsUiPresented);
    }

    /// <summary>Unconfirmed backend records: the count on the settings item, and a notice once per record.</summary>
    private async Task ShowNoticesAsync()
    {
        ViewModel.RefreshAttention();
        if (IsUiPresented && Content.XamlRoot is { } root && BackendDialogExtensions.HasUnsolicitedNotice())
            await BackendDialogExtensions.ShowUnconfirmedAsync(root);
    }

    private void Root_Loaded(object sender, RoutedEventArgs e) => _ = ShowNoticesAsync();

    private void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is string tag) NavigateByTag(tag);
    }

    /// <summary>Every navigation, a page's own included, enters its route before the page is built.</summary>
    private void ContentFrame_Navigating(object sender, NavigatingCancelEventArgs e) =>
        ViewModel.Enter(Pages.FirstOrDefault(page => page.Value == e.SourcePageType).Key);

    private void ContentFrame_Navigated(object sender, NavigationEventArgs e) =>
        Nav.SelectedItem = MenuItems().FirstOrDefault(item => (string)item.Tag == ViewModel.Route);

    private void FrameRecovery_Click(object sender, RoutedEventArgs e) => NavigateByTag("frame");

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            sender.ItemsSource = Matches(sender.Text).Select(item => (string)item.Content).ToArray();
    }

    private void Search_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (Matches(args.ChosenSuggestion as string ?? args.QueryText).FirstOrDefault()?.Tag is string tag) NavigateByTag(tag);
    }

    private IEnumerable<NavigationViewItem> Matches(string text) => text.Trim().Length == 0 ? [] :
        MenuItems().Where(item => item.Visibility == Visibility.Visible && ((string)item.Content).Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));

    private IEnumerable<NavigationViewItem> MenuItems() => Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>();
}
