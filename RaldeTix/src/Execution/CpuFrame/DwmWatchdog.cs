/*
 * Watches the window manager process of the current desktop session and terminates it when its CPU
 * use stays high. After that it follows the replacement process until a CPU check confirms
 * recovery or a limit fails the check. DwmWatchdog holds all state and is driven by periodic Tick
 * calls or by the RestartNowAsync polling loop; Tick stands aside while that loop runs. Both reach
 * Advance, which reads the process, measures CPU across samples and decides what to do.
 * NativeDwmWatchEnvironment supplies the clock, delays, readings and termination through Win32
 * calls, and checks process identity by pid, creation time, session and image path.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.Execution.Procman;
using RaldeTix.Services;

namespace RaldeTix.Execution.CpuFrame;

internal sealed record DwmIdentity(int Pid, long Created, int Session, string Image);
internal sealed record DwmReading(DwmIdentity Identity, TimeSpan CpuTime, double? WorkingSetMiB = null);

internal sealed class DwmWatchdog
{
    /// <summary>
    /// Minimum gap between two CPU time readings before a percentage is computed; shorter gaps keep
    /// the older baseline.
    /// </summary>
    internal static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Minimum time between restart attempts, counted from the start of each attempt whether it
    /// succeeded or not.
    /// </summary>
    internal static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(60);
    private readonly IDwmWatchEnvironment _env;
    /// <summary>
    /// Guards _manualActive and the state changes made by Tick and Pause.
    /// </summary>
    private readonly object _lifecycle = new();
    private bool _manualActive;
    /// <summary>
    /// Last failure message; it is appended to pause messages until a successful check or a new
    /// restart clears it.
    /// </summary>
    private string _review = "";
    private DwmMonitorSnapshot _status = new();
    /// <summary>
    /// Baseline reading and the clock time it was taken at, used by TryMeasure.
    /// </summary>
    private (DwmReading Sample, TimeSpan At)? _sample;
    /// <summary>
    /// Identity of the terminated process; non-null while the post-restart check runs.
    /// </summary>
    private DwmIdentity? _pending;
    /// <summary>
    /// First differing identity seen after the restart, and when it appeared; a further change
    /// restarts the 8-second settling wait.
    /// </summary>
    private DwmIdentity? _replacement;
    private TimeSpan _restartAt, _replacementAt;
    private TimeSpan? _lastAttempt;
    private string _game = "";
    /// <summary>
    /// _highSamples counts consecutive measurements at or above 50%. _failures counts Fail calls;
    /// at two, automatic restarts stop until a game change, a manual restart or a successful check
    /// resets it.
    /// </summary>
    private int _highSamples, _failures;

    public DwmWatchdog(IDwmWatchEnvironment environment) => _env = environment;

    /// <summary>
    /// Pairs with the volatile write in Publish so other threads get a whole, current snapshot.
    /// </summary>
    internal DwmMonitorSnapshot Status => Volatile.Read(ref _status);

    internal void Pause(string message)
    {
        lock (_lifecycle)
        {
            // Skipped during a manual restart so its check loop is not cut off; that loop handles
            // its own stops.
            if (_manualActive)
                return;
            PauseCore(message);
        }
    }

    private void PauseCore(string message)
    {
        // An interrupted post-restart check is kept in _review so the pause message and HasError
        // still show it.
        if (_pending is not null)
            _review = "上次重启后的复查未完成";
        _sample = null;
        _pending = _replacement = null;
        _highSamples = 0;
        Publish(Status with
        {
            Monitoring = false,
            CheckingAfterRestart = false,
            CpuCorePercent = null,
            Message = message + (_review.Length > 0 ? "；" + _review : ""),
            HasError = _review.Length > 0
        });
    }

    internal void Tick(bool enabled, string game, string pauseReason, Func<bool> allowed)
    {
        // Pause takes the lock itself, so this path returns before entering it.
        if (!enabled)
        {
            Pause(pauseReason);
            return;
        }
        lock (_lifecycle)
        {
            // A manual restart is polling its own recovery check and drives Advance itself.
            if (_manualActive)
                return;
            // A new game name drops the baseline and both counters, so samples or failures from
            // the previous game neither trigger nor block a restart.
            if (_game != game)
            {
                _game = game;
                _sample = null;
                _highSamples = 0;
                _failures = 0;
                Publish(Status with { RestartedThisGame = false });
            }
            Publish(Status with { Monitoring = true });
            // automatic is true, so Advance may measure and start a restart on its own.
            Advance(allowed, true);
        }
    }

    internal async Task<OperationResult> RestartNowAsync(Func<bool> allowed, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_pending is not null) return OperationResult.Fail("DWM 上次重启仍在复查，未重复执行。");
        // Example: an attempt at 100 s on the clock blocks manual restarts until 160 s.
        if (_lastAttempt is TimeSpan previous && _env.Now - previous < Cooldown)
            return OperationResult.Fail("DWM 重启冷却中（两次至少间隔 60 秒），未重复执行。");
        lock (_lifecycle)
        {
            // Set under the lock so Tick and Pause stand aside until the finally block clears it.
            if (_manualActive) return OperationResult.Fail("DWM 手动操作尚未结束。");
            if (_pending is not null) return OperationResult.Fail("DWM 上次重启仍在复查，未重复执行。");
            _manualActive = true;
        }
        try
        {
            if (!allowed()) return OperationResult.Fail("DWM 操作已被停止或被恢复/紧急策略门禁阻止。");
            var reading = _env.Read();
            // A manual request clears the failure count, which also re-enables automatic restarts
            // blocked after two failures.
            _failures = 0;
            // Restarts from a single reading, without the sustained-load check the automatic path
            // needs.
            var begin = BeginRestart(reading, allowed);
            if (!begin.Success) return begin;
            // Polls every 300 ms. _pending becomes null once Advance confirms recovery or any Fail
            // runs, and Status.HasError then tells which.
            while (_pending is not null)
            {
                await _env.Delay(TimeSpan.FromMilliseconds(300), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                if (!allowed())
                {
                    PauseCore("DWM 操作已停止");
                    return OperationResult.Fail(Status.Message);
                }
                // automatic is false, so this loop only follows the pending check and never starts
                // another restart.
                Advance(allowed, false);
            }
            return Status.HasError ? OperationResult.Fail(Status.Message) : OperationResult.Ok(Status.Message);
        }
        catch (OperationCanceledException)
        {
            PauseCore("DWM 复查已取消");
            return OperationResult.Fail(Status.Message);
        }
        catch (Exception ex)
        {
            Fail("DWM 检测/重启失败：" + ex.Message);
            return OperationResult.Fail(Status.Message);
        }
        finally
        {
            // Cleared after success, cancellation or errors alike, so Tick resumes driving
            // Advance.
            lock (_lifecycle) _manualActive = false;
        }
    }

    /// <summary>
    /// With a restart pending, it follows the replacement. The old identity is tolerated for 30
    /// seconds. A new one must stay the same for 8 seconds, then a full sample window must read
    /// below 50%, all within 45 seconds of the restart. Otherwise, and only when automatic, it
    /// restarts after two consecutive samples at or above 50% once the cooldown has passed.
    /// </summary>
    private void Advance(Func<bool> allowed, bool automatic)
    {
        var now = _env.Now;
        DwmReading reading;
        try { reading = _env.Read(); }
        catch (Exception ex)
        {
            // A failed read drops the baseline because the next reading may come from a different
            // process.
            _sample = null;
            _highSamples = 0;
            // Reads are expected to fail briefly while no process runs; only after 30 seconds does
            // that fail the restart.
            if (_pending is not null && now - _restartAt >= TimeSpan.FromSeconds(30))
                Fail("DWM 重启后 30 秒内未能确认新进程：" + ex.Message);
            else Publish(Status with { CpuCorePercent = null, HasError = true, Message = "DWM 状态待核对：" + ex.Message });
            return;
        }
        Publish(Status with { Pid = reading.Identity.Pid, WorkingSetMiB = reading.WorkingSetMiB });
        if (_pending is not null)
        {
            // Settling takes 8 s and measuring at least 3 s more, so a replacement first seen
            // after about 34 s cannot be confirmed in time.
            if (now - _restartAt >= TimeSpan.FromSeconds(45))
            {
                Fail("DWM 重启后复查超时，未确认恢复；请手动核对，必要时注销或重启电脑。");
                return;
            }
            if (reading.Identity == _pending)
            {
                if (now - _restartAt >= TimeSpan.FromSeconds(30))
                {
                    Fail("30 秒内未确认 DWM 更换为新进程，请手动核对。");
                    return;
                }
                Publish(Status with { Message = "已请求重启 DWM，等待 Windows 拉起新进程…" });
                return;
            }
            // Each new identity gets its own settling time and a fresh CPU baseline.
            if (reading.Identity != _replacement)
            {
                _replacement = reading.Identity;
                _replacementAt = now;
                _sample = null;
            }
            if (now - _replacementAt < TimeSpan.FromSeconds(8))
            {
                Publish(Status with { Message = "已发现新的 DWM，等待 8 秒稳定后复查…", HasError = false });
                return;
            }
            // The first call here only stores the baseline, so confirmation needs another poll at
            // least 3 s later.
            if (!TryMeasure(reading, now, out var checkedCpu)) return;
            _pending = _replacement = null;
            // Same 50% single-core threshold as the trigger. Example: 1.8 s of CPU time over 3 s
            // gives 60%, which fails the check.
            if (checkedCpu >= 50)
            {
                Fail($"DWM 已更换为新进程，但复查 CPU 仍高（单核口径 {checkedCpu:F1}%）；未确认恢复。");
                return;
            }
            _failures = 0;
            _review = "";
            Publish(Status with
            {
                CheckingAfterRestart = false,
                HasError = false,
                Message = $"DWM 已重启并复查，CPU 已低于触发阈值（单核口径 {checkedCpu:F1}%）"
            });
            return;
        }
        // Manual polling stops here, so it never measures or restarts outside a pending check.
        if (!automatic) return;
        if (_failures >= 2)
        {
            Publish(Status with { HasError = true, Message = "DWM 连续两次处理未恢复，已暂停自动重启；请手动核对。" });
            return;
        }
        if (!TryMeasure(reading, now, out var cpu)) return;
        // Any sample below 50% resets the streak, so a restart needs load sustained over two
        // consecutive windows of at least 3 s each.
        _highSamples = cpu >= 50 ? _highSamples + 1 : 0;
        // Counted from _lastAttempt, so a failed attempt also delays the next one.
        var coolingDown = _lastAttempt is TimeSpan attempted && now - attempted < Cooldown;
        Publish(Status with
        {
            HasError = false,
            Message = coolingDown
                ? "DWM 重启后冷却中，持续监测…"
                : _highSamples == 0 ? "DWM 持续监测中，CPU 未达到触发阈值" : "DWM CPU 偏高，正在确认持续负载…"
        });
        if (_highSamples >= 2 && !coolingDown && allowed())
            BeginRestart(reading, allowed);
    }

    /// <summary>
    /// Returns a single-core percentage only when a baseline at least SampleWindow old exists. The
    /// baseline is replaced, and the streak reset, when it is missing, from another process, newer
    /// than now, older than 15 s or showing more CPU time than the reading. Example: 0.9 s of CPU
    /// over 3 s gives 30%; on several cores the value can exceed 100%.
    /// </summary>
    private bool TryMeasure(DwmReading reading, TimeSpan now, out double percent)
    {
        percent = 0;
        if (_sample is not (var previous, var previousTime) || previous.Identity != reading.Identity
            || now < previousTime || now - previousTime > TimeSpan.FromSeconds(15) || reading.CpuTime < previous.CpuTime)
        {
            _sample = (reading, now);
            _highSamples = 0;
            Publish(Status with { CpuCorePercent = null, Message = "正在采样 DWM CPU（至少 3 秒）…" });
            return false;
        }
        var elapsed = now - previousTime;
        if (elapsed < SampleWindow) return false;
        percent = (reading.CpuTime - previous.CpuTime).TotalSeconds / elapsed.TotalSeconds * 100;
        // The current reading becomes the next baseline, so windows follow on without gaps.
        _sample = (reading, now);
        Publish(Status with { CpuCorePercent = percent });
        return true;
    }

    private OperationResult BeginRestart(DwmReading reading, Func<bool> allowed)
    {
        if (!allowed()) return OperationResult.Fail("DWM 重启前门禁复核未通过。");
        // Recorded before the call so the cooldown applies even when terminating fails.
        _lastAttempt = _env.Now;
        _sample = null;
        _highSamples = 0;
        OperationResult restart;
        try { restart = _env.Restart(reading.Identity, allowed); }
        catch (Exception ex) { restart = OperationResult.Fail(ex.Message); }
        if (!restart.Success)
        {
            Fail("DWM 重启未完成：" + restart.Message);
            return restart;
        }
        // Advance compares later readings against this identity to detect the replacement.
        _pending = reading.Identity;
        _replacement = null;
        // Taken after Restart returns, so the 30- and 45-second limits count from the termination
        // request.
        _restartAt = _env.Now;
        _review = "";
        Publish(Status with
        {
            CheckingAfterRestart = true,
            RestartCount = Status.RestartCount + 1,
            RestartedThisGame = true,
            CpuCorePercent = null,
            HasError = false,
            Message = "已请求重启 DWM，等待新进程及 CPU 复查…"
        });
        Log.Info("DWM 守护：已请求重启当前桌面会话的 DWM；等待复查。");
        return OperationResult.Ok(Status.Message);
    }

    /// <summary>
    /// Ends any pending check and counts a failure; the message stays in _review for later pause
    /// messages.
    /// </summary>
    private void Fail(string message)
    {
        _pending = _replacement = null;
        _sample = null;
        _highSamples = 0;
        _failures++;
        _review = message;
        Publish(Status with { CheckingAfterRestart = false, HasError = true, Message = message });
        Log.Warn(message);
    }

    /// <summary>
    /// Every snapshot change goes through here with a fresh UTC timestamp; the record is replaced
    /// whole, never edited.
    /// </summary>
    private void Publish(DwmMonitorSnapshot value)
        => Volatile.Write(ref _status, value with { UpdatedUtc = DateTimeOffset.UtcNow });
}

internal sealed class NativeDwmWatchEnvironment : IDwmWatchEnvironment
{
    /// <summary>
    /// Session of this app; only a dwm process in this session is read or terminated.
    /// </summary>
    private readonly int _session = CurrentSession();
    /// <summary>
    /// Expected full image path in the Windows system folder, compared case-insensitively.
    /// </summary>
    private readonly string _image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dwm.exe");
    /// <summary>
    /// Based on the tick counter rather than wall-clock time, so clock changes do not upset the
    /// sample and timeout arithmetic.
    /// </summary>
    public TimeSpan Now => TimeSpan.FromMilliseconds(Environment.TickCount64);
    public Task Delay(TimeSpan duration, CancellationToken token) => Task.Delay(duration, token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle handle, out long created, out long exited, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle handle, uint exitCode);

    private static int CurrentSession()
    {
        using var process = Process.GetCurrentProcess();
        return process.SessionId;
    }

    /// <summary>
    /// Zero or several dwm processes in this session throw, which Advance treats as an unreadable
    /// state. The working set is optional and stays null if it cannot be read.
    /// </summary>
    public DwmReading Read()
    {
        var processes = Process.GetProcessesByName("dwm");
        try
        {
            var matches = processes.Where(p => p.SessionId == _session).ToArray();
            if (matches.Length != 1) throw new IOException("当前桌面会话未找到唯一的 DWM 进程。");
            var process = matches[0];
            using var handle = OpenProcess(0x1000, false, process.Id);
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            var reading = ReadHandle(handle, process.Id);
            // Comparing the identity with itself checks only session and image path, plus a
            // positive pid and creation time.
            if (!IsExpected(reading.Identity, reading.Identity, _session, _image))
                throw new IOException("DWM 路径/会话无法核验。");
            double? mib = null;
            try { mib = process.WorkingSet64 / 1_048_576.0; } catch { }
            return reading with { WorkingSetMiB = mib };
        }
        finally
        {
            // Disposes every Process from the lookup, including those from other sessions.
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Pid and creation time together tell a live process apart from a later one that reuses its
    /// pid.
    /// </summary>
    internal static bool IsExpected(DwmIdentity expected, DwmIdentity actual, int session, string image)
        => expected.Pid > 0 && expected.Created > 0 && expected.Pid == actual.Pid && expected.Created == actual.Created
           && expected.Session == session && actual.Session == session && Path.IsPathFullyQualified(image)
           && expected.Image.Equals(image, StringComparison.OrdinalIgnoreCase)
           && actual.Image.Equals(image, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Re-reads identity through the same handle that is then terminated, so only a process that
    /// passed IsExpected can be ended. allowed is checked as the last step before terminating.
    /// </summary>
    public OperationResult Restart(DwmIdentity expected, Func<bool> allowed)
    {
        using var handle = OpenProcess(0x0001 | 0x1000, false, expected.Pid);
        if (handle.IsInvalid) return OperationResult.Fail("打开 DWM 失败：" + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        var actual = ReadHandle(handle, expected.Pid).Identity;
        if (!IsExpected(expected, actual, _session, _image)) return OperationResult.Fail("DWM 身份已变化，未结束进程。");
        if (!allowed()) return OperationResult.Fail("DWM 重启前门禁已关闭，未结束进程。");
        return TerminateProcess(handle, 0)
            ? OperationResult.Ok("已请求结束当前 DWM，等待 Windows 自动恢复。")
            : OperationResult.Fail("结束 DWM 失败：" + new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    /// <summary>
    /// Throws unless every query succeeds, the exit code equals the value checked for and the image
    /// path is non-empty.
    /// </summary>
    private static DwmReading ReadHandle(SafeProcessHandle handle, int pid)
    {
        if (!ProcessIdToSessionId((uint)pid, out var session) || !GetExitCodeProcess(handle, out var code)
            || code != 259 || !GetProcessTimes(handle, out var created, out _, out var kernel, out var user))
            throw new IOException("DWM 已退出或无法读取进程计时信息。");
        var path = ProcmanIdentity.ReadPath(handle);
        if (path.Length == 0) throw new IOException("DWM 映像路径不可读。");
        // Kernel plus user time in the 100-ns units GetProcessTimes uses, which match TimeSpan
        // ticks; checked makes an overflowing sum throw.
        return new DwmReading(new DwmIdentity(pid, created, (int)session, path), TimeSpan.FromTicks(checked(kernel + user)));
    }
}
