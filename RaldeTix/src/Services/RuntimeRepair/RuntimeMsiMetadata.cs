using System.Runtime.InteropServices;
using System.Text;

namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Read-only MSI metadata through msi.dll: package tables of an .msi file, installed product
/// state and registration, the cached package of an installed product, and component paths.
/// </summary>
internal static class RuntimeMsiMetadata
{
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern int MsiQueryProductStateW(string product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetProductInfoExW(string product, string? sid, uint context, string property, StringBuilder value, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiEnumRelatedProductsW(string upgrade, uint reserved, uint index, StringBuilder product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern int MsiGetComponentPathW(string product, string component, StringBuilder? path, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiOpenDatabaseW(string path, nint mode, out uint db);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiDatabaseOpenViewW(uint db, string query, out uint view);
    [DllImport("msi.dll")] private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")] private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiRecordGetStringW(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetSummaryInformationW(uint db, string? path, uint update, out uint summary);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiSummaryInfoGetPropertyW(uint summary, uint property, out uint type, out int number, out System.Runtime.InteropServices.ComTypes.FILETIME time, StringBuilder value, ref uint length);

    internal static RuntimeMsiPackage ReadPackage(string path)
    {
        // Property names match case-sensitively. A duplicate name throws from ToDictionary rather
        // than as an IOException.
        var tables = Query(path, "SELECT `Property`, `Value` FROM `Property`").ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        string Property(string name) => tables.TryGetValue(name, out var value) ? value : throw new InvalidDataException("MSI 缺少属性：" + name);
        var files = Query(path, "SELECT `File`, `Component_`, `FileName`, `Version` FROM `File`").ToArray();
        var components = Query(path, "SELECT `Component`, `ComponentId`, `KeyPath`, `Condition` FROM `Component`").ToDictionary(r => r[0], StringComparer.Ordinal);
        // MsiAssemblyName is optional, and without it no file gets an SxS identity. Attribute
        // names inside it match regardless of case.
        var assemblies = Optional(path, "SELECT `Component_`, `Name`, `Value` FROM `MsiAssemblyName`").GroupBy(r => r[0], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToDictionary(r => r[1], r => r[2], StringComparer.OrdinalIgnoreCase), StringComparer.Ordinal);
        // The FileName column may hold "short|long". The part after the last '|' is kept, and a
        // name with no '|' is kept whole, so "ABC~1.DLL|abc.dll" gives "abc.dll".
        string LongName(string fileName) => fileName.Split('|')[^1];
        var result = new List<RuntimeMsiFile>();
        foreach (var file in files)
        {
            // Companion files carry another file's key in the Version column and are skipped, as are non-DLL files.
            if (!LongName(file[2]).EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || !System.Version.TryParse(file[3], out var version) || !components.TryGetValue(file[1], out var component)) continue;
            // The key file is the File row named by the component's KeyPath. When no row matches,
            // the file's own name is used.
            var key = files.FirstOrDefault(f => f[0] == component[2]);
            RuntimeSxsIdentity? assembly = assemblies.TryGetValue(component[0], out var names)
                ? new(names.GetValueOrDefault("name", ""), names.GetValueOrDefault("version", ""), names.GetValueOrDefault("processorArchitecture", ""), names.GetValueOrDefault("publicKeyToken", ""), names.GetValueOrDefault("language")!)
                : null;
            result.Add(new(LongName(file[2]), key is null ? LongName(file[2]) : LongName(key[2]), component[1], version, "", component[3], assembly));
        }
        return new RuntimeMsiPackage(Property("ProductCode"), Property("ProductName"), Property("Manufacturer"), Property("ProductVersion"), Architecture(path), result)
        { UpgradeCode = tables.GetValueOrDefault("UpgradeCode", "") };
    }

    /// <summary>Cabinet names of the Media table, in sequence order; embedded cabinets keep their leading '#'.</summary>
    internal static IReadOnlyList<string> MediaCabinets(string path) =>
        Query(path, "SELECT `Cabinet` FROM `Media` ORDER BY `DiskId`").Select(r => r[0]).Where(c => c.Length > 0).ToArray();

    internal static RuntimeMsiProduct ReadInstalledProduct(string product)
    {
        // Registration is read only for the installed state. Any other state returns just the code
        // and state.
        int state = MsiQueryProductStateW(product);
        if (state != MsiInstallState.Default) return new(product, state);
        // The architecture is read from the cached LocalPackage, so an unreadable cache throws.
        return new(product, state, Info(product, "InstalledProductName"), Info(product, "Publisher"), Info(product, "VersionString"), Architecture(Info(product, "LocalPackage")));
    }

    internal static RuntimeMsiPackage ReadInstalledPackage(string product) => ReadPackage(Info(product, "LocalPackage"));

    /// <summary>The cached LocalPackage must name the same product code, name, version and publisher as the installed registration.</summary>
    internal static void VerifyCachedIdentity(RuntimeMsiProduct product)
    {
        if (product.State != MsiInstallState.Default) throw new InvalidDataException("MSI 产品状态未确认：" + product.Code);
        var cached = ReadInstalledPackage(product.Code);
        // Product codes compare as GUIDs, so braces and letter case do not matter. Versions
        // compare as strings, so "14.0" and "14.0.0" differ.
        if (!Guid.TryParse(cached.Product, out var a) || !Guid.TryParse(product.Code, out var b) || a != b || !cached.Name.Equals(product.Name, StringComparison.OrdinalIgnoreCase)
            || !cached.Version.Equals(product.Version, StringComparison.OrdinalIgnoreCase) || !cached.Publisher.Equals(product.Publisher, StringComparison.OrdinalIgnoreCase) || cached.Architecture != product.Architecture)
            throw new InvalidDataException("缓存 MSI 与已安装产品身份不一致：" + product.Code);
    }

    internal static IReadOnlyList<string> RelatedProducts(string upgrade)
    {
        var codes = new List<string>();
        for (uint i = 0; i < 128; i++)
        {
            // 39 chars hold a 38-char braced GUID and its terminator.
            var buffer = new StringBuilder(39);
            uint result = MsiEnumRelatedProductsW(upgrade, 0, i, buffer);
            // 259 (no more items) ends the enumeration normally.
            if (result == 259) return codes;
            if (result != 0 || !Guid.TryParse(buffer.ToString(), out _)) throw new IOException("MSI 升级系列枚举失败：" + result);
            codes.Add(buffer.ToString());
        }
        throw new IOException("MSI 升级系列数量异常。");
    }

    /// <summary>The installed key path of a component; anything but a local install (state 3) throws with the state.</summary>
    internal static string ReadComponentPath(string product, string component)
    {
        // A path longer than the buffer yields a state other than 3 and so throws.
        uint length = 1024;
        var buffer = new StringBuilder((int)length);
        int state = MsiGetComponentPathW(product, component, buffer, ref length);
        if (state != 3) throw new RuntimeComponentPathException(state, "MSI 组件未在本机安装（状态 " + state + "）：" + component);
        return buffer.ToString();
    }

    private static string Info(string product, string property)
    {
        var value = new StringBuilder(4096); uint length = 4096;
        // Context 4 is the per-machine context, which takes a null SID. A value longer than 4096
        // chars fails the call and throws.
        uint result = MsiGetProductInfoExW(product, null, 4, property, value, ref length);
        return result == 0 ? value.ToString() : throw new IOException("MSI 登记读取失败：" + property + " " + result);
    }

    private static string Architecture(string path)
    {
        if (MsiGetSummaryInformationW(0, path, 0, out var summary) != 0) throw new IOException("MSI 架构无法读取。");
        try
        {
            var value = new StringBuilder(1024); uint length = 1024;
            // Property 7 is the template "platform;languages". "x64;1033" gives "x64" and
            // "Intel;1033" gives "x86".
            if (MsiSummaryInfoGetPropertyW(summary, 7, out _, out _, out _, value, ref length) != 0) throw new IOException("MSI 架构字段无法读取。");
            // "unknown" never equals "x64" or "x86", so ValidatePackage rejects such a package.
            return value.ToString().Split(';')[0].ToLowerInvariant() switch { "intel" => "x86", "x64" or "amd64" => "x64", _ => "unknown" };
        }
        finally { MsiCloseHandle(summary); }
    }

    /// <summary>A table the package does not have yields no rows.</summary>
    private static IEnumerable<string[]> Optional(string path, string query)
    {
        // Any IOException from the query, not only one for a missing table, yields no rows.
        try { return Query(path, query).ToArray(); } catch (IOException) { return []; }
    }

    private static List<string[]> Query(string path, string query)
    {
        uint opened = MsiOpenDatabaseW(path, nint.Zero, out var db);
        if (opened != 0) throw new IOException("无法只读打开 MSI：" + opened);
        // 0 marks a view that was never opened, and the finally does not close it.
        uint view = 0;
        try
        {
            uint result = MsiDatabaseOpenViewW(db, query, out view);
            if (result == 0) result = MsiViewExecute(view, 0);
            if (result != 0) throw new IOException("MSI 表查询失败（" + result + "）：" + query);
            // The field count is the commas before " FROM " plus one, so queries must use that
            // spacing. "SELECT `A`, `B` FROM `T`" gives 2.
            int fields = query[..query.IndexOf(" FROM ", StringComparison.Ordinal)].Count(c => c == ',') + 1;
            var rows = new List<string[]>();
            while ((result = MsiViewFetch(view, out var record)) == 0)
            {
                try
                {
                    var row = new string[fields];
                    for (uint i = 0; i < fields; i++)
                    {
                        var value = new StringBuilder(1024); uint length = 1024;
                        uint read = MsiRecordGetStringW(record, i + 1, value, ref length);
                        // 234 (more data) returns the needed length without the terminator, hence
                        // the extra char. A 1500-char value gets a 1501-char buffer.
                        if (read == 234) { value = new StringBuilder((int)length + 1); length++; read = MsiRecordGetStringW(record, i + 1, value, ref length); }
                        if (read != 0) throw new IOException("MSI 记录读取失败：" + read);
                        row[i] = value.ToString();
                    }
                    rows.Add(row);
                }
                finally { MsiCloseHandle(record); }
            }
            // The fetch loop stops on any non-zero code, and only 259 means every row was read.
            if (result != 259) throw new IOException("MSI 表读取失败（" + result + "）：" + query);
            return rows;
        }
        finally { if (view != 0) MsiCloseHandle(view); MsiCloseHandle(db); }
    }
}
