using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Native;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

public sealed partial class NvSettingsPage : Page, INotifyPropertyChanged
{
    /// <summary>The lease of the nvsettings route, taken when the page is built; every dialog passes it for backend recovery.</summary>
    private readonly PageBackendLease? _owner = PageBackendSessions.Manager.Current;

    /// <summary>
    /// The page creates its own view model; the constructor relays that view model's
    /// PropertyChanged under the page as sender.
    /// </summary>
    public NvSettingsViewModel ViewModel { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The driver profile is the game's own, whichever game target is chosen.</summary>
    public string TargetLabel => "作用对象：三角洲驱动配置（" + NvDrsSession.GameExecutable + "）"
        + (ServiceLocator.GameTarget.IsCustom ? "；自定义游戏目标「" + ServiceLocator.GameTarget.Current.DisplayName + "」不在此列。" : "");
    /// <summary>
    /// These four pass through to the view model and share its property names, so the relayed
    /// notifications refresh bindings on them.
    /// </summary>
    public bool ShowNoNvidia => ViewModel.ShowNoNvidia;
    public bool CanLock => ViewModel.CanLock;
    public bool CanUnlock => ViewModel.CanUnlock;
    public bool CanReset => ViewModel.CanReset;

    public NvSettingsPage()
    {
        InitializeComponent();
        // The page's own members carry the names of the view model's, so its changes are passed on as they are.
        ViewModel.PropertyChanged += (_, e) => PropertyChanged?.Invoke(this, e);
        // Loading runs on each Loaded event, not once in the constructor, so the page has a
        // XamlRoot before any dialog is shown.
        Loaded += async (_, _) => await ViewModel.LoadAsync();
    }

    private async Task<bool> ConfirmAsync(string title, string text, string button)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = button, CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button counts as consent; the close button is the default, so Enter or
        // any other result returns false.
        return await dialog.ShowWithBackendRecoveryAsync(false, _owner) == ContentDialogResult.Primary;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync();

    private async void Apply_Click(object sender, RoutedEventArgs e)
        => await ViewModel.ApplyAsync(warning => ConfirmAsync("ReBAR 驱动版本提醒", warning, "仍然写入"));

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("恢复 N 卡设置原值？", "按本工具首次写入前记录的原值，写回三角洲配置中的 N 卡设置；没有记录的设置不变。", "恢复原值"))
            await ViewModel.RestoreAsync();
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("重置三角洲驱动配置？", "将删除三角洲专用驱动配置（驱动自带的配置则重置为驱动预设），其中全部设置回到驱动默认，包括不是本工具写入的设置。重置不记录原值。", "重置"))
            await ViewModel.ResetAsync();
    }

    private async void Lock_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("将驱动配置数据库设为只读？", "设为只读后，驱动、NVIDIA 控制面板或 NVIDIA App 与本工具都无法改写 N 卡设置，驱动更新也可能无法保存设置，直到在本页解除只读。", "设为只读"))
            await ViewModel.SetLockAsync(true);
    }

    /// <summary>
    /// Unlocking asks no confirmation, unlike locking.
    /// </summary>
    private async void Unlock_Click(object sender, RoutedEventArgs e) => await ViewModel.SetLockAsync(false);

    private void ShaderCache_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while the view model is busy, so the page can't be left in the middle of an
        // operation.
        if (!ViewModel.IsBusy) Frame.Navigate(typeof(ShaderRecoveryPage), "nvsettings");
    }
}
