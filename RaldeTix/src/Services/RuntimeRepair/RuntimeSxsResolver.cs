/*
 * Finds the WinSxS folder that Windows binds for a legacy Visual C++ side-by-side assembly by
 * asking the loader instead of guessing paths. Resolve validates the identity, writes a throwaway
 * manifest that depends on it into a fresh temp folder, builds an activation context from that
 * manifest and queries each bound assembly. The matching assembly's directory and manifest must
 * both lie inside the Windows WinSxS store with no links on the way. The handle, the file and the
 * folder are released on every exit.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RaldeTix.Services.RuntimeRepair;

internal static class RuntimeSxsResolver
{
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct ACTCTX
    { public uint Size,Flags; public string Source; public ushort Architecture,Language; public string AssemblyDirectory,Resource,Application; public nint Module; }
    [StructLayout(LayoutKind.Sequential)]
    private struct AssemblyInfo
    { public uint Flags,IdentityLength,ManifestType,ManifestLength; public long ManifestTime; public uint PolicyType,PolicyLength; public long PolicyTime; public uint MetadataIndex,ManifestMajor,ManifestMinor,PolicyMajor,PolicyMinor,DirectoryLength; public nint Encoded,Manifest,Policy,Directory; public uint FileCount; }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern nint CreateActCtxW(ref ACTCTX context);
    [DllImport("kernel32.dll")] private static extern void ReleaseActCtx(nint context);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool QueryActCtxW(uint flags,nint context,nint index,uint kind,nint data,nuint length,out nuint required);
    /// <summary>
    /// Whitelist check, run before any manifest is written. The version must have all four parts:
    /// "9.0" parses but leaves Build and Revision at -1 and fails. Language may be null or 1–35
    /// letters, digits, '*' or '-', so an empty string fails.
    /// </summary>
    internal static void Validate(RuntimeSxsIdentity identity)
    {
        bool valid=Regex.IsMatch(identity.Name,"^Microsoft\\.VC(?:80|90)\\.(?:CRT|ATL|MFC|MFCLOC|OpenMP)$",RegexOptions.IgnoreCase)&&Version.TryParse(identity.Version,out var version)&&version.Build>=0&&version.Revision>=0;
        valid=valid&&identity.Architecture is "x86" or "amd64"; valid=valid&&identity.PublicKeyToken=="1fc8b3b9a1e18e3b"; valid=valid&&(identity.Language is null||Regex.IsMatch(identity.Language,"^[a-zA-Z0-9*\\-]{1,35}$"));
        if(!valid) throw new InvalidDataException("旧版 C++ SxS 程序集身份无效，未尝试路径猜测。");
    }
    /// <summary>
    /// The probe manifest's root has its own fixed identity and one dependency on the requested
    /// identity. Language is added only when non-null, since Validate already rejects an empty
    /// string.
    /// </summary>
    internal static string BuildManifest(RuntimeSxsIdentity identity)
    {
        Validate(identity); XNamespace n="urn:schemas-microsoft-com:asm.v1";
        var requested=new XElement(n+"assemblyIdentity",new XAttribute("type","win32"),new XAttribute("name",identity.Name),new XAttribute("version",identity.Version),new XAttribute("processorArchitecture",identity.Architecture),new XAttribute("publicKeyToken",identity.PublicKeyToken));
        if(!string.IsNullOrEmpty(identity.Language)) requested.Add(new XAttribute("language",identity.Language));
        return new XDocument(new XElement(n+"assembly",new XAttribute("manifestVersion","1.0"),new XElement(n+"assemblyIdentity",new XAttribute("type","win32"),new XAttribute("name","RaldeTix.RuntimeProbe"),new XAttribute("version","1.0.0.0"),new XAttribute("processorArchitecture",identity.Architecture)),new XElement(n+"dependency",new XElement(n+"dependentAssembly",requested)))).ToString();
    }
    internal static string Resolve(RuntimeSxsIdentity identity)
    {
        // A GUID-named folder per call keeps concurrent probes apart. Context starts at -1, the
        // invalid handle value, so finally releases only a handle that was actually created.
        var manifest=BuildManifest(identity); var typedRoot=Path.Combine(Path.GetTempPath(),"RaldeTix-sxs-probe-"+Guid.NewGuid().ToString("N")); var manifestPath=Path.Combine(typedRoot,"probe.manifest"); nint context=new(-1);
        Directory.CreateDirectory(typedRoot);
        try
        {
            File.WriteAllText(manifestPath,manifest,new UTF8Encoding(false)); var request=new ACTCTX{Size=(uint)Marshal.SizeOf<ACTCTX>(),Source=manifestPath}; context=CreateActCtxW(ref request);
            if(context==new nint(-1)) throw new IOException($"SxS {identity.Name}/{identity.Architecture} 无法激活：Win32 {Marshal.GetLastWin32Error()}。未触发安装。");
            // The loop starts at index 2 and runs through AssemblyCount inclusive, so index 1 is
            // never examined. Fewer than 2 assemblies leaves nothing to inspect, and more than 128
            // is treated as corrupt.
            var info=ReadContext(context); if(info.AssemblyCount is<2 or>128) throw new InvalidDataException("SxS 激活上下文程序集数异常。");
            // The first name, architecture and token match decides the outcome: if its directory
            // or manifest check throws, later assemblies are not tried.
            for(uint i=2;i<=info.AssemblyCount;i++) { var item=ReadAssembly(context,i); if(MatchesIdentity(item.Encoded,identity)) { var resolved=ResolveDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"WinSxS"),item.Directory); ValidateResolvedManifest(item.Manifest,identity); return resolved; } }
            throw new IOException("没有找到与请求身份匹配的已激活 C++ 共享程序集。");
        }
        finally { if(context!=new nint(-1)) ReleaseActCtx(context); if(File.Exists(manifestPath)) File.Delete(manifestPath); if(Directory.Exists(typedRoot)) Directory.Delete(typedRoot); }
    }
    /// <summary>
    /// Relative names are combined with root. Root gets exactly one trailing separator so that a
    /// sibling such as WinSxSExtra fails the prefix test. Every folder from the result up to root
    /// is then checked for reparse points.
    /// </summary>
    internal static string ResolveDirectory(string root,string directory)
    {
        if(string.IsNullOrWhiteSpace(directory)) throw new IOException("SxS 程序集没有目录。"); var fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var full=Path.GetFullPath(Path.IsPathFullyQualified(directory)?directory:Path.Combine(root,directory));
        if(!full.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase)) throw new IOException("SxS 解析目录不在系统组件存储中。");
        // With root C:\Windows\WinSxS (17 characters), the walk includes that folder and stops at
        // C:\Windows (10 characters).
        for(var cursor=new DirectoryInfo(full);cursor is not null&&cursor.FullName.Length>=fullRoot.TrimEnd(Path.DirectorySeparatorChar).Length;cursor=cursor.Parent)
            if((cursor.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("SxS 目录包含链接，未读取转向目标。");
        return full;
    }
    /// <summary>
    /// The name is the first comma-separated field, and architecture and token are matched as
    /// quoted attribute substrings, all ignoring case. Version is left to ValidateResolvedManifest.
    /// </summary>
    private static bool MatchesIdentity(string encoded,RuntimeSxsIdentity identity)
        => encoded.Split(',')[0].Trim().Equals(identity.Name,StringComparison.OrdinalIgnoreCase)
            && encoded.Contains("processorArchitecture=\""+identity.Architecture+"\"",StringComparison.OrdinalIgnoreCase)
            && encoded.Contains("publicKeyToken=\""+identity.PublicKeyToken+"\"",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The manifest file must be inside WinSxS and must not itself be a reparse point. It is parsed
    /// with DTDs prohibited, no resolver and a 4 Mi-character cap. A higher version passes:
    /// 9.0.30729.6161 satisfies a request for 9.0.21022.8, but not the reverse. Architecture and
    /// token compare case-sensitively.
    /// </summary>
    internal static void ValidateResolvedManifest(string path,RuntimeSxsIdentity requested)
    {
        var winSxS=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"WinSxS")).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var full=Path.GetFullPath(path);
        if(!full.StartsWith(winSxS,StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("SxS 清单不在系统组件存储中。");
        using var reader=XmlReader.Create(full,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4*1024*1024});
        var document=XDocument.Load(reader); XNamespace n="urn:schemas-microsoft-com:asm.v1";
        var identity=document.Root?.Element(n+"assemblyIdentity") ?? throw new InvalidDataException("SxS 清单缺少身份。");
        if(!string.Equals((string?)identity.Attribute("name"),requested.Name,StringComparison.OrdinalIgnoreCase)
            ||(string?)identity.Attribute("processorArchitecture")!=requested.Architecture
            ||(string?)identity.Attribute("publicKeyToken")!=requested.PublicKeyToken
            ||(string?)identity.Attribute("type")!="win32"
            ||!Version.TryParse((string?)identity.Attribute("version"),out var actual)
            ||actual<Version.Parse(requested.Version)) throw new InvalidDataException("解析到的 SxS 身份、架构或版本不符合要求。");
    }
    /// <summary>
    /// Two-call pattern: a sizing call with no buffer, then a real call into a buffer of the
    /// reported size, bounded to 16 bytes–1 MiB. The caller owns the returned buffer and must free
    /// it; on failure it is freed here.
    /// </summary>
    private static nint Query(nint context,nint index,uint kind)
    {
        QueryActCtxW(0,context,index,kind,0,0,out var required); if(required is<16 or>1048576) throw new IOException("SxS 查询缓冲长度无效："+Marshal.GetLastWin32Error());
        var buffer=Marshal.AllocHGlobal((int)required); if(!QueryActCtxW(0,context,index,kind,buffer,required,out _)) { Marshal.FreeHGlobal(buffer); throw new IOException("SxS 只读查询失败："+Marshal.GetLastWin32Error()); } return buffer;
    }
    [StructLayout(LayoutKind.Sequential)] private struct ContextInfo { public uint Flags,Format,AssemblyCount,ManifestType,ManifestChars,ConfigurationType,ConfigurationChars,AppType,AppChars; public nint Manifest,Configuration,App; }
    private static ContextInfo ReadContext(nint context) { var p=Query(context,nint.Zero,2); try { return Marshal.PtrToStructure<ContextInfo>(p); } finally { Marshal.FreeHGlobal(p); } }
    /// <summary>
    /// Kind 3 takes its index through a pointer to a 32-bit cell. Strings are copied before the
    /// buffer is freed, and a null pointer becomes an empty string, which ResolveDirectory rejects.
    /// </summary>
    private static (string Encoded,string Directory,string Manifest) ReadAssembly(nint context,uint index)
    {
        var indexPtr=Marshal.AllocHGlobal(4); Marshal.WriteInt32(indexPtr,(int)index); nint p=nint.Zero;
        try { p=Query(context,indexPtr,3); var info=Marshal.PtrToStructure<AssemblyInfo>(p); return (Marshal.PtrToStringUni(info.Encoded)??"",Marshal.PtrToStringUni(info.Directory)??"",Marshal.PtrToStringUni(info.Manifest)??""); }
        finally { if(p!=nint.Zero) Marshal.FreeHGlobal(p); Marshal.FreeHGlobal(indexPtr); }
    }
}
