using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using RaldeTix.Updates;

namespace RaldeTix.Services;

/// <summary>更新检查共用的安装位置、版本解析与清单地址规则。</summary>
internal static class UpdateService
{
    /// <summary>
    /// Both paths are made full and stripped of a trailing separator, then compared ignoring case,
    /// so "C:\App\" matches "c:\app". A blank or relative install location never matches.
    /// </summary>
    internal static bool IsInstalledCopyAt(string? installLocation, string baseDirectory) =>
        !string.IsNullOrWhiteSpace(installLocation) && Path.IsPathFullyQualified(installLocation) &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Accepts an optional "v" and release tag before 2 to 4 numeric parts, e.g. "Beta1.2.3".</summary>
    internal static bool TryParseVersion(string? text, out Version version)
    {
        // "v1.2", "Alpha_0.9193" and "Beta 1.2.3" parse; "7" (one part) and "1.2.3.4.5" (five
        // parts) do not.
        var match = Regex.Match(text ?? "", @"^\s*v?(?:PreAlpha|OpenAlpha|Alpha|Beta|Release)?[\s_-]*v?\s*(\d+(?:\.\d+){1,3})\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        if (match.Success && Version.TryParse(match.Groups[1].Value, out var parsed))
        {
            version = parsed;
            return true;
        }
        // The out value is 0.0 on failure, so callers must check the return value, not the
        // version.
        version = new Version(0, 0);
        return false;
    }

    /// <summary>Missing build or revision parts count as 0, so 1.2 equals 1.2.0.0.</summary>
    internal static int CompareVersions(Version left, Version right) => Normalize(left).CompareTo(Normalize(right));

    internal static string SelfHostedManifest(UpdateChannel channel) =>
        $"https://{UpdateUrlRewriter.SelfHostedHost}/raldetix/{(UpdateChannelPolicy.Normalize(channel) == UpdateChannel.Internal ? "internal" : "public")}/manifest.json";

    /// <summary>
    /// Version uses -1 for an absent build or revision; Math.Max turns those into 0, so 1.2 becomes
    /// 1.2.0.0.
    /// </summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// One shared client serves every request; CreateClient turns automatic redirects off.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    /// <summary>
    /// An update is offered only when the channel allows the manifest's release kind and its version
    /// is above the running one.
    /// </summary>
    internal static UpdateCheckResult Decide(UpdateManifest manifest, UpdateChannel channel, string current) =>
        new(UpdateChannelPolicy.Allows(channel, manifest) && TryParseVersion(manifest.Version, out var latest) &&
            TryParseVersion(current, out var running) && CompareVersions(latest, running) > 0, manifest);

    /// <summary>
    /// Asks each source of the chosen server in turn; the first one that answers decides. A GitHub
    /// source is a list of releases, of which the newest one the channel allows names its
    /// manifest.json asset.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckAsync(AppSettings settings, UpdateConfig config, CancellationToken token)
    {
        var failures = new List<string>();
        foreach (var source in UpdateServerPolicy.ManifestSources(config, settings))
        {
            try
            {
                var url = source;
                if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Host == "api.github.com")
                {
                    var release = NewestRelease(await FetchAsync(source, settings, FileUpdateRules.MaximumManifestBytes, token), settings.UpdateChannel);
                    // With no allowed release that has a manifest, there is no update, and the
                    // remaining sources are not asked.
                    if (release is null) return new(false, null);
                    url = release;
                }
                // Release manifests are capped at 256 KiB.
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(await FetchAsync(url, settings, 256 * 1024, token), FileUpdateRules.Json)
                    ?? throw new InvalidDataException("更新清单为空。");
                return Decide(manifest, settings.UpdateChannel, AppVersion.Text);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                // Only cancellation through token escapes the loop. Other errors, including an
                // HttpClient timeout (not caused by token), move on to the next source.
                Log.Warn("更新检查：" + source + " 未完成：" + ex.Message);
                failures.Add(ex.Message);
            }
        }
        // Reached only when every source failed; an empty source list gets its own message.
        throw new IOException(failures.Count == 0 ? "没有可用的更新源。" : "更新检查失败：" + string.Join("；", failures));
    }

    private static string? NewestRelease(byte[] releases, UpdateChannel channel)
    {
        using var document = JsonDocument.Parse(releases);
        static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        // Drafts are skipped. A release counts only with a manifest.json asset, a parseable tag
        // and a kind the channel allows, and the highest tag version wins.
        return document.RootElement.EnumerateArray()
            .Where(r => !(r.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.True))
            .Select(r => (Tag: Text(r, "tag_name"), Name: Text(r, "name"), Pre: r.TryGetProperty("prerelease", out var p) && p.ValueKind == JsonValueKind.True,
                Manifest: r.TryGetProperty("assets", out var a) ? a.EnumerateArray().Where(x => Text(x, "name") == "manifest.json").Select(x => Text(x, "browser_download_url")).FirstOrDefault() : null))
            .Where(r => r.Manifest is { Length: > 0 } && TryParseVersion(r.Tag, out _) &&
                UpdateChannelPolicy.Allows(channel, UpdateChannelPolicy.Classify(r.Tag, r.Name, null, r.Pre)))
            .OrderByDescending(r => TryParseVersion(r.Tag, out var v) ? Normalize(v) : new Version(0, 0, 0, 0))
            .Select(r => r.Manifest).FirstOrDefault();
    }

    /// <summary>
    /// The files of the install that differ from the manifest, one per content hash, less those
    /// already downloaded whole into the payload folder.
    /// </summary>
    internal static List<FileUpdateEntry> PendingDownloads(string root, string payload, FileUpdateManifest manifest) =>
        FileTransaction.Changed(root, manifest).DistinctBy(f => f.Sha256.ToLowerInvariant())
            .Where(f => !FileUpdateRules.Matches(FileUpdateRules.Under(payload, f.Sha256.ToLowerInvariant()), f.SizeBytes, f.Sha256)).ToList();

    /// <summary>
    /// Downloads the release's file manifest (checked against its hash, a complete product) and each
    /// file that differs from the install into payload, named by its lowercase content hash. Returns
    /// the manifest's bytes and hash for the session.
    /// </summary>
    internal static async Task<(byte[] Manifest, string Hash)> DownloadFilesAsync(UpdateManifest release, AppSettings settings, string root,
        string payload, IProgress<string>? progress, CancellationToken token)
    {
        // Without a file manifest no patch is possible; the message directs the user to the full
        // update.
        var reference = release.FileManifest ?? throw new InvalidDataException("此版本没有文件替换清单，请使用全量更新。");
        var bytes = await FetchAsync(reference.Url, settings, FileUpdateRules.MaximumManifestBytes, token);
        // The manifest bytes are checked against reference.Sha256 before any file is fetched.
        var manifest = FileUpdateRules.Read(bytes, reference.Sha256);
        Directory.CreateDirectory(payload);
        // Files already complete in payload are skipped, so an interrupted run resumes where it
        // stopped.
        var pending = PendingDownloads(root, payload, manifest);
        for (var index = 0; index < pending.Count; index++)
        {
            var file = pending[index];
            progress?.Report($"正在下载变更文件 {index + 1}/{pending.Count}：{file.Path}");
            var target = FileUpdateRules.Under(payload, file.Sha256.ToLowerInvariant());
            // The raw download goes to a side file; target appears only after unpacking and is
            // deleted if its check fails.
            var download = target + ".download";
            await DownloadFileAsync(file.Urls, settings, download, file.DownloadSize, file.DownloadSha256, token);
            try
            {
                // For gzip, DownloadSize and DownloadSha256 check the compressed bytes, while
                // SizeBytes and Sha256 check the unpacked file.
                if (file.Compression == "gzip")
                {
                    await using (var input = new GZipStream(File.OpenRead(download), CompressionMode.Decompress))
                    await using (var output = File.Create(target)) await input.CopyToAsync(output, token);
                }
                else File.Copy(download, target, true);
                // On failure the catch deletes target, so PendingDownloads fetches it again next
                // time.
                if (!FileUpdateRules.Matches(target, file.SizeBytes, file.Sha256)) throw new InvalidDataException("文件内容校验失败：" + file.Path);
            }
            catch { File.Delete(target); throw; }
            finally { File.Delete(download); }
        }
        // The hash is returned in upper case, whatever case the reference used.
        return (bytes, reference.Sha256.ToUpperInvariant());
    }

    /// <summary>Downloads the release's full installer into folder and checks its size and hash.</summary>
    internal static async Task<string> DownloadInstallerAsync(UpdateManifest release, AppSettings settings, string folder, CancellationToken token)
    {
        var installer = release.Installer ?? throw new InvalidDataException("此版本没有完整安装包。");
        // Validated before the hash is used in the file name below.
        if (!FileUpdateRules.IsHash(installer.Sha256) || installer.SizeBytes <= 0) throw new InvalidDataException("完整安装包的内容身份非法。");
        Directory.CreateDirectory(folder);
        // The name carries the first 16 characters of the lowercase hash, so a second call for the
        // same installer finds the earlier download and skips it.
        var path = Path.Combine(folder, "RaldeTix-Setup-" + installer.Sha256.ToLowerInvariant()[..16] + ".exe");
        if (!FileUpdateRules.Matches(path, installer.SizeBytes, installer.Sha256))
            await DownloadFileAsync([installer.Url], settings, path, installer.SizeBytes, installer.Sha256, token);
        return path;
    }

    /// <summary>Starts the installer; it asks this app to hand over and exit through DeploymentControl.ps1.</summary>
    internal static void StartInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! })?.Dispose();

    /// <summary>
    /// Tries each URL in order, overwriting path each time; the first copy whose size and hash
    /// match wins.
    /// </summary>
    private static async Task DownloadFileAsync(IEnumerable<string> urls, AppSettings settings, string path, long size, string sha256, CancellationToken token)
    {
        var failures = new List<string>();
        foreach (var url in urls)
        {
            try
            {
                await using (var output = File.Create(path)) await DownloadAsync(url, settings, output, size, token);
                if (FileUpdateRules.Matches(path, size, sha256)) return;
                failures.Add(url + "：大小或 SHA256 不符");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested) { failures.Add(url + "：" + ex.Message); }
        }
        // Once every URL has failed, the partial file is removed.
        File.Delete(path);
        throw new IOException("下载失败：" + string.Join("；", failures));
    }

    private static async Task<byte[]> FetchAsync(string url, AppSettings settings, long limit, CancellationToken token)
    {
        using var memory = new MemoryStream();
        await DownloadAsync(url, settings, memory, limit, token);
        return memory.ToArray();
    }

    /// <summary>
    /// Every address, and every redirect, must belong to the chosen server; a self-hosted address is
    /// sent to the server the settings name (UpdateUrlRewriter.Rewrite). At most limit bytes are read.
    /// </summary>
    private static async Task DownloadAsync(string url, AppSettings settings, Stream output, long limit, CancellationToken token)
    {
        // redirect runs from 0 to 5: the first request plus up to five redirects. A sixth redirect
        // ends in the error below.
        for (var redirect = 0; redirect <= 5; redirect++)
        {
            // Checked on every pass, so a redirect target must also belong to the chosen server.
            // The check sees the URL before rewriting.
            if (!UpdateServerPolicy.Allows(settings.UpdateServer, url)) throw new InvalidDataException("更新地址不属于所选服务器：" + url);
            var sent = new Uri(UpdateUrlRewriter.Rewrite(url, settings.UpdateSelfHostedUrl));
            using var response = await Client.GetAsync(sent, HttpCompletionOption.ResponseHeadersRead, token);
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther or
                HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                // A relative Location is resolved against the rewritten address actually
                // requested.
                url = new Uri(sent, response.Headers.Location ?? throw new InvalidDataException("重定向缺少地址。")).ToString();
                continue;
            }
            response.EnsureSuccessStatusCode();
            // The declared length is only a first check; the loop counts bytes, because the header
            // may be missing or wrong.
            if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("下载内容超过声明大小。");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[81920];
            long total = 0;
            for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
            {
                if ((total += read) > limit) throw new InvalidDataException("下载内容超过声明大小。");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
            return;
        }
        throw new InvalidDataException("重定向次数过多。");
    }

    private static HttpClient CreateClient()
    {
        // Automatic redirects are off so DownloadAsync can check each hop against the chosen
        // server.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RaldeTix-Update/1.0");
        return client;
    }
}
