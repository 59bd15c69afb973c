/*
 * Measures whole-system and per-process CPU usage from the difference between two snapshots. Calls
 * less than half a second apart get the cached result. Otherwise, the system busy percent comes
 * from GetSystemTimes counters and each process's percent from processor-time deltas stored under
 * its key. A process is reported only from its second sample onward, and the first call has no
 * system figure.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;

namespace RaldeTix.Execution.Procman;

// Process CPU% is delta CPU-time over wall-time x logical processors,
// clamped, with its own previous-sample state.
internal sealed class ProcmanCpuSampler
{
    private const int MinSampleMilliseconds = 500;
    /// <summary>
    /// Baseline CPU ticks and Stopwatch timestamp per process key; entries missing from the latest
    /// pass are removed.
    /// </summary>
    private readonly Dictionary<string, (long Cpu, long Timestamp)> _previous = new();
    private ProcmanCpuSample _cached = new(null, Array.Empty<(ProcmanProcessIdentity, double)>());
    private long _lastSample;
    private ulong _lastIdle, _lastKernel, _lastUser;

    internal ProcmanCpuSample Sample()
    {
        var now = Stopwatch.GetTimestamp();
        if (_lastSample != 0 && Stopwatch.GetElapsedTime(_lastSample, now).TotalMilliseconds < MinSampleMilliseconds)
        {
            return _cached;
        }
        _lastSample = now;

        double? system = null;
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            var totalDelta = (kernel - _lastKernel) + (user - _lastUser);
            // A zero kernel baseline means no earlier snapshot, so the first call leaves system
            // null. Kernel time includes idle time, so busy time is the total minus idle.
            if (_lastKernel != 0 && totalDelta > 0)
            {
                system = Math.Clamp(100.0 * (totalDelta - (idle - _lastIdle)) / totalDelta, 0, 100);
            }
            _lastIdle = idle;
            _lastKernel = kernel;
            _lastUser = user;
        }

        // Logical processors across all groups, at least 1, so the divisor below is never zero.
        var cpus = Math.Max(1, ProcmanTopology.SystemGroupMasks().Sum(m => BitOperations.PopCount(m.Mask)));
        var seen = new HashSet<string>();
        var processes = new List<(ProcmanProcessIdentity Identity, double Percent)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var identity = ProcmanIdentity.TryIdentify(process.Id);
                    // Skips processes whose start time disagrees with the identity, such as a
                    // reused PID.
                    if (identity is null || process.StartTime.ToUniversalTime().Ticks != identity.StartTimeUtcTicks)
                    {
                        continue;
                    }
                    var cpu = process.TotalProcessorTime.Ticks;
                    var key = ProcmanChangeLog.ChangeKey(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, "cpu");
                    seen.Add(key);
                    if (_previous.TryGetValue(key, out var prior))
                    {
                        var seconds = Stopwatch.GetElapsedTime(prior.Timestamp, now).TotalSeconds;
                        if (seconds > 0 && cpu >= prior.Cpu)
                        {
                            // Example: 2 s of CPU over 1 s of wall time on 4 processors gives 2e7
                            // / (1e7 × 1 × 4) = 50%.
                            processes.Add((identity, Math.Clamp(100.0 * (cpu - prior.Cpu) / (TimeSpan.TicksPerSecond * seconds * cpus), 0, 100)));
                        }
                    }
                    _previous[key] = (cpu, now);
                }
                catch
                {
                    // Process can vanish; sampling continues.
                }
            }
        }
        // Drops baselines for processes that exited or failed during this pass.
        foreach (var key in _previous.Keys.Where(k => !seen.Contains(k)).ToArray()) _previous.Remove(key);
        return _cached = new ProcmanCpuSample(system, processes);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
}
