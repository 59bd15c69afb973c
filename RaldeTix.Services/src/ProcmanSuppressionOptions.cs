/*
 * Groups integer thresholds and timings with defaults into an immutable record, so values are set
 * only at construction or through with-expressions.
 */
#nullable enable

namespace RaldeTix.Services
{
    public sealed record ProcmanSuppressionOptions
    {
        public int DefaultsVersion { get; init; } = 2;

        public int CpuBusyThreshold { get; init; } = 65;

        public int CpuBusySeconds { get; init; } = 3;

        public int CpuIdleThreshold { get; init; } = 50;

        public int CpuIdleSeconds { get; init; } = 6;

        public int CooldownSeconds { get; init; } = 15;

        /// <summary>
        /// Has no initializer, so it defaults to zero.
        /// </summary>
        public int CandidateCpuFloorPercent { get; init; }

        public int MaxAdjustPerRound { get; init; } = 1;
    }
}
