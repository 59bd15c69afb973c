/*
 * Supplies paths, preconditions and COM registration for repairing non-C++ runtime DLLs. Target
 * picks the system folder for a file by architecture; RegisterAsync holds the file open while
 * rechecking its hash and trust, then runs regsvr32 from that same folder.
 */
using System.Diagnostics;
using RaldeTix.Services.RuntimeRepair;
using System.IO;

namespace RaldeTix.Services;

internal sealed class NonCppRuntimeEnvironment : INonCppRuntimeEnvironment
{
    public string Assets => Path.Combine(BackendEnvironment.AssetsRoot, "DirectXRepair");
    public string State => Path.Combine(AppDataPaths.Root, "non-cpp-runtime");

    /// <summary>
    /// x64 files go to System32 and any other architecture to SysWOW64; an empty or relative
    /// Windows path throws instead of resolving against the working directory.
    /// </summary>
    public string Target(NonCppSource f)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrWhiteSpace(windows) || !Path.IsPathFullyQualified(windows))
        {
            throw new IOException("系统目录不可确认。");
        }

        var folder = f.Architecture == "x64" ? "System32" : "SysWOW64";
        return Path.Combine(windows, folder, f.Name);
    }

    /// <summary>
    /// Returns null when repair may proceed, else a reason, with a VC14 blocker reported first. The
    /// token only cancels this wait, not the check.
    /// </summary>
    public async Task<string?> BlockerAsync(CancellationToken token)
    {
        if (new Vc14ReinstallEnvironment().Blocker() is { } vc)
        {
            return vc;
        }

        var report = await new RuntimeGuardService().CheckRepairEnvironmentAsync().WaitAsync(token);
        return report.CanProceed ? null : report.Summary + "\n" + report.Details;
    }

    public bool Trusted(string path) => NonCppRuntimeTrust.Verify(path);

    public async Task RegisterAsync(NonCppSource f, string path, CancellationToken token)
    {
        NonCppRuntimeMaintenance.NoLinks(path, false);
        // FileShare.Read keeps writers out until the method returns, so the checked bytes are the
        // ones regsvr32 loads.
        using var pinned = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (NonCppRuntimeMaintenance.Hash(path) != f.Sha256.ToUpperInvariant() || !Trusted(path))
        {
            throw new IOException("注册前文件校验失败。");
        }

        // An x64 file is registered by System32's regsvr32 and an x86 file by SysWOW64's.
        var regsvr = Path.Combine(Path.GetDirectoryName(Target(f))!, "regsvr32.exe");
        NonCppRuntimeMaintenance.NoLinks(regsvr, false);
        var info = new ProcessStartInfo(regsvr) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("/s");
        info.ArgumentList.Add(path);
        using var process = Process.Start(info) ?? throw new IOException("无法启动系统 COM 注册程序。");
        try
        {
            // The wait ignores the token; after 30 seconds the process is killed, given 10 more
            // seconds, and the result is reported as needing verification.
            await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (TimeoutException)
        {
            process.Kill();
            await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            throw new IOException("COM 注册超时，结果待核对。");
        }

        if (process.ExitCode != 0)
        {
            throw new IOException("COM 注册失败，退出码 " + process.ExitCode);
        }
    }
}
