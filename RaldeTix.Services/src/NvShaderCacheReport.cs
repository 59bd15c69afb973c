/*
 * Summarizes the shader cache size check across its scopes, deriving a non-default flag, a
 * completeness flag and the advice text shown to the user.
 */
using System.Collections.Generic;
using System.Linq;

namespace RaldeTix.Services
{
    /// <summary>着色器缓存大小两范围报告。</summary>
    public sealed class NvShaderCacheReport
    {
        // 「已成功读取且非默认」才构成非默认通知条件；未读取或无法核对不能当作完成检测。
        public bool HasNonDefault => Scopes.Any(s => s.State == "custom");
        /// <summary>
        /// Requires at least two scopes, each in a recognized state; for example, one custom scope
        /// plus one unreadable scope gives HasNonDefault true but Complete false, so Advice appends
        /// the partial-read warning.
        /// </summary>
        public bool Complete => Scopes.Count >= 2 && Scopes.All(s => s.State is "default" or "inherited" or "custom");
        public List<NvShaderCacheScope> Scopes { get; init; } = [];
        public string Details => string.Join("\n", Scopes.Select(s => $"{s.Scope}：{s.Detail}"));
        public string Advice => HasNonDefault
            ? "检测到着色器缓存大小不是驱动默认。根据三角洲抽帧反馈，请改回「驱动默认」。\n"
                + Details
                + "\n打开 NVIDIA 控制面板 → 管理 3D 设置，在「全局设置」及「程序设置 → 三角洲」检查着色器缓存大小，改回「驱动默认」并应用；修改后重启游戏，再点「刷新状态」。程序页没有该选项时，移除第三方工具的该项覆盖以继承全局默认。"
                + (Complete ? string.Empty : "\n部分范围无法读取，请同时检查这些范围，不能认为已恢复默认。")
            : Complete
                ? "着色器缓存大小：全局及三角洲均未检测到非默认设置。\n" + Details
                : "着色器缓存大小无法完整核对，不能确认全局及三角洲是否为默认。\n" + Details;
    }
}
