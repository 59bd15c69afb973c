namespace RaldeTix.Services;

/// <summary>
/// 后端程序位于程序目录下的 Backends 子目录；AppRoot 总是主程序目录，随包资源在其 Assets 下。
/// </summary>
public static class BackendEnvironment
{
    public static string AppRoot { get; } = ResolveAppRoot(AppContext.BaseDirectory);
    public static string AssetsRoot => Path.Combine(AppRoot, "Assets");

    internal static string ResolveAppRoot(string baseDirectory)
    {
        // Trimming the trailing separator makes Name the last folder, so "C:\App\Backends\"
        // resolves to "C:\App".
        var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(baseDirectory));
        return dir.Name.Equals("Backends", StringComparison.OrdinalIgnoreCase) && dir.Parent is not null
            ? dir.Parent.FullName : dir.FullName;
    }
}
