/*
 * Locates and checks installed Visual C++ 14.x redistributable MSI products through msi.dll and
 * the registry Uninstall keys. Read checks a product from one of the fixed Families.
 * DiscoverMsiProducts walks four hive/view combinations for other matching entries and passes each
 * code to ReadAnyWithDiagnostics. Both readers first pass the installer state through
 * RequireInstalledState, then compare registration values from Product with values read from the
 * cached package by Property and Architecture; on failure they record a final diagnostic
 * observation and rethrow.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RaldeTix.Inspection;
using Microsoft.Win32;
using static RaldeTix.Services.Vc14CatalogInspection;

namespace RaldeTix.Services;

static class Vc14Catalog
{
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern int MsiQueryProductStateW(string product);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiEnumRelatedProductsW(string upgrade,uint reserved,uint index,StringBuilder product);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiGetProductInfoExW(string product,string sid,uint context,string property,StringBuilder value,ref uint length);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiOpenDatabaseW(string path,nint mode,out uint db);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiDatabaseOpenViewW(uint db,string query,out uint view);
    [DllImport("msi.dll")] static extern uint MsiViewExecute(uint view,uint record);
    [DllImport("msi.dll")] static extern uint MsiViewFetch(uint view,out uint record);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiRecordGetStringW(uint record,uint field,StringBuilder value,ref uint length);
    [DllImport("msi.dll")] static extern uint MsiCreateRecord(uint count);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiRecordSetStringW(uint record,uint field,string value);
    [DllImport("msi.dll")] static extern uint MsiCloseHandle(uint handle);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiGetSummaryInformationW(uint db,string path,uint update,out uint summary);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiSummaryInfoGetPropertyW(uint summary,uint property,out uint type,out int number,out System.Runtime.InteropServices.ComTypes.FILETIME time,StringBuilder value,ref uint length);
    /// <summary>
    /// Four fixed families, one for each architecture and role pair, each keyed by its upgrade
    /// code.
    /// </summary>
    internal static readonly (string Architecture,string Role,string UpgradeCode)[] Families =
    {
        ("x64","Minimum","{36F68A90-239C-34DF-B58C-64B30153CE35}"),
        ("x64","Additional","{9B0BAA88-E15F-3A1F-ACC0-B206E9DDF71C}"),
        ("x86","Minimum","{65E5BD06-6392-3027-8C26-853107D3CF1A}"),
        ("x86","Additional","{C78B8E51-0C65-377E-85D1-282F689FE505}")
    };

    /// <summary>
    /// Matches only whole names, case-insensitively, such as 'Visual C++ Library CRT X64 Desktop
    /// Appx Package' or 'Visual C++ Library CRT Appx Resource Package'; DiscoverMsiProducts skips
    /// these.
    /// </summary>
    internal static bool IsAppxPackage(string name)=>Regex.IsMatch(name,@"^Visual C\+\+ Library CRT (?:(?:ARM64|X64|X86) )?(?:Desktop )?Appx (?:Resource )?Package$",RegexOptions.IgnoreCase);

    internal static Vc14Severity Classify(string name,string version,bool installedMsi,IReadOnlyList<Vc14Entry> products)
        => Vc14CatalogInspection.Classify(name,version,installedMsi,products);

    internal static Vc14Severity Classify(string name,string version)
        => Vc14CatalogInspection.Classify(name,version);

    /// <summary>
    /// Sorting by code first, case-insensitively, means two scans that list the same products in a
    /// different order produce the same uppercase hex SHA-256.
    /// </summary>
    internal static string Fingerprint(Vc14Scan scan,bool includeLegacy=true)
    {
        var material=JsonSerializer.Serialize(new{products=scan.Products.OrderBy(p=>p.Code,StringComparer.OrdinalIgnoreCase),issues=""});
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    internal static void Validate(Vc14Entry product,string cacheCode,string cacheName,string cacheVersion,string publisher,string architecture,string upgrade)
        => Vc14CatalogInspection.Validate(product,cacheCode,cacheName,cacheVersion,publisher,architecture,upgrade);

    internal static Vc14Scan Scan() => Vc14CatalogInspection.Scan();

    internal static bool SameVersion(string a,string b)
    {
        if(!Version.TryParse(a,out var left)||!Version.TryParse(b,out var right))return false;
        static int P(int v)=>Math.Max(0,v);
        return left.Major==right.Major&&left.Minor==right.Minor&&P(left.Build)==P(right.Build)&&P(left.Revision)==P(right.Revision);
    }

    internal static IEnumerable<(RegistryHive hive,RegistryView view)> RegistryViews()
    {
        yield return(RegistryHive.LocalMachine,RegistryView.Registry64);yield return(RegistryHive.LocalMachine,RegistryView.Registry32);
        yield return(RegistryHive.CurrentUser,RegistryView.Registry64);yield return(RegistryHive.CurrentUser,RegistryView.Registry32);
    }
    /// <summary>
    /// Prefers DisplayVersion, then BundleVersion, then a packed integer Version; a null key, or a
    /// key with none of these, gives an empty string.
    /// </summary>
    internal static string RegistrationVersion(RegistryKey? key)
    {
        if(key is null) return "";
        if(key.GetValue("DisplayVersion") is string display && !string.IsNullOrWhiteSpace(display)) return display;
        if(key.GetValue("BundleVersion") is string bundle && !string.IsNullOrWhiteSpace(bundle)) return bundle;
        if(key.GetValue("Version") is int packed&&packed>0){var major=(packed>>24)&255;var minor=(packed>>16)&255;var build=(packed>>8)&255;var revision=packed&255;return $"{major}.{minor}.{build}.{revision}";}
        return "";
    }

    // 用注册表动态发现真实已安装项，补足固定家族外的精确 MSI 代码。
    internal static IEnumerable<Vc14Entry> DiscoverMsiProducts(HashSet<string> knownCodes,ICollection<string>? issues=null,Vc14MsiDiagnosticSession? diagnostics=null)
    {
        // Runs lazily, and each hive, Uninstall key and subkey is disposed as iteration moves on;
        // the caller must finish enumerating or dispose the enumerator to release them.
        foreach(var (hiveName,view) in RegistryViews())
        {
            using var hive=RegistryKey.OpenBaseKey(hiveName,view);
            using var root=hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach(var id in root?.GetSubKeyNames()??Array.Empty<string>())
            {
                // Only subkeys named as GUIDs are considered, and codes already in knownCodes are
                // skipped using the comparer the caller gave the set.
                if(!Guid.TryParse(id,out _)||knownCodes.Contains(id))continue;
                using var sub=root!.OpenSubKey(id);if(sub is null)continue;
                var name=sub.GetValue("DisplayName") as string??"";
                var version=RegistrationVersion(sub);
                // Keeps an entry only if its name mentions Visual C++, it is not a Debug or Appx
                // entry, and it either says 'Visual C++ v14' or has a version with major part 14.
                if(!name.Contains("Visual C++",StringComparison.OrdinalIgnoreCase)||name.Contains("Debug",StringComparison.OrdinalIgnoreCase)||IsAppxPackage(name)||
                    (!name.Contains("Visual C++ v14",StringComparison.OrdinalIgnoreCase)&&!(Version.TryParse(version,out var productVersion)&&productVersion.Major==14)))continue;
                // Goes on only when WindowsInstaller is the integer 1; a missing value or a string
                // value skips the entry.
                if(sub.GetValue("WindowsInstaller") is not int installer||installer!=1)continue;
                Vc14Entry? product;
                // A failed read becomes an issue text, through diagnostics when present, and the
                // loop continues. The yield sits outside the try because C# forbids yield inside a
                // try that has a catch.
                try{product=ReadAnyWithDiagnostics(id,diagnostics,"动态登记 "+hiveName+"/"+view+"/"+id);}catch(Exception ex){if(diagnostics is null)issues?.Add("动态 MSI 登记待核对："+name+"："+ex.Message);else diagnostics.AddIssue(issues,"动态 MSI 登记待核对："+name,ex,id);continue;}
                if(product is not null)yield return product;
            }
        }
    }

    internal static IReadOnlyList<string> ApprovedClients(Vc14Entry entry)=>Vc14DependencyPolicy.Read(entry).Clients;

    // 只授权能由安装器条件证明的非 RaldeTix 共享家族；未知管理者或读取失败时拒绝卸载。
    internal static string? DependencyIssue(IReadOnlyList<Vc14Entry> products)
    {
        // Returns the message of the first product whose policy read throws; null means the policy
        // was read for every product.
        try{foreach(var product in products)Vc14DependencyPolicy.Read(product);return null;}catch(Exception ex){return"共享依赖无法核对，未执行卸载："+ex.Message;}
    }
    internal static Vc14Entry? Read(string code,string arch,string role,string upgrade,Vc14MsiDiagnosticSession? diagnostics=null,string source="执行前固定家族核对")
    {
        // Null means the state reports not installed; any other state that is not accepted throws
        // before a property is read.
        int state=MsiQueryProductStateW(code); if(!RequireInstalledState(code,state,diagnostics,source))return null;
        try{
            var name=Product(code,"InstalledProductName");var version=Product(code,"VersionString");var installedPublisher=Product(code,"Publisher");var path=Product(code,"LocalPackage");
            if(!File.Exists(path))throw new System.IO.IOException("缓存 MSI 缺失："+code);
            var entry=new Vc14Entry(code,name,version,arch,role,upgrade);
            // Checks the registration against the cached package. Validate runs before the
            // publisher check, so either one may be the failure reported.
            Validate(entry,Property(path,"ProductCode"),Property(path,"ProductName"),Property(path,"ProductVersion"),Property(path,"Manufacturer"),Architecture(path),Property(path,"UpgradeCode"));
            if(!installedPublisher.Equals("Microsoft Corporation",StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException("已安装发布者不符。");
            return entry;
        }catch{diagnostics?.Observe(code,state,source,true);throw;}
    }

    // 清理目标是已安装、代码精确、规范名和微软发布者都能核实的项目；未安装条目只需保留证据。
    internal static Vc14Entry? ReadAny(string code)=>ReadAnyWithDiagnostics(code,null,"执行前动态家族核对");
    private static Vc14Entry? ReadAnyWithDiagnostics(string code,Vc14MsiDiagnosticSession? diagnostics,string source)
    {
        int state=MsiQueryProductStateW(code); if(!RequireInstalledState(code,state,diagnostics,source))return null;
        try{
            var name=Product(code,"InstalledProductName");var version=Product(code,"VersionString");var publisher=Product(code,"Publisher");var path=Product(code,"LocalPackage");
            if(!File.Exists(path))throw new System.IO.IOException("缓存 MSI 缺失："+code);
            var cacheCode=Property(path,"ProductCode");var cacheName=Property(path,"ProductName");var cacheVersion=Property(path,"ProductVersion");
            var cachePublisher=Property(path,"Manufacturer");var arch=Architecture(path);var upgrade=Property(path,"UpgradeCode");
            // Both codes must parse to the same non-empty GUID, name and version must match the
            // cache, both publishers must be Microsoft Corporation, and the major version must be
            // 14. For example, 'Microsoft Visual C++ 2022 x64 Additional Runtime - 14.40…' passes
            // when the cached template maps to x64.
            if(!Guid.TryParse(code,out var installedId)||installedId==Guid.Empty||!Guid.TryParse(cacheCode,out var installerId)||installedId!=installerId||!name.Equals(cacheName,StringComparison.OrdinalIgnoreCase)||
                !version.Equals(cacheVersion,StringComparison.OrdinalIgnoreCase)||!publisher.Equals("Microsoft Corporation",StringComparison.OrdinalIgnoreCase)||
                !cachePublisher.Equals("Microsoft Corporation",StringComparison.OrdinalIgnoreCase)||!Version.TryParse(version,out var parsedVersion)||parsedVersion.Major!=14||
                !Regex.IsMatch(name,@"^Microsoft Visual C\+\+ (?:2015|2017|2019|2022|2026|v14) "+arch+@" (Minimum|Additional) Runtime - 14\.",RegexOptions.IgnoreCase))
                throw new System.IO.InvalidDataException("MSI 的身份、版本、架构或发布者不属于可核验的微软 C++ 14.x 可再发行组件。");
            // The role comes from the already matched name: the example above gives Additional,
            // and any other name gives Minimum.
            var role=name.Contains(" Additional ",StringComparison.OrdinalIgnoreCase)?"Additional":"Minimum";
            return new Vc14Entry(code,name,version,arch,role,upgrade);
        }catch{diagnostics?.Observe(code,state,source,true);throw;}
    }

    // 状态诊断统一在本层裁决；未知状态不得静默当作未安装。
    internal static bool RequireInstalledState(string code,int state,Vc14MsiDiagnosticSession? diagnostics,string source)
    {
        // The state is observed before it is judged, so when diagnostics exist every state is
        // recorded, including -1.
        var first=diagnostics?.Observe(code,state,source,false);
        // -1 means not installed and 5 means installed. Any other value throws, using the
        // session's first observation if there is one, otherwise a fresh capture.
        if(state==-1)return false;
        if(state==5)return true;
        throw new Vc14MsiStateException(first??Vc14MsiStateDiagnostics.Capture(code,state,new Vc14MsiDiagnosticWindowsPlatform(),true));
    }

    // Windows Installer 卸载命令可能带参数且没有引号。先解析出启动器本身：优先带引号的
    // executable，其次扩展名为 exe 的 token，最后才使用第一个空白切分。
    internal static (string executable,string arguments) SplitUninstallCommand(string command)
    {
        // '"C:\A B\x.exe" /u' splits at the closing quote, 'MsiExec.exe /X{code}' splits after
        // '.exe', and 'tool /q' splits at the first space. A pair of empty quotes fails closing>1
        // and falls through to the later rules.
        var trimmed=command.Trim();if(trimmed.Length==0)return("","");
        if(trimmed[0]=='"') {
            var closing=trimmed.IndexOf('"',1);
            if(closing>1)return(trimmed[1..closing].Trim(),trimmed[(closing+1)..].Trim());
        }
        int exeIndex=trimmed.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);
        if(exeIndex>=0)return(trimmed[..(exeIndex+4)].Trim(),trimmed[(exeIndex+4)..].Trim());
        int firstSpace=trimmed.IndexOf(' ');
        return firstSpace<0?(trimmed,""):(trimmed[..firstSpace].Trim(),trimmed[(firstSpace+1)..].Trim());
    }

    /// <summary>
    /// A rooted path counts only if the file exists. A bare name is looked up in the system
    /// directories, then in each PATH folder, and the first full path that exists is returned;
    /// exceptions give null or skip that folder.
    /// </summary>
    internal static string? ResolveUninstallExecutable(string command)
    {
        var (executable,_)=SplitUninstallCommand(command);
        if(executable.Length==0)return null;
        try{
            if(Path.IsPathRooted(executable))return File.Exists(executable)?executable:null;
            var roots=new[]{Environment.SystemDirectory,Environment.GetFolderPath(Environment.SpecialFolder.System),Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)};
            foreach(var root in roots){if(root.Length==0)continue;var candidate=Path.Combine(root,executable);if(File.Exists(candidate))return Path.GetFullPath(candidate);}
            var path=Environment.GetEnvironmentVariable("PATH")??"";
            foreach(var folder in path.Split(';',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries)){try{var candidate=Path.Combine(folder,executable);if(File.Exists(candidate))return Path.GetFullPath(candidate);}catch{}}
            return null;
        }catch{return null;}
    }

    internal static bool UninstallExecutableAvailable(string command)=>ResolveUninstallExecutable(command)!=null;

    /// <summary>
    /// Lists the product codes that share an upgrade code, one index per call. Result 259 ends the
    /// list; any other nonzero result or non-GUID text throws, and so does reaching 128 entries.
    /// The 39-character buffer holds a braced GUID plus its terminator.
    /// </summary>
    static IReadOnlyList<string> Related(string upgrade)
    {
        var codes=new List<string>();
        for(uint i=0;i<128;i++){var buffer=new StringBuilder(39);uint result=MsiEnumRelatedProductsW(upgrade,0,i,buffer);
            if(result==259)return codes;if(result!=0||!Guid.TryParse(buffer.ToString(),out _))throw new System.IO.IOException("MSI 家族枚举失败："+result);
            codes.Add(buffer.ToString());}
        throw new System.IO.IOException("MSI 家族数量异常。");
    }

    static string Product(string code,string property)
    {
        var value=new StringBuilder(4096);uint length=4096;
        // Any nonzero result throws with the property name and the result code, so callers never
        // get a partial value.
        uint result=MsiGetProductInfoExW(code,null,4,property,value,ref length);
        if(result!=0)throw new System.IO.IOException("MSI 登记读取失败："+property+" "+result);
        return value.ToString();
    }

    static string Property(string path,string property)
    {
        // Handles start at 0, so the finally block closes only the ones that were opened, and the
        // database last. A property with no row makes the fetch fail, which throws.
        uint db=0,view=0,record=0,parameters=0;
        uint result=MsiOpenDatabaseW(path,nint.Zero,out db);
        if(result!=0)throw new System.IO.IOException("无法只读打开 MSI："+result);
        try{
            result=MsiDatabaseOpenViewW(db,"SELECT `Value` FROM `Property` WHERE `Property`=?",out view);
            // Each step runs only if the previous one returned 0, so the first failure code is the
            // one reported; a failed record creation is reported as 1627.
            if(result==0){parameters=MsiCreateRecord(1);result=parameters==0?1627u:MsiRecordSetStringW(parameters,1,property);}
            if(result==0)result=MsiViewExecute(view,parameters);if(result==0)result=MsiViewFetch(view,out record);
            var value=new StringBuilder(4096);uint length=4096;
            if(result==0)result=MsiRecordGetStringW(record,1,value,ref length);
            if(result!=0)throw new System.IO.IOException("MSI 属性读取失败："+property+" "+result);
            return value.ToString();
        }finally{if(record!=0)MsiCloseHandle(record);if(parameters!=0)MsiCloseHandle(parameters);if(view!=0)MsiCloseHandle(view);MsiCloseHandle(db);}
    }
    static string Architecture(string path)
    {
        if(MsiGetSummaryInformationW(0,path,0,out var summary)!=0) throw new System.IO.IOException("MSI 架构无法读取。");
        try
        {
            var value=new StringBuilder(1024);uint length=1024;
            if(MsiSummaryInfoGetPropertyW(summary,7,out _,out _,out _,value,ref length)!=0) throw new System.IO.IOException("MSI 架构字段无法读取。");
            // Summary property 7 is split at ';' and its first part is mapped: 'Intel' to x86,
            // 'x64' or 'amd64' to x64, and anything else to 'unknown'.
            return value.ToString().Split(';')[0].ToLowerInvariant() switch{"intel"=>"x86","x64"or"amd64"=>"x64",_=>"unknown"};
        }finally{MsiCloseHandle(summary);}
    }
    /// <summary>
    /// Looser than RequireInstalledState, because here any state other than -1 counts as installed.
    /// </summary>
    internal static bool Installed(string code) => MsiQueryProductStateW(code)!=-1;
}
