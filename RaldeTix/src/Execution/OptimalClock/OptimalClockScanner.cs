/*
 * Searches for a timer resolution, in 100 ns units, that gives short and steady waits. It drives
 * the injected measurement API over ranges of resolutions and ranks the per-resolution summaries.
 * Both strategies first probe a 1 ms request to choose global or per-process measurement, then
 * call MeasureCandidate repeatedly, optionally while a CPU load object runs. The lowest-latency
 * path narrows coarse-to-fine around the lowest median and picks a lock value that passes fixed
 * gates. The stable path picks a two-tick resolution under load, derives a margin, then climbs a
 * ladder tested under idle, standard and heavy load with loosening limits; non-cancellation
 * exceptions become failed results.
 */
using System.Diagnostics;
using System.Globalization;

namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// 最佳钟摆区间扫描器：算法 1（粗扫 → 收窄 → 复测锁定）与算法 2（空闲/标准/重载三条件验证）。
/// 依赖 <see cref="IOptimalClockMeasurementApi"/> 完成量化测量，自身只负责扫描策略与结果整理。
/// </summary>
internal sealed class OptimalClockScanner
{
    /// <summary>
    /// Measurement backend through which every mode probe, sample and load start goes; it is
    /// assigned only in the constructor.
    /// </summary>
    private IOptimalClockMeasurementApi _api;

    /// <summary>
    /// Optional sink for named diagnostic events; it may be null and is passed unchanged to
    /// PendulumDiagnosticLog.Emit.
    /// </summary>
    private Action<string, object?>? _diagnostics;

    /// <summary>语义判定门限：全局探测 median 不超过该值（ms）即判定为全局语义。</summary>
    internal const double ReachableThresholdMs = 5;

    /// <summary>锁定候选的分辨率下限（5100 × 100ns = 0.51 ms）。</summary>
    internal const uint CriticalFloor100ns = 5100;

    internal const double TwoTickCeilingMs = 1.2;
    /// <summary>悬崖裕量 = clamp(复测极差中位 + Floor, Floor, Cap)。</summary>
    internal const double StableMarginFloorMs = 0.03;
    /// <summary>
    /// With the lock-floor formula ceil(5000 + 5000 × margin), the floor of 0.03 gives about 5150
    /// and this cap of 0.1 gives at most 5500, which equals the fixed upper end used by ScanStable,
    /// so its ladder keeps at least one entry.
    /// </summary>
    internal const double StableMarginCapMs = 0.1;
    /// <summary>「2 tick」带上限（以 tick 计）。</summary>
    internal const double TwoTickTicksCeiling = 2.5;

    /// <summary>算法2 逐级放宽的判据。</summary>
    private static readonly StableLimits[] StableLimitSteps =
    {
        new StableLimits(2.2, 1, 50, 0.35),
        new StableLimits(2.35, 0.67, 55, 0.5),
        new StableLimits(2.5, 0.67, 60, 0.6)
    };

    /// <summary>
    /// Only stores the backend and the diagnostics sink; no measurement runs until Scan is called.
    /// </summary>
    public OptimalClockScanner(IOptimalClockMeasurementApi api, Action<string, object?>? diagnostics = null)
    {
        _api = api;
        _diagnostics = diagnostics;
    }

    /// <summary>执行一轮完整扫描；遇到问题返回 <see cref="OptimalClockScanResult.Failed"/>，绝不半成品。</summary>
    internal OptimalClockScanResult Scan(
        OptimalClockScanOptions options,
        CancellationToken token = default) => Scan(options, OptimalClockScanKind.LowestLatency, token);

    /// <summary>按扫描种类执行：<see cref="OptimalClockScanKind.LowestLatency"/>（算法1）或 <see cref="OptimalClockScanKind.StableLatency"/>（算法2）。</summary>
    internal OptimalClockScanResult Scan(
        OptimalClockScanOptions options,
        OptimalClockScanKind kind,
        CancellationToken token = default)
    {
        // Emitted before dispatch so the log holds the requested kind and options even when the
        // scan then fails.
        PendulumDiagnosticLog.Emit(_diagnostics, "scan-start", new { kind = kind.ToString(), options });
        // Any kind other than StableLatency runs algorithm 1.
        OptimalClockScanResult result = kind == OptimalClockScanKind.StableLatency
            ? ScanStable(options, token)
            : ScanLowestLatency(options, token);
        // Logs a flattened copy of the result; the candidate list is reduced to its count to keep
        // the entry small.
        PendulumDiagnosticLog.Emit(_diagnostics, "scan-result", new
        {
            success = result.Success,
            message = result.Message,
            mode = result.Mode,
            scanKind = result.ScanKind,
            requestlessBaselineMs = result.RequestlessBaselineMs,
            bestLock = result.BestLock,
            bestTypical = result.BestTypical,
            bestStable = result.BestStable,
            probes = result.Probes,
            elapsedSeconds = result.ElapsedSeconds,
            loadThreads = result.LoadThreads,
            safetyMarginMs = result.SafetyMarginMs,
            stableConditions = result.StableConditions,
            candidates = result.Candidates.Count
        });
        return result;
    }

    /// <summary>
    /// Algorithm 1. It reads a baseline and detects the mode, optionally starts a load, and scans
    /// three passes with steps of 100, 10 and 1 around the row with the lowest median. It can then
    /// re-measure a shortlist in depth before choosing the lock row.
    /// </summary>
    private OptimalClockScanResult ScanLowestLatency(
        OptimalClockScanOptions options,
        CancellationToken token)
    {
        // The timer covers the whole scan, including mode detection; the elapsed time is reported
        // rounded to 0.1 s.
        var stopwatch = Stopwatch.StartNew();
        int probes = 0;
        try
        {
            // Baseline from 21 samples; it is stored in the result and passed to DetectMode only
            // for logging, not used in the mode decision.
            double? baseline = _api.MeasureRequestlessMs(21);
            // Unknown means both the global and the per-process probe failed.
            OptimalClockMode mode = DetectMode(baseline, ref probes, token);
            if (mode == OptimalClockMode.Unknown)
            {
                return OptimalClockScanResult.Failed("无法判定系统计时器语义（无请求进程基线不可读），未扫描");
            }

            // 请求 N 个负载线程时必须在该负载下测量；N=0：空闲测量。
            IOptimalClockLoad? load = options.LoadThreads > 0 ? _api.StartLoad(options.LoadThreads) : null;
            // The finally block disposes the load on every exit, including early failures and
            // exceptions.
            try
            {
                // A requested load that could not start fails the scan instead of measuring idle.
                if (options.LoadThreads > 0 && load is null)
                {
                    return OptimalClockScanResult.Failed("无法启动所需 CPU 负载，未退回空闲扫描");
                }

                // Collects every valid row from all passes; because the later ranges overlap
                // earlier ones, one resolution can appear several times.
                var candidates = new List<OptimalClockCandidate>();

                // 粗扫：[From100ns, To100ns]，步长 100。
                IEnumerable<uint> coarseRange = StepList(options.From100ns, options.To100ns, 100);
                // Coarse pass at step 100; for example 5000..5600 measures 5000, 5100, …, 5600.
                // Rows go both into the returned list and into candidates.
                List<OptimalClockCandidate> coarse = MeasureRange(coarseRange, options, mode, candidates, ref probes, token, load);
                // Null only when the coarse pass produced no valid row at all.
                OptimalClockCandidate? coarseBest = PickTypical(coarse) ?? PickTypical(candidates);
                if (coarseBest is null)
                {
                    return OptimalClockScanResult.Failed("粗扫未得到有效候选，未继续");
                }

                // 收窄：粗扫最佳档 ±100，步长 10；再在最佳档 ±10，步长 1。
                uint coarseResolution = coarseBest.Resolution100ns;
                // Guards uint underflow: below 100 the lower end stays at the best value itself.
                // For example, a best of 5300 gives 5200..5400 at step 10.
                uint mediumFrom = coarseResolution >= 100 ? coarseResolution - 100 : coarseResolution;
                uint mediumTo = coarseResolution + 100;
                MeasureRange(StepList(mediumFrom, mediumTo, 10), options, mode, candidates, ref probes, token, load);

                // Ranks over every row so far, so a coarse row can still beat the medium ones.
                OptimalClockCandidate? mediumBest = PickTypical(candidates) ?? coarseBest;
                // Same underflow guard at ±10; for example, 5230 gives 5220..5240 at step 1.
                uint fineFrom = mediumBest.Resolution100ns >= 10 ? mediumBest.Resolution100ns - 10 : mediumBest.Resolution100ns;
                MeasureRange(StepList(fineFrom, mediumBest.Resolution100ns + 10, 1), options, mode, candidates, ref probes, token, load);

                // 最终化：典型 / 稳定 / 安全锁定；对 top 若干候选做更深的复测。
                OptimalClockCandidate? typicalBest = PickTypical(candidates);
                // The stable pick ranks by run-to-run spread first, then slow-sample share, then
                // median.
                OptimalClockCandidate? stableBest = PickStable(candidates);
                OptimalClockCandidate? lockBest = null;
                var verified = new List<OptimalClockCandidate>();
                // Deep verification only runs when it is enabled and at least one candidate
                // exists.
                if (options.Verify && typicalBest is not null && stableBest is not null)
                {
                    // Up to nine resolutions: the top three by median, the top three by spread,
                    // and the top three by spread among lock-eligible rows. They are deduplicated
                    // by resolution, because candidates may hold several rows for one resolution.
                    var shortlist = TopTypical(candidates, 3)
                        .Concat(TopStable(candidates, 3))
                        .Concat(TopStable(candidates.Where(IsLockEligible), 3))
                        .Select(c => c.Resolution100ns)
                        .Distinct()
                        .ToList();
                    // The record copy keeps the original options unchanged and swaps in the
                    // verification sample and repeat counts.
                    var deep = options with { Samples = options.VerifySamples, Repeats = options.VerifyRepeats };
                    var deepRows = new List<OptimalClockCandidate>();
                    foreach (uint resolution in shortlist)
                    {
                        token.ThrowIfCancellationRequested();
                        // An invalid sample just drops that resolution, while a load that dies
                        // throws and ends the scan as failed.
                        OptimalClockCandidate? row = MeasureCandidate(resolution, deep, mode, ref probes, load);
                        if (row is not null)
                        {
                            deepRows.Add(row);
                        }
                    }

                    // If no deep row was valid, the earlier picks stay in place and verified
                    // remains empty.
                    if (deepRows.Count > 0)
                    {
                        verified.AddRange(deepRows);
                        typicalBest = PickTypical(deepRows) ?? typicalBest;
                        stableBest = PickStable(deepRows) ?? stableBest;
                    }
                }

                // 锁定另有安全门槛（median ≤1.3 ms、慢样本 ≤50%、极差 ≤0.15 ms）：不满足时宁可失败也别保存坏值。
                lockBest = PickLock(options.Verify ? verified : candidates);
                if (lockBest is null)
                {
                    return OptimalClockScanResult.Failed(
                        "未得到满足 0.5100ms 下限及稳定性要求的" + (options.Verify ? "复测" : "测量") + "，未保存锁定值");
                }

                // Guard before typicalBest is dereferenced in the success message.
                if (typicalBest is null)
                {
                    return OptimalClockScanResult.Failed("扫描未得到有效候选");
                }

                // Stopped before building the result so ElapsedSeconds excludes nothing but object
                // construction.
                stopwatch.Stop();
                // Candidates are sorted by resolution for display, and LoadThreads reports the
                // load actually started, or 0 when idle.
                return new OptimalClockScanResult
                {
                    Success = true,
                    Mode = mode,
                    RequestlessBaselineMs = baseline,
                    Candidates = candidates.OrderBy(c => c.Resolution100ns).ToList(),
                    BestTypical = typicalBest,
                    BestStable = stableBest,
                    BestLock = lockBest,
                    Verified = verified,
                    Probes = probes,
                    LoadThreads = load?.Threads ?? 0,
                    ScanKind = OptimalClockScanKind.LowestLatency,
                    ElapsedSeconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 1),
                    Message = mode == OptimalClockMode.Global
                        ? $"已找到全局钟摆计划（{LoadText(load)}）：锁定 {lockBest?.Milliseconds:0.0000} ms（等待 {lockBest?.Median:0.###} ms，慢样本 {lockBest?.Over130Pct:0.#}%）；典型 {typicalBest.Milliseconds:0.0000} ms，更稳 {stableBest?.Milliseconds:0.0000} ms"
                        : $"已找到本进程钟摆计划：锁定 {lockBest?.Milliseconds:0.0000} ms（按进程语义，不影响其他进程）"
                };
            }
            finally
            {
                // Stops the CPU load, if one was started, before the result is returned.
                load?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it, instead of receiving a failed result.
            throw;
        }
        catch (Exception error)
        {
            // Any other error, including the InvalidOperationException raised when the load dies
            // mid-measurement, becomes a failed result carrying its message.
            return OptimalClockScanResult.Failed($"扫描失败：{error.Message}");
        }
    }

    /// <summary>判据「2 tick」：median ≤ 2.5 × 分辨率。</summary>
    internal static bool IsTwoTickBand(OptimalClockCandidate row)
        => row.Resolution100ns > 0
            && double.IsFinite(row.Median) && row.Median > 0
            && row.Median <= TwoTickTicksCeiling * (row.Resolution100ns / 10000.0);

    /// <summary>算法2（更激进扫描）：标准负载下找 2 tick 档，再在空闲/标准/重载三条件下逐级放宽判据验证锁定值。</summary>
    internal OptimalClockScanResult ScanStable(
        OptimalClockScanOptions options,
        CancellationToken token)
    {
        // Algorithm 2. It always measures under load, works up to a fixed 5500 (0.55 ms) ceiling,
        // and locks only a value that every load condition passes.
        var stopwatch = Stopwatch.StartNew();
        int probes = 0;
        try
        {
            // Same baseline read and mode detection as algorithm 1.
            double? baseline = _api.MeasureRequestlessMs(21);
            OptimalClockMode mode = DetectMode(baseline, ref probes, token);
            if (mode == OptimalClockMode.Unknown)
            {
                return OptimalClockScanResult.Failed("无法判定系统计时器语义（无请求进程基线不可读），未扫描");
            }

            // Load is not optional here: a zero or negative thread count falls back to the
            // default.
            int loadThreads = options.LoadThreads > 0 ? options.LoadThreads : OptimalClockScanOptions.DefaultLoadThreads;
            // Heavy load is max(2N, N + 2) threads, capped at the processor count. For example, N
            // = 4 on 16 cores gives 8 and N = 1 gives 3, while N = 4 on 4 cores gives 4, the same
            // as standard.
            int heavyThreads = Math.Min(Environment.ProcessorCount, Math.Max(loadThreads * 2, loadThreads + 2));
            // Fixed upper end for passes A and B and for the ladder; options.To100ns is not used
            // by this algorithm.
            uint coarseTo = 5500;
            var rows = new List<OptimalClockCandidate>();
            // Assigned inside the using block; every path through that block either assigns it or
            // returns.
            double medianMargin;

            // 粗扫与悬崖裕量都在标准负载下测量；负载无法启动则拒绝出空闲结果。
            using (IOptimalClockLoad? runLoad = _api.StartLoad(loadThreads))
            {
                // The using statement still disposes the load on this return.
                if (runLoad is null)
                {
                    return OptimalClockScanResult.Failed("无法启动标准 CPU 负载，未退回空闲扫描（空闲测出的临界值在游戏时会翻倍）");
                }

                // Pass A：[From100ns, coarseTo]，步长 10，单轮采样。
                OptimalClockScanOptions probeOptions = options with { Repeats = 1 };
                var passA = new List<OptimalClockCandidate>();
                // Step-10 sweep with one repeat each, so each row has a spread of 0. StepList
                // swaps the ends if From100ns is above 5500.
                foreach (uint resolution in StepList(options.From100ns, coarseTo, 10))
                {
                    token.ThrowIfCancellationRequested();
                    OptimalClockCandidate? row = MeasureCandidate(resolution, probeOptions, mode, ref probes, runLoad);
                    // rows gathers every row from passes A to C for the result's candidate list.
                    if (row is not null) { passA.Add(row); rows.Add(row); }
                }

                // Two-tick band: median ≤ 2.5 periods. For example, 5200 has a period of 0.52 ms
                // and a ceiling of 1.3 ms.
                var passABands = passA.Where(IsTwoTickBand).ToList();
                if (passABands.Count == 0)
                {
                    return OptimalClockScanResult.Failed("标准负载下没有任何候选处于 2 tick，未保存（系统时钟可能已被其他进程拉细）");
                }

                // Pass B：最粗 2 tick 档附近 ±25，步长 5 精细复测。
                OptimalClockCandidate passACoarsest = passABands.OrderBy(r => r.Resolution100ns).First();
                // The window is ±25 around the lowest in-band resolution value, with the upper end
                // capped at 5500. For example, 5230 gives 5205..5255 at step 5; below 25, the
                // window falls back to From100ns.
                uint refineFrom = passACoarsest.Resolution100ns >= 25 ? passACoarsest.Resolution100ns - 25 : options.From100ns;
                // At least two repeats, so that Spread, the range of run medians, can be nonzero.
                OptimalClockScanOptions deep = options with { Repeats = Math.Max(2, options.Repeats) };
                var refineRows = new List<OptimalClockCandidate>();
                foreach (uint resolution in StepList(refineFrom, Math.Min(passACoarsest.Resolution100ns + 25, coarseTo), 5))
                {
                    token.ThrowIfCancellationRequested();
                    OptimalClockCandidate? row = MeasureCandidate(resolution, deep, mode, ref probes, runLoad);
                    if (row is not null) { refineRows.Add(row); rows.Add(row); }
                }

                // Prefers the lowest in-band resolution at or above 5100 from pass B, then the
                // same from pass A. Failing both, it takes the lowest in-band pass-A row even if
                // it is below the floor.
                OptimalClockCandidate chosen = refineRows
                    .Where(r => IsTwoTickBand(r) && r.Resolution100ns >= CriticalFloor100ns)
                    .OrderBy(r => r.Resolution100ns)
                    .FirstOrDefault()
                    ?? passABands.Where(r => r.Resolution100ns >= CriticalFloor100ns).OrderBy(r => r.Resolution100ns).FirstOrDefault()
                    ?? passACoarsest;

                // Pass C：悬崖裕量 —— 对选中档再复测两次，取三次极差的中位。
                var marginSamples = new List<double> { chosen.Spread };
                // Two more measurements, giving three spreads in total with the first one.
                for (int retry = 0; retry < 2; retry++)
                {
                    token.ThrowIfCancellationRequested();
                    OptimalClockCandidate? row = MeasureCandidate(chosen.Resolution100ns, deep, mode, ref probes, runLoad);
                    // Any invalid re-measurement aborts the scan instead of deriving a margin from
                    // fewer than three values.
                    if (row is null) return OptimalClockScanResult.Failed("悬崖裕量复测不完整，未保存");
                    rows.Add(row);
                    marginSamples.Add(row.Spread);
                }

                // Middle of three sorted values: spreads 0.02, 0.05 and 0.01 sort to 0.01, 0.02,
                // 0.05 and give 0.02.
                medianMargin = marginSamples.OrderBy(value => value).ElementAt(marginSamples.Count / 2);
            }

            // Adds the floor and then clamps the result to 0.03..0.1 ms; for example, 0.02 gives
            // 0.05, while 0.09 gives 0.12, which is capped to 0.1.
            double margin = Math.Clamp(medianMargin + StableMarginFloorMs, StableMarginFloorMs, StableMarginCapMs);
            // Lock floor grows with the margin; a margin of 0.05 gives about 5250, and the
            // possible range is about 5150..5500.
            uint lockFloor = (uint)Math.Ceiling(5000.0 + 5000.0 * margin);
            // Keeps the floor at no less than the 0.51 ms lock minimum.
            if (lockFloor < CriticalFloor100ns) lockFloor = CriticalFloor100ns;

            // Pass D：从 lockFloor 往上以步长 10 找第一个三条件都通过的档，判据逐级放宽。
            List<uint> ladder = StepList(lockFloor, coarseTo, 10).ToList();
            (string Name, int Threads)[] conditions =
            {
                ("空闲", 0),
                ("标准负载", loadThreads),
                ("重载", heavyThreads)
            };
            // Holds per-resolution condition rows; only fully measured resolutions are stored, so
            // a partial attempt is measured again on its next request.
            var cache = new Dictionary<uint, List<OptimalClockConditionRow>>();

            // Measures one resolution under idle, standard and heavy load in that order, starting
            // and disposing a fresh load for each condition.
            List<OptimalClockConditionRow> MeasureConditions(uint resolution)
            {
                if (cache.TryGetValue(resolution, out List<OptimalClockConditionRow>? cached))
                {
                    return cached;
                }

                var measured = new List<OptimalClockConditionRow>();
                // Each condition gets at least 120 samples and 3 repeats, whatever the
                // verification options say.
                OptimalClockScanOptions conditionOptions = options with { Samples = Math.Max(120, options.VerifySamples), Repeats = Math.Max(3, options.VerifyRepeats) };
                foreach ((string name, int threads) in conditions)
                {
                    token.ThrowIfCancellationRequested();
                    using IOptimalClockLoad? conditionLoad = threads > 0 ? _api.StartLoad(threads) : null;
                    // If a load cannot start, the partial list is returned; PassesAllConditions
                    // then rejects it by count.
                    if (threads > 0 && conditionLoad is null)
                    {
                        return measured;
                    }

                    // Throws if the condition load dies mid-measurement; that exception escapes to
                    // the outer catch and fails the scan.
                    OptimalClockCandidate? row = MeasureCandidate(resolution, conditionOptions, mode, ref probes, conditionLoad);
                    if (row is null)
                    {
                        return measured;
                    }

                    measured.Add(new OptimalClockConditionRow
                    {
                        Name = name,
                        LoadThreads = threads,
                        Resolution100ns = resolution,
                        Median = row.Median,
                        Spread = row.Spread,
                        Over130Pct = row.Over130Pct,
                        Runs = row.Runs,
                        RunsInBand = row.RunsInBand
                    });
                }

                // Only a complete set of condition rows is cached.
                cache[resolution] = measured;
                return measured;
            }

            bool PassesAt(uint resolution, StableLimits limits)
                => PassesAllConditions(MeasureConditions(resolution), limits, conditions.Length);

            uint? locked = null;
            StableLimits usedLimits = StableLimitSteps[0];
            var lockRows = new List<OptimalClockConditionRow>();
            // Criteria run from strictest to loosest, and each step rescans the ladder from the
            // bottom. Cached resolutions are not measured again, so a looser step re-judges
            // existing rows without new probes.
            foreach (StableLimits limits in StableLimitSteps)
            {
                token.ThrowIfCancellationRequested();
                uint? first = null;
                foreach (uint resolution in ladder)
                {
                    token.ThrowIfCancellationRequested();
                    // Stops at the lowest ladder entry passing under the current limits.
                    if (PassesAt(resolution, limits))
                    {
                        first = resolution;
                        break;
                    }
                }

                if (first.HasValue)
                {
                    // Tries the point halfway below the step-10 hit; for example, a first pass at
                    // 5270 tries 5265, which is kept only if it is at or above lockFloor and also
                    // passes.
                    uint lower = first.Value >= 10 ? first.Value - 5 : 0;
                    uint pick = lower >= lockFloor && PassesAt(lower, limits) ? lower : first.Value;
                    locked = pick;
                    usedLimits = limits;
                    // Served from the cache, because the picked resolution has just passed all
                    // conditions.
                    lockRows = MeasureConditions(pick);
                    break;
                }
            }

            if (!locked.HasValue)
            {
                // The ladder is never empty, because StepList always yields its starting value and
                // lockFloor is at most 5500.
                uint coarsest = ladder[ladder.Count - 1];
                List<OptimalClockConditionRow> coarsestRows = MeasureConditions(coarsest);
                // Describes why the coarsest entry failed, using worst median, ticks,
                // cross-condition spread, fewest in-band runs and worst slow share. It is empty if
                // no condition produced a row.
                string detail = coarsestRows.Count <= 0
                    ? ""
                    : string.Create(
                        CultureInfo.InvariantCulture,
                        $"，最粗的 {coarsest / 10000.0:0.0000} ms 为 中位 {coarsestRows.Max(r => r.Median):0.###} ms（{coarsestRows.Max(r => r.Median) / (coarsest / 10000.0):0.##} tick）、跨条件极差 {CrossSpreadTicks(coarsestRows):0.##} tick、在档 {coarsestRows.Min(r => r.RunsInBand)}/{coarsestRows.Max(r => r.Runs)} 次、慢样本 {coarsestRows.Max(r => r.Over130Pct):0.#}%");
                return OptimalClockScanResult.Failed("算法2（更激进）没有候选能通过三条件验证（空闲/标准/重载），未保存" + detail);
            }

            // The lock row reports worst-case values across conditions. P95 reuses the worst
            // median because condition rows keep no P95, and Mean averages the condition medians.
            double worstMedian = lockRows.Max(r => r.Median);
            double worstSpread = lockRows.Max(r => r.Spread);
            double worstOver130 = lockRows.Max(r => r.Over130Pct);
            var lockRow = new OptimalClockCandidate
            {
                Resolution100ns = locked.Value,
                Median = Math.Round(worstMedian, 4),
                Mean = Math.Round(lockRows.Average(r => r.Median), 4),
                P95 = Math.Round(worstMedian, 4),
                Spread = Math.Round(worstSpread, 4),
                Over130Pct = Math.Round(worstOver130, 1),
                Runs = lockRows.Count,
                Samples = options.VerifySamples
            };

            // How far two ticks exceed 1 ms; for example, 5250 gives 0.525 × 2 − 1 = 0.05 ms.
            double safetyMarginMs = Math.Round(locked.Value / 10000.0 * 2 - 1, 4);
            // Ordered by thread count, so the text reads idle, standard, heavy.
            string stableConditions = string.Join(" / ", lockRows
                .OrderBy(r => r.LoadThreads)
                .Select(r => string.Create(CultureInfo.InvariantCulture, $"{r.Name} {r.Median:0.###}ms")));

            // Every fully measured resolution, summarised with the same worst-case rules as the
            // lock row.
            List<OptimalClockCandidate> verified = cache
                .Where(pair => pair.Value.Count == conditions.Length)
                .Select(pair => new OptimalClockCandidate
                {
                    Resolution100ns = pair.Key,
                    Median = Math.Round(pair.Value.Max(r => r.Median), 4),
                    Mean = Math.Round(pair.Value.Average(r => r.Median), 4),
                    P95 = Math.Round(pair.Value.Max(r => r.Median), 4),
                    Spread = Math.Round(pair.Value.Max(r => r.Spread), 4),
                    Over130Pct = Math.Round(pair.Value.Max(r => r.Over130Pct), 1),
                    Runs = pair.Value.Count,
                    Samples = options.VerifySamples
                })
                .OrderBy(r => r.Resolution100ns)
                .ToList();

            stopwatch.Stop();
            // BestTypical and BestStable are drawn from the verified summaries, which include the
            // locked resolution.
            return new OptimalClockScanResult
            {
                Success = true,
                Mode = mode,
                RequestlessBaselineMs = baseline,
                Candidates = rows.OrderBy(c => c.Resolution100ns).ToList(),
                BestTypical = verified.OrderBy(r => r.Median).ThenBy(r => r.Spread).FirstOrDefault(),
                BestStable = verified.OrderBy(r => r.Spread).ThenBy(r => r.Over130Pct).FirstOrDefault(),
                BestLock = lockRow,
                Verified = verified,
                Probes = probes,
                LoadThreads = loadThreads,
                ScanKind = OptimalClockScanKind.StableLatency,
                SafetyMarginMs = safetyMarginMs,
                StableConditions = stableConditions,
                StableConditionRows = lockRows,
                ElapsedSeconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 1),
                Message = mode == OptimalClockMode.Global
                    ? string.Create(
                        CultureInfo.InvariantCulture,
                        $"算法2（更激进）（标准负载 {loadThreads} / 重载 {heavyThreads} 线程）：锁定 {locked.Value / 10000.0:0.0000} ms（安全裕量 {safetyMarginMs:0.0000} ms，三条件下等待 {stableConditions}；判据 ≤{usedLimits.TicksMax:0.##} tick/在档 ≥{usedLimits.InBandRatioMin:0.##}/跨条件 ≤{usedLimits.CrossTicksMax:0.##} tick/慢样本 ≤{usedLimits.Over130Max:0.#}%）")
                    : string.Create(
                        CultureInfo.InvariantCulture,
                        $"算法2（更激进）（按进程语义，不影响其他进程）：锁定 {locked.Value / 10000.0:0.0000} ms（安全裕量 {safetyMarginMs:0.0000} ms，等待 {stableConditions}）")
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // Non-cancellation errors from any pass, including a dead load, end up here as a
            // failed result.
            return OptimalClockScanResult.Failed($"算法2（更激进）扫描失败：{error.Message}");
        }
    }

    /// <summary>算法2 的一级判据：median tick 上限、在档比例下限、慢样本上限、跨条件极差 tick 上限。</summary>
    internal readonly record struct StableLimits(double TicksMax, double InBandRatioMin, double Over130Max, double CrossTicksMax);


    /// <summary>所有负载条件都满足判据，且跨条件 median 极差不超限。</summary>
    internal static bool PassesAllConditions(IReadOnlyList<OptimalClockConditionRow> rows, StableLimits limits, int conditionCount = 3)
    {
        // Partial condition lists fail here, as does any list whose length differs from the
        // expected count.
        if (rows.Count != conditionCount) return false;
        // Every row comes from one MeasureConditions call, so the first row's resolution stands
        // for all of them.
        uint resolution = rows[0].Resolution100ns;
        if (resolution == 0) return false;
        double periodMs = resolution / 10000.0;
        // In-band minimum is floor(runs × ratio), at least 1; for example, 3 runs at 0.67 need 2
        // and at 1.0 need 3. The tiny epsilon stops products that land just under an integer from
        // rounding down.
        return rows.All(r => double.IsFinite(r.Median) && r.Median > 0
            && r.Median <= limits.TicksMax * periodMs
            && r.Runs > 0 && r.RunsInBand >= Math.Max(1, (int)Math.Floor(r.Runs * limits.InBandRatioMin + 1e-9))
            && double.IsFinite(r.Over130Pct) && r.Over130Pct >= 0 && r.Over130Pct <= 100 && r.Over130Pct <= limits.Over130Max)
            && double.IsFinite(CrossSpread(rows)) && CrossSpread(rows) <= limits.CrossTicksMax * periodMs;
    }

    /// <summary>条件间 median 极差（ms）。</summary>
    internal static double CrossSpread(IReadOnlyList<OptimalClockConditionRow> rows)
        => rows.Count == 0 ? 0 : rows.Max(r => r.Median) - rows.Min(r => r.Median);

    /// <summary>条件间 median 极差折算为 tick 数。</summary>
    internal static double CrossSpreadTicks(IReadOnlyList<OptimalClockConditionRow> rows)
        => rows.Count == 0 || rows[0].Resolution100ns == 0 ? 0 : CrossSpread(rows) / (rows[0].Resolution100ns / 10000.0);

    /// <summary>
    /// Describes the measurement condition in the algorithm-1 success message.
    /// </summary>
    private static string LoadText(IOptimalClockLoad? load)
        => load is null ? "空闲测量" : $"{load.Threads} 线程 CPU 负载下测量";

    /// <summary>
    /// Probes a 1 ms request with 25 samples and no spin. A global median of at most 5 ms selects
    /// Global; otherwise a per-process probe is tried. Each probe counts toward probes.
    /// </summary>
    private OptimalClockMode DetectMode(double? baseline, ref int probes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        OptimalClockSample? global = _api.MeasureGlobal(OptimalClockNative.OneMillisecond100ns, 25, 0);
        probes++;
        PendulumDiagnosticLog.Emit(_diagnostics, "scan-global-probe", new { baseline, sample = global });
        // A null or slow global probe falls through to the per-process probe.
        if (global is not null && global.Median <= ReachableThresholdMs)
        {
            return OptimalClockMode.Global;
        }

        OptimalClockSample? self = _api.MeasureSelf(OptimalClockNative.OneMillisecond100ns, 25, 0);
        probes++;
        PendulumDiagnosticLog.Emit(_diagnostics, "scan-self-probe", self);
        // The per-process sample's values are not checked; any non-null result selects Self.
        return self is not null ? OptimalClockMode.Self : OptimalClockMode.Unknown;
    }

    /// <summary>扫描一段档位并把有效候选写入 <paramref name="sink"/>（同时返回本段结果）。</summary>
    private List<OptimalClockCandidate> MeasureRange(
        IEnumerable<uint> resolutions,
        OptimalClockScanOptions options,
        OptimalClockMode mode,
        List<OptimalClockCandidate> sink,
        ref int probes,
        CancellationToken token,
        IOptimalClockLoad? load)
    {
        // Holds only this range's rows, while sink accumulates rows across all ranges.
        var rows = new List<OptimalClockCandidate>();
        foreach (uint resolution in resolutions)
        {
            token.ThrowIfCancellationRequested();
            OptimalClockCandidate? row = MeasureCandidate(resolution, options, mode, ref probes, load);
            if (row is not null)
            {
                rows.Add(row);
                sink.Add(row);
            }
        }

        return rows;
    }

    /// <summary>对单个分辨率执行 N 轮测量并汇总；样本异常返回 null，负载失活则抛出。</summary>
    private OptimalClockCandidate? MeasureCandidate(
        uint resolution,
        OptimalClockScanOptions options,
        OptimalClockMode mode,
        ref int probes,
        IOptimalClockLoad? load)
    {
        // Per-run values, combined into one candidate after the loop.
        var medians = new List<double>();
        var means = new List<double>();
        var p95s = new List<double>();
        var overs = new List<double>();

        // At least one run, even when Repeats is zero or negative.
        for (int run = 0; run < Math.Max(1, options.Repeats); run++)
        {
            // A load that cannot be kept running aborts the whole scan instead of letting idle
            // samples in.
            if (load is not null && !load.EnsureActive())
            {
                throw new InvalidOperationException("CPU 负载已失效，扫描已中止");
            }

            // Self mode measures the process-local request; every other mode measures the global
            // one.
            OptimalClockSample? sample = mode == OptimalClockMode.Self
                ? _api.MeasureSelf(resolution, options.Samples, options.SpinMs)
                : _api.MeasureGlobal(resolution, options.Samples, options.SpinMs);
            probes++;
            PendulumDiagnosticLog.Emit(_diagnostics, "scan-sample", new
            {
                resolution,
                run,
                mode = mode.ToString(),
                loadThreads = load?.Threads ?? 0,
                sample
            });

            // 测量期间负载可能自行停止，这会把无负载样本算入候选：宁可整段丢弃也不写成绩。
            if (load is not null && !load.IsActive)
            {
                // The check after sampling catches a load that stopped during the measurement
                // itself.
                throw new InvalidOperationException("测量期间 CPU 负载已失效，结果已丢弃");
            }

            // One invalid run discards the whole candidate, including runs that were already
            // valid.
            if (!ValidSample(sample, options.Samples))
            {
                return null;
            }

            // ValidSample has already ruled out null here.
            medians.Add(sample!.Median);
            means.Add(sample.Mean);
            p95s.Add(sample.P95);
            overs.Add(sample.Over130Pct);
        }

        if (medians.Count == 0)
        {
            return null;
        }

        // Median of the run medians; for example, 1.01, 1.07 and 1.04 give 1.04, and with four
        // runs the middle two are averaged.
        List<double> ordered = medians.OrderBy(v => v).ToList();
        double median = ordered.Count % 2 == 1
            ? ordered[ordered.Count / 2]
            : (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2;

        // Tick period in ms; for example, 5200 gives 0.52.
        double periodMs = resolution / 10000.0;
        // Mean, P95 and slow share are averages over runs, and RunsInBand counts runs whose median
        // is within 2.5 periods.
        return new OptimalClockCandidate
        {
            Resolution100ns = resolution,
            Median = Math.Round(median, 4),
            Mean = Math.Round(means.Average(), 4),
            P95 = Math.Round(p95s.Average(), 4),
            // Spread：各轮 median 的极差（重复轮之间的分离度）。
            Spread = Math.Round(ordered[ordered.Count - 1] - ordered[0], 4),
            Over130Pct = Math.Round(overs.Average(), 1),
            Runs = ordered.Count,
            Samples = options.Samples,
            RunMedians = medians.Select(m => Math.Round(m, 4)).ToList(),
            RunsInBand = medians.Count(m => m > 0 && m <= TwoTickTicksCeiling * periodMs)
        };
    }

    /// <summary>样本是否足量、数值有限且彼此一致（min ≤ median/mean/P95 ≤ max，慢样本占比在 0~100）。</summary>
    internal static bool ValidSample(OptimalClockSample? sample, int requestedSamples)
    {
        // Requires at least max(5, requested) samples, so a request for 3 still needs 5. Min,
        // median, mean, P95 and max must also be ordered consistently.
        return sample is not null
            && sample.Samples >= Math.Max(5, requestedSamples)
            && double.IsFinite(sample.Median) && sample.Median > 0
            && double.IsFinite(sample.Mean) && sample.Mean > 0
            && double.IsFinite(sample.P95) && sample.P95 > 0
            && double.IsFinite(sample.Min) && sample.Min > 0
            && double.IsFinite(sample.Max) && sample.Max >= sample.Min
            && sample.Median >= sample.Min && sample.Median <= sample.Max
            && sample.Mean >= sample.Min && sample.Mean <= sample.Max
            && sample.P95 >= sample.Min && sample.P95 <= sample.Max
            && double.IsFinite(sample.Over130Pct) && sample.Over130Pct >= 0 && sample.Over130Pct <= 100;
    }

    /// <summary>从 from 到 to 按 step 步进列出档位，末尾不整除时补上 to。</summary>
    internal static IEnumerable<uint> StepList(uint from, uint to, uint step)
    {
        // A step of 0 would never advance, so it is raised to 1.
        if (step == 0) step = 1;
        // Reversed bounds are swapped, so the list always ascends.
        if (from > to) (from, to) = (to, from);
        // For example, 5000..5025 with step 10 yields 5000, 5010, 5020, then 5025 from the tail
        // below.
        for (uint value = from; value <= to; value += step)
        {
            yield return value;
        }

        // Appends the upper bound when it does not fall on the step grid.
        if ((to - from) % step != 0 && to >= from)
        {
            yield return to;
        }
    }

    /// <summary>
    /// Lowest median wins, with ties broken by spread and then mean; returns null for an empty
    /// input.
    /// </summary>
    internal static OptimalClockCandidate? PickTypical(IEnumerable<OptimalClockCandidate> rows)
        => rows.OrderBy(r => r.Median).ThenBy(r => r.Spread).ThenBy(r => r.Mean).FirstOrDefault();

    /// <summary>
    /// Smallest run-to-run spread wins, with ties broken by slow share and then median; returns
    /// null for an empty input.
    /// </summary>
    internal static OptimalClockCandidate? PickStable(IEnumerable<OptimalClockCandidate> rows)
        => rows.OrderBy(r => r.Spread).ThenBy(r => r.Over130Pct).ThenBy(r => r.Median).FirstOrDefault();

    /// <summary>
    /// Returns null when nothing is eligible. Otherwise, among rows within 0.05 ms of the best
    /// median, it takes the lowest slow share, then spread, then median.
    /// </summary>
    internal static OptimalClockCandidate? PickLock(IEnumerable<OptimalClockCandidate> rows)
    {
        List<OptimalClockCandidate> eligible = rows.Where(IsLockEligible).ToList();
        if (eligible.Count == 0)
        {
            return null;
        }

        // For example, a best median of 1.05 ms keeps rows up to 1.10 ms, and the least-slow row
        // among them is chosen.
        double bestMedian = eligible.Min(r => r.Median);
        return eligible
            .Where(r => r.Median <= bestMedian + 0.05)
            .OrderBy(r => r.Over130Pct)
            .ThenBy(r => r.Spread)
            .ThenBy(r => r.Median)
            .First();
    }

    /// <summary>是否可作为锁定候选：不低于分辨率下限、median ≤1.3 ms、各项指标合理。</summary>
    private static bool IsLockEligible(OptimalClockCandidate row)
    {
        // Rows below 0.51 ms, or rows with no runs or samples, are never lock candidates.
        if (row.Resolution100ns < CriticalFloor100ns || row.Runs <= 0 || row.Samples <= 0)
        {
            return false;
        }

        // Median must be above 0 and at most 1.3 ms, slow share at most 50%, and spread at most
        // 0.15 ms. Means and P95 need only be finite and positive.
        if (!double.IsFinite(row.Median) || row.Median <= 0 || row.Median > 1.3
            || !double.IsFinite(row.Mean) || row.Mean <= 0
            || !double.IsFinite(row.P95) || row.P95 <= 0
            || !double.IsFinite(row.Over130Pct) || row.Over130Pct < 0 || row.Over130Pct > 50
            || !double.IsFinite(row.Spread) || row.Spread < 0 || row.Spread > 0.15)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same ordering as PickTypical, taking up to count rows; repeated resolutions are not merged
    /// here.
    /// </summary>
    internal static IEnumerable<OptimalClockCandidate> TopTypical(IEnumerable<OptimalClockCandidate> rows, int count)
        => rows.OrderBy(r => r.Median).ThenBy(r => r.Spread).ThenBy(r => r.Mean).Take(count);

    /// <summary>
    /// Same ordering as PickStable, taking up to count rows; repeated resolutions are not merged
    /// here.
    /// </summary>
    internal static IEnumerable<OptimalClockCandidate> TopStable(IEnumerable<OptimalClockCandidate> rows, int count)
        => rows.OrderBy(r => r.Spread).ThenBy(r => r.Over130Pct).ThenBy(r => r.Median).Take(count);
}
