/*
 * Measures how long Thread.Sleep(1) really lasts under different system timer resolutions by
 * running this same executable as short-lived child processes. NativeOptimalClockMeasurementApi
 * and OptimalClockHolder start a child with a mode argument, read one colon-separated status line
 * from its output, and parse it by field position. OptimalClockProbeHost.TryRun is the child-side
 * dispatcher that runs the requested mode and writes that line. Closing a child's standard input
 * is its stop signal; a child whose exit cannot be confirmed stays registered for cleanup and
 * raises an exception. Resolutions are counted in 100-nanosecond units and durations in
 * milliseconds.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace RaldeTix.Execution.OptimalClock;

internal static class OptimalClockNative
{
    /// <summary>
    /// 156,250 × 100 ns is 15.625 ms, and 10,000 × 100 ns is 1 ms.
    /// </summary>
    internal const uint Default100ns = 156_250;
    internal const uint OneMillisecond100ns = 10_000;

    [DllImport("ntdll.dll")] private static extern int NtQueryTimerResolution(out uint minimumTime100ns, out uint maximumTime100ns, out uint currentTime100ns);
    /// <summary>
    /// The bool is marshalled as one byte: true adds a resolution request and false withdraws it,
    /// as TryRequest and TryRelease show.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtSetTimerResolution(uint desiredResolution, [MarshalAs(UnmanagedType.U1)] bool setResolution, out uint currentResolution);

    /// <summary>
    /// Success means NTSTATUS exactly 0; any other status is reported as failure, with the status
    /// as eight hex digits (for example -1 gives FFFFFFFF). Exceptions from the call, such as a
    /// missing entry point, become false with granted 0.
    /// </summary>
    internal static bool TryRequest(uint desired100ns, out uint granted100ns, out string error)
    {
        try
        {
            var status = NtSetTimerResolution(desired100ns, true, out granted100ns);
            error = status == 0 ? "" : "NtSetTimerResolution 失败：NTSTATUS 0x" + status.ToString("X8", CultureInfo.InvariantCulture);
            return status == 0;
        }
        catch (Exception ex)
        {
            granted100ns = 0;
            error = "请求定时器分辨率异常：" + ex.GetType().Name + "：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Mirrors TryRequest with the flag cleared; Hold and Self pass the same resolution they
    /// requested.
    /// </summary>
    internal static bool TryRelease(uint desired100ns, out uint granted100ns, out string error)
    {
        try
        {
            var status = NtSetTimerResolution(desired100ns, false, out granted100ns);
            error = status == 0 ? "" : "释放定时器分辨率失败：NTSTATUS 0x" + status.ToString("X8", CultureInfo.InvariantCulture);
            return status == 0;
        }
        catch (Exception ex)
        {
            granted100ns = 0;
            error = "释放定时器分辨率异常：" + ex.GetType().Name + "：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Treats any non-negative NTSTATUS as success, unlike the == 0 test above. Returns 0 on
    /// failure or exception, so callers receive 0 as the current value in that case.
    /// </summary>
    internal static uint QueryCurrent100ns()
    {
        try
        {
            return NtQueryTimerResolution(out _, out _, out var current) >= 0 ? current : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Each sample optionally busy-waits spinMs and then calls Sleep(1), and records the time since
    /// the end of the previous sample. The spin is therefore part of the figure: with spinMs 2 and
    /// a sleep that takes 1.5 ms, about 3.5 ms is recorded. At least 5 samples are always taken.
    /// </summary>
    internal static OptimalClockSample Measure(uint requested100ns, int samples, int spinMs = 0, uint granted100ns = 0, uint current100ns = 0)
    {
        if (samples < 5) samples = 5;
        var results = new List<double>(samples);
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var previous = timer.ElapsedTicks;
        for (var i = 0; i < samples; i++)
        {
            if (spinMs > 0)
            {
                // The int multiplies into a long tick count; with a Frequency of 10,000,000, 2 ms
                // gives 20,000 ticks.
                var target = timer.ElapsedTicks + (spinMs * System.Diagnostics.Stopwatch.Frequency / 1000);
                while (timer.ElapsedTicks < target) Thread.SpinWait(4);
            }
            Thread.Sleep(1);
            var now = timer.ElapsedTicks;
            results.Add((now - previous) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            previous = now;
        }
        results.Sort();
        var count = results.Count;
        // Odd counts take the middle value, so 5 samples use index 2; even counts average the two
        // middle values, so 6 samples use indexes 2 and 3.
        var median = count % 2 == 1 ? results[count / 2] : (results[count / 2 - 1] + results[count / 2]) / 2;
        // Counts sleeps of at least 1.3 ms, that is 30% or more above the 1 ms request.
        var over = results.Count(v => v >= 1.3);
        // P95 reads index floor(count × 0.95), clamped to the last index: 100 samples use index
        // 95, while 5 or 20 samples use the maximum. Over130Pct is rounded to one decimal and the
        // other figures to four.
        return new OptimalClockSample
        {
            Requested100ns = requested100ns,
            Granted100ns = granted100ns,
            Current100ns = current100ns,
            Median = Math.Round(median, 4),
            Mean = Math.Round(results.Average(), 4),
            P95 = Math.Round(results[Math.Min(count - 1, (int)Math.Floor(count * 0.95))], 4),
            Min = Math.Round(results[0], 4),
            Max = Math.Round(results[^1], 4),
            Over130Pct = Math.Round(100.0 * over / count, 1),
            Samples = count
        };
    }

    /// <summary>
    /// Invariant culture with four decimals keeps the text readable by the parent's invariant
    /// double.Parse whatever the locale; 1.5 is written as "1.5000".
    /// </summary>
    internal static string Format(double value) => value.ToString("0.0000", CultureInfo.InvariantCulture);
}

internal sealed class NativeOptimalClockMeasurementApi(
    string executablePath,
    Func<System.Diagnostics.ProcessStartInfo, IOptimalClockChildProcess>? startChild = null,
    Action<string, object?>? diagnostics = null) : IOptimalClockMeasurementApi
{
    /// <summary>
    /// A child is added here before its exit is confirmed and removed only after confirmation.
    /// Entries left behind are retried before every new child start.
    /// </summary>
    private readonly HashSet<IOptimalClockChildProcess> _pendingCleanup = new();

    internal int PendingCleanupCount => _pendingCleanup.Count;

    public bool HasPendingCleanup => _pendingCleanup.Count > 0;

    public void CleanupPending() => RetryPendingCleanup();

    /// <summary>
    /// Iterates a copy because Kill removes entries. A child that still fails makes Kill throw,
    /// which ends the retry at that child.
    /// </summary>
    internal void RetryPendingCleanup()
    {
        foreach (var child in _pendingCleanup.ToArray()) Kill(child);
    }

    /// <summary>
    /// Starts a hold child that keeps the resolution requested, then measures in a separate fresh
    /// process while the hold is alive. This captures the system-wide effect of another process's
    /// request. The hold child is stopped in every case, and failures return null.
    /// </summary>
    public OptimalClockSample MeasureGlobal(uint resolution100ns, int samples, int spinMs)
    {
        var hold = StartChild(OptimalClockProbeHost.HoldArgument, resolution100ns.ToString(CultureInfo.InvariantCulture));
        try
        {
            var ready = ReadLine(hold, "HELD:");
            if (ready is null) return null!;
            // HELD lines are HELD:ok:requested:granted:current:error; index 3 is granted and index
            // 4 is the current resolution the holder saw.
            var parts = ready.Split(':');
            if (parts.Length < 6 || parts[1] != "true") return null!;
            var granted = ParseUInt(parts[3]);
            var observedBefore = ParseUInt(parts[4]);
            var measured = MeasureInFreshProcess(samples, spinMs);
            if (measured is null) return null!;
            // Prefers the measuring child's own before-reading of the current resolution, and
            // falls back to the holder's reading.
            return measured with { Requested100ns = resolution100ns, Granted100ns = granted, Current100ns = measured.ObservedBefore100ns ?? observedBefore };
        }
        finally { Kill(hold); }
    }

    public OptimalClockSample MeasureSelf(uint resolution100ns, int samples, int spinMs)
    {
        // The child requests, samples, releases and reports by itself. It is stopped before
        // parsing, so a malformed field cannot leave it running.
        var child = StartChild(OptimalClockProbeHost.SelfArgument, resolution100ns.ToString(CultureInfo.InvariantCulture), samples.ToString(CultureInfo.InvariantCulture));
        string? line;
        try { line = ReadLine(child, "SELF:"); }
        finally { Kill(child); }
        if (line is null) return null!;
        var parts = line.Split(':');
        // SELF lines carry 12 fields: SELF:true:requested:granted:current, then median, mean, p95,
        // min, max, over-130% and the sample count. A failure line has 6 fields, so it yields
        // null.
        if (parts.Length < 12 || parts[1] != "true") return null!;
        return new OptimalClockSample
        {
            Requested100ns = resolution100ns,
            Granted100ns = ParseUInt(parts[3]),
            Current100ns = ParseUInt(parts[4]),
            Median = ParseDouble(parts[5]),
            Mean = ParseDouble(parts[6]),
            P95 = ParseDouble(parts[7]),
            Min = ParseDouble(parts[8]),
            Max = ParseDouble(parts[9]),
            Over130Pct = ParseDouble(parts[10]),
            Samples = (int)ParseUInt(parts[11])
        };
    }

    public IOptimalClockLoad StartLoad(int threads)
    {
        // This stopwatch measures the whole chain of load children, restarts included.
        return StartLoad(threads, System.Diagnostics.Stopwatch.StartNew());
    }

    private IOptimalClockLoad StartLoad(int threads, System.Diagnostics.Stopwatch totalLifetime)
    {
        // Once the whole chain has run for 10 minutes, null is returned, so a restart ends the
        // chain. Each child is told to run at most 120 seconds.
        if (threads <= 0 || totalLifetime.Elapsed.TotalMinutes >= 10) return null!;
        var lifetime = System.Diagnostics.Stopwatch.StartNew();
        var child = StartChild(OptimalClockProbeHost.LoadArgument, threads.ToString(CultureInfo.InvariantCulture), "120");
        // Set once NativeLoad owns the child; until then, any early return or exception kills the
        // child in the finally block.
        var ownsChild = false;
        try
        {
            var ready = ReadLine(child, "LOAD:");
            if (ready is null) return null!;
            // The child reports its clamped thread count (for example 300 requested gives
            // LOAD:256); a missing or zero field falls back to the requested count.
            var reported = (int)ParseUInt(ready.Split(':').ElementAtOrDefault(1) ?? "0");
            // The restart closure shares totalLifetime, so the 10-minute cap covers all
            // successors. The age function uses a stopwatch started just before this child was
            // launched.
            var load = new NativeLoad(child, reported > 0 ? reported : threads, () => StartLoad(threads, totalLifetime), () => lifetime.Elapsed.TotalSeconds, Kill);
            ownsChild = true;
            return load;
        }
        finally { if (!ownsChild) Kill(child); }
    }

    public double? MeasureRequestlessMs(int samples)
    {
        var reading = MeasureInFreshProcess(samples, 0);
        // No resolution is requested here. The median is returned only when
        // OptimalClockScanner.ValidSample accepts the reading for this sample count; otherwise the
        // result is null.
        return OptimalClockScanner.ValidSample(reading, samples) ? reading.Median : null;
    }

    /// <summary>
    /// MEAS lines are MEAS:median:mean:p95:min:max:over:samples:before:after. The before and after
    /// readings are used only when all 10 fields are present. The request fields are zero, and
    /// callers overwrite them with `with`.
    /// </summary>
    private OptimalClockSample MeasureInFreshProcess(int samples, int spinMs)
    {
        var child = StartChild(OptimalClockProbeHost.MeasureArgument, samples.ToString(CultureInfo.InvariantCulture), spinMs.ToString(CultureInfo.InvariantCulture));
        string? line;
        try { line = ReadLine(child, "MEAS:"); }
        finally { Kill(child); }
        if (line is null) return null!;
        var parts = line.Split(':');
        if (parts.Length < 8) return null!;
        return new OptimalClockSample
        {
            Requested100ns = 0, Granted100ns = 0, Current100ns = 0,
            Median = ParseDouble(parts[1]),
            Mean = ParseDouble(parts[2]),
            P95 = ParseDouble(parts[3]),
            Min = ParseDouble(parts[4]),
            Max = ParseDouble(parts[5]),
            Over130Pct = ParseDouble(parts[6]),
            Samples = (int)ParseUInt(parts[7]),
            ObservedBefore100ns = parts.Length >= 10 ? ParseUInt(parts[8]) : null,
            ObservedAfter100ns = parts.Length >= 10 ? ParseUInt(parts[9]) : null
        };
    }

    private IOptimalClockChildProcess StartChild(string argument, params string[] values)
    {
        // Retrying leftover cleanup first means an unconfirmed earlier child throws here before
        // another is launched.
        RetryPendingCleanup();
        var info = new System.Diagnostics.ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        info.ArgumentList.Add(argument);
        foreach (var value in values) info.ArgumentList.Add(value);
        // Each value goes through ArgumentList as a separate argument, so no manual quoting is
        // needed.
        return (startChild ?? OptimalClockChildProcess.Start)(info);
    }

    /// <summary>
    /// Registers the child before confirming, so a failed confirmation leaves it pending and the
    /// wrapped exception aborts the caller. Only a confirmed exit removes, logs and disposes the
    /// child.
    /// </summary>
    private void Kill(IOptimalClockChildProcess child)
    {
        _pendingCleanup.Add(child);
        try { ConfirmExited(child); }
        catch (Exception ex)
        {
            PendulumDiagnosticLog.Emit(diagnostics, "probe-child-release-unconfirmed", new { child.Pid, Error = ex.ToString() });
            throw new InvalidOperationException("测量子进程释放未确认，已中止扫描并保留清理责任：" + ex.Message, ex);
        }
        _pendingCleanup.Remove(child);
        PendulumDiagnosticLog.Emit(diagnostics, "probe-child-exited", new { child.Pid });
        child.Dispose();
    }

    private static void ConfirmExited(IOptimalClockChildProcess child)
    {
        // Closing input lets Hold's read loop and Load's wait finish. Errors are ignored because
        // the child may already be gone.
        try { child.CloseInput(); } catch { }
        // Allows 3 s for a voluntary exit, then kills the process tree and waits up to 3 s more,
        // about 6 s in the worst case.
        if (!child.HasExited && !child.WaitForExit(3000)) child.Kill();
        if (!child.HasExited && !child.WaitForExit(3000)) throw new InvalidOperationException("子进程仍在运行");
        if (!child.HasExited) throw new InvalidOperationException("无法确认子进程退出");
    }

    /// <summary>
    /// Reads exactly one line and returns it only if it starts with the prefix, compared ordinally.
    /// Any other first line, end of stream or the 30 s timeout gives null.
    /// </summary>
    private string? ReadLine(IOptimalClockChildProcess child, string prefix)
    {
        try
        {
            // Taken before the read, so it records when waiting began.
            var observedAt = DateTimeOffset.UtcNow;
            var line = child.ReadReadyLine();
            PendulumDiagnosticLog.Emit(diagnostics, "probe-child-output", new { child.Pid, prefix, observedAt, line });
            return line is not null && line.StartsWith(prefix, StringComparison.Ordinal) ? line : null;
        }
        catch (TimeoutException)
        {
            PendulumDiagnosticLog.Emit(diagnostics, "probe-child-timeout", new { child.Pid, prefix });
            return null;
        }
        catch (InvalidOperationException ex) when (child.HasExited)
        {
            PendulumDiagnosticLog.Emit(diagnostics, "probe-child-error", new { child.Pid, prefix, ex.Message });
            return null;
        }
    }

    /// <summary>
    /// Malformed fields throw FormatException or OverflowException, which propagate to the
    /// measuring method.
    /// </summary>
    private static double ParseDouble(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    private static uint ParseUInt(string text) => uint.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// With a request, a hold child must report success, echo the same requested value in field 2,
    /// and report a nonzero granted value in field 3, which becomes observed. Without a request,
    /// observed stays 0.
    /// </summary>
    internal WakeBlock MeasureWakeBlock(uint? request, int n) {
        IOptimalClockChildProcess? holder = null;
        uint observed = 0;
        try {
            if (request.HasValue) {
                var r = request.Value;
                holder = StartChild(OptimalClockProbeHost.HoldArgument, r.ToString(CultureInfo.InvariantCulture));
                var ready = ReadLine(holder, "HELD:")?.Split(':');
                if (ready == null || ready.Length < 6 || ready[1] != "true" ||
                    !uint.TryParse(ready[2], out var granted) || granted != r ||
                    !uint.TryParse(ready[3], out observed) || observed == 0)
                    return null!;
            }
            // Passes only the sample count to the sampler child.
            var sampler = StartChild("--pendulum-wake-block-v1", n.ToString(CultureInfo.InvariantCulture));
            try {
                var line = ReadLine(sampler, "WAKE:");
                // A holder that exited during sampling invalidates the result, because the
                // resolution was not held throughout.
                if (line == null || (holder != null && holder.HasExited)) return null!;
                // Drops the five-character "WAKE:" prefix and deserialises the rest as JSON.
                var result = System.Text.Json.JsonSerializer.Deserialize<WakeBlock>(line[5..]);
                return result is null ? null! : result with { ApiReading = observed };
            }
            finally { Kill(sampler); }
        }
        finally { if (holder != null) Kill(holder); }
    }

    /// <summary>
    /// Wraps one load child and replaces it with a fresh one after 60 seconds. After a replacement,
    /// every call is delegated down the chain. The child counts as inactive from 115 s, before its
    /// own 120 s deadline.
    /// </summary>
    internal sealed class NativeLoad(IOptimalClockChildProcess child, int threads, Func<IOptimalClockLoad> restart, Func<double>? elapsedSeconds = null, Action<IOptimalClockChildProcess>? cleanup = null) : IOptimalClockLoad
    {
        private readonly System.Diagnostics.Stopwatch _age = System.Diagnostics.Stopwatch.StartNew();
        private IOptimalClockLoad? _replacement;
        private bool _stopped;
        private bool _childStopped;
        /// <summary>
        /// Uses the supplied age function when one is given; otherwise it uses a stopwatch started
        /// at construction.
        /// </summary>
        private double AgeSeconds => elapsedSeconds?.Invoke() ?? _age.Elapsed.TotalSeconds;
        public int Threads { get; } = threads;
        public bool IsActive => !_stopped && (_replacement?.IsActive ?? (!_childStopped && !child.HasExited && AgeSeconds < 115));

        public bool EnsureActive()
        {
            if (_replacement != null) return _replacement.EnsureActive();
            if (!IsActive) return false;
            // Under 60 s nothing changes. At 70 s, for example, the child is stopped and restart
            // is called; a null restart, as after the 10-minute cap, returns false, and so do
            // later calls, since the child is marked stopped.
            if (AgeSeconds < 60) return true;
            // Kill the child before starting its successor; never retain both throttle phases.
            StopChild();
            _replacement = restart();
            return _replacement is not null && _replacement.EnsureActive();
        }

        private void StopChild()
        {
            if (_childStopped) return;
            // Goes through the parent's Kill when supplied, so failures stay tracked there. The
            // flag is set only after success, so a throwing stop can be retried.
            if (cleanup != null) cleanup(child); else { NativeOptimalClockMeasurementApi.ConfirmExited(child); child.Dispose(); }
            _childStopped = true;
        }

        public void Dispose()
        {
            // Repeat calls do nothing. The flag is set last, so a throwing cleanup can be retried.
            if (_stopped) return;
            if (_replacement != null) _replacement.Dispose(); else StopChild();
            _stopped = true;
        }
    }
}
internal interface IOptimalClockChildProcess : IDisposable
{
    bool HasExited { get; }
    /// <summary>
    /// Defaults to null for implementations without a real process.
    /// </summary>
    int? Pid => null;
    void CloseInput();
    bool WaitForExit(int milliseconds);
    void Kill();
    string? ReadReadyLine();
}
/// <summary>
/// Adapts a Process to the interface. ReadReadyLine returns null at end of stream and throws
/// TimeoutException at its deadline, which ReadLine treats as no answer.
/// </summary>
internal sealed class OptimalClockChildProcess(System.Diagnostics.Process child) : IOptimalClockChildProcess
{
    public int? Pid => child.Id;
    public bool HasExited => child.HasExited;
    public void CloseInput() => child.StandardInput.Close();
    public bool WaitForExit(int milliseconds) => child.WaitForExit(milliseconds);
    /// <summary>
    /// Kills the whole process tree, including any processes the child started.
    /// </summary>
    public void Kill() => child.Kill(entireProcessTree: true);
    // Mandatory deadline: a child that stops emitting output is considered unhealthy.
    public string? ReadReadyLine() => child.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    public void Dispose() => child.Dispose();
    /// <summary>
    /// Disposes the Process object if Start throws, then rethrows.
    /// </summary>
    internal static IOptimalClockChildProcess Start(System.Diagnostics.ProcessStartInfo info)
    {
        var process = new System.Diagnostics.Process { StartInfo = info };
        try
        {
            process.Start();
            return new OptimalClockChildProcess(process);
        }
        catch { process.Dispose(); throw; }
    }
}

/// <summary>
/// Keeps one long-lived hold child for the current resolution and reuses it while it runs at the
/// same value. Failures are reported through Error and a false return. An unconfirmed release
/// throws.
/// </summary>
internal sealed class OptimalClockHolder(string executablePath, Func<System.Diagnostics.ProcessStartInfo, IOptimalClockChildProcess>? startChild = null, Action<string, object?>? diagnostics = null) : IDisposable
{
    private IOptimalClockChildProcess? _process;
    private uint _resolution100ns;

    /// <summary>
    /// If HasExited itself throws, any tracked process counts as still holding.
    /// </summary>
    internal bool Holding { get { try { return _process is not null && !_process.HasExited; } catch { return _process is not null; } } }
    internal uint Resolution100ns => _resolution100ns;
    internal uint Granted100ns { get; private set; }
    internal uint Current100ns { get; private set; }
    internal string Error { get; private set; } = "";

    internal bool Ensure(uint resolution100ns)
    {
        if (Holding && _resolution100ns == resolution100ns) return true;
        // Called outside the try, so an unconfirmed release of the old child propagates out of
        // Ensure.
        Stop();
        // Recorded before the start, so it reflects the last attempt even when that attempt fails.
        _resolution100ns = resolution100ns;
        var info = new System.Diagnostics.ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        info.ArgumentList.Add(OptimalClockProbeHost.HoldArgument);
        info.ArgumentList.Add(resolution100ns.ToString(CultureInfo.InvariantCulture));
        try
        {
            var process = (startChild ?? OptimalClockChildProcess.Start)(info);
            // Stored before reading so every failure path below can stop the child.
            _process = process;
            var ready = process.ReadReadyLine();
            PendulumDiagnosticLog.Emit(diagnostics, "holder-ready", new { process.Pid, resolution100ns, line = ready, win1123H2 = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ? "required" : "Win10-not-applied" });
            if (ready is null || !ready.StartsWith("HELD:", StringComparison.Ordinal))
            {
                Stop();
                Error = "持有进程未在限定时间内报告就绪";
                return false;
            }
            var parts = ready.Split(':');
            if (parts.Length < 6 || parts[1] != "true")
            {
                // parts[5] is the error field written by Hold.
                Error = parts.Length >= 6 ? "持有进程请求失败：" + parts[5] : "持有进程请求失败";
                Stop();
                return false;
            }
            // A parse failure here lands in the catch below, which stops the child.
            Granted100ns = uint.Parse(parts[3], CultureInfo.InvariantCulture);
            Current100ns = uint.Parse(parts[4], CultureInfo.InvariantCulture);
            Error = "";
            return true;
        }
        catch (Exception ex)
        {
            PendulumDiagnosticLog.Emit(diagnostics, "holder-error", new { resolution100ns, Error = ex.ToString() });
            Error = "启动持有进程失败：" + ex.Message;
            // If the release here is unconfirmed, Stop's exception escapes instead of the false
            // return.
            Stop();
            return false;
        }
    }

    /// <summary>
    /// Uses the same close, wait, kill, wait sequence as ConfirmExited. The process reference is
    /// cleared only after exit is confirmed, so a failed Stop can be called again.
    /// </summary>
    internal void Stop()
    {
        var process = _process;
        if (process is null) return;
        try { process.CloseInput(); } catch { }
        try
        {
            if (!process.HasExited && !process.WaitForExit(3000)) process.Kill();
            if (!process.HasExited && !process.WaitForExit(3000)) throw new InvalidOperationException("持有进程仍未退出");
            if (!process.HasExited) throw new InvalidOperationException("无法确认持有进程退出");
        }
        catch (Exception ex)
        {
            PendulumDiagnosticLog.Emit(diagnostics, "holder-release-unconfirmed", new { process.Pid, Error = ex.ToString() });
            Error = "时钟释放未确认：" + ex.Message;
            throw new InvalidOperationException(Error, ex);
        }
        _process = null;
        PendulumDiagnosticLog.Emit(diagnostics, "holder-exited", new { process.Pid });
        process.Dispose();
    }

    public void Dispose() => Stop();
}
/// <summary>
/// TryRun returns false when the arguments match no mode, letting the caller continue normal
/// startup. Exit code 2 means the request failed and 3 means an exception.
/// </summary>
public static class OptimalClockProbeHost
{
    internal const string HoldArgument = "--optimal-clock-hold";
    internal const string MeasureArgument = "--optimal-clock-measure";
    internal const string SelfArgument = "--optimal-clock-self";
    internal const string LoadArgument = "--optimal-clock-load";

    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0) return false;
        try
        {
            if (args[0] == "--pendulum-wake-block-v1")
            {
                exitCode = WakeDeadlineProbe.Run(args);
                return true;
            }
            // Hold needs exactly two arguments, while the other modes accept extras. A non-numeric
            // argument matches no mode and gives false.
            if (args[0] == HoldArgument && args.Length == 2 &&
                uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var resolution))
            {
                exitCode = Hold(resolution);
                return true;
            }
            if (args[0] == MeasureArgument && args.Length >= 2 &&
                int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var samples))
            {
                // A missing or non-numeric spin value defaults to 0.
                var spin = args.Length >= 3 &&
                    int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
                exitCode = Measure(samples, spin);
                return true;
            }
            if (args[0] == LoadArgument && args.Length >= 2 &&
                int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var threads))
            {
                // A missing or non-numeric lifetime defaults to 120 seconds, matching what the
                // parent passes.
                var maximum = args.Length >= 3 &&
                    int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) ? seconds : 120;
                exitCode = Load(threads, maximum);
                return true;
            }
            if (args[0] == SelfArgument && args.Length >= 3 &&
                uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selfResolution) &&
                int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selfSamples))
            {
                exitCode = Self(selfResolution, selfSamples);
                return true;
            }
        }
        catch (Exception ex)
        {
            // Reports the exception on standard error and still returns true, so the process does
            // not go on to normal startup.
            Console.Error.WriteLine(ex.GetType().Name + "：" + ex.Message);
            exitCode = 3;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Holds the resolution for exactly as long as standard input stays open, then releases it in
    /// the finally block.
    /// </summary>
    private static int Hold(uint resolution100ns)
    {
        var win1123H2 = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
        // If OptimalClockTimerPolicy.TryHonorRequests fails, no request is made. A HELD:false line
        // with granted 0 is written and the exit code is 2.
        if (!OptimalClockTimerPolicy.TryHonorRequests(out var requestError, null, win1123H2))
        {
            Console.Out.WriteLine($"HELD:false:{resolution100ns}:0:{OptimalClockNative.QueryCurrent100ns()}:{requestError}");
            Console.Out.Flush();
            return 2;
        }
        var ok = OptimalClockNative.TryRequest(resolution100ns, out var granted, out var error);
        try
        {
            var current = OptimalClockNative.QueryCurrent100ns();
            Console.Out.WriteLine($"HELD:{ok.ToString().ToLowerInvariant()}:{resolution100ns}:{granted}:{current}:{error}");
            Console.Out.Flush();
            if (!ok) return 2;
            var input = Console.In;
            // Lines are discarded; only end of stream or a read error ends the hold.
            try { while (input.ReadLine() is not null) { } }
            catch { /* the parent reaped us */ }
            return 0;
        }
        finally
        {
            // Releases only after a successful request; the result is ignored because the process
            // is exiting.
            if (ok) OptimalClockNative.TryRelease(resolution100ns, out _, out _);
        }
    }

    /// <summary>
    /// Samples with no request of its own and reads the current resolution before and after, giving
    /// the 10 fields the parent parses.
    /// </summary>
    private static int Measure(int samples, int spinMs)
    {
        var before = OptimalClockNative.QueryCurrent100ns();
        var sample = OptimalClockNative.Measure(0, samples, spinMs);
        var after = OptimalClockNative.QueryCurrent100ns();
        Console.Out.WriteLine($"MEAS:{OptimalClockNative.Format(sample.Median)}:{OptimalClockNative.Format(sample.Mean)}:{OptimalClockNative.Format(sample.P95)}:{OptimalClockNative.Format(sample.Min)}:{OptimalClockNative.Format(sample.Max)}:{OptimalClockNative.Format(sample.Over130Pct)}:{sample.Samples}:{before}:{after}");
        Console.Out.Flush();
        return 0;
    }

    private static int Load(int threads, int maxSeconds)
    {
        // Threads are clamped to 1–256 and the deadline is at least 5 s ahead.
        threads = Math.Clamp(threads, 1, 256);
        var deadline = Environment.TickCount64 + Math.Max(5, maxSeconds) * 1000L;
        for (var index = 0; index < threads; index++)
        {
            new Thread(() =>
            {
                // Frequency × 0.1 ticks is 100 ms of busy spinning per slice; Sleep(0) then yields
                // before the next slice.
                var quantum = (long)(System.Diagnostics.Stopwatch.Frequency * 0.1);
                while (Environment.TickCount64 < deadline)
                {
                    var slice = System.Diagnostics.Stopwatch.GetTimestamp();
                    while (System.Diagnostics.Stopwatch.GetTimestamp() - slice < quantum) { }
                    Thread.Sleep(0);
                }
            }, 1_000_000) { IsBackground = true }.Start();
        }
        // Written only after every thread has started, and it reports the clamped count.
        Console.Out.WriteLine($"LOAD:{threads}");
        Console.Out.Flush();
        try
        {
            var remaining = Math.Max(0L, deadline - Environment.TickCount64);
            // Returns on an input line, end of input or the deadline, whichever comes first.
            _ = Console.In.ReadLineAsync().Wait(TimeSpan.FromMilliseconds(remaining));
        }
        catch { /* the parent reaped us */ }
        return 0;
    }

    /// <summary>
    /// Requests the resolution in its own process and waits 10 ms before reading the current value.
    /// It samples without spin and releases before writing the SELF line.
    /// </summary>
    private static int Self(uint resolution100ns, int samples)
    {
        var ok = OptimalClockNative.TryRequest(resolution100ns, out var granted, out var error);
        if (!ok)
        {
            Console.Out.WriteLine($"SELF:false:{resolution100ns}:{granted}:{OptimalClockNative.QueryCurrent100ns()}:{error}");
            Console.Out.Flush();
            return 2;
        }
        Thread.Sleep(10);
        var current = OptimalClockNative.QueryCurrent100ns();
        var sample = OptimalClockNative.Measure(resolution100ns, samples, 0, granted, current);
        OptimalClockNative.TryRelease(resolution100ns, out _, out _);
        Console.Out.WriteLine($"SELF:true:{resolution100ns}:{granted}:{current}:{OptimalClockNative.Format(sample.Median)}:{OptimalClockNative.Format(sample.Mean)}:{OptimalClockNative.Format(sample.P95)}:{OptimalClockNative.Format(sample.Min)}:{OptimalClockNative.Format(sample.Max)}:{OptimalClockNative.Format(sample.Over130Pct)}:{sample.Samples}");
        Console.Out.Flush();
        return 0;
    }
}
