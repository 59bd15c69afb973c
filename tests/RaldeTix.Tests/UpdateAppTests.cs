using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Services;
using RaldeTix.Updates;
using Xunit;

namespace RaldeTix.Tests;

public sealed class UpdateAppTests
{
    private static readonly string[] ProductPaths = new[] { "RaldeTix.exe", "RaldeTix.dll", "RaldeTix.deps.json", "RaldeTix.runtimeconfig.json", "RaldeTix.Shared.dll",
            "RaldeTix.Contracts.dll", "RaldeTix.UpdateCore.dll", "RaldeTix.pri", "Tools/DeploymentControl.ps1" }
        .Concat(new[] { "FileUpdater", "Backend.Ace", "Backend.Gpu", "Backend.Runtime", "Backend.SystemMaintenance", "Backend.CpuFrame", "Backend.Procman" }
            .SelectMany(n => new[] { ".exe", ".dll", ".runtimeconfig.json", ".deps.json" }.Select(e => "Backends/RaldeTix." + n + e))).ToArray();

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldetix-update-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// An installed product whose files hold "old &lt;path&gt;", and a manifest in which the given
    /// paths get new content.
    /// </summary>
    private static (string Root, byte[] Manifest, string Hash) Product(Dictionary<string, string> changed)
    {
        var root = Temp();
        var files = new List<FileUpdateEntry>();
        foreach (var path in ProductPaths)
        {
            var old = Encoding.UTF8.GetBytes("old " + path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), old);
            var content = changed.TryGetValue(path, out var text) ? Encoding.UTF8.GetBytes(text) : old;
            files.Add(new FileUpdateEntry { Path = path, SizeBytes = content.Length, Sha256 = Sha(content), DownloadSha256 = Sha(content), DownloadSize = content.Length,
                Compression = "none", Urls = ["https://" + UpdateUrlRewriter.SelfHostedHost + "/raldetix/files/" + Sha(content)] });
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new FileUpdateManifest { Version = "1.2.3", Files = files });
        return (root, manifest, Sha(manifest));
    }

    private static string Payload(string folder, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        File.WriteAllBytes(Path.Combine(folder, Sha(bytes).ToLowerInvariant()), bytes);
        return Sha(bytes);
    }

    [Fact]
    public void A_release_is_offered_when_the_channel_allows_it_and_it_is_newer_and_self_hosted_addresses_go_to_the_set_server()
    {
        Assert.True(UpdateService.Decide(new UpdateManifest { Version = "1.3.0" }, UpdateChannel.Public, "1.2.9").HasUpdate);
        Assert.False(UpdateService.Decide(new UpdateManifest { Version = "1.2" }, UpdateChannel.Public, "1.2.0").HasUpdate);
        Assert.False(UpdateService.Decide(new UpdateManifest { Version = "Alpha1.3", DisplayVersion = "Alpha1.3" }, UpdateChannel.Public, "1.2").HasUpdate);
        Assert.True(UpdateService.Decide(new UpdateManifest { Version = "Alpha1.3", DisplayVersion = "Alpha1.3" }, UpdateChannel.Internal, "1.2").HasUpdate);
        Assert.False(UpdateService.Decide(new UpdateManifest { Version = "PreAlpha1.3" }, UpdateChannel.Internal, "1.2").HasUpdate);
        Assert.False(UpdateService.Decide(new UpdateManifest { Version = "1.3-rc" }, UpdateChannel.Public, "1.2").HasUpdate);

        var url = UpdateService.SelfHostedManifest(UpdateChannel.Public);
        Assert.Equal("http://127.0.0.1:8000/raldetix/public/manifest.json", UpdateUrlRewriter.Rewrite(url, "http://127.0.0.1:8000/"));
        Assert.Equal(url, UpdateUrlRewriter.Rewrite(url, ""));
        Assert.Equal("https://github.com/a", UpdateUrlRewriter.Rewrite("https://github.com/a", "http://127.0.0.1:8000"));
    }

    [Fact]
    public void Only_files_that_differ_from_the_install_are_downloaded_once_per_content_and_not_again_when_whole()
    {
        var (root, bytes, hash) = Product(new()
        {
            ["RaldeTix.dll"] = "new app", ["Tools/DeploymentControl.ps1"] = "new script",
            ["Backends/RaldeTix.Backend.Ace.dll"] = "shared", ["Backends/RaldeTix.Backend.Gpu.dll"] = "shared"
        });
        var manifest = FileUpdateRules.Read(bytes, hash);
        var payload = Temp();
        Payload(payload, "new script");
        File.WriteAllText(Path.Combine(payload, Sha(Encoding.UTF8.GetBytes("new app")).ToLowerInvariant()), "cut");
        var pending = UpdateService.PendingDownloads(root, payload, manifest);
        Assert.Equal(new[] { "RaldeTix.dll", "Backends/RaldeTix.Backend.Ace.dll" }, pending.Select(f => f.Path));
    }

    [Fact]
    public void A_prepared_session_holds_what_the_worker_reads_and_its_payload_applies_to_the_install()
    {
        var (root, bytes, hash) = Product(new() { ["RaldeTix.dll"] = "new app", ["Backends/RaldeTix.Backend.Ace.dll"] = "shared", ["Backends/RaldeTix.Backend.Gpu.dll"] = "shared" });
        var payload = Temp();
        Payload(payload, "new app");
        Payload(payload, "shared");
        var app = Temp();
        foreach (var file in new[] { "Backends/RaldeTix.FileUpdater.exe", "Backends/RaldeTix.FileUpdater.dll", "Backends/RaldeTix.FileUpdater.deps.json",
                     "Backends/RaldeTix.FileUpdater.runtimeconfig.json", "RaldeTix.UpdateCore.dll", "Tools/DeploymentControl.ps1" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, file))!);
            File.WriteAllText(Path.Combine(app, file), file);
        }
        var session = Temp();
        var release = new UpdateManifest { Version = "1.2.3", FileManifest = new FileUpdateReference { Url = "https://" + UpdateUrlRewriter.SelfHostedHost + "/m", Sha256 = hash } };
        var intent = FileUpdateSession.Prepare(session, root, app, bytes, hash, payload, release, new AppSettings { UpdateChannel = UpdateChannel.Internal });

        // As the worker reads it: the manifest by its hash, the worker folder, the payload of the changed files.
        var manifest = FileUpdateRules.Read(File.ReadAllBytes(Path.Combine(session, "manifest.json")), hash, true);
        foreach (var file in new[] { "RaldeTix.FileUpdater.exe", "RaldeTix.FileUpdater.dll", "RaldeTix.FileUpdater.deps.json", "RaldeTix.FileUpdater.runtimeconfig.json", "RaldeTix.UpdateCore.dll", "DeploymentControl.ps1" })
            Assert.True(File.Exists(Path.Combine(session, "worker", file)), file);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(session, "payload")).Length);
        FileTransaction.ValidatePayload(root, Path.Combine(session, "payload"), manifest);
        // The fallback intent is honoured only once the app has approved this manifest.
        Assert.Throws<InvalidDataException>(() => FileUpdateFallback.ReadIntent(session, root, intent.Nonce));
        File.WriteAllText(Path.Combine(session, "apply-approved.txt"), hash);
        var read = FileUpdateFallback.ReadIntent(session, root, intent.Nonce);
        Assert.Equal(((int)UpdateChannel.Internal, "1.2.3"), (read.Channel, JsonSerializer.Deserialize<UpdateManifest>(read.ReleaseJson, FileUpdateRules.Json)!.Version));

        FileTransaction.Apply(root, Path.Combine(session, "payload"), manifest, Path.Combine(session, "transaction"), () => { });
        Assert.Empty(FileTransaction.Changed(root, manifest));
        Assert.Equal("shared", File.ReadAllText(Path.Combine(root, "Backends", "RaldeTix.Backend.Gpu.dll")));
    }

    [Fact]
    public void Verify_mode_answers_only_the_request_with_its_nonce()
    {
        var session = Temp();
        var nonce = Guid.NewGuid().ToString("N");
        FileUpdateRules.AtomicJson(Path.Combine(session, "health-request.json"), new { nonce, root = AppContext.BaseDirectory, Version = AppVersion.Text });

        Assert.True(FileUpdateStartup.TryRun(["--verify-file-update", session, Guid.NewGuid().ToString("N")], out var refused));
        Assert.Equal(1, refused);
        Assert.False(File.Exists(Path.Combine(session, "health-ok.txt")));
        Assert.True(FileUpdateStartup.TryRun(["--verify-file-update", session, nonce], out var answered));
        Assert.Equal((0, nonce), (answered, File.ReadAllText(Path.Combine(session, "health-ok.txt"))));
        Assert.False(FileUpdateStartup.TryRun(["--start"], out _));
    }

    [Fact]
    public void Fallback_mode_refuses_a_wrong_nonce_a_missing_intent_and_a_second_claim()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        var session = Temp();
        var nonce = Guid.NewGuid().ToString("N");
        var hash = new string('a', 64);
        FileUpdateRules.AtomicJson(Path.Combine(session, "full-fallback-intent.json"), new FileFallbackIntent
        {
            Nonce = nonce, Root = AppContext.BaseDirectory, ManifestHash = hash, ReleaseJson = JsonSerializer.Serialize(new UpdateManifest { Version = "1.2.3" })
        });
        File.WriteAllText(Path.Combine(session, "apply-approved.txt"), hash);
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        FileUpdateRules.AtomicJson(Path.Combine(session, "full-fallback-ready.json"), new FileFallbackReady { Nonce = nonce, WorkerPid = self.Id, WorkerStartUtcTicks = 1, Reason = "x" });

        Assert.False(FileUpdateStartup.TryRun(["--resume-file-update-fallback", session, Guid.NewGuid().ToString("N")], out var code));
        Assert.Equal(1, code);
        Assert.True(File.Exists(Path.Combine(session, "full-fallback-ready.json")));
        Assert.False(FileUpdateStartup.TryRun(["--resume-file-update-fallback", Temp(), nonce], out _));

        // The right nonce claims the record and goes on to the full update (here: no installer named).
        Assert.False(FileUpdateStartup.TryRun(["--resume-file-update-fallback", session, nonce], out _));
        Assert.True(File.Exists(Path.Combine(session, "full-fallback-consumed.json")));
        Assert.Contains("没有完整安装包", FileUpdateStartup.Notice);
        Assert.False(FileUpdateStartup.TryRun(["--resume-file-update-fallback", session, nonce], out _));
        Assert.DoesNotContain("没有完整安装包", FileUpdateStartup.Notice);
    }
}
