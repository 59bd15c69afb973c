/*
 * Turns raw DISM or SFC console output into throttled status lines. Observe extracts the last
 * percentage from each chunk and reports only when it changes, at most once per second. Status
 * formats the current state on demand. Both share the percentage and timestamps under one lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed class RuntimeSystemRepairProgress
{
    private readonly RuntimeSystemRepairStep _step;
    private readonly IProgress<string>? _progress;
    private readonly object _gate=new();
    private readonly Stopwatch _clock=Stopwatch.StartNew();
    private readonly Func<TimeSpan>? _elapsed;
    /// <summary>
    /// _lastReport starts a day in the past so the first change is reported immediately.
    /// </summary>
    private double? _percent; private TimeSpan _lastChanged; private TimeSpan _lastReport=TimeSpan.FromDays(-1);

    public RuntimeSystemRepairProgress(RuntimeSystemRepairStep step,IProgress<string>? progress,Func<TimeSpan>? elapsedForTests=null)
    { _step=step; _progress=progress; _elapsed=elapsedForTests; }
    private TimeSpan Elapsed => _elapsed?.Invoke() ?? _clock.Elapsed;
    private string Stage => _step switch { RuntimeSystemRepairStep.Dism=>"强力修复 1/3：DISM 系统组件修复", _=>"强力修复 2/3：SFC 系统文件修复" };
    internal static double? ParsePercent(string output)
    {
        // The last match wins: "10.5% … 20,3%" yields 20.3. The lookbehind rejects part of a
        // longer number, so "1234%" yields nothing, and values over 100 are dropped.
        var matches=Regex.Matches(output.Replace("\0",""),@"(?<![\d.,-])(?<percent>\d{1,3}(?:[.,]\d+)?)\s*[%％]");
        if(matches.Count==0) return null; var value=matches[^1].Groups["percent"].Value.Replace(',','.');
        return double.TryParse(value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var percent) && percent is>=0 and<=100 ? percent : null;
    }
    internal void Observe(string output)
    {
        var percent=ParsePercent(output); if(percent is null) return;
        string? report=null;
        lock(_gate)
        {
            // A repeated value returns early and leaves _lastChanged alone, so the stall timer
            // keeps running.
            if(_percent==percent) return; _percent=percent; var now=Elapsed; _lastChanged=now;
            if(now-_lastReport>=TimeSpan.FromSeconds(1)) { _lastReport=now; report=FormatLocked(now); }
        }
        // The report is sent outside the lock, so the callback never runs while the lock is held.
        if(report is not null) _progress?.Report(report);
    }
    internal string Status() { lock(_gate) return FormatLocked(Elapsed); }
    private string FormatLocked(TimeSpan now)
    {
        var value=Stage+(_percent is double real ? " · 工具报告 "+real.ToString("0.#",CultureInfo.InvariantCulture)+"%" : " · 等待工具报告进度");
        value+=$" · 已用时 {(int)now.TotalMinutes:00}:{now.Seconds:00}";
        // The stall note appears only after a percentage has been seen and has stayed the same for
        // at least 15 seconds; 75 seconds prints as 01:15.
        if(_percent is not null && now-_lastChanged is {TotalSeconds:>=15} unchanged) value+=$" · {(int)unchanged.TotalMinutes:00}:{unchanged.Seconds:00} 未收到新的百分比";
        return value+"。系统工具可能耗时数十分钟，百分比停留不等于卡死；正在等待进程结束。停止等待后工具可能继续运行，其结束前不能重试。";
    }
}
