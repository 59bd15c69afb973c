using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RaldeTix.Services;
using RaldeTix.Updates;

namespace RaldeTix.ViewModels;

/// <summary>
/// 设置页的更新区：按所选通道、服务器和方式检查、下载并交给独立更新器或完整安装包。
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private UpdateManifest? _release;
    private AppSettings? _checkedWith;

    [ObservableProperty]
    private string statusText = FileUpdateStartup.Notice ?? "尚未检查更新。";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(UpdateCommand))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateCommand))]
    private bool hasUpdate;

    [ObservableProperty]
    private string latestVersionText = "";

    public string CurrentVersionText => AppVersion.Text;

    private bool CanRun => !IsBusy;
    private bool CanUpdate => !IsBusy && HasUpdate;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task CheckAsync()
    {
        IsBusy = true;
        StatusText = "正在检查更新…";
        try
        {
            var settings = AppSettingsStore.Read();
            var result = await UpdateService.CheckAsync(settings, UpdateConfig.Load(Path.Combine(AppContext.BaseDirectory, "update-source.json")), CancellationToken.None);
            _release = result.HasUpdate ? result.Manifest : null;
            _checkedWith = settings;
            HasUpdate = result.HasUpdate;
            LatestVersionText = result.Manifest is { } m ? (m.DisplayVersion.Length > 0 ? m.DisplayVersion : m.Version) : "";
            StatusText = result.HasUpdate ? $"发现新版本 {LatestVersionText}（{UpdateChannelPolicy.Name(settings.UpdateChannel)}）。"
                : "已是最新版本。";
        }
        catch (Exception ex)
        {
            HasUpdate = false;
            StatusText = ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Patch: downloads the changed files, prepares a protected session and hands it to the worker.
    /// Full update: downloads and starts the installer. Either way the app exits when the worker or
    /// the installer asks for the handover.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateAsync()
    {
        if (_release is not { } release) return;
        IsBusy = true;
        var progress = new Progress<string>(text => StatusText = text);
        var settings = AppSettingsStore.Read();
        var staging = Path.Combine(AppDataPaths.Root, "updates", UpdateService.TryParseVersion(release.Version, out var version) ? version.ToString() : "latest");
        var patch = false;
        try
        {
            // The release was found for the channel, server and mode of the check; another selection checks again.
            if (_checkedWith is null || !UpdateModePolicy.SameSelection(_checkedWith, settings))
            {
                _release = null;
                HasUpdate = false;
                StatusText = "更新通道、服务器或方式已更改，请重新检查更新。";
                return;
            }
            if (UpdateModePolicy.Normalize(settings.UpdateMode) == UpdateMode.FullUpdate)
            {
                await FullUpdateAsync(release, settings, staging);
                return;
            }
            patch = true;
            var root = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var (manifest, hash) = await UpdateService.DownloadFilesAsync(release, settings, root, staging, progress, CancellationToken.None);
            var session = ProtectedSessions.Create();
            FileUpdateSession.Prepare(session, root, AppContext.BaseDirectory, manifest, hash, staging, release, settings);
            StatusText = "正在启动独立更新器…";
            var status = await FileUpdateSession.RunWorkerAsync(session, hash, root, progress, CancellationToken.None);
            StatusText = status?.Detail ?? "独立更新器已结束。";
        }
        catch (Exception ex) when (patch)
        {
            // 默认方式在本程序一侧失败（清单、下载、会话）时自动回退全量更新，如方式说明所述。
            Log.Error("文件更新未完成，回退全量更新", ex);
            try { await FullUpdateAsync(release, settings, staging); }
            catch (Exception full)
            {
                Log.Error("更新未完成", full);
                StatusText = ex.Message + "\n" + full.Message;
            }
        }
        catch (Exception ex)
        {
            Log.Error("更新未完成", ex);
            StatusText = ex.Message;
        }
        finally { IsBusy = false; }
    }

    private async Task FullUpdateAsync(UpdateManifest release, AppSettings settings, string staging)
    {
        StatusText = "正在下载完整安装包…";
        UpdateService.StartInstaller(await UpdateService.DownloadInstallerAsync(release, settings, staging, CancellationToken.None));
        StatusText = "安装包已启动，安装时程序将安全退出。";
    }
}
