/*
 * Maps core and game counts to a check level: more cores than games gives Suspicious when manual
 * games exist and Check otherwise, and an incomplete count also gives Check.
 */
namespace RaldeTix.Inspection;

/// <summary>核心计数为零时不能等价于干净安装。</summary>
internal static class AceCoreCountPolicy
{
    internal static RaldeTix.Services.AceCoreCheckLevel Evaluate(
        int coreCount,
        int gameCount,
        int manualGameCount,
        bool coreCountIncomplete)
    {
        bool aboveGames = coreCount > gameCount;
        if (aboveGames && manualGameCount > 0) return RaldeTix.Services.AceCoreCheckLevel.Suspicious;
        if (aboveGames || coreCountIncomplete) return RaldeTix.Services.AceCoreCheckLevel.Check;
        // Zero cores yields Unconfirmed rather than Normal.
        return coreCount == 0 ? RaldeTix.Services.AceCoreCheckLevel.Unconfirmed : RaldeTix.Services.AceCoreCheckLevel.Normal;
    }
}
