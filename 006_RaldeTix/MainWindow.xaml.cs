using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RaldeTix.Native;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using RaldeTix.Views;

namespace RaldeTix;

/// <summary>
/// 主窗口：导航外壳。路由与栏目会话的规则在 AppShellVm，这里只把路由对应到页面并显示；
/// 另负责托盘与关闭到托盘、安装/卸载交接通道，以及退出时排空全部后端。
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
    private readonly StartupPresentation _presentation = new();
    private AppTray? _tray;
    private IDisposable? _observationPause;
    private bool _closed;

    public AppShellVm ViewModel { get; }

    public MainWindow()
    {
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        ViewModel = new AppShellVm(PageBackendSessions.Manager, action => dispatcher.TryEnqueue(() => action()));
        InitializeComponent();
        foreach (var item in MenuItems())
            if (!AppShellVm.Enabled((string)item.Tag)) item.Visibility = Visibility.Collapsed;
        AppWindow.Closing += OnClosing;
        AppWindow.Changed += OnWindowChanged;
        BackendAttention.Changed += () => dispatcher.TryEnqueue(() => _ = ShowNoticesAsync());
        // Created on the UI thread: the game monitor feeds PageBackendSessions.Manager.ObserveDelta.
        _ = ServiceLocator.GameMonitor;
        DeploymentPipe.Start(dispatcher, uninstall => HandOverAsync(() => PrepareDeploymentAsync(uninstall, null)),
            () => HandOverAsync(() => PrepareAsync(DeploymentHandover.PrepareForUninstallAsync)), ExitForDeployment);
        RefreshFrameRecoveryNotice();
        ViewModel.RefreshAttention();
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
