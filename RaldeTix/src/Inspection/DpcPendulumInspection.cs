/*
 * Verifies a user-supplied executable by exact length and SHA-256 before use, and loads and checks
 * a small JSON record of a process. CanonicalExe and NoLinks guard every path: only local
 * drive-letter .exe paths with no reparse point on any existing component pass. Read finds the
 * accepted path in settings and re-hashes the file on each call; Evaluate turns that status and
 * the Windows version into a support flag and a platform string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

public static class DpcPendulumInspection
{
    private const long DpcLength=306928;
    private const string DpcSha256="00a7c7b88877bf59dbaa70de734fcd3f287f1eb92caff4571a4c8e67a5dc0aca";
    public static string DataDirectory=>Path.Combine(AppDataPaths.Root,"PendulumDpc");
    public static string JournalPath=>Path.Combine(DataDirectory,"owned-process.json");
    /// <summary>
    /// Walks from the full path up to the drive root, where GetDirectoryName returns null;
    /// components that do not exist are skipped.
    /// </summary>
    public static void NoLinks(string path)
    {
        for(string cur=Path.GetFullPath(path);!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur)!)
            if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("DPC 文件与记录路径不能经过重解析点。");
    }

    public static string CanonicalExe(string path)
    {
        // A second colon after the drive, as in "C:\a.exe:s", is refused, as are quotes, NULs, UNC
        // paths and anything not starting with "X:\".
        if(string.IsNullOrWhiteSpace(path)||path.Length>4096||path.Length<4||!char.IsAsciiLetter(path[0])||path[1]!=':'||path[2]!='\\'
           ||path.Contains('"')||path.Contains('\0')||path.IndexOf(':',2)>=0
           ||!Path.GetExtension(path).Equals(".exe",StringComparison.OrdinalIgnoreCase))
            throw new IOException("请选择本地磁盘上的原版 DPC EXE，不接受网络路径、参数或其他文件类型。");
        var full=Path.GetFullPath(path);NoLinks(full);
        return full;
    }

    /// <summary>
    /// Returns the still-open stream, shared for reading only, so the verified file cannot be
    /// rewritten while the caller holds it; the caller disposes it.
    /// </summary>
    public static FileStream OpenVerified(string path)
    {
        path=CanonicalExe(path);
        var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        try
        {
            if(stream.Length!=DpcLength||
               !Convert.ToHexString(SHA256.HashData(stream)).Equals(DpcSha256,StringComparison.OrdinalIgnoreCase))
                throw new IOException("文件不是已核验的原版 DPC Latency Checker 1.4.0（306928 字节）。未运行或复制文件。");
            return stream;
        }
        catch{stream.Dispose();throw;}
    }

    public static DpcPendulumStatus Read()
    {
        try
        {
            var s=AppSettingsStore.ReadRequired();
            // Both the stored hash and a path must be present before the file is checked.
            if(s.OptimalClockDpcAcceptedSha!=DpcSha256||s.OptimalClockDpcExePath.Length==0)
                return new(false,"","先选择并核验玩家自备的原版 DPC 1.4.0 EXE，再检测并保存 1.0000ms 持有方式。");
            var path=CanonicalExe(s.OptimalClockDpcExePath);
            using var _=OpenVerified(path);
            return new(true,path,"自备 DPC 原件已核验；原版默认申请 1.0000ms。无需本工具的测试证书或 TESTSIGNING；系统仍可能拒绝旧驱动。");
        }
        catch(Exception ex){return new(false,"","DPC 准备未确认："+ex.Message);}
    }

    public static PendulumGlobalStatus Evaluate(Version version,DpcPendulumStatus status)
    {
        const string sha="00a7c7b88877bf59dbaa70de734fcd3f287f1eb92caff4571a4c8e67a5dc0aca";
        // Supported only for Windows 10.0 builds 17763 through 21999.
        bool supported=version.Major==10 && version.Minor==0 && version.Build>=17763 && version.Build<22000;
        // The path is upper-cased before hashing so different casings of one path give the same
        // id.
        var pathHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(status.ExePath.ToUpperInvariant())));
        var platform="win10-dpc-exe-v1/"+version+"/"+sha+"/"+pathHash;
        return new(){Supported=supported,Readable=supported,ExperimentalWindows10=supported,Win10Dpc=status,PlatformId=platform,Fingerprint=platform,Message=status.Message};
    }

    public static DpcPendulumJournal? ReadJournal()
    {
        NoLinks(JournalPath);
        FileStream stream;
        try{stream=new FileStream(JournalPath,FileMode.Open,FileAccess.Read,FileShare.Read);}
        catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
        try
        {
            // Only records of 1 to 32768 bytes are parsed.
            if(stream.Length is <=0 or >32768) throw new IOException("DPC 常驻记录大小异常，原件保留。");
            var value=JsonSerializer.Deserialize<DpcPendulumJournal>(stream)??throw new IOException("DPC 常驻记录为空。");
            ValidateJournal(value);return value;
        }
        finally{stream.Dispose();}
    }

    public static void ValidateJournal(DpcPendulumJournal value)
    {
        // Id must be 32 hex digits (GUID "N" form); Pid 0 is allowed only in the intent phase, and
        // any positive Pid needs positive StartTicks.
        bool invalid=!Guid.TryParseExact(value.Id,"N",out _)||!Guid.TryParse(value.BootId,out _)||
            value.Phase is not ("intent" or "running")||value.ControllerPid<=0||
            value.ControllerStartTicks<=0||value.Pid<0||(value.Pid>0&&value.StartTicks<=0)||(value.Phase=="running"&&value.Pid<=0)||value.ServicePath.Length>4096;
        if(invalid)throw new IOException("DPC 常驻记录身份不完整，未猜测或删除记录。");
        CanonicalExe(value.ExePath);
    }

}
