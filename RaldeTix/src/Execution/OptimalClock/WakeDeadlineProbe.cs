/*
 * Times how late the thread wakes against Stopwatch targets spaced 1/144 second apart, then prints
 * one WAKE: JSON line of sorted lateness statistics, skipped targets and native clock figures.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;

namespace RaldeTix.Execution.OptimalClock;

internal static class WakeDeadlineProbe
{
    internal const string Argument = "--pendulum-wake-block-v1";
    internal static int Run(string[] args)
    {
        // Only a count of 40 or 96 is accepted; other input exits with code 2.
        if (args.Length != 2 || !int.TryParse(args[1], out var count) || count != 40 && count != 96)
            return 2;

        var ticks = OptimalClockNative.QueryCurrent100ns();
        var span = OptimalClockNative.Measure(0, count, 0, 0, 0);
        var samples = new double[count];
        var start = Stopwatch.GetTimestamp();
        var frequency = Stopwatch.Frequency;
        long targetIndex = 1;
        var regressions = 0;
        for (var index = 0; index < count; index++)
        {
            // Release exact grid instants without fabricating elapsed time. An OS wake may skip targets.
            var target = start + targetIndex * frequency / 144L;
            long now;
            while ((now = Stopwatch.GetTimestamp()) < target)
                Thread.Sleep(Math.Max(1, (int)((target - now) * 1000 / frequency)));

            samples[index] = (now - target) * 1000.0 / frequency;
            // Moves to the first slot after now: at slot 1 with now 2.5 slots past start, this
            // gives slot 3 and counts one skipped slot.
            var nextIndex = Math.Max(targetIndex + 1, ((now - start) * 144 / frequency) + 1);
            regressions = checked(regressions + (int)(nextIndex - targetIndex - 1));
            targetIndex = nextIndex;
        }
        Array.Sort(samples);
        var block = new WakeBlock(count, ticks, OptimalClockNative.QueryCurrent100ns(), span.Median, span.P95,
            (samples[count / 2 - 1] + samples[count / 2]) / 2.0, samples[(int)Math.Ceiling(0.95 * count) - 1], regressions, 0);
        Console.WriteLine("WAKE:" + JsonSerializer.Serialize(block));
        return 0;
    }
}
