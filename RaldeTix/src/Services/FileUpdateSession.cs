using System.Diagnostics;
using System.IO;
using System.Text.Json;
using RaldeTix.Updates;

namespace RaldeTix.Services;

/// <summary>
/// The app's side of one file update: fills a session folder (ProtectedSessions.Create gives it) for
/// the worker RaldeTix.FileUpdater, starts the worker and approves it once it reports Ready. The app
/// then exits when the worker's DeploymentControl.ps1 asks for the handover (DeploymentPipe).
/// </summary>
internal static class FileUpdateSession
{
    private const string Worker = "RaldeTix.FileUpdater";

    /// <summary>
    /// Writes manifest.json, payload/ (the changed files out of the downloaded payload folder),
    /// full-fallback-intent.json and worker/ (the worker from the app's Backends folder, the update
    /// library and Tools/DeploymentControl.ps1). The session is checked as the worker reads it.
    /// </summary>
    internal static FileFallbackIntent Prepare(string session, string root, string appDirectory, byte[] manifestBytes, string manifestHash,
        string payload, UpdateManifest release, AppSettings settings)
    {
        var manifest = FileUpdateRules.Read(manifestBytes, manifestHash);
        File.WriteAllBytes(FileUpdateRules.Under(session, "manifest.json"), manifestBytes);
        var target = Directory.CreateDirectory(FileUpdateRules.Under(session, "payload")).FullName;
        foreach (var name in FileTransaction.Changed(root, manifest).Select(f => f.Sha256.ToLowerInvariant()).Distinct())
            File.Copy(FileUpdateRules.Under(payload, name), FileUpdateRules.Under(target, name), true);
        FileTransaction.ValidatePayload(root, target, manifest);
        var intent = new FileFallbackIntent
        {
            Root = root, ManifestHash = manifestHash, ReleaseJson = JsonSerializer.Serialize(release, FileUpdateRules.Json),
            Mode = (int)settings.UpdateMode, Server = (int)settings.UpdateServer, Channel = (int)settings.UpdateChannel
        };
        FileUpdateRules.AtomicJson(FileUpdateRules.Under(session, "full-fallback-intent.json"), intent);
        var worker = Directory.CreateDirectory(FileUpdateRules.Under(session, "worker")).FullName;
        foreach (var ext in new[] { ".exe", ".dll", ".deps.json", ".runtimeconfig.json" })
            File.Copy(FileUpdateRules.Under(appDirectory, "Backends/" + Worker + ext), Path.Combine(worker, Worker + ext), true);
        File.Copy(FileUpdateRules.Under(appDirectory, "RaldeTix.UpdateCore.dll"), Path.Combine(worker, "RaldeTix.UpdateCore.dll"), true);
        File.Copy(FileUpdateRules.Under(appDirectory, "Tools/DeploymentControl.ps1"), Path.Combine(worker, "DeploymentControl.ps1"), true);
        return intent;
    }

    /// <summary>
    /// Starts the worker with --apply and follows status.json; at Ready it writes apply-approved.txt
    /// with the manifest hash. Returns the last status when the worker ends well; otherwise throws
    /// with the worker's failure.
    /// </summary>
    internal static async Task<FileWorkerStatus?> RunWorkerAsync(string session, string manifestHash, string root, IProgress<string>? progress, CancellationToken token)
    {
        var start = new ProcessStartInfo(Path.Combine(session, "worker", Worker + ".exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(session, "worker")
        };
        foreach (var argument in new[] { "--apply", session, manifestHash, root }) start.ArgumentList.Add(argument);
        using var worker = Process.Start(start) ?? throw new IOException("独立更新器未启动。");
        var error = worker.StandardError.ReadToEndAsync(token);
        var statusPath = Path.Combine(session, "status.json");
        FileWorkerStatus? status = null;
        var approved = false;
        while (true)
        {
            var exited = worker.HasExited;
            if (File.Exists(statusPath))
            {
                try { status = FileWorkerStatus.Read(statusPath); progress?.Report(status.Detail); }
                catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException) { }
            }
            if (!approved && status?.State == "Ready")
            {
                // Written whole before it appears, so the worker never reads a part of it.
                var approval = Path.Combine(session, "apply-approved.txt");
                File.WriteAllText(approval + ".tmp", manifestHash);
                File.Move(approval + ".tmp", approval, true);
                approved = true;
                progress?.Report("已确认独立更新器就绪，正在等待安全退出。");
            }
            if (exited) break;
            await Task.Delay(200, token);
        }
        if (worker.ExitCode != 0) throw new IOException(FileWorkerStatus.Failure(status, worker.ExitCode, await error));
        return status;
    }
}
