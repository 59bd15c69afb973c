/*
 * Reads the installer's uninstall registry entry to tell whether the running copy is the installed
 * one. For that copy, it writes the installer's update channel defaults into the shared settings
 * file once per installation id. ApplyCurrentInstallation passes values on only when the recorded
 * version equals the running AppVersion. Apply picks a channel from the version prefix and from
 * whether a settings file already existed, then stores the id as a processed marker. Afterwards it
 * rereads the file to confirm the save. Exceptions in ApplyCurrentInstallation are logged and
 * swallowed, so the next start tries again.
 */
namespace RaldeTix.Services;

using Microsoft.Win32;
using System.IO;
using System.Text.Json;

/// <summary>显式安装包使用的更新通道。</summary>
internal sealed record UpdateChannelInstallationInfo(string Id, string DisplayVersion, string AlphaInstallationId);

/// <summary>安装包默认值应用到每个 Windows 账户的全局设置。</summary>
internal static class UpdateChannelInstallation
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7A3E9C4D-52B8-4E1F-9A6C-D0F1B2E3A4C5}_is1";

    /// <summary>
    /// Whether this running copy is the installed one (the installer's uninstall entry points at
    /// it); a development or unpacked copy receives no remote emergency policies.
    /// </summary>
    internal static bool IsInstalled()
    {
        try
        {
            // Opens the 64-bit registry view whatever the process bitness, so the lookup finds the
            // same uninstall entry from either build.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(UninstallKey);
            return key != null && UpdateService.IsInstalledCopyAt(key.GetValue("InstallLocation") as string, AppContext.BaseDirectory);
        }
        catch (Exception exc)
        {
            Log.Warn("安装登记读取失败，按未安装实例处理：" + exc.Message);
            return false;
        }
    }

    internal static void ApplyCurrentInstallation()
    {
        try
        {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(UninstallKey);
            if (key == null || !UpdateService.IsInstalledCopyAt(key.GetValue("InstallLocation") as string,
                AppContext.BaseDirectory))
            {
                return;
            }
            var installationId = key.GetValue("UpdateChannelInstallationId") as string ?? "";
            var displayVersion = key.GetValue("UpdateChannelInstallationVersion") as string ?? "";
            var alphaInstallationId = key.GetValue("UpdateChannelAlphaInstallationId") as string ?? "";
            // Registry values recorded for a different version are ignored, so another build's
            // defaults never land on this binary.
            if (!displayVersion.Equals(AppVersion.Text, StringComparison.OrdinalIgnoreCase)) return;
            Apply(AppSettingsStore.DefaultPath, new UpdateChannelInstallationInfo(
                installationId, displayVersion, alphaInstallationId));
        }
        catch (Exception exc)
        {
            Log.Warn("更新通道：安装默认值未能应用，下次启动将重试：" + exc.Message);
        }
    }

    internal static void Apply(string settingsPath, UpdateChannelInstallationInfo installation)
    {
        // Silently does nothing for an Unknown prefix, a blank id or an id longer than 4096
        // characters. The read below skips the whole update when this id is already recorded.
        var kind = UpdateChannelPolicy.Prefix(installation.DisplayVersion);
        if (kind == UpdateReleaseKind.Unknown || string.IsNullOrWhiteSpace(installation.Id) ||
            installation.Id.Length > 4096 || installation.AlphaInstallationId.Length > 4096) return;
        if (AppSettingsStore.Read(settingsPath).UpdateChannelInstallationId == installation.Id) return;
        AppSettingsStore.Update(settingsPath, settings =>
        {
            // If the file exists but deserializes to null, this throws instead of treating the
            // file as a first install.
            var hadSettingsFile = File.Exists(settingsPath);
            if (hadSettingsFile)
            {
                using var input = File.OpenRead(settingsPath);
                if (JsonSerializer.Deserialize<AppSettings>(input) == null) throw new InvalidDataException("设置文件为空。");
            }
            // The id is checked again inside the update, because the earlier read and this write
            // are separate steps.
            if (settings.UpdateChannelInstallationId == installation.Id) return;
            if (installation.DisplayVersion is "Alpha0.9193" or "Alpha0.9194")
            {
                settings.UpdateChannel = UpdateChannel.Internal;
                settings.UpdateServer = UpdateServer.SelfHosted;
                settings.UpdateMode = UpdateMode.Patch;
            }
            // True only when an existing settings file records a different alpha installation id
            // and the installer supplies a non-empty one. For example, stored "A" and installer
            // "B" force Internal even for a Beta or Release prefix.
            var newReleaseChannel = hadSettingsFile && installation.AlphaInstallationId.Length > 0 &&
                installation.AlphaInstallationId != settings.UpdateChannelAlphaInstallationId;
            // A Local prefix forces Internal only on first install. An Alpha prefix or a new alpha
            // id always forces Internal. Beta or Release set Public only when no settings file
            // existed, which keeps an existing user's choice.
            if (kind == UpdateReleaseKind.Local)
            {
                // 首次安装固定为默认本地源；保留现有升级用户以旧设置重装后的选择。
                if (!hadSettingsFile) settings.UpdateChannel = UpdateChannel.Internal;
            }
            else if (kind == UpdateReleaseKind.Alpha || newReleaseChannel)
            {
                settings.UpdateChannel = UpdateChannel.Internal;
            }
            else if (!hadSettingsFile)
            {
                settings.UpdateChannel = UpdateChannel.Public;
            }
            settings.UpdateChannelInstallationId = installation.Id;
            settings.UpdateChannelAlphaInstallationId = installation.AlphaInstallationId;
        });
        // The id counts as processed only once it reads back from disk. Throwing here makes
        // ApplyCurrentInstallation log the failure and retry on the next start.
        if (AppSettingsStore.Read(settingsPath).UpdateChannelInstallationId != installation.Id)
            throw new IOException("安装通道设置未保存，未标记为已处理。");
    }
}
