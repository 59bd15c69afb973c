using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RaldeTix.Updates;
public sealed class FileUpdateReference { public string Url{get;set;}=""; public string Sha256{get;set;}=""; public long SizeBytes{get;set;} }
public sealed class FileUpdateEntry { public string Path{get;set;}=""; public long SizeBytes{get;set;} public string Sha256{get;set;}=""; public string DownloadSha256{get;set;}=""; public long DownloadSize{get;set;} public string Compression{get;set;}="gzip"; public List<string> Urls{get;set;}=new(); }
public sealed class FileUpdateRemoval { public string Path{get;set;}=""; public string PreviousSha256{get;set;}=""; }
public sealed class FileUpdateManifest { public int SchemaVersion{get;set;}=1; public string Version{get;set;}=""; public string DisplayVersion{get;set;}=""; public string Channel{get;set;}=""; public List<FileUpdateEntry> Files{get;set;}=new(); public List<FileUpdateRemoval> Remove{get;set;}=new(); }
public static class FileUpdateRules {
 public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,WriteIndented=true}; public const int MaximumManifestBytes=8*1024*1024;
 static readonly HashSet<string> Directories=new(StringComparer.OrdinalIgnoreCase){"Assets","Backends","Views","licenses","Tools","Microsoft.UI.Xaml","NpuDetect","Controls","Themes"};
 static readonly string[] Required=["RaldeTix.exe","RaldeTix.dll","RaldeTix.deps.json","RaldeTix.runtimeconfig.json","RaldeTix.Shared.dll","RaldeTix.Contracts.dll","RaldeTix.UpdateCore.dll","RaldeTix.pri","Tools/DeploymentControl.ps1","Backends/RaldeTix.FileUpdater.exe","Backends/RaldeTix.FileUpdater.dll","Backends/RaldeTix.FileUpdater.deps.json","Backends/RaldeTix.FileUpdater.runtimeconfig.json"];
 public static bool IsHash(string? text)=>text?.Length==64 && text.All(Uri.IsHexDigit);
 public static string Hash(string path){using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input));}
 public static bool Matches(string path,long size,string hash)=>File.Exists(path)&&new FileInfo(path).Length==size&&Hash(path).Equals(hash,StringComparison.OrdinalIgnoreCase);
 public static string Relative(string path,bool product=true){
  if(string.IsNullOrWhiteSpace(path)||path.Length>512||path.Contains('\\')||path.StartsWith('/')||path.Any(c=>c<' '||":*?\"<>|".Contains(c)))throw new InvalidDataException("更新相对路径非法。");
  var parts=path.Split('/');
  foreach(var p in parts){
   // Empty, dot and trailing dot or space segments are rejected, along with Windows device names
   // even when they carry an extension, such as "nul.txt". Protected data folder names are
   // rejected at any depth.
   if(p.Length==0||p==".."||p=="."||p.EndsWith('.')||p.EndsWith(' ')||Regex.IsMatch(p,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)",RegexOptions.IgnoreCase)||new[]{"logs","backups","plugins","userdata"}.Contains(p,StringComparer.OrdinalIgnoreCase))throw new InvalidDataException("更新路径含受保护或保留名称。");
  }
  // The Controls and Themes folders may only hold .xbf files directly, never subfolders.
  if(product&&(parts[0].Equals("Controls",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("Themes",StringComparison.OrdinalIgnoreCase))&&(parts.Length!=2||!parts[1].EndsWith(".xbf",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("UI 更新目录仅允许直接包含编译后的 XBF 资源。");
  // Nested paths must start with a known folder or a culture-style name such as "zh-Hans".
  // Top-level uninstaller, settings and update-state files can never be written.
  if(product&&((parts.Length>1&&!Directories.Contains(parts[0])&&!Regex.IsMatch(parts[0],"^[a-z]{2,3}(-[A-Za-z0-9]{2,8}){0,2}$"))||(parts.Length==1&&(parts[0].StartsWith("unins",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("settings.json",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("update-source.json",StringComparison.OrdinalIgnoreCase)||parts[0].StartsWith("file-update",StringComparison.OrdinalIgnoreCase)))))throw new InvalidDataException("更新不能改写用户数据、卸载器或更新事务。");
  return path;
 }
 public static string Under(string root,string relative){
  // Here the check is path syntax only (product=false). Product-directory rules don't apply,
  // because this is also used for backup and payload names.
  Relative(relative,false);var parent=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
  var full=Path.GetFullPath(Path.Combine(parent,relative.Replace('/',Path.DirectorySeparatorChar)));
  // The separator is appended before the prefix test, so a sibling such as "root2" does not pass
  // as being under "root".
  if(!full.StartsWith(parent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新路径越界。");
  // Every existing component from the target up to the drive root is checked, so a reparse point
  // anywhere on the path is rejected.
  for(string? probe=full;!string.IsNullOrEmpty(probe);probe=Path.GetDirectoryName(probe)){if((File.Exists(probe)||Directory.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("更新路径包含符号链接或联接点。");}
  return full;
 }
 public static FileUpdateManifest Read(byte[] bytes,string hash,bool requireProduct=true){
  // The raw bytes are hashed before any parsing, so JSON is only read from content that matches
  // the expected hash.
  if(bytes.Length>MaximumManifestBytes||bytes.Length==0||!IsHash(hash)||!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("文件清单大小或 SHA256 校验失败。");
  var manifest=JsonSerializer.Deserialize<FileUpdateManifest>(bytes,Json)??throw new InvalidDataException("文件清单为空。");Validate(manifest,requireProduct);return manifest;
 }
 public static void Validate(FileUpdateManifest manifest,bool requireProduct=true){
  if(manifest.SchemaVersion!=1||!Version.TryParse(manifest.Version,out _)||manifest.Files is not {Count: >0 and <=10000}||manifest.Remove is not {Count: <=10000})throw new InvalidDataException("不支持的文件清单。");
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
  // Paths are checked for duplicates case-insensitively. URLs must be https on the default port,
  // with no user info and no fragment. Each file is limited to 1 GiB, and the checked sum throws
  // on overflow.
  foreach(var f in manifest.Files??[]){if(f is null||!seen.Add(Relative(f.Path))||!IsHash(f.Sha256)||!IsHash(f.DownloadSha256)||f.SizeBytes is <0 or>1073741824||f.DownloadSize is <=0 or>1073741824||f.Compression is not("gzip"or"none")||f.Urls is not {Count: >0 and <=4}||f.Urls.Any(u=>!Uri.TryCreate(u,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!uri.IsDefaultPort||uri.UserInfo.Length>0||uri.Fragment.Length>0))throw new InvalidDataException("文件条目、路径重复或内容身份非法。");total=checked(total+f.SizeBytes);}
  if(total>4L*1024*1024*1024)throw new InvalidDataException("文件清单总量异常。");
  // Removal paths share the same set as the file paths, so the same path can't be both written and
  // removed.
  foreach(var r in manifest.Remove??[]){if(r is null||!seen.Add(Relative(r.Path))||!IsHash(r.PreviousSha256))throw new InvalidDataException("旧文件删除条目非法或重复。");}
  // A path may not also be the parent directory of another path. For example, "Tools" and
  // "Tools/a.ps1" together are rejected. This comparison also covers removal paths.
  foreach(var p in seen){var slash=p.LastIndexOf('/');while(slash>=0){if(seen.Contains(p[..slash]))throw new InvalidDataException("更新文件与目录路径冲突。");slash=p.LastIndexOf('/',slash-1);}}
  // Entries that share a content hash must agree on size, download hash and compression, because
  // they are served by one payload file.
  foreach(var g in manifest.Files!.GroupBy(f=>f.Sha256,StringComparer.OrdinalIgnoreCase))if(g.Select(f=>(f.SizeBytes,f.DownloadSize,f.Compression,DownloadSha256:f.DownloadSha256.ToUpperInvariant())).Distinct().Count()!=1)throw new InvalidDataException("相同文件哈希存在冲突的内容声明。");
  if(requireProduct){
   foreach(var required in Required)if(!manifest.Files!.Any(f=>f.Path.Equals(required,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("完整文件清单缺少必要组件："+required);
   foreach(var name in "Ace,Gpu,Runtime,SystemMaintenance,CpuFrame,Procman".Split(','))foreach(var ext in new[]{".exe",".dll",".runtimeconfig.json",".deps.json"})if(!manifest.Files!.Any(f=>f.Path.Equals("Backends/RaldeTix.Backend."+name+ext,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("完整文件清单缺少官方后端。");
  }
 }
 /// <summary>
 /// The data is written through to a temp file, flushed, and then moved over the target. A reader
 /// therefore sees either the old file or the complete new one.
 /// </summary>
 public static void AtomicJson<T>(string path,T value){var temp=path+".tmp";var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None,81920,FileOptions.WriteThrough)){stream.Write(bytes);stream.Flush(true);}File.Move(temp,path,true);}
}
public sealed class FileJournalEntry { public string Path{get;set;}=""; public string OldHash{get;set;}=""; public long OldSize{get;set;} public string NewHash{get;set;}=""; public string Backup{get;set;}=""; public string State{get;set;}="Pending"; }
public sealed class FileJournal { public string Root{get;set;}=""; public string State{get;set;}="Prepared"; public List<FileJournalEntry> Entries{get;set;}=new(); }
public static class FileTransaction {
 public static List<FileUpdateEntry> Changed(string root,FileUpdateManifest manifest,CancellationToken token=default){var result=new List<FileUpdateEntry>();foreach(var f in manifest.Files){token.ThrowIfCancellationRequested();if(!FileUpdateRules.Matches(FileUpdateRules.Under(root,f.Path),f.SizeBytes,f.Sha256))result.Add(f);}return result;}
 public static void ValidatePayload(string root,string payload,FileUpdateManifest manifest){foreach(var f in Changed(root,manifest))if(!FileUpdateRules.Matches(FileUpdateRules.Under(payload,f.Sha256.ToLowerInvariant()),f.SizeBytes,f.Sha256))throw new InvalidDataException("待替换文件缺失或已变化："+f.Path);}
 /// <summary>
 /// An existing transaction directory means an earlier run was not resolved, so it must be
 /// recovered first. The payload is validated before any directory is created.
 /// </summary>
 public static void Apply(string root,string payload,FileUpdateManifest manifest,string transaction,Action verifyStartup,Action<int>? afterReplace=null){root=Path.GetFullPath(root);FileUpdateRules.Validate(manifest,false);if(Directory.Exists(transaction))throw new InvalidOperationException("事务目录已存在，必须先核对或恢复。");ValidatePayload(root,payload,manifest);var changed=Changed(root,manifest);
  // A removal is applied only when the file exists and still has the hash the manifest expects. A
  // locally modified or already missing file is left alone.
  var removeFiles=manifest.Remove.Where(r=>File.Exists(FileUpdateRules.Under(root,r.Path))&&FileUpdateRules.Hash(FileUpdateRules.Under(root,r.Path)).Equals(r.PreviousSha256,StringComparison.OrdinalIgnoreCase)).ToList();
  Directory.CreateDirectory(transaction);Directory.CreateDirectory(Path.Combine(transaction,"backup"));var journal=new FileJournal{Root=root};var file=Path.Combine(transaction,"journal.json");
  foreach(var item in changed.Select(f=>(f.Path,f.Sha256)).Concat(removeFiles.Select(r=>(r.Path,Sha256:""))))
  {
   var old=FileUpdateRules.Under(root,item.Path);var entry=new FileJournalEntry{Path=item.Path,NewHash=item.Sha256,Backup="backup/"+journal.Entries.Count};
   // The backup is re-hashed and then flushed to disk before the journal records it. That way
   // rollback never depends on a backup that exists only in cache.
   if(File.Exists(old)){entry.OldSize=new FileInfo(old).Length;entry.OldHash=FileUpdateRules.Hash(old);File.Copy(old,FileUpdateRules.Under(transaction,entry.Backup));if(!FileUpdateRules.Matches(FileUpdateRules.Under(transaction,entry.Backup),entry.OldSize,entry.OldHash))throw new IOException("备份校验失败。");using var flush=new FileStream(FileUpdateRules.Under(transaction,entry.Backup),FileMode.Open,FileAccess.ReadWrite,FileShare.Read);flush.Flush(true);}
   journal.Entries.Add(entry);
  }
  // The journal is first saved with every entry Pending, after all backups exist and before any
  // live file is touched.
  Save(file,journal);
  try{journal.State="Applying";Save(file,journal);int replaced=0;
   // The live file is hashed again just before it is replaced, so a file modified after its backup
   // was taken aborts the run instead of being overwritten. The Intent state is saved first, so
   // after a crash rollback will look at this entry.
   foreach(var entry in journal.Entries){var current=FileUpdateRules.Under(root,entry.Path);if(!(File.Exists(current)?FileUpdateRules.Hash(current):"").Equals(entry.OldHash,StringComparison.OrdinalIgnoreCase))throw new IOException("备份后原文件发生变化。");entry.State="Intent";Save(file,journal);
    // An empty NewHash marks a removal entry. Payload files are named by their lowercase content
    // hash, so identical files share one payload blob.
    if(entry.NewHash.Length==0)File.Delete(current);else AtomicCopy(FileUpdateRules.Under(payload,entry.NewHash.ToLowerInvariant()),current);entry.State="Done";Save(file,journal);afterReplace?.Invoke(++replaced);
   }
   // Every file is checked again after all replacements, then the startup check runs. The state
   // becomes Committed only if both succeed, so any throw here still rolls back.
   journal.State="Verifying";Save(file,journal);if(Changed(root,manifest).Count!=0)throw new IOException("替换后完整目录校验失败。");verifyStartup();journal.State="Committed";Save(file,journal);
  }catch(Exception ex){try{Rollback(transaction,root);}catch(Exception rollback){throw new AggregateException("增量更新失败且恢复尚未完成，保留独立更新器和备份。",ex,rollback);}throw;}
 }
 /// <summary>
 /// Before anything is changed, every entry is re-validated from the journal on disk and every
 /// backup that will be needed is checked against its recorded size and hash. A journal that is
 /// Committed or RolledBack is a no-op, so calling this twice is harmless.
 /// </summary>
 public static void Rollback(string transaction,string expectedRoot){var file=Path.Combine(transaction,"journal.json");var journal=JsonSerializer.Deserialize<FileJournal>(File.ReadAllBytes(file),FileUpdateRules.Json)??throw new InvalidDataException("事务记录缺失。");if(!Path.GetFullPath(journal.Root).Equals(Path.GetFullPath(expectedRoot),StringComparison.OrdinalIgnoreCase)||journal.Entries.Count>10000)throw new InvalidDataException("事务安装目录不匹配。");if(journal.State is "Committed" or "RolledBack")return;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var e in journal.Entries){if(!seen.Add(FileUpdateRules.Relative(e.Path))||(e.OldHash.Length>0&&!FileUpdateRules.IsHash(e.OldHash))||(e.NewHash.Length>0&&!FileUpdateRules.IsHash(e.NewHash))||!Regex.IsMatch(e.Backup,"^backup/[0-9]+$"))throw new InvalidDataException("事务条目非法。");if(e.State!="Pending"&&e.OldHash.Length>0&&!FileUpdateRules.Matches(FileUpdateRules.Under(transaction,e.Backup),e.OldSize,e.OldHash))throw new IOException("恢复备份缺失或不匹配，保留现场。");}
 // Entries are undone in reverse order of application. A target whose hash equals neither the old
 // nor the new hash is left untouched and fails the rollback. A file that matches the old hash
 // already counts as restored. Entries still marked Pending were never touched, so they are
 // skipped.
 journal.State="RollingBack";Save(file,journal);try{foreach(var e in journal.Entries.AsEnumerable().Reverse()){if(e.State=="Pending")continue;var target=FileUpdateRules.Under(expectedRoot,e.Path);var observed=File.Exists(target)?FileUpdateRules.Hash(target):"";if(!observed.Equals(e.OldHash,StringComparison.OrdinalIgnoreCase)){if(!observed.Equals(e.NewHash,StringComparison.OrdinalIgnoreCase))throw new IOException("恢复目标已被其他程序修改，拒绝覆盖："+e.Path);if(e.OldHash.Length==0)File.Delete(target);else{AtomicCopy(FileUpdateRules.Under(transaction,e.Backup),target);if(!FileUpdateRules.Matches(target,e.OldSize,e.OldHash))throw new IOException("恢复后的文件校验失败。");}}}journal.State="RolledBack";Save(file,journal);}catch{journal.State="RollbackFailed";Save(file,journal);throw;}
 }
 static void Save(string path,FileJournal journal)=>FileUpdateRules.AtomicJson(path,journal);
 /// <summary>
 /// The temp name is unique per call and opened with CreateNew. On success the file has already
 /// been moved away; after a failure, finally deletes any leftover temp file.
 /// </summary>
 static void AtomicCopy(string source,string target){Directory.CreateDirectory(Path.GetDirectoryName(target)!);var tempPath=target+".file-update-"+Guid.NewGuid().ToString("N");try{using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new FileStream(tempPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.WriteThrough)){input.CopyTo(output);output.Flush(true);}File.Move(tempPath,target,true);}finally{if(File.Exists(tempPath))File.Delete(tempPath);}}
}
public sealed class FileFallbackIntent { public string Nonce{get;set;}=Guid.NewGuid().ToString("N"); public DateTimeOffset CreatedUtc{get;set;}=DateTimeOffset.UtcNow; public string Root{get;set;}=""; public string ManifestHash{get;set;}=""; public string ReleaseJson{get;set;}=""; public int Mode{get;set;} public int Server{get;set;} public int Channel{get;set;} }
public sealed class FileFallbackReady { public string Nonce{get;set;}=""; public int WorkerPid{get;set;} public long WorkerStartUtcTicks{get;set;} public string Reason{get;set;}="" ; }
public static class FileUpdateFallback {
 /// <summary>
 /// The root is normalized and uppercased before hashing, so case or trailing-slash differences map
 /// to the same active file name.
 /// </summary>
 public static string ActivePath(string root)=>Path.Combine(ProtectedSessions.BaseDirectory,"active-"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Substring(0,24)+".json");
 /// <summary>
 /// A transaction directory left in the session blocks fallback unless its journal shows RolledBack
 /// for this same root.
 /// </summary>
 public static void RequireSafeTransaction(string session,string root){if(!Directory.Exists(FileUpdateRules.Under(session,"transaction")))return;var journal=Read<FileJournal>(FileUpdateRules.Under(session,"transaction/journal.json"));
  if(journal.State!="RolledBack"||!SameRoot(journal.Root,root))throw new IOException("文件更新事务尚未确认回滚，已保留现场，请先恢复："+session);}
 public static FileFallbackIntent ReadIntent(string session,string root,string nonce){var intent=Read<FileFallbackIntent>(FileUpdateRules.Under(session,"full-fallback-intent.json"));
  // The intent must match this nonce and root, and must have been created within the last two
  // hours, allowing for one minute of clock skew.
  if(!Guid.TryParseExact(nonce,"N",out _)||intent.Nonce!=nonce||!SameRoot(intent.Root,root)||!FileUpdateRules.IsHash(intent.ManifestHash)||intent.ReleaseJson.Length is<2 or>256*1024||intent.CreatedUtc>DateTimeOffset.UtcNow.AddMinutes(1)||intent.CreatedUtc<DateTimeOffset.UtcNow.AddHours(-2))throw new InvalidDataException("全量回退记录身份无效或已过期，请重新确认更新。");
  var approved=FileUpdateRules.Under(session,"apply-approved.txt");if(!File.Exists(approved)||!File.ReadAllText(approved).Equals(intent.ManifestHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("文件更新未经本次确认，不能自动续接全量更新。");
  RequireSafeTransaction(session,root);return intent;
 }
 /// <summary>
 /// The request is renamed to the consumed name, so the same ready record can't be claimed a second
 /// time.
 /// </summary>
 public static FileFallbackReady Claim(string session,string nonce){var request=FileUpdateRules.Under(session,"full-fallback-ready.json");var ready=Read<FileFallbackReady>(request);if(ready.Nonce!=nonce||ready.WorkerPid<=0||ready.WorkerStartUtcTicks<=0)throw new InvalidDataException("全量回退请求与更新器身份不一致。");File.Move(request,FileUpdateRules.Under(session,"full-fallback-consumed.json"));return ready;}
 public static bool SameRoot(string first,string second)=>Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Records over 512 KiB are refused before being read into memory.
 /// </summary>
 static T Read<T>(string path){if(new FileInfo(path).Length>512*1024)throw new InvalidDataException("更新恢复记录过大。");return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path),FileUpdateRules.Json)??throw new InvalidDataException("更新恢复记录为空。");}
}
