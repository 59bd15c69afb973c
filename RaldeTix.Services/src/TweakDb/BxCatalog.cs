using System.Text.Json;

namespace RaldeTix.Services.TweakDb;

/// <summary>
/// 扩展库目录（白名单）：Assets\TweakDb\catalog.json 列出分区与服务组，各分区的条目在其 JsonFile 中。
/// 首次查找时读取并校验；任何条目的路径、类型或档位数不合规时整份目录拒绝加载。
/// </summary>
public static class BxCatalog
{
    private sealed record IndexFile(List<BxSection> Sections, List<BxServiceGroup> ServiceGroups);
    internal sealed record Catalog(IReadOnlyList<BxSection> Sections, IReadOnlyList<BxServiceGroup> ServiceGroups, IReadOnlyDictionary<string, List<BxItem>> Database);

    private static readonly object Gate = new();
    /// <summary>
    /// Property names match regardless of case, and comments in the JSON files are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
    /// <summary>
    /// The application base directory until ConfigureAssetRoot is called.
    /// </summary>
    private static string _root = AppContext.BaseDirectory;
    private static Catalog? _catalog;

    /// <summary>设置程序根目录（其下 Assets\TweakDb）；已读取的目录作废，下次查找时重读。</summary>
    public static void ConfigureAssetRoot(string appRoot)
    {
        // The root and the cache change under the same lock, so a reader never pairs the new root
        // with the old catalog.
        lock (Gate) { _root = appRoot; _catalog = null; }
    }

    private static Catalog Current
    {
        get
        {
            lock (Gate)
            {
                if (_catalog is not null) return _catalog;
                var dir = Path.Combine(_root, "Assets", "TweakDb");
                // Path.GetFileName drops any folders in JsonFile, so item files are only read from
                // Assets\TweakDb itself. A failed parse leaves _catalog null, so the next access
                // reads the files again.
                return _catalog = Parse(File.ReadAllText(Path.Combine(dir, "catalog.json")), file => File.ReadAllText(Path.Combine(dir, Path.GetFileName(file))));
            }
        }
    }

    public static IReadOnlyList<BxSection> Sections => Current.Sections;
    public static IReadOnlyList<BxServiceGroup> ServiceGroups => Current.ServiceGroups;
    public static IReadOnlyDictionary<string, List<BxItem>> Database => Current.Database;

    public static BxItem? FindItem(string? sectionId, string? name)
        => sectionId is null || name is null ? null : Database.GetValueOrDefault(sectionId)?.FirstOrDefault(i => i.Name == name);

    public static BxServiceGroup? FindServiceGroup(string? id)
        => id is null ? null : ServiceGroups.FirstOrDefault(g => g.Id == id);

    /// <summary>不适用于本机时返回原因：系统版本过低，或只适用于固态硬盘而系统盘是机械盘或类型未知。</summary>
    public static string? GetUnavailableReason(BxItem item, int build, bool? hdd)
        => item.MinBuild > build ? $"需要 Windows 版本 {item.MinBuild} 或更高。"
            : item.SsdOnly && hdd != false ? (hdd == true ? "仅适用于固态硬盘系统盘。" : "系统盘类型未确认。")
            : null;

    internal static Catalog Parse(string indexJson, Func<string, string> readFile)
    {
        var index = JsonSerializer.Deserialize<IndexFile>(indexJson, Json) ?? throw new InvalidDataException("扩展库目录为空。");
        if (index.Sections is null || index.ServiceGroups is null) throw new InvalidDataException("扩展库目录缺少分区或服务组。");
        var database = new Dictionary<string, List<BxItem>>(StringComparer.Ordinal);
        foreach (var section in index.Sections)
        {
            if (string.IsNullOrWhiteSpace(section.Id) || database.ContainsKey(section.Id)) throw new InvalidDataException("扩展库分区 Id 为空或重复：" + section.Id);
            if (section.JsonFile is null) continue;
            var items = JsonSerializer.Deserialize<List<BxItem>>(readFile(section.JsonFile), Json) ?? throw new InvalidDataException(section.JsonFile + " 为空。");
            // 条目归属以目录为准，文件中的 SectionId 一律由分区覆盖。
            items = items.Select(i => new BxItem { SectionId = section.Id, Name = i.Name, Tweaks = i.Tweaks, Gears = i.Gears, MinBuild = i.MinBuild, SsdOnly = i.SsdOnly, Appx = i.Appx }).ToList();
            foreach (var item in items) Validate(item);
            // Names are grouped ordinally, matching FindItem, so "A" and "a" are two items.
            if (items.GroupBy(i => i.Name).Any(g => g.Count() > 1)) throw new InvalidDataException(section.Id + " 中条目名称重复。");
            database[section.Id] = items;
        }
        // A service name is letters, digits, '_', '.' or '-', with at most one trailing '*', e.g.
        // "Foo_Svc*". One bad group rejects the whole catalog.
        foreach (var group in index.ServiceGroups)
            if (string.IsNullOrWhiteSpace(group.Id) || group.Services.Count == 0 || group.Services.Any(s => !System.Text.RegularExpressions.Regex.IsMatch(s, @"^[A-Za-z0-9_.\-]+\*?$")))
                throw new InvalidDataException("服务组定义无效：" + group.Id);
        // Group ids compare ordinally, as FindServiceGroup does.
        if (index.ServiceGroups.GroupBy(g => g.Id).Any(g => g.Count() > 1)) throw new InvalidDataException("服务组 Id 重复。");
        return new Catalog(index.Sections, index.ServiceGroups, database);
    }

    /// <summary>注册表条目只允许 HKLM/HKCU 下的 DWORD 或字符串；计划任务值只能是 Enabled/Disabled；档位值个数须与档位数一致。</summary>
    internal static void Validate(BxItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Name) || item.Tweaks.Count == 0) throw new InvalidDataException("扩展库条目缺少名称或改动：" + item.Name);
        foreach (var t in item.Tweaks)
        {
            // TASK values may not be null, since null is neither "Enabled" nor "Disabled".
            // REG_DWORD allows null, meaning delete, or an unsigned number: "4294967295" passes
            // and "-1" fails. REG_SZ values are not checked.
            bool ok = t.Type switch
            {
                "TASK" => t.Path.StartsWith('\\') && new[] { t.On, t.Off }.Concat(t.Gears).All(v => v is "Enabled" or "Disabled"),
                "REG_DWORD" => HasHive(t.Path) && new[] { t.On, t.Off }.Concat(t.Gears).All(v => v is null || uint.TryParse(v, out _)),
                "REG_SZ" => HasHive(t.Path),
                _ => false,
            };
            // Items without gears pass with zero gears on each tweak.
            if (!ok || t.Gears.Count != item.Gears.Count) throw new InvalidDataException($"扩展库条目“{item.Name}”的改动定义无效：{t.Path}");
        }
    }

    /// <summary>
    /// Hive names ignore case and the key part must be non-empty: "hklm\X" passes, while "HKLM"
    /// alone and "HKCR\X" fail.
    /// </summary>
    private static bool HasHive(string path)
        => path.Split('\\', 2) is [var hive, { Length: > 0 }] && hive.ToUpperInvariant() is "HKLM" or "HKCU" or "HKEY_LOCAL_MACHINE" or "HKEY_CURRENT_USER";
}
