/*
 * Lists Windows startup registrations and snapshots each one as a StartupItemOriginal. It reads
 * Run values from the current-user hive, the local-machine hive and the 32-bit WOW6432Node key,
 * plus .lnk and .url files in the per-user and all-users Startup folders. Discover walks every
 * StartupItemScope, and Read merges those snapshots with backups from StartupItemStore by Id.
 * Present turns each live/backup pair into a StartupItemInfo whose state follows from which side
 * exists and whether the contents match. ReadBackups starts from the stored backups instead, and
 * both reports cap item counts, command text and errors.
 */
using System.Security.Principal;
using Microsoft.Win32;
using RaldeTix.Services;
namespace RaldeTix.Inspection;
/// <summary>
/// The optional strings default to empty, so callers can supply only a state and a version.
/// </summary>
public sealed record ShaderDriverReading(ShaderGpuDetectionState State, string Version, string Raw = "", string Source = "", string Adapter = "", string PnpDeviceId = "");
public static class StartupItemInspection
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string Run32Key = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Throws when the process token has no user SID, so the store is never built with an empty
    /// identity.
    /// </summary>
    public static string CurrentSid => WindowsIdentity.GetCurrent().User?.Value ?? throw new IOException("无法核对当前用户身份。");
    /// <summary>
    /// Each call builds a new store under AppDataPaths.Root\StartupItems, bound to the current
    /// user's SID.
    /// </summary>
    public static StartupItemStore Store() => new(Path.Combine(AppDataPaths.Root, "StartupItems"), CurrentSid);
    /// <summary>
    /// The default arm labels LocalMachineStartupFolder and any scope not listed.
    /// </summary>
    public static string Source(StartupItemScope scope) => scope switch { StartupItemScope.CurrentUser=>"当前用户 · Run", StartupItemScope.LocalMachine=>"所有用户 · Run", StartupItemScope.LocalMachine32All=>"所有用户 · 32位Run", StartupItemScope.CurrentUserStartupFolder=>"当前用户 · 启动文件夹", _=>"所有用户 · 启动文件夹" };
    public static string Folder(StartupItemScope scope)
    {
        var path=scope switch
        {
            StartupItemScope.CurrentUserStartupFolder=>Environment.GetFolderPath(Environment.SpecialFolder.Startup,Environment.SpecialFolderOption.DoNotVerify),
            StartupItemScope.LocalMachineStartupFolder=>Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup,Environment.SpecialFolderOption.DoNotVerify),
            _=>throw new ArgumentException("不是启动目录范围。")
        };
        // Relative and UNC (\\ prefixed) paths are refused, so only fully qualified local paths
        // reach RejectLinks.
        if(!Path.IsPathFullyQualified(path)||path.StartsWith(@"\\",StringComparison.Ordinal))
            throw new IOException("启动目录不是可核对的本地绝对路径。");
        StartupItemStore.RejectLinks(path); return path;
    }
    public static RegistryKey OpenRun(StartupItemScope scope,bool writable=false)
    {
        if(scope is not StartupItemScope.CurrentUser and not StartupItemScope.LocalMachine and not StartupItemScope.LocalMachine32All)throw new ArgumentException("不是Run范围。");
        // The explicit 64-bit view keeps RunKey on the native key even in a 32-bit process, so
        // 32-bit entries are reached only through Run32Key. The root is disposed here, and the
        // returned subkey, which is null if absent, belongs to the caller.
        using var root=RegistryKey.OpenBaseKey(scope==StartupItemScope.CurrentUser?RegistryHive.CurrentUser:RegistryHive.LocalMachine,RegistryView.Registry64);
        return root.OpenSubKey(scope==StartupItemScope.LocalMachine32All?Run32Key:RunKey,writable);
    }
    public static string ShortcutPath(StartupItemScope scope,string name)
    {
        // The name must be a bare file name: "..\x.lnk" fails because GetFileName returns "x.lnk".
        // The colon check also stops names from addressing an alternate data stream.
        if(string.IsNullOrEmpty(name)||name!=Path.GetFileName(name)||name.IndexOfAny(['\\','/',':'])>=0||!new[]{".lnk",".url"}.Contains(Path.GetExtension(name),StringComparer.OrdinalIgnoreCase))throw new IOException("启动快捷方式名称无效。");
        var path=Path.Combine(Folder(scope),name);StartupItemStore.RejectLinks(path);return path;
    }
    public static StartupItemOriginal? ReadTarget(StartupItemScope scope,string name)
    {
        if(scope is StartupItemScope.CurrentUserStartupFolder or StartupItemScope.LocalMachineStartupFolder)return ReadShortcutFile(ShortcutPath(scope,name),scope,name);
        using var key=OpenRun(scope);
        // A missing key or value means "absent" (null), and names match case-insensitively.
        if(key==null||!key.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase))return null;
        var kind=key.GetValueKind(name);
        // Only REG_SZ and REG_EXPAND_SZ are snapshotted; other kinds throw so callers report them
        // as errors.
        if(kind is not RegistryValueKind.String and not RegistryValueKind.ExpandString)throw new IOException("非字符串启动登记，保留只读。");
        // Keeps %VAR% references unexpanded, so the snapshot holds the stored text rather than the
        // current environment's expansion.
        var command=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string??throw new IOException("启动登记无法读取。");
        // Registry snapshots store the value kind and leave timestamps, attributes, zone and ACL
        // empty; only shortcut snapshots fill those.
        var item=new StartupItemOriginal(scope,name,(int)kind,command,0,0,0,null,"");StartupItemStore.Validate(item);return item;
    }
    internal static StartupItemOriginal? ReadShortcutFile(string path,StartupItemScope scope,string name)
    {
        StartupItemStore.RejectLinks(path);
        FileAttributes attributes;
        // A missing file or folder is treated like an absent registry value; other I/O errors
        // propagate.
        try{attributes=File.GetAttributes(path);}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
        if((attributes&FileAttributes.Directory)!=0)throw new IOException("启动项路径不是普通快捷方式文件。");
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return ReadShortcutStream(stream,path,scope,name);
    }
    internal static StartupItemOriginal ReadShortcutStream(FileStream stream,string path,StartupItemScope scope,string name)
    {
        var handle=stream.SafeFileHandle;
        // Attributes are re-read from the open handle, so a path swapped for a directory or
        // reparse point after the path check is still rejected.
        var attributes=File.GetAttributes(handle);
        if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException("启动项不是普通快捷方式文件。");
        // The 1 MiB cap also keeps the int cast of the length within range.
        if(stream.Length>1048576)throw new IOException("快捷方式超过1MiB，保留只读。");
        // Timestamps and length are captured before reading so they can be compared once all reads
        // finish.
        var created=File.GetCreationTimeUtc(handle);var modified=File.GetLastWriteTimeUtc(handle);var length=stream.Length;
        var data=new byte[(int)stream.Length];stream.ReadExactly(data);string? zone=null;
        try
        {
            // Reads the Zone.Identifier alternate stream if present, capped at 64 KiB and stored
            // as base64; without it, zone stays null.
            using var zoneStream=new FileStream(path+":Zone.Identifier",FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);
            if(zoneStream.Length>65536)throw new IOException("快捷方式来源标记过大，保留只读。");
            var buffer=new byte[(int)zoneStream.Length];zoneStream.ReadExactly(buffer);zone=Convert.ToBase64String(buffer);
        }catch(FileNotFoundException){}
        var acl=stream.GetAccessControl().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access);
        // Any change to creation time, write time or length during the reads discards the snapshot
        // instead of storing a torn copy.
        if(created!=File.GetCreationTimeUtc(handle)||modified!=File.GetLastWriteTimeUtc(handle)||length!=stream.Length)throw new IOException("读取期间启动快捷方式发生变化。");
        // Shortcut snapshots use kind 0 and carry the file bytes as base64 in the command field.
        var item=new StartupItemOriginal(scope,name,0,Convert.ToBase64String(data),created.Ticks,modified.Ticks,(int)attributes,zone,acl);StartupItemStore.Validate(item);return item;
    }
    public static (List<StartupItemOriginal> Items,List<string> Errors) Discover()
    {
        var items=new List<StartupItemOriginal>();var errors=new List<string>();
        // Each scope has its own try, so one failing scope adds one error and the rest are still
        // listed.
        foreach(var scope in Enum.GetValues<StartupItemScope>())
        {
            try
            {
                string[] names;
                if(scope is StartupItemScope.CurrentUserStartupFolder or StartupItemScope.LocalMachineStartupFolder)
                {
                    var folder=Folder(scope);
                    // Only top-level files with a .lnk or .url extension are taken, and a missing
                    // folder yields none.
                    names=Directory.Exists(folder)?Directory.GetFiles(folder,"*",SearchOption.TopDirectoryOnly).Where(p=>new[]{".lnk",".url"}.Contains(Path.GetExtension(p),StringComparer.OrdinalIgnoreCase)).Select(Path.GetFileName).Cast<string>().ToArray():Array.Empty<string>();
                }
                else
                {
                    using var key=OpenRun(scope);
                    names=key?.GetValueNames()??Array.Empty<string>();
                }
                // The cap is cumulative: with 1000 items collected, a scope with 30 names gives
                // 1030 > 1024, so that scope is skipped with one error.
                if(names.Length>1024||items.Count+names.Length>1024)throw new IOException("启动项超过1024项，请在Windows设置中核对。");
                // Per-name failures are recorded with their source and name, and only that entry
                // is skipped.
                foreach(var name in names)try{var item=ReadTarget(scope,name!);if(item!=null)items.Add(item);}catch(Exception ex){errors.Add(Source(scope)+" / "+name+"："+ex.Message);}
            }catch(Exception ex){errors.Add(Source(scope)+"："+ex.Message);}
        }
        return (items,errors);
    }
    /// <summary>
    /// Hashes the id with both sides' fingerprints, using "absent" or "none" when a side is
    /// missing, so any change on either side changes the result.
    /// </summary>
    public static string Fingerprint(string id,StartupItemOriginal? current,StartupItemBackup? backup)=>StartupItemOriginal.Hash(id+"|"+(current?.Fingerprint??"absent")+"|"+(backup?.Fingerprint??"none"));
    public static StartupItemInfo Present(string id,StartupItemOriginal? current,StartupItemBackup? backup)
    {
        var item=current??backup?.Original??throw new IOException("启动项不存在。");
        var changed=current!=null&&backup!=null&&!current.SameContent(backup.Original);
        // With no backup, the item is simply present. With a backup but no live entry, it was
        // disabled here. With both, the state is "changed" or "awaiting cleanup" depending on
        // SameContent.
        var state=backup==null?"登记存在":current==null?"本工具已停用":changed?"登记已变化，需核对":"原登记存在，备份待收尾";
        // Folder items show the shortcut name instead of base64 bytes, and an empty Name (the Run
        // key's default value) gets a placeholder label. The trailing flags mean: backup present,
        // live without backup, backup present and unchanged, and changed.
        return new(id,item.Name.Length==0?"（默认值）":item.Name,Source(item.Scope),item.Scope is StartupItemScope.CurrentUserStartupFolder or StartupItemScope.LocalMachineStartupFolder?"启动快捷方式："+item.Name:item.Data,state,changed?"当前登记与原始备份不同，已阻止恢复；可核对后保留当前并归档备份。":backup==null?"仅表示登记存在；Windows设置或应用自身可能另行禁用。":"原始备份保存在软件数据目录。",Fingerprint(id,current,backup),backup!=null,backup==null&&current!=null,backup!=null&&!changed,changed);
    }
    public static StartupItemReport Read()
    {
        var found=Discover();var items=found.Items;var errors=found.Errors;
        IReadOnlyList<StartupItemBackup> backups;
        // If backups cannot be read, the report is returned empty with the error, discarding
        // discovered items.
        try{backups=Store().ReadAll();}catch(Exception ex){errors.Add("原始备份读取失败："+ex.Message);return new StartupItemReport(Array.Empty<StartupItemInfo>(),errors);}
        // Ids come from both live items and backups, so entries disabled through a backup still
        // appear.
        var ids=items.Select(i=>i.Id).Concat(backups.Select(b=>b.Original.Id)).Distinct(StringComparer.Ordinal).ToArray();
        var presented=new List<StartupItemInfo>();
        foreach(var id in ids)
        {
            if(presented.Count>=512){errors.Add("项目较多，当前最多显示512项，请在Windows启动设置继续核对。");break;}
            // Falling back to the backup's original supplies the scope and name needed to re-read
            // an entry that is no longer live.
            var backup=backups.SingleOrDefault(b=>b.Original.Id==id);var current=items.SingleOrDefault(i=>i.Id==id)??backup?.Original;if(current==null)continue;
            try
            {
                // Re-reads the target, so Present compares the current state rather than the
                // earlier discovery snapshot.
                var info=Present(id,ReadTarget(current.Scope,current.Name),backup);
                // Stops once the total command text would exceed 131072 characters.
                if(presented.Sum(i=>i.Command.Length)+info.Command.Length>131072){errors.Add("启动命令总量过大，当前列表仅显示已读取部分。");break;}
                presented.Add(info);
            }
            catch(Exception ex){errors.Add(Source(current.Scope)+" / "+current.Name+"："+ex.Message);}
        }
        // Items with backups sort first, then by name, ignoring case.
        return new StartupItemReport(presented.OrderByDescending(i=>i.HasBackup).ThenBy(i=>i.Name,StringComparer.OrdinalIgnoreCase).ToArray(),LimitErrors(errors));
    }
    public static StartupItemReport ReadBackups()
    {
        var items=new List<StartupItemInfo>();var errors=new List<string>();
        try
        {
            foreach(var backup in Store().ReadAll())
            {
                try
                {
                    var info=Present(backup.Original.Id,ReadTarget(backup.Original.Scope,backup.Original.Name),backup);
                    // The overflow throws inside the per-backup try, so each backup past the limit
                    // adds its own error instead of stopping the loop.
                    if(items.Count>=512||items.Sum(i=>i.Command.Length)+info.Command.Length>131072)throw new IOException("备份项目或命令总量较多，当前核对未覆盖全部记录。");
                    items.Add(info);
                }
                catch(Exception ex){errors.Add(backup.Original.Name+"："+ex.Message);}
            }
        }
        catch(Exception ex){errors.Add("自启动备份读取失败："+ex.Message);}
        return new StartupItemReport(items,LimitErrors(errors));
    }
    /// <summary>
    /// Keeps the first 64 errors and cuts each to 512 characters plus an ellipsis.
    /// </summary>
    private static string[] LimitErrors(List<string> errors)=>errors.Take(64).Select(e=>e.Length>512?e[..512]+"…":e).ToArray();
}
/// <summary>
/// Valid requires non-negative thresholds and an acceleration of 0, 1 or 2.
/// </summary>
public sealed record MouseParameters(int Threshold1,int Threshold2,int Acceleration){public bool Valid=>Threshold1>=0&&Threshold2>=0&&Acceleration is >=0 and <=2;}
