using System.Diagnostics;

namespace RaldeTix.Services;

/// <summary>
/// Checks the 14.x DLLs of one architecture in its system folder against the baseline's payload
/// list (the same file set the force replace covers): each must exist and carry the baseline
/// version (major.minor.build).
/// </summary>
internal static class Vc14InstalledFileVerifier
{
    internal static bool IsBaselineFile(Vc14Baseline baseline, string arch, string file) =>
        Vc14ForceReplace.PayloadSet(baseline).Files.Any(p => p.Architecture == arch && p.File.Equals(file, StringComparison.OrdinalIgnoreCase));

    internal static void Verify(Vc14Baseline baseline, string arch, string directory)
    {
        var set = Vc14ForceReplace.PayloadSet(baseline);
        var expected = Version.Parse(set.ExpectedVersion);
        var wrong = new List<string>();
        foreach (var file in set.Files.Where(p => p.Architecture == arch))
        {
            var path = Path.Combine(directory, file.File);
            if (!File.Exists(path)) throw new Vc14DllMissing($"{arch} 缺少基线 DLL：{file.File}", arch, file.File);
            var info = FileVersionInfo.GetVersionInfo(path);
            if (info.FileMajorPart != expected.Major || info.FileMinorPart != expected.Minor || info.FileBuildPart != expected.Build)
                wrong.Add($"{file.File} {info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}");
        }
        if (wrong.Count > 0) throw new Vc14DllVersionMismatch($"{arch} DLL 版本与 {set.ExpectedVersion} 不符：" + string.Join("；", wrong), arch, wrong[0]);
    }
}
