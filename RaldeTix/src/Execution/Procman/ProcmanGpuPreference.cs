using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 按应用 GPU 首选项（HKCU\Software\Microsoft\DirectX\UserGpuPreferences，值名为可执行文件路径）。
/// Raw 是整段原始字符串，只替换其中的 GpuPreference=N; 以保留同一值里的其他设置。
/// 记录文本：不存在时为 "(未设置)"，否则为原始字符串。
/// </summary>
internal sealed record ProcmanGpuPreference(bool Exists, string Kind, string Raw)
{
    private const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string Missing = "(未设置)";
    /// <summary>
    /// The trailing semicolon is optional and case is ignored, so "gpupreference=2" still matches.
    /// </summary>
    private static readonly Regex Setting = new(@"GpuPreference=(\d+);?", RegexOptions.IgnoreCase);

    /// <summary>0 Windows default, 1 power saving, 2 high performance; a missing value means 0.</summary>
    internal int Preference => Exists && Setting.Match(Raw) is { Success: true } m && int.TryParse(m.Groups[1].Value, out var value) ? value : 0;

    internal static ProcmanGpuPreference Read(string executablePath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
        var value = key?.GetValue(executablePath, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A missing key and a missing value both read as not existing; Kind records the value's
        // actual registry type.
        return value is null ? new(false, "", "") : new(true, key!.GetValueKind(executablePath).ToString(), Convert.ToString(value) ?? "");
    }

    internal void Write(string executablePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true) ?? throw new IOException("无法打开 GPU 首选项注册表项。");
        // Not existing means delete; an already absent value is not an error.
        if (!Exists) key.DeleteValue(executablePath, false);
        else key.SetValue(executablePath, Raw, RegistryValueKind.String);
        // The read-back is compared as a whole record, so Exists, Kind and Raw must all match what
        // was just written as a string.
        if (Read(executablePath) != this) throw new IOException("GPU 首选项写入后回读不一致。");
    }

    internal string Encode() => Exists ? Raw : Missing;

    /// <summary>
    /// Only the sentinel means absent; any other text, even empty, decodes as an existing string
    /// value.
    /// </summary>
    internal static ProcmanGpuPreference Decode(string text) => text == Missing ? new(false, "", "") : new(true, "String", text);

    /// <summary>
    /// Only the first setting is replaced; otherwise one is appended after a separating semicolon.
    /// For example "A=1" with 2 becomes "A=1;GpuPreference=2;", and "" becomes "GpuPreference=2;".
    /// </summary>
    internal static string Replace(string raw, int preference)
        => Setting.IsMatch(raw) ? Setting.Replace(raw, $"GpuPreference={preference};", 1)
            : (raw.Length == 0 || raw.EndsWith(';') ? raw : raw + ";") + $"GpuPreference={preference};";
}
