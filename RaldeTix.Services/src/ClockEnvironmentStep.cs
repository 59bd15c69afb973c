/*
 * Records one clock, power or HPET setting's original and applied values, plus attempt and
 * verification flags.
 */
namespace RaldeTix.Services;

/// <summary>
/// 时钟/电源/HPET 改写前的原值与改写值，以及尝试与核验状态。
/// </summary>
public sealed record ClockEnvironmentStep(
    string Key,
    string Identity,
    string Original,
    string Applied)
{
    public bool Attempted { get; init; }
    public bool Verified { get; init; }
}
