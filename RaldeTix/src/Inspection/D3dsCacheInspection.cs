/*
 * Looks for evidence in the per-user D3DSCache folder that the graphics driver has cached shaders
 * for one specific game executable, and folds that evidence into an existing shader diagnosis.
 * Read derives the executable path from a pipeline-cache file path and a VEN/DEV pair from a
 * device id. ReadAt then walks the cache subfolders, matches .val files by a UTF-16 path sample
 * and opens SQLite files through ReadOnlyCacheDatabase to check the owning exe path, the tables
 * and the driver data. One Stopwatch is shared by the walk and by every database's progress
 * handler, so the whole scan stops after about two seconds. Combine turns the entries into
 * diagnosis text and may upgrade the level and layout.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

internal static class D3dsCacheInspection
{
    internal const string DriverCache = "6F75932F-7DFC-4FB0-B4B8-12DE1AC415DA";
    /// <summary>
    /// Failures never escape: a missing executable or any exception becomes evidence with no
    /// entries and one message.
    /// </summary>
    internal static D3dsCacheEvidence Read(string psoPath, string pnpDeviceId = "")
    {
        try
        {
            // The executable is looked up two folders above the file, e.g. C:\G\Game\Saved\x.pso
            // gives C:\G\Game\Binaries\Win64\<exe>.
            var exe=Path.Combine(Directory.GetParent(Path.GetFullPath(psoPath))?.Parent?.FullName??"","Binaries","Win64","DeltaForceClient-Win64-Shipping.exe");
            if(!File.Exists(exe))return new([],["未能核对当前安装的游戏程序路径，未关联系统缓存。"]);
            // For a device id such as PCI\VEN_1234&DEV_ABCD&SUBSYS… this yields
            // "VEN_1234&DEV_ABCD"; with no match Value is empty, which later makes the adapter
            // match null (unknown).
            var adapter=Regex.Match(pnpDeviceId,@"VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}",RegexOptions.IgnoreCase).Value;
            return ReadAt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"D3DSCache"),exe,adapter);
        }
        catch(Exception ex){return new([],["系统缓存关联未完成："+ex.Message]);}
    }

    /// <summary>
    /// Throws for embedded NULs, relative paths and paths starting with \\; trailing separators are
    /// trimmed so "C:\a\b\" and "C:\a\b" compare equal.
    /// </summary>
    internal static string Canonical(string path)
    {
        if(path.IndexOf('\0')>=0||!Path.IsPathFullyQualified(path)||path.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("不是本地完整程序路径。");
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Caps of 128 subfolders, 32 entries, 256 candidate files and 2000 ms throw into the outer
    /// catch, so entries found so far are still returned along with an error; per-file failures are
    /// caught separately and the walk goes on.
    /// </summary>
    internal static D3dsCacheEvidence ReadAt(string root,string executable,string adapter="")
    {
        var entries=new List<D3dsCacheEntry>();var errors=new List<string>();var clock=Stopwatch.StartNew();
        try
        {
            // Canonicalised first so the .val substring search and the app_id comparisons use the
            // same form of the path.
            executable=Canonical(executable);
            StartupItemStore.RejectLinks(root);
            // A missing cache root is an empty result with no errors.
            if(!Directory.Exists(root))return new([],[]);
            int budget=0;int groups=0;
            foreach(var group in Directory.EnumerateDirectories(root))
            {
                if(++groups>128)throw new IOException("系统缓存目录超过128个，当前关联未覆盖全部。");
                StartupItemStore.RejectLinks(group);
                foreach(var path in Directory.EnumerateFiles(group))
                {
                    // Checked before the extension filter, so once 32 entries exist the next file
                    // of any kind ends the walk.
                    if(entries.Count>=32)throw new IOException("关联结果超过32项，未覆盖全部。");
                    var ext=Path.GetExtension(path);
                    if(!ext.Equals(".dxcache",StringComparison.OrdinalIgnoreCase)&&!ext.Equals(".val",StringComparison.OrdinalIgnoreCase))continue;
                    // Only .dxcache and .val files count toward the 256 budget.
                    if(++budget>256||clock.ElapsedMilliseconds>2000)throw new IOException("系统缓存关联达到本次读取预算，未覆盖全部。");
                    try
                    {
                        StartupItemStore.RejectLinks(path);
                        using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
                        // 16 bytes is the length of the SQLite header compared below.
                        if(fs.Length<16)throw new IOException("系统缓存头不完整。");
                        if(ext.Equals(".val",StringComparison.OrdinalIgnoreCase))
                        {
                            // Decodes at most the first 64 KiB as UTF-16 and requires a NUL right
                            // after the path, so a longer path sharing the same prefix does not
                            // match; such an entry never claims driver data.
                            var sample=new byte[(int)Math.Min(65536,fs.Length)];fs.ReadExactly(sample);
                            if(System.Text.Encoding.Unicode.GetString(sample).Contains(executable+"\0",StringComparison.OrdinalIgnoreCase))
                              entries.Add(new(Path.GetFileName(path),executable,false,"index/value","仅匹配完整路径候选，未验证索引记录；不作为ASD已激活的依据。",null));
                            // An error is added for every .val file, matched or not, so any .val
                            // file leaves Errors non-empty.
                            errors.Add(Path.GetFileName(path)+"：分离索引格式尚未完整解析。");continue;
                        }
                        var header=new byte[16];fs.ReadExactly(header);
                        if(!header.AsSpan().SequenceEqual("SQLite format 3\0"u8))throw new IOException("未识别的系统缓存格式。");
                        // The database is opened immutable, which ignores journals, so a pending
                        // journal is refused here and checked again after the reads to catch one
                        // that appeared meanwhile.
                        EnsureNoJournal(path);
                        using var db=new ReadOnlyCacheDatabase(path,clock);
                        // Reading up to three rows is enough to tell a single owner apart from
                        // several.
                        var apps=db.Query("SELECT exe_path FROM app_id LIMIT 3",3);
                        // Several owners that include this exe throw; a library owned only by
                        // other programs is skipped silently below. Canonical throws for non-local
                        // owner paths, which lands in the per-file catch.
                        if(apps.Count>1&&apps.Any(r=>Canonical(r[0]).Equals(executable,StringComparison.OrdinalIgnoreCase)))throw new IOException("同一库存在多个程序归属，未作为三角洲独占证据。");
                        if(apps.Count!=1||apps[0].Count!=1)continue;
                        if(!Canonical(apps[0][0]).Equals(executable,StringComparison.OrdinalIgnoreCase))continue;
                        var file=Path.GetFileName(path);
                        bool deviceNamespace=file.StartsWith(DriverCache+"_VEN_10DE&",StringComparison.OrdinalIgnoreCase);
                        var marker="_"+adapter;var markerAt=file.IndexOf(marker,StringComparison.OrdinalIgnoreCase);
                        // Null without an adapter; true only when "_"+adapter is followed by '&'
                        // or '.', e.g. adapter VEN_1234&DEV_0001 matches "…_VEN_1234&DEV_0001&…"
                        // but not "…_VEN_1234&DEV_00012…". Only the first occurrence is checked.
                        bool? match=adapter.Length==0?null:
                            (markerAt>=0&&markerAt+marker.Length<file.Length&&(file[markerAt+marker.Length]=='&'||file[markerAt+marker.Length]=='.'));
                        // keys and vals are listed in the query, but only the presence of
                        // compiler_id sets the flag.
                        bool tableOnly=db.Query("SELECT name FROM sqlite_master WHERE type='table' AND name IN ('keys','vals','compiler_id')",4).Any(r=>r[0]=="compiler_id");
                        // Run only for device-namespace libraries with compiler_id; one row means
                        // some type-0 blob longer than 32 bytes is joined to a key, which becomes
                        // HasDriverData.
                        var valID= deviceNamespace&&tableOnly?db.Query("SELECT length(v.value) FROM vals v JOIN keys k ON k.keyid=v.keyid WHERE v.type=0 AND typeof(v.value)='blob' AND length(v.value)>32 LIMIT 1",1):[];
                        var families=tableOnly?db.Query("SELECT family FROM compiler_id LIMIT 2",2):[];
                        EnsureNoJournal(path);
                        entries.Add(new(file,executable,valID.Count==1,"SQLite",deviceNamespace
                            ? "完整exe归属已核对；"+(valID.Count==1?"发现关联键的非空驱动缓存记录。":"未取得有效驱动数据记录。")+
                              " 编译器="+string.Join(",",families.Select(r=>r[0]))+(match==false?"；显卡VEN/DEV不匹配，不用于当前判定。":match==true?"；显卡VEN/DEV一致。":"；当前显卡标识未取得。")+" 编译器标识未映射为当前驱动版本，不证明当前仍在使用。"
                            : "完整exe归属已核对；转换/其他会话库，不作为驱动托管缓存已使用的证据。",match));
                    }
                    catch(Exception ex){errors.Add(Path.GetFileName(path)+"："+ex.Message);}
                }
            }
        }
        catch(Exception ex){errors.Add(ex.Message);}
        // At most 32 errors are kept, each cut to 300 characters.
        return new(entries,errors.Take(32).Select(e=>e.Length>300?e[..300]:e).ToArray());
    }

    /// <summary>
    /// For the -wal and -journal companions, a reparse point or a non-empty file throws; a missing
    /// file or folder, or an empty file, passes.
    /// </summary>
    private static void EnsureNoJournal(string path)
    {
        foreach(var suffix in new[]{"-wal","-journal"})
        {
            try
            {if((File.GetAttributes(path+suffix)&FileAttributes.ReparsePoint)!=0||new FileInfo(path+suffix).Length>0)throw new IOException("存在未合并日志，未按immutable忽略日志读取旧快照。");}
            catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
        }
    }

    internal static ShaderDiagnosis Combine(ShaderDiagnosis original,D3dsCacheEvidence evidence)
    {
        // Copied so the input diagnosis's list is left unchanged.
        var details=original.Details.ToList();
        // The tally includes entries whose adapter match is unknown (null), unlike the upgrade
        // test below.
        details.Add($"D3DSCache归属交叉核对：同一游戏完整exe路径命中 {evidence.Entries.Count} 个库，其中未发现显卡冲突的驱动数据记录证据 {evidence.Entries.Count(e=>e.HasDriverData&&e.MatchesAdapter!=false)} 个。");
        details.AddRange(evidence.Entries.Select(e=>"· "+e.FileName+"："+e.Detail));
        if(!evidence.Complete)details.Add("系统缓存关联未覆盖全部："+string.Join("；",evidence.Errors));
        details.Add("ASD提示是本工具的缓存落盘证据判定；目录容量、转换库或子进程缓存不算有效证据，记录本身不证明实时写入或驱动开关。");
        // E.g. level B, layout BPath and one entry with driver data and MatchesAdapter true gives
        // Bicd and AsdPath with uncertainty cleared; if that entry's match were null, the original
        // level, layout, summary and advice are kept.
        bool b=original.Level==ShaderDiagLevel.B&&original.CacheLayout==ShaderCacheLayout.BPath
            &&evidence.Entries.Any(e=>e.HasDriverData&&e.MatchesAdapter==true);
        if(b)details.Add("本地 B 层缓存仍存在，可能是旧残留或两种路径并存；不因此将 ASD 标黄，也不据此断言 B 已停止写入。");
        return new ShaderDiagnosis{Level=b?ShaderDiagLevel.Bicd:original.Level,CacheLayout=b?ShaderCacheLayout.AsdPath:original.CacheLayout,IsLayoutUncertain=!b&&original.IsLayoutUncertain,SystemCache=evidence,
            Summary=b?"ASD已激活；已核对三角洲系统缓存归属及显卡标识。":original.Summary,
            Details=details,
            Advice=b?"已取得匹配显卡的系统缓存落盘证据，无需仅因本地 B 文件并存而清理。此为缓存证据判定，未直接读取驱动开关或验证实时写入。":original.Advice};
    }
}

/// <summary>
/// Opens one SQLite file through the system winsqlite3 library, read-only and immutable, and
/// returns query results as strings.
/// </summary>
internal sealed class ReadOnlyCacheDatabase:IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int Progress(IntPtr state);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_open_v2(byte[] filename,out IntPtr db,int flags,IntPtr vfs);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_db_readonly(IntPtr db,byte[] schema);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int bytes,out IntPtr statement,IntPtr tail);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_step(IntPtr statement);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr sqlite3_column_text(IntPtr statement,int column);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_column_bytes(IntPtr statement,int column);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_column_count(IntPtr statement);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_finalize(IntPtr statement);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_close_v2(IntPtr db);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_limit(IntPtr db,int id,int value);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void sqlite3_progress_handler(IntPtr db,int operations,Progress callback,IntPtr state);
    private IntPtr _db;
    /// <summary>
    /// Held in a field so the delegate stays reachable while native code keeps the callback
    /// pointer; Dispose ends with GC.KeepAlive on it.
    /// </summary>
    private readonly Progress _progress;

    internal ReadOnlyCacheDatabase(string path,Stopwatch clock)
    {
        // Returns 1 once the shared clock passes 2000 ms; a non-zero return interrupts the running
        // statement, so step stops short of done and Query throws.
        _progress=(_=>clock.ElapsedMilliseconds>2000?1:0);
        try
        {
            // The URI asks for read-only, immutable access with a private cache, and the flags
            // enable read-only, URI names and private cache; the handle must also report main as
            // read-only.
            if(sqlite3_open_v2(Utf8(new Uri(Path.GetFullPath(path)).AbsoluteUri+"?mode=ro&immutable=1&cache=private"),out _db,0x00040041,IntPtr.Zero)!=0||sqlite3_db_readonly(_db,Utf8("main"))!=1)
                throw new IOException("只读系统SQLite打开失败。");
            // Limits maximum string/blob length to 16 MiB, SQL text to 4096 bytes and columns to
            // 64.
            sqlite3_limit(_db,0,16777216);sqlite3_limit(_db,1,4096);sqlite3_limit(_db,2,64);
            // The callback runs every 500 virtual-machine steps, and schema-defined functions are
            // not trusted.
            sqlite3_progress_handler(_db,500,_progress,IntPtr.Zero);Query("PRAGMA trusted_schema=OFF",0);
        }
        catch{Dispose();throw;}
    }

    /// <summary>
    /// Steps until SQLite reports done (101); rows (100) beyond maxRows throw instead of
    /// truncating, so maxRows 0 demands a statement with no rows. Any other step result, including
    /// an interrupt, throws.
    /// </summary>
    internal List<List<string>> Query(string sql,int maxRows)
    {
        IntPtr st=IntPtr.Zero;
        try
        {
            if(sqlite3_prepare_v2(_db,Utf8(sql),-1,out st,IntPtr.Zero)!=0)throw new IOException("系统缓存表结构不受支持。");
            var rows=new List<List<string>>();int r;
            while((r=sqlite3_step(st))==100)
            {
                if(rows.Count>=maxRows)throw new IOException("系统缓存元数据条数超过上限。");
                var row=new List<string>();int cols=sqlite3_column_count(st);
                if(cols>8)throw new IOException("系统缓存列数异常。");
                for(int c=0;c<cols;c++)
                {
                    // Text is fetched before the byte count so the count refers to the UTF-8 form;
                    // a NULL value becomes "".
                    var p=sqlite3_column_text(st,c);int n=sqlite3_column_bytes(st,c);
                    if(n>32*1024)throw new IOException("系统缓存元数据过长。");
                    row.Add(p==IntPtr.Zero?"":Marshal.PtrToStringUTF8(p,n)??"");
                }
                rows.Add(row);
            }
            if(r!=101)throw new IOException("系统缓存读取中断、损坏或超过本次预算。");
            return rows;
        }
        finally{if(st!=IntPtr.Zero)sqlite3_finalize(st);}
    }

    public void Dispose()
    {if(_db!=IntPtr.Zero){sqlite3_close_v2(_db);_db=IntPtr.Zero;}GC.KeepAlive(_progress);}
    /// <summary>
    /// Native calls expect NUL-terminated UTF-8 strings.
    /// </summary>
    private static byte[] Utf8(string text)=>System.Text.Encoding.UTF8.GetBytes(text+"\0");
}
