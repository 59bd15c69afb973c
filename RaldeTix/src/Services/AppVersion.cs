using System.Reflection;

namespace RaldeTix.Services;

/// <summary>程序的显示版本（程序集信息版本，去掉构建元数据）。</summary>
internal static class AppVersion
{
    /// <summary>
    /// The text after '+' is dropped, for example "1.2.3+abc" becomes "1.2.3". Without an
    /// informational version, the first three assembly version parts are used, then "0.0.0".
    /// </summary>
    internal static string Text { get; } =
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0").Split('+')[0];
}
