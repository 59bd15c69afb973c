/*
 * Compares how punctually a thread wakes under a reference timer setting and under candidate
 * values, and returns a verdict with a message in Chinese. Run first measures the reference three
 * times to confirm it is steady. It then screens a fixed grid plus two neighbours of the best
 * screened value, keeps the two best, and retests each against the reference in ABBA and BAAB
 * order. Every measurement goes through the caller's measure delegate via ReadRequired, which
 * drops blocks that are malformed or whose readings did not hold the requested value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// One measurement block: Before, After and ApiReading are setting readings in the units Ms
/// formats, and the sleep and lateness statistics are in milliseconds.
/// </summary>
internal sealed record WakeBlock(int Samples, uint Before, uint After, double SleepMedian, double SleepP95,
                                 double LateMedian, double LateP95, int Skipped, uint ApiReading = 0) {
    /// <summary>
    /// Fraction of attempts that were skipped, e.g. 40 samples with 2 skipped gives 2/42 ≈ 0.048.
    /// </summary>
    public double MissRate => Skipped / (Samples + (double)Skipped);

    /// <summary>
    /// Rejects a block unless it holds exactly the requested count, every statistic is finite, P95
    /// is not below its median, and the sleep median is positive.
    /// </summary>
    internal bool Valid(int n) => Samples == n && Skipped >= 0 && Before > 0 && After > 0 &&
        double.IsFinite(SleepMedian) && SleepMedian > 0 && double.IsFinite(SleepP95) && SleepP95 >= SleepMedian &&
        double.IsFinite(LateMedian) && LateMedian >= 0 && double.IsFinite(LateP95) && LateP95 >= LateMedian;

    /// <summary>
    /// Before and After must stay within 50 of each other; with a target, ApiReading must also be
    /// nonzero and both readings within 50 of the target, while a null target needs only the first
    /// check.
    /// </summary>
    internal bool Tracks(uint? target) => Math.Abs((long)Before - After) <= 50 && (target is not { } value ||
        ApiReading > 0 && Math.Abs((long)value - Before) <= 50 && Math.Abs((long)value - After) <= 50);
}

internal sealed record WakeReport(WakeVerdict Verdict, string Message, uint? Candidate = null);

internal static class WakeComparison {
    /// <summary>
    /// Ms shows 5000 as 0.5000 ms and 10000 as 1.0000 ms.
    /// </summary>
    private static readonly uint[] Grid = [5000, 5100, 5300, 5600, 6000, 6300, 7500, 10000];
    /// <summary>
    /// MinimumGain is the smallest lateness gap in ms that can count as a win; MaxNoise caps the
    /// spread of reference P95 lateness.
    /// </summary>
    private const double MinimumGain = 0.05, MaxNoise = 0.35;

    /// <summary>
    /// Because the smaller gap is compared, both the before and after readings must differ by more
    /// than 50.
    /// </summary>
    internal static bool Distinguishable(WakeBlock a, WakeBlock b) =>
        Math.Min(Math.Abs((long)a.Before - b.Before), Math.Abs((long)a.After - b.After)) > 50;

    internal static WakeReport Run(uint? reference, string referenceName, bool quick,
                                   Func<uint?, int, WakeBlock> measure, CancellationToken token,
                                   Action<string, object?>? log = null) {
        List<WakeBlock> baseline = [];
        // Runs at most twice: 40-sample blocks first, then 96-sample blocks only when the first
        // round was too noisy and quick is off.
        for (var confirm = 0; ; confirm++) {
            List<WakeBlock> block = [];
            for (var i = 0; i < 3; i++) {
                var row = ReadRequired(reference, confirm == 0 ? 40 : 96, confirm == 0 ? "baseline" : "baseline-confirm");
                if (row is null) return Report(WakeVerdict.Inconclusive, "这次没测准：未取得有效的对照读数，还没有比较其他设置");
                block.Add(row);
            }
            // Checked over the previous and new rounds together, so the reference must hold one
            // reading through both.
            if (ReferenceDrift([.. baseline, .. block])) return Report(WakeVerdict.Inconclusive, "对照设置的实际精度发生变化，还没有比较其他设置");
            baseline = block;
            // Spread of P95 lateness across the three blocks, e.g. 1.10, 1.30 and 1.50 give 0.40,
            // which exceeds MaxNoise.
            var noise = Range(block.Select(x => x.LateP95));
            if (noise <= MaxNoise) break;
            if (quick || confirm > 0) return Report(WakeVerdict.SameOrInconclusive, $"{(quick ? "初筛时" : "延长采样后")}，现有设置的晚醒时间仍相差 {noise:0.000} ms（上限 {MaxNoise:0.00} ms）。尚未比较其他设置，先不用改");
        }
        var ruler = new List<(uint Target, WakeBlock Row)>();
        foreach (var target in Grid.Where(t => t != reference)) {
            var row = ReadRequired(target, 40, "screen");
            // A candidate whose readings match any baseline block is dropped, since it would be
            // the same effective setting as the reference.
            if (row is not null && baseline.All(a => Distinguishable(a, row))) ruler.Add((target, row));
        }
        if (ruler.Count == 0) return Report(WakeVerdict.Inconclusive, "这次无法判断：测不出其他设置与现有设置的差别，先不用改");
        // Fewer skipped samples ranks first, then lower P95 lateness, then lower median lateness.
        var best = ruler.OrderBy(x => x.Row.MissRate).ThenBy(x => x.Row.LateP95).ThenBy(x => x.Row.LateMedian).First();
        // Neighbours 100 units either side of the best; kept only inside 5000–10000 and when not
        // already measured.
        int[] offsets = [(int)best.Target - 100, (int)best.Target + 100];
        foreach (var offset in offsets.Where(o => o is >= 5000 and <= 10000 && (uint)o != reference && !Grid.Contains((uint)o))) {
            var row = ReadRequired((uint)offset, 40, "refine");
            if (row is not null && baseline.All(a => Distinguishable(a, row))) ruler.Add(((uint)offset, row));
        }
        var shortlist = ruler.OrderBy(x => x.Row.MissRate).ThenBy(x => x.Row.LateP95).ThenBy(x => x.Row.LateMedian).Take(2).ToArray();
        if (quick) return Report(WakeVerdict.Shortlist, "值得复测的值：" + string.Join("、", shortlist.Select(x => Ms(x.Target))) + "；这只是初筛，想知道是否更准时，请运行完整比较");
        List<(uint Value, double First, double SecondReference, double SecondCandidate)> proofs = [];
        var details = new List<string>();
        var uncertain = 0;
        foreach (var item in shortlist) {
            var winnerDeltas = new List<double>();
            var winnerRows = new List<WakeBlock>();
            var referenceRows = new List<WakeBlock>();
            var valid = true;
            var repeatable = true;
            // Each order measures the reference (A) and the candidate (B) twice each, and swapping
            // orders exposes effects that depend on order.
            foreach (var order in new[] { "ABBA", "BAAB" }) {
                var win = new List<WakeBlock>();
                var ctrl = new List<WakeBlock>();
                foreach (var ch in order) {
                    var row = ReadRequired(ch == 'A' ? reference : item.Target, 96, $"final/{item.Target}/{order}/{ch}");
                    if (row is null) { valid = false; break; }
                    (ch == 'A' ? ctrl : win).Add(row);
                }
                if (!valid) break;
                winnerRows.AddRange(win);
                referenceRows.AddRange(ctrl);
                // Worst-case gap: the best reference P95 minus the worst candidate P95, positive
                // only if the candidate led even in its weakest block.
                winnerDeltas.Add(ctrl.Min(x => x.LateP95) - win.Max(x => x.LateP95));
                // The candidate's worst median lateness and sleep may exceed the reference's best
                // by at most MinimumGain, and its miss rate may not exceed it at all.
                repeatable = repeatable
                    && win.Max(x => x.LateMedian) <= ctrl.Min(x => x.LateMedian) + MinimumGain
                    && win.Max(x => x.MissRate) <= ctrl.Min(x => x.MissRate)
                    && win.Max(x => x.SleepMedian) <= ctrl.Min(x => x.SleepMedian) + MinimumGain;
            }
            if (!valid) { ProofUncertain(item.Target, "未取得有效读数"); continue; }
            if (ReferenceDrift([.. baseline, .. referenceRows]) ||
                !referenceRows.All(a => winnerRows.All(b => Distinguishable(a, b)))) {
                ProofUncertain(item.Target, "实际计时精度变化，或与对照无法区分"); continue;
            }
            // The threshold is max(MinimumGain, noise): with noise 0.2 and deltas 0.30 and 0.25,
            // the minimum of 0.25 exceeds 0.2 and yields a proof; deltas of -0.3 and 0.3 count as
            // contradictory.
            var noise = Math.Max(Range(baseline.Select(x => x.LateP95)), Range(referenceRows.Select(x => x.LateP95)));
            if (noise > MaxNoise) ProofUncertain(item.Target, $"对照的晚醒时间相差 {noise:0.000} ms（上限 {MaxNoise:0.00} ms）");
            else if (winnerDeltas.Min() < -Math.Max(MinimumGain, noise) && winnerDeltas.Max() > Math.Max(MinimumGain, noise))
                ProofUncertain(item.Target, "交换测试顺序后结果相反");
            else if (repeatable && winnerDeltas.Min() > Math.Max(MinimumGain, noise)) proofs.Add((item.Target, winnerDeltas.Min(), referenceRows.Average(x => x.LateP95), winnerRows.Average(x => x.LateP95)));
            else details.Add($"{Ms(item.Target)}：复测未见稳定优势");
        }
        // Same only when no candidate was uncertain; the cannot-judge wording appears when every
        // shortlisted candidate was uncertain.
        if (proofs.Count == 0) return Report(uncertain > 0 ? WakeVerdict.SameOrInconclusive : WakeVerdict.Same, (uncertain == shortlist.Length ? "暂时无法判断，先不用改设置" : "建议保留现有设置：本轮没有证据支持换值") + "。复测结果：\n" + string.Join("\n", details));
        // The largest worst-case gain wins, and ties go to the larger value.
        var winner = proofs.OrderByDescending(x => x.First).ThenByDescending(x => x.Value).First();
        return Report(WakeVerdict.Recommend,
            $"{Ms(winner.Value)} 值得试用：交换测试顺序后，程序仍能更准时地醒来。这不代表游戏帧数会提高。晚醒时间（P95 均值） {winner.SecondReference:0.000} → {winner.SecondCandidate:0.000} ms",
            winner.Value);

        // Spread across every before and after reading; each caller passes at least three rows.
        bool ReferenceDrift(IEnumerable<WakeBlock> rows) =>
            rows.Max(x => Math.Max(x.Before, x.After)) - rows.Min(x => Math.Min(x.Before, x.After)) > 50;

        // The raw row is logged before filtering, so rejected blocks still appear in the log.
        WakeBlock? ReadRequired(uint? target, int count, string phase) {
            token.ThrowIfCancellationRequested();
            var row = measure(target, count);
            token.ThrowIfCancellationRequested();
            log?.Invoke("comparison-block", new { phase, target, count, row });
            return row is not null && row.Valid(count) && row.Tracks(target) ? row : null;
        }

        // Each message ends with the trimmed reference name and a note that the saved value is
        // unchanged.
        WakeReport Report(WakeVerdict verdict, string text, uint? value = null) =>
            new(verdict, text + "。\n对照设置：" + referenceName.Trim() + "（144 Hz 唤醒测试）。未更改保存值。", value);

        void ProofUncertain(uint target, string reason) {
            uncertain++;
            details.Add($"{Ms(target)}：{reason}，无法判断");
        }
    }

    private static double Range(IEnumerable<double> values) => values.Max() - values.Min();
    /// <summary>
    /// Divides by 10000, so 5300 prints as 0.5300 ms.
    /// </summary>
    private static string Ms(uint v) => $"{v / 10_000.0:0.0000} ms";
}
