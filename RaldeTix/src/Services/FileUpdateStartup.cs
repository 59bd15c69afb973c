using System.Diagnostics;
using System.IO;
using System.Text.Json;
using RaldeTix.Updates;

namespace RaldeTix.Services;

/// <summary>
/// RaldeTix.exe 的两种更新启动方式，由更新器启动，在创建任何窗口之前处理：
/// --verify-file-update 回答新版启动校验；--resume-file-update-fallback 续接全量更新。
/// </summary>
internal static class FileUpdateStartup
{
    private sealed record HealthRequest(string Nonce, string Root, string Version);

    /// <summary>The failure of a fallback that could not continue; the Settings page shows it.</summary>
    internal static string? Notice { get; private set; }

    /// <summary>
    /// Returns true when the arguments were one of the two modes and the app is to exit with
    /// exitCode. A fallback that cannot continue returns false: the app then starts as usual and
    /// Notice says why.
    /// </summary>
    internal static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length != 3 || args[0] is not ("--verify-file-update" or "--resume-file-update-fallback")) return false;
        var session = Path.GetFullPath(args[1]);
        var root = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (args[0] == "--verify-file-update")
        {
            exitCode = Verify(session, args[2], root) ? 0 : 1;
            return true;
        }
        try
        {
            var intent = FileUpdateFallback.ReadIntent(session, root, args[2]);
            var ready = FileUpdateFallback.Claim(session, args[2]);
            Log.Info("文件更新未完成，续接全量更新：" + ready.Reason);
            WaitForWorker(ready);
            var release = JsonSerializer.Deserialize<UpdateManifest>(intent.ReleaseJson, FileUpdateRules.Json) ?? throw new InvalidDataException("回退记录中的发布清单为空。");
            var settings = AppSettingsStore.Read();
            settings.UpdateServer = (UpdateServer)intent.Server;
            settings.UpdateChannel = (UpdateChannel)intent.Channel;
            if (!UpdateChannelPolicy.Allows(settings.UpdateChannel, release)) throw new InvalidDataException("回退记录中的版本不属于所选通道。");
            // On the pool: the UI thread's context, blocked here, would never run the download's continuations.
            UpdateService.StartInstaller(Task.Run(() => UpdateService.DownloadInstallerAsync(release, settings, Path.Combine(AppDataPaths.Root, "updates"), CancellationToken.None)).GetAwaiter().GetResult());
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("全量更新续接失败", ex);
            Notice = "文件更新未完成，全量更新未能自动续接：" + ex.Message;
            exitCode = 1;
            return false;
        }
    }

    /// <summary>
    /// Answers the worker's health-request.json with health-ok.txt holding the nonce, when the
    /// request names this nonce, this program's folder and the version that is running.
    /// </summary>
    private static bool Verify(string session, string nonce, string root)
    {
        try
        {
            var request = JsonSerializer.Deserialize<HealthRequest>(File.ReadAllBytes(FileUpdateRules.Under(session, "health-request.json")), FileUpdateRules.Json);
            if (request is null || request.Nonce != nonce || !FileUpdateFallback.SameRoot(request.Root, root) ||
                !UpdateService.TryParseVersion(request.Version, out var expected) || !UpdateService.TryParseVersion(AppVersion.Text, out var running) ||
                UpdateService.CompareVersions(expected, running) != 0)
                throw new InvalidDataException("启动校验请求与本程序不符。");
            File.WriteAllText(FileUpdateRules.Under(session, "health-ok.txt"), nonce);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("新版启动校验失败", ex);
            return false;
        }
    }

    /// <summary>The worker that wrote the ready record (same id and start time) is let finish first.</summary>
    private static void WaitForWorker(FileFallbackReady ready)
    {
        try
        {
            using var worker = Process.GetProcessById(ready.WorkerPid);
            if (worker.StartTime.ToUniversalTime().Ticks == ready.WorkerStartUtcTicks) worker.WaitForExit(30_000);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }
}
