/*
 * Wraps a memory reader with a 2-second cache keyed on game state. An unforced call reuses Current
 * when the game state matches and the last read is under 2 s old. Otherwise it reads, turns a
 * thrown exception into a failed result carrying its message, and evaluates the result.
 */
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>共享一份内存快照；2s 内且游戏状态未变时复用上次结果，读取失败也生成待核对结果。</summary>
internal sealed class DashboardMemorySampler
{
    private readonly Func<PhysicalMemoryReadResult> _read;
    internal DashboardMemoryReading? Current { get; private set; }
    private readonly TimeProvider _time;
    private long? _lastRead;
    private bool? _lastGame;
    public DashboardMemorySampler(Func<PhysicalMemoryReadResult> read, TimeProvider? time = null)
    { _read = read; _time = time ?? TimeProvider.System; }
    internal DashboardMemoryReading Refresh(bool? gameRunning, bool force = false)
    {
        long now = _time.GetTimestamp();
        if (!force && Current is not null && _lastGame == gameRunning && _lastRead is { } last
            && _time.GetElapsedTime(last, now) < TimeSpan.FromSeconds(2)) { return Current; }
        PhysicalMemoryReadResult result;
        try { result = _read(); }
        catch (Exception ex) { result = new(null, ex.Message); }
        // The timestamp is stored even when the read failed, so a failed result is reused for 2 s
        // like any other.
        _lastRead = now;
        _lastGame = gameRunning;
        return Current = DashboardMemoryHealth.Evaluate(result, gameRunning);
    }
}
