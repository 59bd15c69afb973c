/*
 * Immutable records describe a runtime package by year, architecture, version and URL, plus its
 * files with sizes and SHA-256 hashes.
 */
using System;
using System.Linq;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed record OfficialCppFile(string Path, long Bytes, string Sha256);
internal sealed record OfficialCppPackage(string Year, string Arch, string Version, string Url, OfficialCppFile[] Files)
{
    internal string Id => Year + "-" + Arch;
    /// <summary>
    /// Single throws unless exactly one file path ends with "/vcredist.exe", compared
    /// case-sensitively.
    /// </summary>
    internal string Exe => Files.Single(f => f.Path.EndsWith("/vcredist.exe", StringComparison.Ordinal)).Path;
}
