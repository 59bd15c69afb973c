using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// 设置页：主题、关闭到托盘、更新通道/服务器/方式与自建服务器地址、MCP 接入、紧急策略、游戏安装目录、
/// 待核对记录与恢复出厂设置。每项选择在改动时写入 settings.json；未保存时控件回到已保存的值，Notice 说明原因。
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>The theme choices in ElementTheme order (Default, Light, Dark).</summary>
    internal static readonly string[] ThemeNames = ["跟随系统", "浅色", "深色"];
    private static readonly string[] Channels = [.. Enum.GetValues<UpdateChannel>().Select(UpdateChannelPolicy.Name)];
    private static readonly string[] Servers = [.. Enum.GetValues<UpdateServer>().Select(UpdateServerPolicy.Name)];
    private static readonly string[] Modes = [.. Enum.GetValues<UpdateMode>().Select(UpdateModePolicy.Name)];

    private readonly AgentBridgeHost? _mcp;
    private readonly Action<ElementTheme>? _applyTheme;
    private readonly Func<IEnumerable<string>> _automaticRoots;
    private readonly Lazy<bool> _installed;
    private IReadOnlyList<GameInstallSettings.Entry> _roots = [];
    private int _theme, _channel, _server, _mode, _selectedRoot = -1;
    private bool _closeToTray, _emergency, _mcpEnabled, _resetting;
    private string _selfHostedUrl = "", _notice = "", _rootsStatus = "", _pendingReviews = "", _resetText = "";

    /// <param name="mcp">The main window's MCP access host; null before the window exists.</param>
    /// <param name="applyTheme">Applies a saved theme choice to the main window.</param>
    internal SettingsViewModel(AgentBridgeHost? mcp, Action<ElementTheme>? applyTheme,
        Func<IEnumerable<string>>? automaticRoots = null, Func<bool>? installed = null)
    {
        _mcp = mcp;
        _applyTheme = applyTheme;
        _automaticRoots = automaticRoots ?? DeltaForceLocator.FindAutomaticRoots;
        _installed = new(installed ?? UpdateChannelInstallation.IsInstalled);
        var s = AppSettingsStore.Read();
        _theme = Math.Clamp(s.Theme, 0, ThemeNames.Length - 1);
        _closeToTray = s.CloseToTrayEnabled;
        _channel = (int)UpdateChannelPolicy.Normalize(s.UpdateChannel);
        _server = (int)UpdateServerPolicy.Normalize(s.UpdateServer);
        _mode = (int)UpdateModePolicy.Normalize(s.UpdateMode);
        _selfHostedUrl = s.UpdateSelfHostedUrl;
        _emergency = s.EmergencyPolicyEnabled;
        _mcpEnabled = mcp?.Enabled ?? false;
    }

    /// <summary>The limited test build (a Beta version, ReleaseFeaturePolicy) says in the update section what it leaves out.</summary>
    internal static Visibility LimitedTestVisibility(string version) =>
        ReleaseFeaturePolicy.IsLimitedTest(version) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Index 1 is light, 2 dark; anything else follows Windows.</summary>
    internal static ElementTheme ThemeOf(int index) => index switch { 1 => ElementTheme.Light, 2 => ElementTheme.Dark, _ => ElementTheme.Default };

    /// <summary>Why the last change was not saved; empty after a saved change.</summary>
    public string Notice { get => _notice; private set { if (SetProperty(ref _notice, value)) OnPropertyChanged(nameof(NoticeOpen)); } }
    public bool NoticeOpen => Notice.Length > 0;

    public int ThemeIndex
    {
        get => _theme;
        set { if (value >= 0 && value < ThemeNames.Length && Save(ref _theme, value, s => s.Theme = value)) _applyTheme?.Invoke(ThemeOf(value)); }
    }

    /// <summary>Closing the window hides it to the tray; a logon start (--autostart) then stays in the tray too.</summary>
    public bool CloseToTrayEnabled { get => _closeToTray; set => Save(ref _closeToTray, value, s => s.CloseToTrayEnabled = value); }

    /// <summary>The choices of each update setting, in the order of its enum.</summary>
    public string[] ChannelOptions => Channels;
    public string[] ServerOptions => Servers;
    public string[] ModeOptions => Modes;

    public int ChannelIndex
    {
        get => _channel;
        set { if (Enum.IsDefined((UpdateChannel)value)) Save(ref _channel, value, s => s.UpdateChannel = (UpdateChannel)value); }
    }

    public int ServerIndex
    {
        get => _server;
        set { if (Enum.IsDefined((UpdateServer)value) && Save(ref _server, value, s => s.UpdateServer = (UpdateServer)value)) OnPropertyChanged(nameof(ServerDescription)); }
    }
    public string ServerDescription => UpdateServerPolicy.Description((UpdateServer)_server);

    public int ModeIndex
    {
        get => _mode;
        set { if (Enum.IsDefined((UpdateMode)value) && Save(ref _mode, value, s => s.UpdateMode = (UpdateMode)value)) OnPropertyChanged(nameof(ModeDescription)); }
    }
    public string ModeDescription => UpdateModePolicy.Description((UpdateMode)_mode);

    /// <summary>
    /// Empty for the product's own server; otherwise a full http(s) address that the self-hosted
    /// update addresses go to (UpdateUrlRewriter). Any other text is not saved.
    /// </summary>
    public string SelfHostedUrl
    {
        get => _selfHostedUrl;
        set
        {
            var text = (value ?? "").Trim();
            if (text.Length > 0 && !(Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
            {
                Notice = "自建服务器地址须为 http:// 或 https:// 开头的完整地址，未保存。";
                OnPropertyChanged();
                return;
            }
            Save(ref _selfHostedUrl, text, s => s.UpdateSelfHostedUrl = text);
        }
    }

    public bool McpAccessEnabled { get => _mcpEnabled; private set => SetProperty(ref _mcpEnabled, value); }

    /// <summary>The MCP access switch for this run: the agent pipe opens or closes at once (AgentBridgeHost).</summary>
    internal async Task SetMcpAccessAsync(bool on)
    {
        if (_mcp is null)
        {
            Notice = "主窗口尚未就绪，MCP 接入未更改。";
            OnPropertyChanged(nameof(McpAccessEnabled));
            return;
        }
        if (on == _mcp.Enabled && on == McpAccessEnabled) return;
        try
        {
            await _mcp.SetEnabledAsync(on);
            Notice = "";
        }
        catch (Exception ex)
        {
            Log.Warn("MCP 接入切换未完成：" + ex.Message);
            Notice = (on ? "MCP 接入未能开启：" : "MCP 接入未能关闭：") + ex.Message;
        }
        McpAccessEnabled = _mcp.Enabled;
        OnPropertyChanged(nameof(McpAccessEnabled));
    }

    /// <summary>Receiving signed emergency policies; each change checks again, which also refreshes the status.</summary>
    public bool EmergencyPolicyEnabled
    {
        get => _emergency;
        set { if (Save(ref _emergency, value, s => s.EmergencyPolicyEnabled = value)) CheckEmergencyPolicy(); }
    }
    public string EmergencyStatus => EmergencyPolicyUpdateService.Status;
    internal void CheckEmergencyPolicy() => EmergencyPolicyUpdateService.RequestCheck(_installed.Value);
    internal void RefreshEmergencyStatus() => OnPropertyChanged(nameof(EmergencyStatus));

    /// <summary>Each found game folder with its sources; manually registered ones can be removed.</summary>
    public ObservableCollection<string> GameRoots { get; } = [];
    public int SelectedGameRoot
    {
        get => _selectedRoot;
        set { if (SetProperty(ref _selectedRoot, value)) OnPropertyChanged(nameof(CanRemoveGameRoot)); }
    }
    public bool CanRemoveGameRoot => !_resetting && _selectedRoot >= 0 && _selectedRoot < _roots.Count && _roots[_selectedRoot].CanRemove;
    public bool CanClearGameRoots => !_resetting && _roots.Any(r => r.CanRemove);
    public string GameRootsStatus { get => _rootsStatus; private set => SetProperty(ref _rootsStatus, value); }

    internal async Task LoadGameRootsAsync()
    {
        try
        {
            var automatic = await Task.Run(() => _automaticRoots().ToArray());
            _roots = GameInstallSettings.List(automatic);
            GameRootsStatus = _roots.Count == 0 ? "未识别到三角洲安装目录。" : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _roots = [];
            GameRootsStatus = "游戏目录读取失败：" + ex.Message;
        }
        GameRoots.Clear();
        foreach (var root in _roots) GameRoots.Add(root.Path + "（" + root.Source + "）");
        SelectedGameRoot = -1;
        OnPropertyChanged(nameof(CanRemoveGameRoot));
        OnPropertyChanged(nameof(CanClearGameRoots));
    }

    /// <summary>Removes the selected manual entry; an automatically found folder stays listed.</summary>
    internal Task RemoveGameRootAsync() =>
        CanRemoveGameRoot ? ChangeGameRootsAsync(path => GameInstallSettings.RemoveManual(path), _roots[_selectedRoot].Path) : Task.CompletedTask;

    internal Task ClearGameRootsAsync() =>
        CanClearGameRoots ? ChangeGameRootsAsync(_ => GameInstallSettings.ClearManual(), "") : Task.CompletedTask;

    private async Task ChangeGameRootsAsync(Action<string> change, string path)
    {
        try
        {
            change(path);
            Notice = "";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            Notice = "游戏目录未更改：" + ex.Message;
        }
        await LoadGameRootsAsync();
    }

    /// <summary>The unconfirmed backend records that the review on this page handles.</summary>
    public string PendingReviewText { get => _pendingReviews; private set => SetProperty(ref _pendingReviews, value); }

    internal void RefreshPendingReviews()
    {
        var reviews = BackendUnconfirmedStore.ReviewAll();
        PendingReviewText = reviews.Count == 0 ? "没有待核对的官方后端记录。"
            : $"{reviews.Count} 条记录待核对：" + string.Join("、", reviews.Select(r => BackendLifecycle.ModuleDisplayName(r.Module)).Distinct());
    }

    public bool IsResetting
    {
        get => _resetting;
        private set
        {
            if (!SetProperty(ref _resetting, value)) return;
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanRemoveGameRoot));
            OnPropertyChanged(nameof(CanClearGameRoots));
        }
    }
    public bool CanEdit => !_resetting;
    public string ResetText { get => _resetText; private set => SetProperty(ref _resetText, value); }

    /// <summary>
    /// 恢复出厂设置：暂停配置写入，备份配置与证据，关闭自动功能，还原进程控制（procman.restore-all），
    /// 确认还原完成后才写入默认配置。返回 true 时程序随即退出，下次启动使用默认配置；
    /// 未完成时保留已暂停的自动功能与全部备份。
    /// </summary>
    internal Task<bool> FactoryResetAsync() => FactoryResetAsync(AppDataPaths.Root,
        async () => BackendResults.Map(await BackendProcmanService.Instance.RestoreAllAsync(), "还原进程控制"));

    internal async Task<bool> FactoryResetAsync(string root, Func<Task<OperationResult>> recover)
    {
        if (IsResetting) return false;
        IsResetting = true;
        ResetText = "正在备份配置并还原进程控制…";
        try
        {
            string backup;
            using (AppSettingsStore.BlockWritesForReset(Path.Combine(root, "settings.json")))
            {
                var reset = new FactoryResetConfiguration(root);
                await Task.Run(reset.Backup);
                reset.PauseAutomation();
                await reset.CommitAfterRecoveryAsync(recover);
                backup = reset.BackupDirectory;
            }
            ResetText = "已恢复出厂设置，原配置备份在：" + backup + "\n程序即将退出，请重新打开。";
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("恢复出厂设置未完成", ex);
            ResetText = "恢复出厂设置未完成：" + ex.Message;
            // A reset stopped after the pause keeps it, close-to-tray included.
            _closeToTray = AppSettingsStore.Read().CloseToTrayEnabled;
            OnPropertyChanged(nameof(CloseToTrayEnabled));
            return false;
        }
        finally { IsResetting = false; }
    }

    /// <summary>Writes one setting; the property changes only when the file took it.</summary>
    private bool Save<T>(ref T field, T value, Action<AppSettings> write, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        var saved = false;
        try
        {
            AppSettingsStore.UpdateRequired(write);
            field = value;
            Notice = "";
            saved = true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            Notice = "设置未保存：" + ex.Message;
        }
        OnPropertyChanged(name);
        return saved;
    }
}
