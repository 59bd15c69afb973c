/*
 * Reads the NVIDIA display container service's configuration through a service-control wrapper and
 * accepts only an image path that is a DriverStore executable with an accepted argument tail. That
 * executable is pinned and signature-checked before any report or change. Inspect produces a
 * read-only status whose fingerprint hashes the current state together with any saved backup.
 * Change takes a machine-wide named mutex and hands the confirmed fingerprint to Commit, which
 * acts only if the state still hashes the same. Commit secures the original-settings backup first,
 * then writes the start mode and stops or starts the service, reading back after each step.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using RaldeTix.Execution.Procman;
using RaldeTix.Inspection;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Services;

/// <summary>
/// Stable is true only for Stopped or Running; any pending state makes Describe withhold a
/// fingerprint.
/// </summary>
internal sealed record NvContainerState(string Image, NvContainerMode Mode, bool Delayed, NvContainerRun Run, uint Pid)
{
    internal bool Stable => Run is NvContainerRun.Stopped or NvContainerRun.Running;
}
/// <summary>
/// WasRunning decides whether a restore requests a start.
/// </summary>
internal sealed record NvContainerBackup(string Image, NvContainerMode Mode, bool Delayed, bool WasRunning);

public static class NvDisplayContainerService
{
    /// <summary>
    /// The Global\ prefix makes the mutex visible across sessions, so instances in different logon
    /// sessions also exclude each other.
    /// </summary>
    private const string GateName = @"Global\RaldeTix.NVIDIA-Display-Container-Switch";

    internal static readonly string DriverStore = Path.Combine(Environment.SystemDirectory, "DriverStore", "FileRepository");
    /// <summary>
    /// Captures the leading executable, quoted (spaces allowed) or unquoted, ending in .exe and
    /// followed by whitespace or end of string; the 100 ms timeout bounds matching.
    /// </summary>
    private static readonly Regex Executable = new(@"\A[ \t]*(?:""(?<exe>[^""\r\n]+\.exe)""|(?<exe>[^"" \t\r\n]+\.exe))(?=[ \t]|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The text after the executable must be empty or whitespace, or exactly -arg with
    /// &lt;ExeDir&gt;\arguments.txt, quoted or not.
    /// </summary>
    private static readonly Regex Arguments = new(@"\A(?:[ \t]+-arg[ \t]+(?:""<ExeDir>\\arguments\.txt""|<ExeDir>\\arguments\.txt))?[ \t]*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The part under DriverStore must be one nv…inf_amd64_&lt;hex&gt; folder, then
    /// Display.NvContainer\NVDisplay.Container.exe; no backslash is allowed in the folder class, so
    /// no extra directory levels pass.
    /// </summary>
    private static readonly Regex Relative = new(@"\Anv[a-z0-9_.-]+\.inf_amd64_[0-9a-f]+\\Display\.NvContainer\\NVDisplay\.Container\.exe\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    internal static string? ParseImage(string? raw) => ParseImage(raw, out _);
    /// <summary>
    /// Returns the expanded full path, or null with a reason.
    /// </summary>
    internal static string? ParseImage(string? raw, out string reason)
    {
        // Preset so every early null return carries the path message; only an argument mismatch
        // replaces it.
        reason = "服务映像路径不是受支持的 NVIDIA DriverStore 路径。";
        if (raw is null || raw.Length is 0 or > 1024) return null;
        var match = Executable.Match(raw);
        if (!match.Success) return null;
        string candidate = match.Groups["exe"].Value;
        // The parent of the system directory, e.g. C:\Windows for C:\Windows\System32, so
        // "%SystemRoot%\System32\DriverStore\…" becomes "C:\Windows\System32\DriverStore\…".
        string sysRoot = Path.GetDirectoryName(Environment.SystemDirectory)!;
        foreach (var mapping in new[] { @"\SystemRoot\", @"%SystemRoot%\", @"%windir%\" })
            if (candidate.StartsWith(mapping, StringComparison.OrdinalIgnoreCase))
            {
                candidate = Path.Combine(sysRoot, candidate[mapping.Length..]);
                break;
            }
        string expectedPrefix = DriverStore + @"\";
        if (!candidate.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase)
            || !Relative.IsMatch(candidate[expectedPrefix.Length..])) return null;
        // The match is anchored at the start, so match.Length cuts off exactly the executable part
        // before checking the arguments.
        if (!Arguments.IsMatch(raw[match.Length..])) { reason = "显示容器的启动参数不是受支持的格式。"; return null; }
        reason = "";
        return candidate;
    }

    /// <summary>
    /// Null yields false; both spellings of the system account compare case-insensitively.
    /// </summary>
    internal static bool IsLocalSystem(string? name) =>
        name is not null && (name.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
                             || name.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks from the image up through every ancestor and rejects any reparse point, then opens the
    /// file with FileShare.Read so it cannot be written or deleted while the stream lives. The
    /// caller owns the returned stream and must hold it for the whole operation.
    /// </summary>
    private static IDisposable PinTrusted(string raw)
    {
        string image = ParseImage(raw) ?? throw new InvalidOperationException("映像路径或启动参数不是支持的 NVIDIA DriverStore 格式。");
        for (string? component = image; !string.IsNullOrEmpty(component); component = Path.GetDirectoryName(component))
            if ((File.GetAttributes(component) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("服务映像路径含重解析点，未操作。");
        var pinned = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // 在 pin 后校验，使运行期间替换原文件并签名也无法绕过。
            if (!NativeNvidiaGpuShareApi.TrustedNvidia(image)) throw new InvalidOperationException("服务映像未通过 NVIDIA Authenticode 签名核验。");
            return pinned;
        }
        catch { pinned.Dispose(); throw; }
    }

    public static NvDisplayContainerStatus Status() => Inspect().Status;

    /// <summary>
    /// Complete is the stable-state flag, not whether inspection succeeded alone.
    /// </summary>
    public static ReconcileSnapshot Reconcile()
    {
        var (status, complete) = Inspect();
        Log.Info($"NVIDIA 显示容器只读核对：状态已确认={complete}；可切换={status.Fingerprint is not null}；{status.Detail}");
        return new() { Module = "gpu", Summary = status.Detail, Complete = complete, Items = [new ReconcileItem { Id = "nv-display-container", Kind = "service", State = status.Detail }] };
    }

    /// <summary>
    /// stage names the step that failed; any exception yields a null fingerprint, so a later Change
    /// cannot be confirmed against it.
    /// </summary>
    public static (NvDisplayContainerStatus Status, bool StableState) Inspect()
    {
        var stage = "读取服务配置与运行状态";
        try
        {
            using var scm = new NvContainerScm(false);
            var now = scm.Read();
            stage = "核验 NVIDIA 服务映像";
            using var pinned = PinTrusted(now.Image);
            return InspectBackup(now, new NvContainerRegistryBackup());
        }
        catch (Exception ex)
        {
            Log.Warn($"NVIDIA 显示容器核对失败：阶段={stage}；{ex.GetType().Name}：{ex.Message}");
            return (new("无法核验显示容器（" + stage + "）：" + ex.Message, null, false), false);
        }
    }

    /// <summary>
    /// A failed backup read still reports the runtime state and stability, but with no fingerprint,
    /// so switching is blocked.
    /// </summary>
    internal static (NvDisplayContainerStatus Status, bool StableState) InspectBackup(NvContainerState state, INvContainerBackupStore store)
    {
        try { return (Describe(state, store.Read()), state.Stable); }
        catch (Exception ex)
        {
            Log.Warn("NVIDIA 显示容器核对备份失败：" + ex.GetType().Name + "：" + ex.Message);
            return (new(DescribeRuntime(state) + "。原设置备份无法核验：" + ex.Message + " 当前无法执行切换。", null, false), state.Stable);
        }
    }

    /// <summary>
    /// WaitOne(0) does not wait; a held gate fails immediately instead of queueing a second switch.
    /// </summary>
    public static OperationResult Change(NvDisplayContainerChange args)
    {
        if (!ElevationHelper.IsElevated)
            return OperationResult.Fail("当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。");
        try
        {
            using var game = GameTargetService.Default.BeginOperation();
            using var gate = new Mutex(false, GateName);
            bool gateOwner;
            // An abandoned mutex still grants ownership to this thread.
            try { gateOwner = gate.WaitOne(0); }
            catch (AbandonedMutexException) { gateOwner = true; }
            if (!gateOwner)
                return OperationResult.Fail("另一显示容器操作尚未结束，请关闭旧开关或等待完成。");
            try
            {
                using var scm = new NvContainerScm(writable: true);
                // Commit receives the image pinning and game check as delegates, so it depends
                // only on the interfaces and callbacks.
                return Commit(scm, new NvContainerRegistryBackup(), args, PinTrusted, GameExited);
            }
            finally { gate.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            Log.Warn("NVIDIA 显示容器未进入切换：" + ex.GetType().Name + "：" + ex.Message);
            return OperationResult.Fail("无法打开显示容器操作，未改动服务：" + ex.Message);
        }
    }

    /// <summary>
    /// For a non-custom target only the locator decides; a custom target must also have no process
    /// by name and none from GetProcesses(true). Each Process is disposed after counting.
    /// </summary>
    private static bool GameExited()
    {
        if (DeltaForceLocator.IsGameRunning()) return false;
        var target = GameTargetService.Default;
        if (!target.Current.IsCustom) return true;
        var named = Process.GetProcessesByName(target.Current.ProcessName);
        foreach (var process in named) process.Dispose();
        if (named.Length != 0) return false;
        var processes = target.GetProcesses(true);
        foreach (var process in processes) process.Dispose();
        return processes.Length == 0;
    }

    private static string DescribeRuntime(NvContainerState now)
    {
        // Any mode other than Automatic or Manual is shown as disabled; an unknown run state shows
        // its raw SCM code.
        string mode = now.Mode switch { NvContainerMode.Automatic => now.Delayed ? "自动（延迟启动）" : "自动", NvContainerMode.Manual => "手动", _ => "禁用" };
        return "当前：" + mode + " · " + (now.Run == NvContainerRun.Running ? "运行中" : now.Run == NvContainerRun.Stopped ? "已停止" : $"状态切换中或不受支持（SCM {(uint)now.Run}）");
    }

    /// <summary>
    /// Checks run in order: unstable, then disabled without a backup (the original cannot be
    /// known), then backup mismatch; each returns a null fingerprint. The last argument is true
    /// only when a backup exists, which makes the offered action a restore.
    /// </summary>
    internal static NvDisplayContainerStatus Describe(NvContainerState now, NvContainerBackup? backup)
    {
        string runtime = DescribeRuntime(now);
        if (!now.Stable) return new($"{runtime}。请稍后刷新。", null, false);
        if (backup is null && now.Mode == NvContainerMode.Disabled) return new($"{runtime}。没有恢复备份，不猜测原设置。", null, false);
        if (backup is not null && !Matches(now, backup)) return new($"{runtime}。服务配置与备份不匹配（如更换驱动），不会覆盖当前配置。", null, false);
        // The hash covers every field of both records, Pid included, so a service restart with a
        // new process id makes an earlier confirmation stale.
        string fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { now, backup })));
        return new($"{runtime}" + (backup is null ? "。" : "。已找到原设置备份，可恢复。"), fingerprint, backup is not null);
    }

    /// <summary>
    /// A Disabled current mode matches any saved mode, because disabling is the change this service
    /// makes; other modes must equal the saved one.
    /// </summary>
    private static bool Matches(NvContainerState now, NvContainerBackup backup) =>
        now.Image == backup.Image && now.Delayed == backup.Delayed && (now.Mode is NvContainerMode.Disabled || now.Mode == backup.Mode);

    internal static OperationResult Commit(INvContainerScm svc, INvContainerBackupStore store, NvDisplayContainerChange args,
        Func<string, IDisposable?> pinTrusted, Func<bool> gameExited)
    {
        void CheckGame() { if (!gameExited()) throw new InvalidOperationException("请先退出游戏，再操作显示容器服务。"); }
        // Set just before each SCM mutation; it separates an unknown outcome from a clean "nothing
        // changed" failure.
        bool wrote = false;
        string stage = "读取服务与恢复备份";
        try
        {
            NvContainerMode targetMode;
            var original = svc.Read();
            var saved = store.Read();
            // Record equality compares the whole state, so any change since the first read, even
            // in Pid, aborts before writing.
            void Recheck() { CheckGame(); if (svc.Read() != original) throw new InvalidOperationException("服务状态在写入前变化，请刷新。"); }
            // Uses saved and targetMode, which are both assigned before the first ReadBack call.
            NvContainerState ReadBack()
            {
                var now = svc.Read();
                if (!Matches(now, saved) || now.Mode != targetMode)
                    throw new IOException($"服务配置回读与预期不符：映像一致={now.Image == saved.Image}，启动方式={now.Mode}（预期 {targetMode}），延迟标记={now.Delayed}（原值 {saved.Delayed}），运行状态={(uint)now.Run}。");
                return now;
            }
            var status = Describe(original, saved);
            Log.Info("NVIDIA 显示容器操作：方向=" + (args.Restore ? "恢复" : "停用") + "；" + status.Detail);
            // Rejects a stale fingerprint or a request whose direction differs from the one the
            // status offers.
            if (status.Fingerprint is null || args.Fingerprint != status.Fingerprint || args.Restore != status.Restore)
                return OperationResult.Fail("状态与确认时不一致，未改动服务。请刷新。" + status.Detail);
            stage = "核验映像及写入前状态";
            // The pin is held until Commit returns, covering every SCM write.
            using var pinned = pinTrusted(original.Image);
            Recheck();
            // 先只读、写盘、回读备份，再允许可变更到达 SCM。
            if (saved is null)
            {
                saved = new(original.Image, original.Mode, original.Delayed, original.Run == NvContainerRun.Running);
                stage = "保存并回读原设置备份";
                store.Save(saved);
            }
            else
            {
                stage = "复核原设置备份及权限";
                store.PrepareRestore(saved);
            }
            stage = "备份后复核服务和游戏状态";
            Recheck();
            // Example: backup Automatic with Delayed true; restore writes Automatic only, and
            // ReadBack checks that the delay flag stayed true.
            targetMode = args.Restore ? saved.Mode : NvContainerMode.Disabled;
            // No write is made when the mode already equals the target.
            if (original.Mode != targetMode)
            {
                stage = $"写入启动方式 {targetMode}";
                wrote = true;
                svc.SetMode(targetMode);
            }
            stage = "回读启动方式";
            var afterMode = ReadBack();
            if (!args.Restore)
            {
                stage = "请求正常停止服务";
                // A stop is requested only while running, with the game rechecked right before.
                if (afterMode.Run == NvContainerRun.Running) { CheckGame(); wrote = true; svc.RequestStop(); }
                stage = "等待服务停止并回读";
                svc.WaitFor(NvContainerRun.Stopped, NvContainerRun.StopPending);
                var after = ReadBack();
                if (after.Run != NvContainerRun.Stopped) throw new IOException($"未确认服务停止，SCM 状态 {(uint)after.Run}。");
                Log.Info("NVIDIA 显示容器停用已回读：" + DescribeRuntime(after) + "，原设置备份已保存。");
                return OperationResult.Ok("显示容器已禁用并停止。要打开 NVIDIA 控制面板或结束测试，可恢复原设置。");
            }
            // A restore requests a start only if the backup recorded the service as running and it
            // is now stopped.
            if (saved.WasRunning)
            {
                stage = "请求启动原来正在运行的服务";
                if (afterMode.Run == NvContainerRun.Stopped) { CheckGame(); wrote = true; svc.RequestStart(); }
                stage = "等待服务启动";
                svc.WaitFor(NvContainerRun.Running, NvContainerRun.StartPending);
            }
            stage = "回读恢复结果";
            var restored = ReadBack();
            if (!restored.Stable || (saved.WasRunning && restored.Run != NvContainerRun.Running)) throw new IOException($"恢复后的 SCM 状态尚未确认（{(uint)restored.Run}）。");
            // Cleared so a cleanup failure reports a completed restore instead of an unknown
            // outcome.
            wrote = false; // 恢复完成；再清理备份只是避免重复恢复。
            stage = "清理已恢复的备份";
            store.Clear(saved);
            Log.Info("NVIDIA 显示容器恢复已回读：" + DescribeRuntime(restored) + "。");
            return OperationResult.Ok("已恢复原启动方式。当前服务" + (restored.Run == NvContainerRun.Running ? "运行中。" : "已停止。"));
        }
        catch (Exception ex)
        {
            string stageFailure = stage + "失败：" + ex.Message;
            Log.Warn($"NVIDIA 显示容器操作失败：阶段={stage}；服务写入待核对={wrote}；{ex.GetType().Name}：{ex.Message}");
            return wrote
                ? new() { OutcomeUnknown = true, Message = stageFailure + " 请只读核对当前服务状态及原设置备份。" }
                : OperationResult.Fail(stage == "清理已恢复的备份" ? "服务恢复已通过回读，备份收尾失败。请刷新核对。" + stageFailure : "未改动服务。" + stageFailure);
        }
    }
}
