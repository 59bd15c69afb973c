using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Services;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Ticks come from this page's dispatcher queue, so PulseMemory always runs on the UI thread.
    /// </summary>
    private readonly DispatcherQueueTimer _memoryTimer;

    internal DashboardViewModel ViewModel { get; }

    /// <summary>A Beta build leaves the runtime page out, and its card with it.</summary>
    public Visibility RuntimeFeatureVisibility => ReleaseFeatures.RuntimeUiEnabled ? Visibility.Visible : Visibility.Collapsed;

    public DashboardPage()
    {
        // The view model posts work through this callback onto the page's dispatcher. TryEnqueue's
        // result is dropped, so an action posted after the queue has shut down is lost silently.
        ViewModel = new(ServiceLocator.Shader, ServiceLocator.NvProfile, action => DispatcherQueue.TryEnqueue(() => action()));
        InitializeComponent();
        // The sampler reuses a reading for 2 s, so a pulse every 2 s keeps the memory card current.
        _memoryTimer = DispatcherQueue.CreateTimer();
        _memoryTimer.Interval = TimeSpan.FromSeconds(2);
        _memoryTimer.Tick += (_, _) => ViewModel.PulseMemory();
        // Start and Stop are paired with Loaded and Unloaded, so a page that is loaded again
        // restarts both.
        Loaded += (_, _) =>
        {
            ViewModel.Start();
            _memoryTimer.Start();
            // The scan is not awaited, so the dashboard never waits on it.
            _ = OptimizationScan.RunIfNotScannedAsync();
        };
        Unloaded += (_, _) =>
        {
            _memoryTimer.Stop();
            ViewModel.Stop();
        };
    }

    /// <summary>
    /// Uncertain shows as a warning and CheckFailed as an error. Any state not listed falls back to
    /// Informational.
    /// </summary>
    internal InfoBarSeverity Severity(DashboardHealthState state) => state switch
    {
        DashboardHealthState.Normal => InfoBarSeverity.Success,
        DashboardHealthState.Warning or DashboardHealthState.Uncertain => InfoBarSeverity.Warning,
        DashboardHealthState.Abnormal or DashboardHealthState.CheckFailed => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational,
    };

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshAsync();

    private void OpenLowMemory_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(LowMemoryRecoveryPage));

    private void OpenTimer_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(TimerRecoveryPage));

    private void OpenShaderRecovery_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ShaderRecoveryPage), "dashboard");

    private void OpenShader_Click(object sender, RoutedEventArgs e) => App.MainWindow?.NavigateByTag("shader");

    private void OpenRuntime_Click(object sender, RoutedEventArgs e) => App.MainWindow?.NavigateByTag("runtime");
}
