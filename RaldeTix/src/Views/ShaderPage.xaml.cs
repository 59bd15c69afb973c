/*
 * Code-behind for the shader page: buttons for refreshing, diagnosing and clearing shader caches,
 * plus a manual ASD check and copying a warmup launch argument. Each button's work runs through
 * SelectionFlowAsync, so only one flow runs at a time. Most flows first ask for game installations
 * through GameInstallationPicker and enter a GameInstallationScope around the ViewModel call.
 * Destructive flows show a confirmation dialog that defaults to Cancel before doing anything.
 * Every dialog is shown with the page's backend lease, captured when the page is constructed.
 */
using System;
using System.Threading.Tasks;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using WinColor = Windows.UI.Color;

namespace RaldeTix.Views
{
    public sealed partial class ShaderPage : Page
    {
        private async void StartManualAsd_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(async () =>
            {
                // Checked before the picker opens, so no picker or dialog appears while the
                // ViewModel rejects a new manual ASD run.
                if (!ViewModel.CanStartManualAsd) return;
                var selection = await GameInstallationPicker.PickAsync(XamlRoot, "开始手动 ASD 判定", sharedOnly: true);
                // A selection with no roots has nothing to clear, so it is treated like a
                // cancelled picker.
                if (selection == null || selection.Roots.Length == 0) return;
                var dlg = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "清理缓存并开始手动 ASD 判定？",
                    Content = GameInstallationPicker.Describe(selection)
                        + "将删除以上安装的 PSOCache 及当前用户系统 D3DSCache 中的缓存文件，保留目录本身。删除无法撤销，其他游戏首次启动也可能重新编译。\n\n请完全退出三角洲并关闭其他图形应用。清理全部完成后，再进入游戏预热；预热结束点击“预热完成”。D3DSCache 中出现一个大于100MB的文件即按本规则判定ASD已激活，不限制扩展名。",
                    PrimaryButtonText = "清理并开始", CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Close
                };
                // Any result other than the primary button, including closing the dialog, ends the
                // flow before any file is touched.
                if (await dlg.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary) return;
                await ViewModel.StartManualAsdAsync(GameInstallationPicker.ConfirmShared(selection));
            });

        /// <summary>
        /// Finishing and cancelling act on the run already started, so they call the ViewModel
        /// directly with no picker, but still go through the busy guard.
        /// </summary>
        private async void FinishManualAsd_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(ViewModel.FinishManualAsdAsync);

        private async void CancelManualAsd_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(ViewModel.CancelManualAsdAsync);

        /// <summary>
        /// True while a flow runs; SelectionFlowAsync uses it to drop repeat clicks on any button.
        /// </summary>
        private bool _selectionFlowBusy;
        private async Task SelectionFlowAsync(Func<Task> action)
        {
            // A second click during a flow returns at once instead of queueing, so at most one
            // picker or dialog sequence is active.
            if (_selectionFlowBusy) return;
            _selectionFlowBusy = true;
            // The finally resets the flag even when the action throws, so the buttons do not stay
            // dead after a failure.
            try { await GameInstallationPicker.RunAsync(XamlRoot, action); }
            finally { _selectionFlowBusy = false; }
        }

        /// <summary>
        /// The exact text placed on the clipboard by CopyWarmupArgument_Click.
        /// </summary>
        public string WarmupLaunchArgument => "-WarmAllPSOWhenLaunch";

        // With High Contrast on, the system foreground colour takes precedence
        // over the theme-dependent diagnosis colours.
        public Brush DiagnosisBrush(ShaderDiagLevel level)
        {
            // Read on every call, so a High Contrast change shows on the next evaluation without
            // caching.
            var accessibility = new AccessibilitySettings();
            if (accessibility.HighContrast)
            {
                UISettings disclosed = new();
                return new SolidColorBrush(disclosed.GetColorValue(UIColorType.Foreground));
            }

            // The colours depend on the page's actual theme. For example, Cold in a dark theme
            // gives opaque (246, 200, 95). Bad and Missing share the same red, and any other level
            // falls back to grey.
            bool light = ActualTheme == ElementTheme.Light;
            (int red, int green, int blue) = level switch
            {
                ShaderDiagLevel.Good => light ? (22, 114, 69) : (112, 218, 157),
                ShaderDiagLevel.Cold => light ? (138, 91, 0) : (246, 200, 95),
                ShaderDiagLevel.Bad or ShaderDiagLevel.Missing => light ? (169, 35, 35) : (255, 146, 146),
                _ => light ? (82, 96, 107) : (183, 189, 197)
            };
            return new SolidColorBrush(WinColor.FromArgb(255, (byte)red, (byte)green, (byte)blue));
        }

        private async void OpenVersionGuide_Click(object sender, RoutedEventArgs e)
        {
            // MainWindow may be null; in that case the click does nothing.
            if (App.MainWindow is not null)
                await App.MainWindow.ShowGameVersionGuideAsync();
        }

        private void CopyWarmupArgument_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Windows.ApplicationModel.DataTransfer.DataPackage package = new();
                package.SetText(WarmupLaunchArgument);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                // Flush keeps the text on the clipboard after the app exits, so the user can paste
                // it into the launcher later.
                Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
                WarmupCopyStatus.Text = "已复制。请按下方图示粘贴到启动器的「启动命令行」。";
            }
            catch
            {
                WarmupCopyStatus.Text = "剪贴板暂时不可用，请在上方输入框中选择并复制指令。";
            }
        }

        /// <summary>
        /// Taken once from the current session when the page is created, and passed to every dialog
        /// so they all share the same lease.
        /// </summary>
        private readonly PageBackendLease _pageOwner = PageBackendSessions.Manager.Current;
        public ShaderViewModel ViewModel { get; } = new();

        public ShaderPage()
        {
            InitializeComponent();
            // The initial load starts here, and the constructor does not wait for it to finish.
            ViewModel.LoadAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(RefreshSelectedAsync);

        private async Task RefreshSelectedAsync()
        {
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, "刷新着色器状态",
                sharedOnly: false);
            if (selection == null) return;
            // The scope lasts until the method returns, so LoadAsync runs against the chosen
            // installations. Refresh uses the selection as picked, without ConfirmShared.
            using var scope = GameInstallationScope.Enter(selection);
            await ViewModel.LoadAsync();
        }

        private void OpenShaderRecovery_Click(object sender, RoutedEventArgs e)
            => Frame.Navigate(typeof(ShaderRecoveryPage), "shader");

        private async void ClearButton_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(ClearSelectedAsync);

        private async Task ClearSelectedAsync()
        {
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, "清理旧着色器", sharedOnly: false);
            if (selection == null) return;
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "清除旧着色器文件？",
                Content = GameInstallationPicker.Describe(selection)
                    + "将删除所选安装的 PSOCache 着色器缓存。\n\n"
                    + (selection.AllInstallations
                        ? "执行时确认 NVIDIA 621.xx 驱动后，还会同步清理当前用户的 %LOCALAPPDATA%\\D3DSCache。该目录包含其他游戏与应用的系统着色器缓存，清理后也会重新编译。"
                        : "单目录操作仅清理本地 PSOCache，保留系统 D3DSCache 和显卡驱动共享缓存。")
                    + "\n\n请先退出三角洲和其他图形应用。删除无法撤销；链接及占用等未完成项目会报告。清理后请进入游戏完成着色器预热，初次加载可能出现卡顿。",
                PrimaryButtonText = "清除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await dlg.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary) return;
            // ConfirmShared is applied only after the user confirms, and the scope wraps
            // ClearAsync.
            using var scope = GameInstallationScope.Enter(GameInstallationPicker.ConfirmShared(selection));
            var result = await ViewModel.ClearAsync();
            // A null result matches neither pattern, so no follow-up dialog is shown.
            if (result is { Success: false })
            {
                var fail = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "清理失败",
                    Content = result.Message,
                    CloseButtonText = "知道了",
                    DefaultButton = ContentDialogButton.Close
                };
                await fail.ShowWithBackendRecoveryAsync(false, _pageOwner);
            }
            else if (result is { Success: true })
            {
                var ok = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = result.IsPartial ? "清理部分完成" : "清理完成",
                    Content = result.Message
                        + "\n\n⚠ 请记得：进入游戏后重新预热着色器——\n请等待预热完成；初次加载可能需要重新编译着色器。",
                    CloseButtonText = "知道了",
                    DefaultButton = ContentDialogButton.Primary
                };
                await ok.ShowWithBackendRecoveryAsync(false, _pageOwner);
            }
        }

        private async void DiagnoseButton_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(DiagnoseSelectedAsync);

        private async Task DiagnoseSelectedAsync()
        {
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, "检测着色器", sharedOnly: false);
            if (selection == null) return;
            // Like refresh, diagnosis scopes the raw selection and needs no confirmation because
            // it deletes nothing.
            using var scope = GameInstallationScope.Enter(selection);
            await ViewModel.DiagnoseAsync();
        }

        private async void CleanSystemButton_Click(object sender, RoutedEventArgs e)
            => await SelectionFlowAsync(CleanSystemSelectedAsync);

        private async Task CleanSystemSelectedAsync()
        {
            // sharedOnly is true here because the folders listed in this dialog are per-user
            // system caches, not per-installation ones.
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, "清理系统着色器", sharedOnly: true);
            if (selection == null) return;
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "清理系统级着色器缓存？",
                Content = "将清空以下目录的内容（保留目录本身；存在时清理）：\n"
                    + "· %LocalAppData%\\D3DSCache\n"
                    + "· %LocalAppData%\\NVIDIA\\DXCache / GLCache\n"
                    + "· %LocalAppData%\\AMD\\DxCache / DxcCache / GLCache\n"
                    + "· %LocalAppData%\\Intel\\ShaderCache\n\n"
                    + "清理后所有游戏首次启动都会重新编译着色器，首局可能出现卡顿，属正常现象。链接/重解析项会跳过；被占用或无法删除的项目会逐项报告。确定继续？",
                PrimaryButtonText = "清理",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await dlg.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary) return;

            using var scope = GameInstallationScope.Enter(GameInstallationPicker.ConfirmShared(selection));
            var result = await ViewModel.CleanSystemShadersAsync();
            // A null result ends the flow silently, with no completion dialog.
            if (result is null) return;
            var done = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = result.IsPartial ? "清理部分完成" : result.Success ? "清理完成" : "清理失败",
                Content = result.Message,
                CloseButtonText = "知道了",
                DefaultButton = ContentDialogButton.Close
            };
            await done.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
    }
}
