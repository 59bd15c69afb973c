using Microsoft.UI.Xaml;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;

namespace RaldeTix;

/// <summary>
/// RaldeTix.exe 的 WinUI 应用。启动时先把上次未正常结束的帧格模式记为待恢复，再按开机自启参数与托盘设置
/// 决定首次呈现（StartupPresentation），然后显示主窗口。
/// </summary>
public partial class App : Application
{
    /// <summary>The main window once launched; pages reach the shell through it.</summary>
    internal static MainWindow? MainWindow { get; private set; }

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The update worker's two start modes run headless and end the process before any window.
        if (FileUpdateStartup.TryRun(Environment.GetCommandLineArgs()[1..], out var exitCode)) { Environment.Exit(exitCode); return; }
        UpdateChannelInstallation.ApplyCurrentInstallation();
        // Before the window, whose game observation skips its automatic start while a frame
        // recovery is pending.
        AppSettingsStore.Update(FrameSessionState.BeginLaunch);
        var silent = AppShellVm.StartsHidden(Environment.GetCommandLineArgs(), AppSettingsStore.Read(), BackendUnconfirmedStore.PendingModules());
        MainWindow = new MainWindow();
        MainWindow.Present(silent);
    }
}
