/*
 * Validates, expands and reads back NVIDIA driver setting changes against NvSettingsCatalog, with
 * extra rules for the two Resizable BAR settings and for settings that have a companion. A list of
 * (id, value) changes goes through Validate, which returns the first error message or null. Expand
 * then adds the companion writes that follow from that list and the current values. Project turns
 * raw values read for ReadIds into the per-definition view and flags pairs whose companion
 * disagrees.
 */
namespace RaldeTix.Services;

public static class NvDriverSettingPolicy
{
    public const int SaveProtocolVersion = 1;
    public const uint RebarId = 983226;
    public const uint RebarPolicyId = 784929;
    public const uint RebarV2Auto = 1;
    /// <summary>
    /// Driver versions are packed as major times 100 plus minor, so 616_56 is 61656 and
    /// FormatDriver prints it as 616.56.
    /// </summary>
    public const uint RebarMinimumDriver = 616_56;
    public const uint RebarRecommendedDriver = 621_01;
    public const uint AnisoLevelId = 270426537;
    public const uint AnisoModeId = 282245910;
    public const uint MonitorRequestedId = 279476652;
    public const uint MonitorEffectiveId = 279476687;
    /// <summary>
    /// Project also uses this uint.MaxValue sentinel to flag any primary whose companion disagrees,
    /// not only the V1 setting.
    /// </summary>
    public const uint RebarV1NotSpecified = uint.MaxValue;

    public static readonly uint[] CompanionIds =
    [
        283385345, 283385347, AnisoModeId, MonitorEffectiveId
    ];
    /// <summary>
    /// IDs outside the catalog that Validate still lets through, but only with a null value.
    /// </summary>
    public static readonly uint[] RetiredManagedIds = [15151633];
    /// <summary>
    /// Builds a new array on each access: every catalog ID followed by CompanionIds, so the
    /// companions that Project compares are read too.
    /// </summary>
    public static uint[] ReadIds => [.. NvSettingsCatalog.Definitions.Select(d => d.Id), .. CompanionIds];
    public const string RebarConflict = "Resizable BAR V1 与 V2 不能同时开启，请选择其中一种策略。";
    public const string RebarSwitchNote = "开启 V1 时 V2 应为自动；开启 V2 时会关闭 V1。单独将 V2 设为关闭会覆盖 V1、关闭驱动策略。";
    /// <summary>
    /// 62101 becomes 621.01; the :00 format keeps a leading zero in the minor part.
    /// </summary>
    public static string FormatDriver(uint? version) => version is not { } v ? "未知" : $"{v / 100}.{v % 100:00}";
    public static bool IsRebarSetting(uint id) => id is RebarPolicyId or RebarId;
    /// <summary>
    /// V1 counts as enabled at value 1 and the V2 policy at value 2; a null value is never an
    /// enable.
    /// </summary>
    public static bool IsRebarEnable(uint id, uint? value) => (id == RebarId && value == 1) || (id == RebarPolicyId && value == 2);
    /// <summary>
    /// Value assumed for an absent setting: the V2 policy falls back to Auto, V1 to the sentinel,
    /// anything else to 0.
    /// </summary>
    public static uint MissingValue(uint id) => id switch { RebarPolicyId => RebarV2Auto, RebarId => RebarV1NotSpecified, _ => 0 };
    /// <summary>
    /// Enabling V1 pairs with V2 set to Auto; enabling V2 pairs with V1 set to 0.
    /// </summary>
    public static (uint SettingId, uint Value) RebarCompanionForEnable(uint id) => id == RebarId ? (RebarPolicyId, RebarV2Auto) : (RebarId, 0);

    /// <summary>
    /// Returns null when no change enables ReBAR or the driver is known to be at least 621.01, so a
    /// null driver always warns. The text names V2 when the policy is set to 2 and V1 otherwise.
    /// </summary>
    public static string? RebarWarning(uint? driver, IEnumerable<(uint SettingId, uint? Value)> changes)
    {
        if (!changes.Any(c => IsRebarEnable(c.SettingId, c.Value)) || driver is { } d && d >= RebarRecommendedDriver)
            return null;
        var feature = changes.Any(c => c.SettingId == RebarPolicyId && c.Value == 2)
            ? "Resizable BAR V2" : "Resizable BAR V1";
        return $"当前 NVIDIA 驱动：{FormatDriver(driver)}。本项目建议 621.01 及以上版本驱动最适合开启 {feature}。\n\n" +
            $"{(driver is null ? "无法确认当前版本，开启后的兼容性与效果尚不明确。" : "较旧驱动开启后可能出现兼容性或性能问题。")}" +
            "建议先更新驱动；若继续，出现异常可将此项恢复为驱动默认。\n\n" +
            "此开关只设置游戏驱动策略，硬件与 BIOS 仍须支持并启用 ReBAR。";
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure's message is returned. Duplicate IDs are
    /// caught first; they would also make Expand's ToDictionary throw.
    /// </summary>
    public static string? Validate(IReadOnlyList<(uint SettingId, uint? Value)> changes, uint? driver,
        bool rebarWarningAccepted)
    {
        if (changes.Select(c => c.SettingId).Distinct().Count() != changes.Count) return "设置 ID 重复，未写入。";
        if (changes.Count(c => IsRebarEnable(c.SettingId, c.Value)) > 1) return $"{RebarConflict}未写入任何设置。";
        if (changes.Any(c => c.SettingId == RebarId && c.Value == 1) && changes.Any(c => c.SettingId == RebarPolicyId && c.Value == 0))
            return "V2 显式关闭会覆盖 V1。要启用 V1，请将 V2 设为自动；要关闭策略，请只关闭 V2。未写入任何设置。";
        foreach (var (id, value) in changes)
        {
            var def = NvSettingsCatalog.Definitions.FirstOrDefault(d => d.Id == id);
            if (def is null)
            {
                if (value is null && (CompanionIds.Contains(id) || RetiredManagedIds.Contains(id))) continue;
                return $"不允许写入设置 0x{id:X8}。";
            }
            if (value is { } v)
            {
                // A lifted comparison with a null driver is false, so an unknown driver also
                // blocks non-null V2 values, while clearing V2 with null still passes.
                if (id == RebarPolicyId && !(driver >= RebarMinimumDriver))
                    return "Resizable BAR V2 需要确认的 616.56 及以上驱动；当前版本为 " + FormatDriver(driver) +
                        "，仅允许恢复驱动默认。未写入任何设置。";
                // PercentScale bounds are inclusive; other kinds must equal one of the
                // definition's option values.
                var valid = def.Kind == NvSettingKind.PercentScale
                    ? v >= def.ScaleMin && v <= def.ScaleMax
                    : def.Options.Any(o => o.Value == value);
                if (!valid) return $"「{def.Title}」取值不合法。";
            }
        }
        // Runs last, so the warning is only reported for a list that is otherwise valid.
        if (!rebarWarningAccepted && RebarWarning(driver, changes) is { } warning)
            return "请先在 N 卡设置页确认 ReBAR 驱动版本警告；未写入任何设置。\n" + warning;
        return null;
    }

    public static List<(uint SettingId, uint? Value)> Expand(
        IReadOnlyList<(uint SettingId, uint? Value)> changes,
        IReadOnlyDictionary<uint, (bool Exists, uint Value)> current)
    {
        var result = changes.ToDictionary(c => c.SettingId, c => c.Value);
        // Acts only when at least one dependent is in result. The enable becomes 1 if any
        // dependent is nonzero, using the pending value if there is one and otherwise the existing
        // current value; otherwise it becomes null. Example: 283385331 changed to 0 while
        // 283385333 currently exists as 4 sets 283385345 to 1.
        void ExpandDependency(uint enable, uint[] dependents)
        {
            if (!dependents.Any(result.ContainsKey)) return;
            var enabled = dependents.Any(id => result.TryGetValue(id, out var v)
                ? v is > 0 : current.TryGetValue(id, out var c) && c.Exists && c.Value != 0);
            result[enable] = enabled ? 1 : null;
        }
        ExpandDependency(283385345, [283385331, 283385333]);
        ExpandDependency(283385347, [283385329]);
        // A non-null anisotropic level forces mode 1, and a cleared level clears the mode; the
        // requested monitor value is copied to the effective one.
        if (result.TryGetValue(AnisoLevelId, out var aniso)) result[AnisoModeId] = aniso is not null ? 1 : null;
        if (result.TryGetValue(MonitorRequestedId, out var monitor)) result[MonitorEffectiveId] = monitor;
        // Only enables in the original changes add a ReBAR companion, and never over a value the
        // caller set or one already current; e.g. enabling V1 while V2 already reads 1 adds
        // nothing.
        foreach (var (id, value) in changes)
            if (IsRebarEnable(id, value))
            {
                var (companion, v) = RebarCompanionForEnable(id);
                if (!result.ContainsKey(companion) && (!current.TryGetValue(companion, out var old) || old.Value != v))
                    result[companion] = v;
            }
        return result.Select(c => (c.Key, c.Value)).ToList();
    }

    /// <summary>
    /// Keeps only catalog definitions present in raw. The primary becomes (true, uint.MaxValue)
    /// when either side exists and the companion differs from the expected value, or when only the
    /// companion exists. Example: requested monitor 3 with effective 2 marks the requested entry.
    /// Pairs not both in raw keep their read values.
    /// </summary>
    public static Dictionary<uint, (bool Exists, uint Value)> Project(IReadOnlyDictionary<uint, (bool Exists, uint Value)> raw)
    {
        var result = NvSettingsCatalog.Definitions.Where(d => raw.ContainsKey(d.Id)).ToDictionary(d => d.Id, d => raw[d.Id]);
        void Project(uint primary, uint companion, Func<uint, uint> expected)
        {
            if (!raw.TryGetValue(primary, out var a) || !raw.TryGetValue(companion, out var c)) return;
            if ((a.Exists || c.Exists) && c.Value != expected(a.Value))
                result[primary] = (true, RebarV1NotSpecified);
            else if (c.Exists && !a.Exists)
                result[primary] = (true, RebarV1NotSpecified);
        }
        Project(AnisoLevelId, AnisoModeId, _ => 1);
        Project(MonitorRequestedId, MonitorEffectiveId, value => value);
        return result;
    }
}
