using System.Security.Cryptography;
using System.Text.Json;
using RaldeTix.Updates;
using Xunit;

namespace RaldeTix.Tests;

public sealed class UpdateWorkerTests
{
    [Fact]
    public void Worker_describes_its_module_and_refuses_wrong_arguments_with_code_2()
    {
        var (code, output) = ChildProgram.Run("RaldeTix.FileUpdater", "RaldeTix.FileUpdater", "--describe");
        Assert.Equal((0, """{"moduleId":"file-updater","protocol":1}"""), (code, output.Trim()));
        // Wrong arguments must exit with code 2.
        Assert.Equal(2, ChildProgram.Run("RaldeTix.FileUpdater", "RaldeTix.FileUpdater", "--apply", "x").Code);
    }

    /// <summary>
    /// Extra paths are appended after the standard set, so a single bad entry is tested inside an
    /// otherwise good manifest.
    /// </summary>
    private static byte[] Manifest(params string[] extra)
    {
        // Sixty-four hex characters, the length of a SHA-256 digest, shared by every entry.
        string hash = new('a', 64);
        var paths = new[] { "RaldeTix.exe", "RaldeTix.dll", "RaldeTix.deps.json", "RaldeTix.runtimeconfig.json", "RaldeTix.Shared.dll",
                "RaldeTix.Contracts.dll", "RaldeTix.UpdateCore.dll", "RaldeTix.pri", "Tools/DeploymentControl.ps1" }
            .Concat(new[] { "FileUpdater", "Backend.Ace", "Backend.Gpu", "Backend.Runtime", "Backend.SystemMaintenance", "Backend.CpuFrame", "Backend.Procman" }
                .SelectMany(n => new[] { ".exe", ".dll", ".runtimeconfig.json", ".deps.json" }.Select(e => "Backends/RaldeTix." + n + e)))
            .Concat(extra);
        return JsonSerializer.SerializeToUtf8Bytes(new FileUpdateManifest
        {
            Version = "1.2.3",
            Files = paths.Select(p => new FileUpdateEntry { Path = p, SizeBytes = 1, Sha256 = hash, DownloadSha256 = hash, DownloadSize = 1, Urls = ["https://example.invalid/" + hash] }).ToList()
        });
    }

    /// <summary>
    /// Uppercase hex; Read accepts this form for the manifest hash.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Fact]
    public void Manifest_rules_accept_a_good_manifest_and_refuse_a_wrong_hash_or_a_path_leaving_the_root()
    {
        var good = Manifest();
        Assert.Equal("1.2.3", FileUpdateRules.Read(good, Sha(good)).Version);
        Assert.Throws<InvalidDataException>(() => FileUpdateRules.Read(good, new string('0', 64)));
        var escaping = Manifest("Tools/../../evil.dll");
        Assert.Throws<InvalidDataException>(() => FileUpdateRules.Read(escaping, Sha(escaping)));
        var root = Path.Combine(Path.GetTempPath(), "raldetix-root");
        Assert.Equal(Path.Combine(root, "Tools", "a.ps1"), FileUpdateRules.Under(root, FileUpdateRules.Relative("Tools/a.ps1")));
        // The sibling name starts with the root's name, so a plain string-prefix check would pass
        // it; it must still be refused.
        Assert.Throws<InvalidDataException>(() => FileUpdateRules.Under(root, "../raldetix-root2/a.dll"));
    }

    [Fact]
    public void Protected_session_must_be_a_guid_named_child_of_the_base_folder()
    {
        Assert.Throws<InvalidDataException>(() => ProtectedSessions.Validate(Path.Combine(ProtectedSessions.BaseDirectory, "not-a-session")));
        // A GUID name alone is not enough; the folder must sit directly under BaseDirectory.
        Assert.Throws<InvalidDataException>(() => ProtectedSessions.Validate(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        // Nested one level too deep, so it is refused.
        Assert.Throws<InvalidDataException>(() => ProtectedSessions.Validate(Path.Combine(ProtectedSessions.BaseDirectory, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"))));
    }
}
