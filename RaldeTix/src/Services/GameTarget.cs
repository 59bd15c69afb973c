namespace RaldeTix.Services;

/// <summary>
/// 当前游戏目标：内置三角洲或用户指定的自定义程序。Generation 每次切换目标递增，
/// 旧代次上捕获的进程身份与操作因此可被识别为过期。
/// </summary>
public sealed record GameTarget(bool IsCustom, string ExecutablePath, string DisplayName, string ProcessName, long Generation);
