using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// 精度覆盖 / 锁定失效历史：控制器每次回读都调用 Observe。回读高于请求 0.05 ms 以上时记下一条提醒，
/// 回到请求值后补记恢复时间。只保留最近 32 条，保存在 pendulum-history.json。
/// </summary>
internal sealed class PendulumClockHistory
{
    private const int MaxNotices = 32;
    private readonly object _gate = new();
    private readonly string _path;
    private List<PendulumClockNotice> _notices = [];

    internal PendulumClockHistory(string? path = null)
    {
        _path = path ?? Path.Combine(AppDataPaths.Root, "pendulum-history.json");
        // A missing file leaves the list empty. An unreadable one also leaves it empty and reports
        // through Error, so construction never throws.
        try { if (File.Exists(_path)) _notices = JsonSerializer.Deserialize<List<PendulumClockNotice>>(File.ReadAllText(_path)) ?? []; }
        catch (Exception ex) { Error = "钟摆历史提醒无法读取：" + ex.Message; }
    }

    internal string Error { get; private set; } = "";

    /// <summary>Newest first.</summary>
    internal List<PendulumClockNotice> Snapshot { get { lock (_gate) return [.. _notices]; } }

    internal void Observe(uint requested100ns, uint observed100ns)
    {
        // Zero on either side means there is no request or no reading, so it can neither open nor
        // close a notice.
        if (requested100ns == 0 || observed100ns == 0) return;
        lock (_gate)
        {
            // At most one notice is ever open, because a new notice is only inserted when none is
            // open.
            var open = _notices.FirstOrDefault(n => n.RecoveredUtc is null);
            var lost = observed100ns > requested100ns + OptimalClockController.ResolutionTolerance100ns;
            if (lost && open is null)
                _notices.Insert(0, new PendulumClockNotice
                {
                    FirstSeenUtc = DateTimeOffset.UtcNow, Requested100ns = requested100ns, Observed100ns = observed100ns,
                    Message = "系统当前精度高于持有目标，可能被其他程序或系统策略覆盖，或持有已失效。",
                });
            else if (!lost && open is not null)
                _notices[_notices.IndexOf(open)] = open with { RecoveredUtc = DateTimeOffset.UtcNow };
            else return;
            // New notices go to index 0, so cutting from index 32 drops the oldest.
            if (_notices.Count > MaxNotices) _notices.RemoveRange(MaxNotices, _notices.Count - MaxNotices);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_notices));
                Error = "";
            }
            catch (Exception ex) { Error = "钟摆历史提醒保存失败：" + ex.Message; }
        }
    }
}
