/*
 * Declares the data shapes, the service contract and a fixed catalog for reading and writing
 * per-game NVIDIA driver setting overrides. A caller can list NvSettingsCatalog.Definitions, read
 * current values with GetGameSettingValuesAsync, and send picked option values back through
 * ApplyGameSettingsAsync as (Id, Value) pairs. Several interface members have default bodies that
 * return a failure result or a status carrying a message, so an implementation must supply only
 * the five members without bodies. NvDisplayContainerStatus and NvDisplayContainerChange share the
 * Fingerprint and Restore fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RaldeTix.Services
{
    /// <summary>
    /// One dropdown entry; in every catalog definition the first entry has a null Value, so
    /// choosing it clears the override instead of writing a number.
    /// </summary>
    public sealed class NvSettingOption
    {
        public required uint? Value { get; init; }   // null = 删除覆盖，恢复驱动默认
        public required string Label { get; init; }
    }

    /// <summary>
    /// Describes one driver setting; Id is a uint, the same type as the keys of
    /// GetGameSettingValuesAsync's dictionary and the Id in change tuples.
    /// </summary>
    public sealed class NvSettingDef
    {
        public required uint Id { get; init; }
        public required string Title { get; init; }
        public required string Description { get; init; }
        public required NvSettingOption[] Options { get; init; }
        /// <summary>非默认写入时一同开启的覆盖总开关 id；为 0 = 无。</summary>
        public uint CompanionEnableId { get; init; }
        /// <summary>
        /// Most entries leave this at its default; in this catalog only the render-ratio entry sets
        /// PercentScale, and it is also the only one that sets ScaleMin and ScaleMax.
        /// </summary>
        public NvSettingKind Kind { get; init; }
        public int ScaleMin { get; init; }
        /// <summary>
        /// Bounds default to 0..100; the render-ratio entry narrows them to 33..100, so a value
        /// such as 60 falls inside the range even though no option lists it, while its options 33,
        /// 50, 66, 77 and 100 all sit within it.
        /// </summary>
        public int ScaleMax { get; init; } = 100;
    }

    /// <summary>
    /// Holds a plain uint, so the absence of an override is expressed by HasOverride rather than by
    /// a null Value.
    /// </summary>
    public sealed class NvSettingValueDto
    {
        public bool HasOverride { get; set; }
        public uint Value { get; set; }
    }

    /// <summary>
    /// Unlike NvSettingValueDto, Value here is nullable, matching the (Id, Value) tuples that
    /// ApplyGameSettingsAsync accepts.
    /// </summary>
    public sealed class NvSettingChangeDto
    {
        public uint Id { get; set; }
        public uint? Value { get; set; }   // null = 删除
    }

    public interface INvProfileService
    {
        Task<NvGpuEnvironmentInfo> GetEnvironmentAsync();
        IReadOnlyList<NvSettingDef> GetSettingCatalog();
        /// <summary>
        /// Each entry pairs an override flag with a value, so a missing override stays
        /// distinguishable from a stored 0, which several options use (power management 0 is
        /// labelled adaptive).
        /// </summary>
        Task<Dictionary<uint, (bool HasOverride, uint Value)>> GetGameSettingValuesAsync();
        /// <summary>批量写入并保存；null = 删覆盖（恢复默认）。</summary>
        Task<OperationResult> ApplyGameSettingsAsync(IReadOnlyList<(uint Id, uint? Value)> changes, bool rebarWarningAccepted = false);
        Task<OperationResult> SetDrsFilesReadOnlyAsync(bool readOnly);
        /// <summary>
        /// An implementation that does not override this member gets a completed task with a failed
        /// OperationResult instead of an exception, so callers must inspect the result.
        /// </summary>
        Task<OperationResult> ResetDeltaProfileAsync()
            => Task.FromResult(OperationResult.Fail("后端未提供防闪屏性重置功能，请更新工具。"));
        /// <summary>
        /// Same pattern as above; the default body ignores both scope and value and fails.
        /// </summary>
        Task<OperationResult> SetShaderCacheSizeAsync(string scope, uint? value)
            => Task.FromResult(OperationResult.Fail("后端未提供着色器缓存处理功能，请更新工具。"));
        // 显示容器：读取状态 / 切换开关。
        Task<NvDisplayContainerStatus> ReadDisplayContainerAsync()
            => Task.FromResult(new NvDisplayContainerStatus("当前显卡后端不支持显示容器状态。"));
        /// <summary>
        /// The default fails whatever args holds.
        /// </summary>
        Task<OperationResult> ChangeDisplayContainerAsync(NvDisplayContainerChange args)
            => Task.FromResult(OperationResult.Fail("当前显卡后端不支持显示容器开关。"));
        // DLSS 模型指示器：读取 / 设置。
        Task<NvDlssIndicatorStatus> ReadDlssIndicatorAsync()
            => Task.FromResult(new NvDlssIndicatorStatus(null, false, "无法读取 DLSS 指示器状态。"));
        /// <summary>
        /// Refuses with a failure result unless overridden; the matching read default above
        /// likewise returns a status with a message instead of throwing.
        /// </summary>
        Task<OperationResult> SetDlssIndicatorAsync(bool enabled)
            => Task.FromResult(OperationResult.Fail("当前后端不支持设置 DLSS 模型指示器。"));
    }

    /// <summary>三角洲管理的全部 NVAPI 设置定义。
    /// 下拉顺序 = 本数组字面顺序。</summary>
    public static class NvSettingsCatalog
    {
        /// <summary>
        /// Built once when the static class is initialized and shared by every caller.
        /// </summary>
        public static readonly IReadOnlyList<NvSettingDef> Definitions = Build();

        /// <summary>
        /// Entries set only the fields they need; omitted ones keep their defaults: ScaleMin 0,
        /// ScaleMax 100, and CompanionEnableId 0, meaning no companion switch.
        /// </summary>
        private static NvSettingDef[] Build() =>
        [
            new()
            {
                // Options follow display order, not numeric order: M (13) comes before L (12).
                // CompanionEnableId names the override switch that the render-ratio entry below
                // also uses.
                Id = 283385331, // DLSS 超分模型（SR Preset）
                Title = "DLSS 超分模型（SR Preset）",
                Description = "选择 DLSS 超分模型：F 为末代 CNN；J/K 为第一代 Transformer 初版/改进型；M/L 为第二代 Transformer 的低性能消耗/高清晰度模型。设为非默认时会自动同时开启「DLSS-SR 覆盖」总开关；实际效果取决于显卡、驱动与游戏支持。",
                CompanionEnableId = 283385345, // DLSS-SR Override
                Options =
                [
                    new() { Value = null, Label = "默认（跟随游戏与驱动）" },
                    new() { Value = 6, Label = "F（末代CNN）" },
                    // ── 第一代 Transformer ──
                    new() { Value = 10, Label = "J（第一代Transformer初版）" },
                    new() { Value = 11, Label = "K（第一代Transformer改进型）" },
                    // ── 第二代 Transformer ──
                    new() { Value = 13, Label = "M（第二代Transformer低性能消耗）" },
                    new() { Value = 12, Label = "L（第二代Transformer高清晰度）" },
                ],
            },
            new()
            {
                Id = 283385333, // DLSS 超分渲染比例
                Title = "DLSS 超分渲染比例",
                Description = "强制指定内部渲染分辨率百分比，33–100 之间任意值可调：33=超性能、50=性能、66=平衡、77=质量、100=原生分辨率，也可取中间值（如 60）微调画质与帧数。默认=由游戏内 DLSS 档位决定。设为非默认时会自动同时开启「DLSS-SR 覆盖」总开关。",
                CompanionEnableId = 283385345, // DLSS-SR Override
                Kind = NvSettingKind.PercentScale,
                ScaleMin = 33,
                ScaleMax = 100,
                Options =
                [
                    new() { Value = null, Label = "默认（游戏内档位决定）" },
                    new() { Value = 33, Label = "33%（超高性能）" },
                    new() { Value = 50, Label = "50%（性能）" },
                    new() { Value = 66, Label = "66%（平衡）" },
                    new() { Value = 77, Label = "77%（质量）" },
                    new() { Value = 100, Label = "100%（原生分辨率）" },
                ],
            },
            new()
            {
                Id = 283385329, // 帧生成模型（FG Preset）
                Title = "帧生成模型（FG Preset）",
                Description = "选择 DLSS 帧生成模型：A（性能与画质适中）、B（画质最高）、C（帧数最高）。设为非默认时会自动同时开启「DLSS-FG 覆盖」总开关；游戏内需开启帧生成，实际效果取决于显卡、驱动与游戏支持。",
                CompanionEnableId = 283385347, // DLSS-FG Override
                Options = BuildPresetOptions(),
            },
            new()
            {
                Id = 271614616,
                Title = "Smooth Motion / 帧生成模式",
                Description = "DLSSG 帧生成工作模式：4=Smooth Motion（驱动自动在兼容场景生成平滑帧）；2=强制开启普通帧生成；1=强制关闭（含 Smooth Motion）；0=默认（游戏内自行控制）。",
                Options =
                [
                    new() { Value = null, Label = "默认（跟随游戏）" },
                    new() { Value = 1, Label = "强制关闭" },
                    new() { Value = 2, Label = "强制开启（普通帧生成）" },
                    new() { Value = 3, Label = "自动" },
                    new() { Value = 4, Label = "Smooth Motion（动态平滑帧生成）" },
                ],
            },
            new()
            {
                Id = 282364549,
                Title = "抗锯齿透明度（透明采样）",
                Description = "对游戏内的透明纹理（栅栏、植被边缘等）施加额外抗锯齿采样。默认=关闭。多采样档开销小；稀疏网格超采样（SGSSAA）画质最好但性能开销较大。部分新游戏可能忽略该覆盖。",
                Options =
                [
                    new() { Value = null, Label = "关闭（默认）" },
                    new() { Value = 2, Label = "2x 多采样透明" },
                    new() { Value = 4, Label = "4x 多采样透明" },
                    new() { Value = 8, Label = "8x 多采样透明" },
                    new() { Value = 16, Label = "2x 稀疏网格超采样" },
                    new() { Value = 32, Label = "4x 稀疏网格超采样" },
                    new() { Value = 48, Label = "8x 稀疏网格超采样" },
                ],
            },
            new()
            {
                Id = 283962569,
                Title = "显存回退（CUDA Sysmem Fallback）",
                Description = "显存不足时驱动是否借用系统内存（共享 GPU 内存）：借用可避免爆显存报错，但会带来剧烈掉帧。「偏好不回退」= 显存耗尽宁可报错也不借用，帧数更稳，适合已用显卡伪装降低画质档的情况。",
                Options =
                [
                    new() { Value = null, Label = "驱动默认" },
                    new() { Value = 1, Label = "偏好不回退（防掉帧）" },
                    new() { Value = 2, Label = "偏好回退（防报错）" },
                ],
            },
            new()
            {
                Id = 274197361,
                Title = "电源管理模式",
                Description = "控制此游戏的 GPU 性能与功耗策略。「最高性能优先」可能增加功耗和温度；恢复默认后由驱动决定。",
                Options =
                [
                    new() { Value = null, Label = "驱动默认（删除覆盖）" },
                    new() { Value = 0, Label = "自适应" },
                    new() { Value = 1, Label = "最高性能优先" },
                    new() { Value = 2, Label = "驱动控制" },
                    new() { Value = 5, Label = "最佳功耗" },
                ],
            },
            new() // 各向异性过滤
            {
                Id = NvDriverSettingPolicy.AnisoLevelId,
                Title = "各向异性过滤",
                Description = "覆盖斜视纹理的过滤级别；同时设置过滤模式为用户覆盖。部分现代渲染路径可能忽略驱动覆盖，以游戏内画面为准。",
                Options =
                [
                    new() { Value = null, Label = "应用程序控制（删除覆盖）" },
                    new() { Value = 1, Label = "关闭" },
                    new() { Value = 2, Label = "2x" },
                    new() { Value = 4, Label = "4x" },
                    new() { Value = 8, Label = "8x" },
                    new() { Value = 16, Label = "16x" },
                ],
            },
            new() // 各向异性过滤优化
            {
                Id = 8703344,
                Title = "各向异性过滤优化",
                Description = "允许驱动采用较省开销的过滤路径，可能影响纹理质量；效果取决于图形 API 与游戏。",
                Options = BuildOnOffOptions(),
            },
            new() // 监视器技术
            {
                Id = NvDriverSettingPolicy.MonitorRequestedId,
                Title = "监视器技术",
                Description = "设置此游戏的显示同步技术，同时写入应用请求与有效策略。G-SYNC / ULMB 需要显示器、连接方式与驱动支持；不会替你开启显示器或全局 G-SYNC。",
                Options =
                [
                    new() { Value = null, Label = "驱动默认（删除覆盖）" },
                    new() { Value = 0, Label = "G-SYNC / G-SYNC Compatible" },
                    new() { Value = 4, Label = "固定刷新率" },
                    new() { Value = 3, Label = "ULMB（需显示器支持）" },
                ],
            },
            new() // Resizable BAR V1
            {
                Id = NvDriverSettingPolicy.RebarId,
                Title = "Resizable BAR V1",
                Description = "原版 ReBAR。开启 V1 时会将 V2 切到「自动」（已是自动则保留），让驱动采用 V1 的判断。",
                Options =
                [
                    new() { Value = null, Label = "驱动默认（删除覆盖）" },
                    new() { Value = 0, Label = "关闭" },
                    new() { Value = 1, Label = "开启" },
                ],
            },
            new() // Resizable BAR V2
            {
                Id = NvDriverSettingPolicy.RebarPolicyId,
                Title = "Resizable BAR V2",
                Description = "「自动」跟随 V1；「关闭」覆盖 V1 并关闭这项驱动策略；「开启」使用 V2 策略，并将 V1 设为关闭。",
                Options =
                [
                    new() { Value = null, Label = "驱动默认（删除覆盖）" },
                    new() { Value = 0, Label = "关闭" },
                    new() { Value = 1, Label = "自动（跟随 V1）" },
                    new() { Value = 2, Label = "开启" },
                ],
            },
        ];

        /// <summary>
        /// Used by the anisotropic filtering optimization entry: null clears the override, while 0
        /// and 1 carry the off and on labels.
        /// </summary>
        private static NvSettingOption[] BuildOnOffOptions() =>
        [
            new() { Value = null, Label = "驱动默认（删除覆盖）" },
            new() { Value = 0, Label = "关闭" },
            new() { Value = 1, Label = "开启" },
        ];

        /// <summary>
        /// Frame-generation presets A, B and C map to 1, 2 and 3; each call returns a new array.
        /// </summary>
        private static NvSettingOption[] BuildPresetOptions() =>
        [
            new() { Value = null, Label = "默认（跟随游戏与驱动）" },
            new() { Value = 1, Label = "A（性能与画质适中）" },
            new() { Value = 2, Label = "B（画质最高）" },
            new() { Value = 3, Label = "C（帧数最高）" },
        ];
    }

    /// <summary>
    /// When built with only Detail, as the interface defaults do, Fingerprint is null and Restore
    /// is false.
    /// </summary>
    public sealed record NvDisplayContainerStatus(string Detail, string? Fingerprint = null, bool Restore = false);

    /// <summary>显示容器设置的改写请求。</summary>
    public sealed record NvDisplayContainerChange(bool Restore, string Fingerprint)
    {
        /// <summary>
        /// A constant on the type, not a field carried by each request value.
        /// </summary>
        public const int ProtocolVersion = 1;
    }
}
