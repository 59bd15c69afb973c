/*
 * Reads Visual C++ runtime MSI metadata and checks that the package's key DLLs are installed
 * correctly on disk. When a verified source root is given, each file in the package gets the
 * SHA256 of its single matching source copy. VerifyFiles finds each DLL's folder through its
 * side-by-side assembly identity or its MSI component path. It then checks the PE signature, the
 * architecture, the minimum version and, for same-version files, the content hash. Process
 * launches are passed to the injected runner unchanged.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Linq;

namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// The optional delegates replace the static metadata and side-by-side resolvers when given; when
/// they are null, the two fields below fall back to those resolvers.
/// </summary>
internal sealed class RuntimeMsiInstallBackend(
    RuntimeRepairProcessRunner runner,
    Func<string, string, string>? componentPath = null,
    string? verifiedSourceRoot = null,
    Func<RuntimeSxsIdentity, string>? assemblyDirectory = null) : IRuntimeMsiInstallBackend
{
    private RuntimeRepairProcessRunner _runner = runner;
    private readonly Func<string, string, string> _componentPath = componentPath ?? RuntimeMsiMetadata.ReadComponentPath;
    /// <summary>
    /// When this is null, ReadPackage returns the metadata unchanged and no source hashes are
    /// attached.
    /// </summary>
    private readonly string? _verifiedSourceRoot = verifiedSourceRoot;
    private readonly Func<RuntimeSxsIdentity, string> _assemblyDirectory = assemblyDirectory ?? RuntimeSxsResolver.Resolve;
    public RuntimeMsiPackage ReadPackage(string path)
    {
        var package = RuntimeMsiMetadata.ReadPackage(path);
        return _verifiedSourceRoot is null ? package : WithSourceHashes(package, _verifiedSourceRoot);
    }
    internal static RuntimeMsiPackage WithSourceHashes(RuntimeMsiPackage package, string root)
    {
        // The root itself must not be a reparse point, and enumeration skips reparse points below
        // it, so links cannot redirect the hashed sources.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("源目录不能为重解析点。");
        // Files from every subdirectory are grouped by bare file name, ignoring case, so the same
        // DLL name in several folders forms one group.
        var sources = Directory.EnumerateFiles(root, "*", new EnumerationOptions
            { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .ToLookup(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
        return package with { Files = [.. package.Files.Select(file =>
        {
            // Every copy with the package file's name is hashed, and identical contents collapse
            // to one hash.
            var pathsForFile = sources[file.FileName].Select(path =>
            {
                using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream));
            }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Zero distinct hashes means the source is missing, and two or more means it is
            // ambiguous. For example, three identical copies give one hash and are accepted.
            if (pathsForFile.Length != 1) throw new IOException("强力修复源文件缺失或存在歧义：" + file.FileName);
            return file with { Sha256 = pathsForFile[0] };
        })] };
    }
    public RuntimeMsiProduct ReadProduct(string product) => RuntimeMsiMetadata.ReadInstalledProduct(product);
    public Task<RuntimeStepResult> RunAsync(ProcessStartInfo info, string label, TimeSpan timeout, IProgress<string>? progress, CancellationToken token) =>
        _runner.RunAsync(info, label, timeout, progress, token);
    public OperationResult VerifyFiles(RuntimeMsiPackage package)
    {
        var problems = new List<string>(); var directories = new Dictionary<RuntimeSxsIdentity, string>();
        var sameVersionMatches = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var disabled = 0;
        // Files with an assembly identity are checked first, so sameVersionMatches is filled
        // before the component files whose catch filter reads it.
        foreach (var file in package.Files.OrderByDescending(f => f.Assembly is not null))
        try
        {
            // Each assembly directory is resolved once per identity and cached; other files are
            // located by product code and component.
            var path = file.Assembly is { } identity
                ? Path.Combine(directories.TryGetValue(identity, out var value)
                    ? value : directories[identity] = _assemblyDirectory(identity), file.KeyFileName)
                : _componentPath(package.Product, file.Component);
            // The resolved path must end in the key file name, and FileName must be a bare name
            // with no directory parts.
            if (!Path.GetFileName(path).Equals(file.KeyFileName, StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(file.FileName) != file.FileName) throw new IOException("MSI 组件路径与安装包不一致。");
            var actual = Path.Combine(Path.GetDirectoryName(path)!, file.FileName);
            // Other processes may still write or delete the file, so a DLL that is in use can
            // still be opened for reading.
            using var stream = new FileStream(actual, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new BinaryReader(stream);
            // 0x5A4D is the PE "MZ" DOS signature. The 32-bit value at 0x3C gives the offset of
            // the PE header, which must lie past the 64-byte DOS header and leave room for the
            // 4-byte signature and the 2-byte machine field.
            if (reader.ReadUInt16() != 0x5A4D) throw new IOException("DLL 格式无效。");
            stream.Position = 0x3C; var offset = reader.ReadInt32();
            if (offset < 64 || offset > stream.Length - 6) throw new IOException("DLL PE 头无效。");
            stream.Position = offset;
            // The header must start with "PE\0\0", and the machine must be AMD64 (0x8664) for x64
            // or i386 (0x014C) otherwise.
            if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != (package.Architecture == "x64" ? 0x8664 : 0x014C))
                throw new IOException("DLL 架构不符合所选分支。");
            var info = FileVersionInfo.GetVersionInfo(actual);
            var actualVersion = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            // Build and revision values that are not set (-1) become 0, so a required 14.40
            // compares as 14.40.0.0.
            var required = new Version(file.Version.Major, file.Version.Minor, Math.Max(file.Version.Build, 0),
                Math.Max(file.Version.Revision, 0));
            if (actualVersion < required) throw new IOException($"DLL 版本 {actualVersion} 低于安装包 {file.Version}。");
            // A newer DLL passes without a hash check; only an equal version is compared with the
            // verified source bytes.
            if (actualVersion == required && file.Sha256.Length != 0)
            {
                stream.Position = 0;
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("同版本 DLL 内容与已校验的内置源文件不一致。");
            }
            // A matched assembly DLL, keyed as "name|version", lets a conditional component file
            // with the same key that fails with path state -7 be counted as disabled instead of as
            // a problem.
            if (file.Assembly is not null) sameVersionMatches.Add(file.FileName + "|" + file.Version);
        }
        catch (RuntimeComponentPathException exception) when (exception.State == -7 && file.Assembly is null &&
            file.Condition.Length > 0 && sameVersionMatches.Contains(file.FileName + "|" + file.Version))
        { disabled++; }
        catch (Exception exception) { problems.Add(file.FileName + "：" + exception.Message); }
        // An empty file list also fails, and the message lists at most eight problems.
        if (problems.Count != 0 || package.Files.Count <= 0) return OperationResult.Fail("关键 DLL 复核未通过：" + string.Join("；", problems.Take(8)));
        return OperationResult.Ok($"MSI 登记及 {package.Files.Count} 个关键 DLL 的存在、版本和架构复核通过。" +
            (disabled > 0 ? $"另有 {disabled} 个条件禁用的旧组件由同版本、同架构 SxS DLL 核验覆盖。" : "") +
            (package.Files.All(f => f.Sha256.Length != 0)
                ? "同版本文件已与内置源文件比对 SHA256；较新文件保留，仅核对版本和架构。" : "不等于所有 DLL 字节完整性验证。"));
    }
}

/// <summary>
/// Carries the numeric state of a failed component path lookup so that catch filters can tell the
/// failures apart.
/// </summary>
internal sealed class RuntimeComponentPathException(int state, string message) : IOException(message)
{ internal int State { get; } = state; }
