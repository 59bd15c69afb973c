namespace RaldeTix.Infrastructure;

/// <summary>
/// The per-user data folder shared by the app and its backends.
/// </summary>
public static class AppDataPaths
{
    public static string Root { get; private set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldeTix");

    /// <summary>
    /// Moves the data root into a GUID-named folder under an absolute test root; a relative or
    /// missing root is refused so an isolated run never falls back to the real data folder.
    /// </summary>
    public static void ConfigureIsolatedDataRoot(string root, Guid id)
    {
        if (!Path.IsPathFullyQualified(root) || !Directory.Exists(root) || id == Guid.Empty)
            throw new ArgumentException("隔离数据根必须是已存在的绝对路径。", nameof(root));
        Root = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(root), id.ToString("N"))).FullName;
    }
}
