/*
 * Holds a system timer resolution for the process and proves that it took effect before reporting
 * it as locked. The controller picks one of four paths from the holder's flags: a resident DPC
 * process, a kernel driver request, a DPC-assisted combined hold, or a plain holder process. Every
 * path asks the holder to hold the value, checks the system readback against it, and then writes a
 * new immutable state snapshot. The global and DPC-assisted paths also time a separate requestless
 * process to confirm the effect. Ensure is called on a supervision tick to keep the hold alive,
 * and Stop must succeed before a fresh request replaces a failed one. A single gate lock covers
 * all state changes, and the nested calls rely on that lock being reentrant.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;
using System.IO.Pipes;
using System.Security.Principal;
using System.Management;
using System.Security.AccessControl;
using System.Collections.Concurrent;

namespace RaldeTix.Execution.OptimalClock
{
    /// <summary>
    /// Owns one holder and one measurement helper, and all its mutable fields are read and written
    /// under _gate. _state is never changed in place. Every update builds a new record with a with
    /// expression, so a snapshot returned by State stays unchanged after later updates.
    /// </summary>
    internal sealed class OptimalClockController
    {
        private readonly IOptimalClockHolderApi _holder;
        private readonly IOptimalClockMeasurementApi _measurement;
        private readonly Func<uint> _currentResolution;
        private readonly Action<uint, uint>? _observe;
        private readonly Action<string, object?>? _diagnostics;
        /// <summary>
        /// Allowed gap, in 100 ns units, between the requested value and the system readback on the
        /// plain path. A 5000 request (0.5 ms) accepts readbacks up to 5500. The DPC-assisted and
        /// kernel checks use a tighter margin of 50.
        /// </summary>
        internal const uint ResolutionTolerance100ns = 500;
        /// <summary>
        /// Set when a DPC path fails, so EnsureDpcAssisted stops retrying on every tick. Apply
        /// clears it on the DPC-assisted path, ApplyDpc clears it on entry, and a successful Stop
        /// clears it.
        /// </summary>
        private bool _dpcFailureLatched;
        private readonly object _gate = new();
        private OptimalClockState _state = new();
        private readonly Func<DateTimeOffset> _clock;
        private DateTimeOffset _lastVerification;
        /// <summary>
        /// Earliest time Ensure may call Apply again after a failed requestless verification. It is
        /// default (no delay) after a success or a confirmed Stop.
        /// </summary>
        private DateTimeOffset _retryAfter;
        private DateTimeOffset _lastHeartbeat;
        private uint _lastObserved;
        private bool _customResolution;

        public OptimalClockController(
            IOptimalClockHolderApi holder,
            IOptimalClockMeasurementApi api,
            Func<uint>? currentResolution = null,
            Action<uint, uint>? observe = null,
            Action<string, object?>? diagnostics = null,
            Func<DateTimeOffset>? clock = null)
        {
            _holder = holder;
            _measurement = api;
            _observe = observe;
            _diagnostics = diagnostics;
            // Readback of the current system resolution in 100 ns units, with 0 meaning
            // unreadable. The default queries the native API, and a caller can pass any other
            // function.
            _currentResolution = currentResolution ?? OptimalClockNative.QueryCurrent100ns;
            // Every time used for the verification interval and the retry delay comes from this
            // clock, so a supplied clock controls both.
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// The lock gives readers the most recent snapshot reference. The record itself is not
        /// shared mutable state.
        /// </summary>
        internal OptimalClockState State { get { lock (_gate) return _state; } }

        internal bool CustomResolution
        {
            get => _customResolution;
            set
            {
                _customResolution = value;
                // The flag is copied into the holder only when it is a DpcCombinedHolder. Other
                // holders never see it.
                if (_holder is DpcCombinedHolder d)
                    d.CustomResolution = value;
            }
        }

        /// <summary>
        /// Clears only the hold and verification fields of the current state. Supported, Message
        /// and the scan results recorded by RecordScan or RecordKernelSelection carry over, and
        /// callers overlay their own values with a further with.
        /// </summary>
        private OptimalClockState IdleState() => _state with
        {
            Enabled = false,
            Holding = false,
            Resolution100ns = 0,
            Granted100ns = 0,
            Current100ns = 0,
            VerifiedGlobal = false,
            KernelResolutionVerified = false,
            DpcProcessVerified = false,
            GlobalVerifiedUtc = null,
            RequestlessMilliseconds = null,
            VerifiedTarget = 0,
            LastSleepMicro = null,
            Mode = OptimalClockMode.Unknown,
            HasError = false,
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        /// <summary>
        /// Returns true only once the value is held, the readback matches, and the requestless
        /// measurement confirms it. Every failure path first calls Stop. If Stop cannot confirm
        /// release, Apply returns false and keeps the state Stop wrote, so the duty to release is
        /// not lost.
        /// </summary>
        internal bool Apply(uint resolution100ns, bool supported)
        {
            lock (_gate)
            {
                // The DPC-process and kernel-request holders take separate paths with their own
                // range rules and never reach the plain-path range check below.
                if (_holder.DpcProcess) return ApplyDpc(resolution100ns, supported);
                if (_holder.KernelRequest) return ApplyKernel(resolution100ns, supported);
                if (_holder.DpcAssisted) _dpcFailureLatched = false;
                try
                {
                    PendulumDiagnosticLog.Emit(_diagnostics, "lock-start", new { resolution100ns, supported });
                    // A leftover measurement child process, or an errored state that still claims
                    // to hold, must be released before a new request. Otherwise two requests could
                    // overlap.
                    if (_measurement.HasPendingCleanup || (_state.HasError && _state.Holding))
                    {
                        if (!Stop()) return false;
                    }
                    // The lower bound is 5000 when CustomResolution is set and the scanner's
                    // critical floor when it is not. The upper bound is the native default
                    // resolution. Requests outside these bounds, and unsupported systems, end
                    // idle. HasError is set only when the system is supported.
                    if (!supported || resolution100ns < (CustomResolution ? 5000u : OptimalClockScanner.CriticalFloor100ns) || resolution100ns > OptimalClockNative.Default100ns)
                    {
                        if (!Stop()) return false;
                        _state = IdleState() with
                        {
                            Supported = supported,
                            HasError = supported,
                            Message = !supported ? "此系统尚不能使用钟摆计划（Windows 11 常规路径 / Windows 10 实验路径）" : CustomResolution ? "自定义分辨率超出允许范围（0.5000~15.625ms），未锁定" : "分辨率超出允许范围（0.5100~15.625ms），未锁定"
                        };
                        return false;
                    }

                    uint confirmed = 0;
                    bool resolutionOk = false;
                    // The plain path gets two tries and the DPC-assisted path gets one. The loop
                    // ends as soon as resolutionOk becomes true.
                    for (int attempt = 0; attempt < (_holder.DpcAssisted ? 1 : 2) && !resolutionOk; attempt++)
                    {
                        if (!_holder.Ensure(resolution100ns))
                            throw new InvalidOperationException("无法启动时钟持有进程：" + _holder.Error);
                        // Gives the holder time to take effect before the readback. The readback
                        // is also reported to _observe.
                        Thread.Sleep(250);
                        confirmed = _currentResolution();
                        PendulumDiagnosticLog.Emit(_diagnostics, "lock-readback",
                            new { requested = resolution100ns, current = confirmed, granted = _holder.Granted100ns, attempt });
                        _observe?.Invoke(resolution100ns, confirmed);
                        // Request 5000 with a readback of 5300 passes, a readback of 5600 fails,
                        // and a readback of 0 always fails. On the DPC-assisted path this is
                        // replaced by a stricter check: the holder must be holding, and both the
                        // readback and the granted value must be within 50 of the request.
                        resolutionOk = confirmed > 0 && confirmed <= resolution100ns + ResolutionTolerance100ns;
                        if (_holder.DpcAssisted)
                            // DPC核心本身控制底层；附加持有只能是维持候选而非宣布系统锁定。
                            resolutionOk = _holder.Holding &&
                                Math.Abs((long)confirmed - resolution100ns) <= 50 &&
                                _holder.Granted100ns > 0 &&
                                Math.Abs((long)_holder.Granted100ns - resolution100ns) <= 50;
                        // After a failed first try, the request is released before the retry. If
                        // that release is not confirmed, the method gives up rather than stacking
                        // a second request.
                        if (!resolutionOk && attempt == 0 && !Stop()) return false;
                    }
                    if (!resolutionOk)
                    {
                        if (!Stop()) return false;
                        _state = IdleState() with
                        {
                            Supported = true,
                            HasError = true,
                            Resolution100ns = resolution100ns,
                            Current100ns = confirmed,
                            Mode = OptimalClockMode.Self,
                            Message = confirmed == 0
                                ? "无法读取系统当前分辨率，未锁定"
                                : $"未锁定：请求 {resolution100ns / 10000.0:0.0000} ms，但系统当前仍是 {confirmed / 10000.0:0.0000} ms（全局计时器语义未生效或请求被系统忽略）"
                        };
                        return false;
                    }
                    // The median of three requestless timings in milliseconds, or null if any
                    // sample or readback was invalid. See EffectIsConfirmed for the pass band.
                    double? effect = MeasureEffect(resolution100ns);
                    if (!EffectIsConfirmed(resolution100ns, effect))
                    {
                        // 系统读数改变但未通过独立复验时，释放本次请求。不能用自建进程读数充当
                        // “无请求进程”证据。1 分钟后再完整核对，避免因慢启动进程误触发。
                        string effectText = effect.HasValue ? effect.Value.ToString("0.####") + " ms" : "不可用";
                        // Stop resets _retryAfter, so the delay must be set after Stop. If the
                        // order were reversed, Ensure would retry on the next tick.
                        bool released = Stop();
                        _retryAfter = _clock() + VerificationInterval;
                        if (!released) return false;
                        _state = IdleState() with
                        {
                            Supported = true,
                            HasError = true,
                            Resolution100ns = resolution100ns,
                            Current100ns = confirmed,
                            RequestlessMilliseconds = effect,
                            Message = $"系统分辨率读数已变化，但无请求进程实测为 {effectText}，未确认全局生效；已释放请求，一分钟后再核对。请查看钟摆计划日志。"
                        };
                        return false;
                    }

                    // The requestless measurement takes time, so the combined hold is checked
                    // again afterwards. A drift above 50 goes to the catch block, which releases
                    // the hold.
                    if (_holder.DpcAssisted)
                    {
                        if (!_holder.Holding || Math.Abs((long)_currentResolution() - resolution100ns) > 50)
                            throw new IOException("联合持有在独立等待复验后已失效，未确认锁定。");
                    }
                    // Starts the one-minute window that Ensure and EnsureDpcAssisted use for the
                    // next requestless verification. LastSleepMicro converts the measured
                    // milliseconds to microseconds.
                    _lastVerification = _clock();
                    _retryAfter = default;
                    _state = IdleState() with
                    {
                        Supported = true,
                        Enabled = true,
                        Holding = true,
                        Resolution100ns = resolution100ns,
                        Granted100ns = _holder.Granted100ns,
                        Current100ns = confirmed,
                        VerifiedGlobal = true,
                        DpcProcessVerified = _holder.DpcAssisted,
                        GlobalVerifiedUtc = _lastVerification,
                        RequestlessMilliseconds = effect,
                        VerifiedTarget = resolution100ns,
                        LastSleepMicro = effect * 1000,
                        Mode = OptimalClockMode.Global,
                        Message = $"{(_holder.DpcAssisted ? "DPC基底1ms配合候选请求；" : "")}已全局锁定钟摆计划 {resolution100ns / 10000.0:0.0000} ms（系统当前 {confirmed / 10000.0:0.0000} ms，无请求进程实测 {(effect.HasValue ? $"{effect.Value:0.##} ms" : "不可用")}）"
                    };
                    PendulumDiagnosticLog.Emit(_diagnostics, "lock-confirmed", _state);
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions from the holder or from the post-check above end here. Release
                    // comes first, and the error state is written only if the release is
                    // confirmed.
                    PendulumDiagnosticLog.Emit(_diagnostics, "lock-error", new { ex = ex.ToString() });
                    if (!Stop()) return false;
                    _state = IdleState() with
                    {
                        Supported = supported,
                        HasError = true,
                        Mode = OptimalClockMode.Self,
                        Message = "钟摆计划验证失败，已释放请求：" + ex.Message
                    };
                    return false;
                }
            }
        }
        /// <summary>Applies a single-value test: the custom flag sets the lower bound before the request.</summary>
        internal bool Apply(uint resolution100ns, bool custom, RaldeTix.Services.GameTarget target)
        {
            // Sets the custom lower bound, then applies the value with supported fixed to true.
            // The target is used only in the diagnostic log. The nested Apply takes the same lock
            // again, which Monitor allows.
            lock (_gate)
            {
                CustomResolution = custom;
                PendulumDiagnosticLog.Emit(_diagnostics, "single-value-target", new { resolution100ns, custom, target.DisplayName });
                return Apply(resolution100ns, true);
            }
        }

        /// <summary>
        /// Keeps the requested value held on each supervision tick: a missing, different or failed
        /// hold is applied again (after any retry delay), an existing hold is checked by readback and
        /// re-verified by an independent requestless measurement once per VerificationInterval. A
        /// lost hold is replaced by a fresh request only when replaceExpectedDisplayRequest is set.
        /// </summary>
        internal bool Ensure(bool supported, uint resolution100ns, bool replaceExpectedDisplayRequest = false)
        {
            lock (_gate)
            {
                // The DPC-assisted path has its own supervision with a failure latch and does not
                // go through the retry delay below.
                if (_holder.DpcAssisted) return EnsureDpcAssisted(resolution100ns, supported);
                // Any mismatch (not holding, disabled, errored or a different value) becomes a
                // full Apply, but only once _retryAfter has passed. Because HasError together with
                // Holding makes Apply call Stop first, a lost hold is released before it is
                // requested again.
                if (!_state.Holding || !_state.Enabled || _state.HasError || _state.Resolution100ns != resolution100ns)
                    return _clock() >= _retryAfter && Apply(resolution100ns, supported);
                uint confirmed = _currentResolution();
                _observe?.Invoke(resolution100ns, confirmed);
                // What counts as still held depends on the holder mode: the DPC-process readback
                // rule, the kernel rule with the granted value, or the plain tolerance. A readback
                // of 0 always counts as lost.
                bool held = _holder.Holding && confirmed > 0 && (_holder.DpcProcess ? DpcProcessHolder.DpcReadbackAccepted(confirmed)
                    : _holder.KernelRequest ? KernelReadbackAccepted(resolution100ns, _holder.Granted100ns, confirmed)
                    : confirmed <= resolution100ns + ResolutionTolerance100ns);
                if (!held)
                {
                    PendulumDiagnosticLog.Emit(_diagnostics, "hold-lost", new { requested = resolution100ns, current = confirmed, replaceExpectedDisplayRequest });
                    // Replacement happens only when the caller asks for it and the old hold is
                    // confirmed released. Otherwise the state is marked errored and still holding,
                    // and the next tick goes through Apply.
                    if (replaceExpectedDisplayRequest && Stop()) return Apply(resolution100ns, supported);
                    _state = _state with { HasError = true, VerifiedGlobal = false, Current100ns = confirmed, Message = $"钟摆计划持有已失效：系统当前 {confirmed / 10000.0:0.0000} ms", UpdatedUtc = _clock() };
                    return false;
                }
                // Only Global mode, which the plain path sets, is re-measured here. Kernel and
                // DPC-process holds rely on readback alone.
                if (_state.Mode == OptimalClockMode.Global && _clock() - _lastVerification >= VerificationInterval)
                {
                    double? effect = MeasureEffect(resolution100ns);
                    if (!EffectIsConfirmed(resolution100ns, effect))
                    {
                        bool released = Stop();
                        _retryAfter = _clock() + VerificationInterval;
                        // The error state is written only when the release is confirmed. If it is
                        // not, the state Stop wrote (still holding, errored) is kept. Either way
                        // the one-minute retry delay applies.
                        if (released) _state = IdleState() with { Supported = true, HasError = true, Resolution100ns = resolution100ns, Current100ns = confirmed, RequestlessMilliseconds = effect, Message = "定期复验未通过：无请求进程未确认全局生效，已释放请求，一分钟后再核对。" };
                        return false;
                    }
                    _lastVerification = _clock();
                    _state = _state with { RequestlessMilliseconds = effect, LastSleepMicro = effect * 1000, GlobalVerifiedUtc = _lastVerification };
                }
                _state = _state with { Current100ns = confirmed, UpdatedUtc = _clock() };
                return true;
            }
        }

        /// <summary>
        /// Releases both the holder and any pending measurement child, and collects each failure
        /// instead of stopping at the first. It returns true only if both releases are confirmed.
        /// Several callers rely on Stop resetting _retryAfter and the DPC latch on success.
        /// </summary>
        internal bool Stop()
        {
            lock (_gate)
            {
                // Ownership is assumed when the holder's Holding cannot be read, so a release log
                // line is not skipped for a holder that may still be running.
                bool hadOwnership = _state.Holding || _measurement.HasPendingCleanup;
                try { hadOwnership |= _holder.Holding; } catch { hadOwnership = true; }
                var errors = new List<string>();
                try
                {
                    // A Stop call that returns while the holder still reports holding counts as a
                    // failure.
                    _holder.Stop();
                    if (_holder.Holding) throw new InvalidOperationException("持有进程仍在运行");
                }
                catch (Exception ex) { errors.Add(ex.Message); }
                try
                {
                    _measurement.CleanupPending();
                    if (_measurement.HasPendingCleanup) throw new InvalidOperationException("测量子进程释放仍未确认");
                }
                catch (Exception ex) { errors.Add(ex.Message); }
                // Only a fully confirmed release clears the latch and the retry delay and goes
                // idle.
                if (errors.Count == 0)
                {
                    _dpcFailureLatched = false;
                    _retryAfter = default;
                    _state = IdleState() with { Message = "钟摆计划已释放" };
                    if (hadOwnership) PendulumDiagnosticLog.Emit(_diagnostics, "release-confirmed", new { });
                    return true;
                }
                // A failed release keeps Holding true with HasError set and records the holder's
                // value. Apply and Ensure both treat that combination as a pending release and
                // call Stop again before any new request.
                _state = _state with
                {
                    Holding = true,
                    HasError = true,
                    VerifiedGlobal = false,
                    Resolution100ns = _holder.Resolution100ns,
                    Message = "钟摆计划释放未确认，保留释放责任：" + string.Join("；", errors),
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                PendulumDiagnosticLog.Emit(_diagnostics, "release-unconfirmed", new { errors });
                return false;
            }
        }

        /// <summary>
        /// Both the periodic requestless re-verification and the retry delay after a failed
        /// verification use this interval.
        /// </summary>
        internal static readonly TimeSpan VerificationInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Runs under the caller's lock. Once latched it returns false without touching the holder,
        /// until Apply, ApplyDpc or a successful Stop clears the latch.
        /// </summary>
        private bool EnsureDpcAssisted(uint requested, bool supported)
        {
            if (_dpcFailureLatched) return false;
            // Do not replace the resident DPC core with a temporary listener on curve transitions.
            if (!_state.Enabled)
            {
                bool ok = Apply(requested, supported);
                // The latch is set after Apply, because any Stop inside Apply clears it.
                if (!ok) _dpcFailureLatched = true;
                return ok;
            }
            try
            {
                uint confirmed = _currentResolution();
                // The holder's value must equal the request exactly, and the readback may be at
                // most 50 above it. A 10000 request accepts readbacks from 1 to 10050.
                if (!_holder.Holding || _holder.Resolution100ns != requested ||
                    confirmed == 0 || confirmed > requested + 50UL)
                    throw new IOException("DPC或候选持有进程已退出，或当前值不符合目标；本次不自动重拉DPC。");

                if (_clock() - _lastVerification >= VerificationInterval)
                {
                    double? effect = MeasureEffect(requested);
                    if (!EffectIsConfirmed(requested, effect))
                        throw new IOException("DPC辅助锁定的独立等待复验未通过。");
                    _lastVerification = _clock();
                    _state = _state with { RequestlessMilliseconds = effect, LastSleepMicro = effect * 1000, GlobalVerifiedUtc = _lastVerification };
                }
                _observe?.Invoke(requested, confirmed);
                _state = _state with { Current100ns = confirmed, Holding = true, Enabled = true, DpcProcessVerified = true, VerifiedGlobal = true, HasError = false, UpdatedUtc = _clock() };
                return true;
            }
            catch (Exception ex)
            {
                // The latch is set after Stop for the same reason as above. The exception message
                // is put in front of the previous message.
                Stop();
                _dpcFailureLatched = true;
                _state = _state with { HasError = true, DpcProcessVerified = false, VerifiedGlobal = false, Message = ex.Message + "；" + _state.Message, UpdatedUtc = _clock() };
                return false;
            }
        }

        /// <summary>
        /// Takes three samples. A sample fails if the measurement is missing, not finite or not
        /// positive, or if the system readback is 0 or above request plus tolerance, and a single
        /// failure returns null. Sorting and taking index 1 gives the median: samples 1.3, 0.9 and
        /// 1.1 give 1.1.
        /// </summary>
        private double? MeasureEffect(uint resolution100ns)
        {
            var values = new List<double>();
            for (int i = 0; i < 3; i++)
            {
                // Each sample runs the requestless measurement with the argument 61 and then reads
                // the system value straight after, so a readback that drifted during the sample
                // voids the result.
                var measured = _measurement.MeasureRequestlessMs(61);
                uint systemAfter = _currentResolution();
                _observe?.Invoke(resolution100ns, systemAfter);
                PendulumDiagnosticLog.Emit(_diagnostics, "effect-sample", new
                {
                    requested = resolution100ns, sample = i, measured,
                    systemAfter,
                });
                if (!measured.HasValue || !double.IsFinite(measured.Value) || measured.Value <= 0 ||
                    systemAfter == 0 || systemAfter > resolution100ns + (ulong)ResolutionTolerance100ns)
                    return null;
                values.Add(measured.Value);
            }
            values.Sort();
            return values[1];
        }

        /// <summary>
        /// Accepts only the exact one-millisecond value on a supported system. Success is based on
        /// the process and readback checks alone: no requestless timing is done, and Granted100ns
        /// stays 0.
        /// </summary>
        private bool ApplyDpc(uint requested, bool supported)
        {
            _dpcFailureLatched = false;
            try
            {
                if (!supported || requested != OptimalClockNative.OneMillisecond100ns)
                    throw new IOException("自备原版 DPC EXE 路径只申请 1.0000ms。");
                if (!_holder.Ensure(requested)) throw new IOException(_holder.Error);
                uint confirmed = 0;
                // Three back-to-back readbacks with no delay, each of which must pass the DPC
                // readback rule while the holder is still holding. A single failure throws.
                for (int i = 0; i < 3; i++)
                {
                    confirmed = _currentResolution();
                    if (!_holder.Holding || !DpcProcessHolder.DpcReadbackAccepted(confirmed))
                        throw new IOException("DPC 进程、已核验服务及分辨率回读未同时通过。");
                }
                _state = IdleState() with
                {
                    Supported = true,
                    Enabled = true,
                    Holding = true,
                    Resolution100ns = requested,
                    Granted100ns = 0,
                    Current100ns = confirmed,
                    DpcProcessVerified = true,
                    VerifiedTarget = requested,
                    Mode = OptimalClockMode.DpcProcess,
                    UpdatedUtc = _clock(),
                    Message = $"自备 DPC 已常驻；原版目标 1.0000ms，当前 {confirmed / 10000.0:0.0000}ms。进程与服务已核对，未验证 Sleep 或游戏效果。"
                };
                PendulumDiagnosticLog.Emit(_diagnostics, "dpc-process-confirmed", _state);
                return true;
            }
            catch (Exception ex)
            {
                // The latch is set after Stop, and the message records whether the release was
                // confirmed.
                bool released = Stop();
                _dpcFailureLatched = true;
                _state = _state with
                {
                    Supported = supported,
                    HasError = true,
                    DpcProcessVerified = false,
                    Mode = OptimalClockMode.DpcProcess,
                    Message = "DPC 未确认：" + ex.Message + (released ? "；本工具启动的进程已释放。" : "；释放未确认，记录保留。"),
                    UpdatedUtc = _clock()
                };
                return false;
            }
        }

        /// <summary>
        /// Accepts a positive median up to 2.5 times the requested milliseconds, but never lower
        /// than 2.5 ms. A request of 5000 (0.5 ms) gives max(2.5, 1.25) = 2.5, so 1.2 passes and
        /// 3.0 fails. A request of 15625 gives a limit of 3.90625 ms. Null always fails.
        /// </summary>
        internal static bool EffectIsConfirmed(uint resolution100ns, double? measured)
        {
            if (!measured.HasValue) return false;
            double requestedMs = resolution100ns / 10000.0;
            double forbiddenAbove = Math.Max(2.5, requestedMs * 2.5);
            return measured.Value > 0 && measured.Value <= forbiddenAbove;
        }
        /// <summary>
        /// The request must be between 5000 and the one-millisecond constant. The granted value
        /// must be positive, at most that constant and at most 50 above the request. The readback
        /// must be positive and at most 50 above the request. For a 5000 request, a readback of
        /// 5040 passes and 5100 fails.
        /// </summary>
        internal static bool KernelReadbackAccepted(uint requested, uint granted, uint current)
            => requested >= 5000 && requested <= OptimalClockNative.OneMillisecond100ns && granted > 0 && granted <= OptimalClockNative.OneMillisecond100ns &&
               current > 0 && granted <= requested + 50 && current <= requested + 50;

        private bool ApplyKernel(uint requested, bool supported)
        {
            try
            {
                // The range check repeats KernelReadbackAccepted's request bounds, so a request
                // out of range fails before the driver is asked.
                if (!supported || requested < 5000 || requested > OptimalClockNative.OneMillisecond100ns)
                    throw new InvalidOperationException("Win10 驱动请求范围为 0.5000～1.0000ms。");
                if (_measurement.HasPendingCleanup && !Stop()) return false;
                if (!_holder.Ensure(requested))
                    throw new InvalidOperationException(_holder.Error);
                uint confirmed = 0;
                // All three readbacks must pass, since any single failure throws. Each passing
                // readback is reported to _observe.
                for (int attempt = 0; attempt < 3; attempt++)       // 回读可能在稳定常数最前端读到旧值；短轮询替代用户二次操作。
                {
                    confirmed = _currentResolution();
                    if (!_holder.Holding || !KernelReadbackAccepted(requested, _holder.Granted100ns, confirmed))
                        throw new InvalidOperationException(
                            $"分辨率回读未达标：请求 {requested / 10000.0:0.0000}ms，驱动授予 {_holder.Granted100ns / 10000.0:0.0000}ms，系统当前 {confirmed / 10000.0:0.0000}ms。");
                    _observe?.Invoke(requested, confirmed);
                }

                // Kernel mode reports the resolution as confirmed but VerifiedGlobal as false,
                // because no requestless timing is run on this path.
                _state = IdleState() with
                {
                    Supported = true,
                    Enabled = true,
                    Holding = true,
                    Resolution100ns = requested,
                    Granted100ns = _holder.Granted100ns,
                    Current100ns = confirmed,
                    KernelResolutionVerified = true,
                    VerifiedTarget = requested,
                    VerifiedGlobal = false,
                    RequestlessMilliseconds = null,
                    Mode = OptimalClockMode.KernelResolution,
                    Message = $"Win10 驱动正在持有 {requested / 10000.0:0.0000}ms（授予 {_holder.Granted100ns / 10000.0:0.0000}ms，当前 {confirmed / 10000.0:0.0000}ms）；分辨率已确认，未测试 Sleep 或游戏效果。",
                    UpdatedUtc = _clock()
                };
                PendulumDiagnosticLog.Emit(_diagnostics, "kernel-resolution-confirmed", _state);
                return true;
            }
            catch (Exception ex)
            {
                PendulumDiagnosticLog.Emit(_diagnostics, "kernel-resolution-error", new { ex = ex.ToString() });
                if (!Stop()) return false;
                _state = IdleState() with
                {
                    Supported = supported,
                    HasError = true,
                    Mode = OptimalClockMode.KernelResolution,
                    Message = "Win10 驱动精度未确认，已释放请求：" + ex.Message,
                    UpdatedUtc = _clock()
                };
                return false;
            }
        }

        /// <summary>记录驱动扫描的选择。仅写入已知字段，防止未验证的数据被当作规律。</summary>
        internal void RecordKernelSelection(uint requested, DateTimeOffset completed)
        {
            // Only BestLock and the condition text are set. The typical and stable results, the
            // baseline, the load threads and the margin are cleared, and ScanKind keeps its
            // earlier value.
            lock (_gate)
            {
                _state = _state with
                {
                    BestLock100ns = requested,
                    BestTypical100ns = null, BestStable100ns = null,
                    BestTypicalMedianMs = null, BestStableMedianMs = null,
                    ScanRequestlessBaselineMs = null,
                    ScanLoadThreads = 0,
                    SafetyMarginMs = 0,
                    StableConditions = _holder.DpcProcess
                        ? "原版DPC固定1ms；核对进程、服务与当前值，未测量Sleep"
                        : "仅驱动授予与分辨率回读，不检测 Sleep",
                    ScanUtc = completed,
                    UpdatedUtc = _clock()
                };
            }
        }
        internal void RecordScan(OptimalClockScanResult result)
        {
            lock (_gate)
            {
                // Replaces every scan field from the result, including nulls, so an older scan's
                // values never survive alongside a newer one.
                _state = _state with
                {
                    // Keep only fields actually measured by the current audited scanner; do not infer or backfill old results.
                    BestTypical100ns = result.BestTypical?.Resolution100ns,
                    BestStable100ns = result.BestStable?.Resolution100ns,
                    BestLock100ns = result.BestLock?.Resolution100ns,
                    BestTypicalMedianMs = result.BestTypical?.Median,
                    BestStableMedianMs = result.BestStable?.Median,
                    ScanRequestlessBaselineMs = result.RequestlessBaselineMs,
                    ScanLoadThreads = result.LoadThreads,
                    ScanKind = result.ScanKind,
                    SafetyMarginMs = result.SafetyMarginMs,
                    StableConditions = result.StableConditions,
                    ScanUtc = result.CompletedUtc,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
            }
        }
        internal void SetWaiting(string message, bool supported)
        {
            lock (_gate)
            {
                // A waiting message never overwrites the state while a hold is active.
                if (_state.Holding) return;
                _state = _state with { Supported = supported, Message = message, UpdatedUtc = DateTimeOffset.UtcNow };
            }
        }
    }

    /// <summary>
    /// One measured point for a requested resolution. Timing figures sit next to the granted and
    /// current values in 100 ns units, and the before and after readings are optional.
    /// </summary>
    internal sealed record OptimalClockSample
    {
        public required uint Requested100ns { get; init; }
        public required double Median { get; init; }
        public required double Mean { get; init; }
        public required double P95 { get; init; }
        public required double Min { get; init; }
        public required double Max { get; init; }
        public required double Over130Pct { get; init; }
        public required int Samples { get; init; }
        public required uint Granted100ns { get; init; }
        public required uint Current100ns { get; init; }
        public uint? ObservedBefore100ns { get; init; }
        public uint? ObservedAfter100ns { get; init; }
        /// <summary>
        /// 10000 units of 100 ns make one millisecond, so a request of 5000 gives 0.5.
        /// </summary>
        public double RequestedMilliseconds => Requested100ns / 10000.0;
    }
}
