/*
 * Applies chosen CPU, IO, memory and GPU priority levels to verified game processes and keeps a
 * JSON file of each property's original value so it can be put back later. Sync is the single
 * entry point. It runs under an in-process lock and a machine-wide named mutex derived from the
 * record path, loads and validates the records, and first restores every record that is no longer
 * wanted. Only when no such record remains does it write the requested levels, saving a backup
 * before each write and taking a ProcessPropertyGate lease per property. Results are published as
 * a snapshot object swapped with Volatile writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;
internal sealed class FrameGamePriority
{
 /// <summary>
 /// _blocked maps a Key string (pid, start ticks, path, property, requested value) to the message
 /// of a failed write, so that exact write is not retried until a Sync with no targets clears it.
 /// </summary>
 readonly object _gate=new();readonly string _path;readonly string _mutexName;readonly ProcessPropertyGate _ownership;readonly IFramePriorityApi _api;readonly Func<ProcmanProcessIdentity,bool> _accept;readonly Func<ProcmanProcessIdentity,string?>? _customScope;readonly Dictionary<string,string> _blocked=new();static readonly string[] Properties=["priority","ioPriority","memoryPriority","gpuPriority"];
 /// <summary>
 /// _known holds the last loaded or saved records. Load uses it to notice a vanished file, and
 /// failure paths use its count.
 /// </summary>
 List<Backup> _known=[];FrameGamePrioritySnapshot _snapshot=new();
 internal Action? BeforeSaveForTests {get;set;}
 internal FrameGamePrioritySnapshot Snapshot=>Volatile.Read(in _snapshot);
 internal sealed record Backup(ProcmanProcessIdentity Identity,string Property,int Original,int Applied,string? CustomTargetPath=null);
 /// <summary>
 /// The path is made absolute, upper-cased and SHA-256 hashed to hex, so every instance naming the
 /// same file shares one Global mutex. The constructor only reads the file to seed the snapshot; a
 /// read error reports a pending restore with one backup rather than an empty state.
 /// </summary>
 internal FrameGamePriority(string path,ProcessPropertyGate ownership,IFramePriorityApi? api=null,Func<ProcmanProcessIdentity,bool>? accept=null,Func<ProcmanProcessIdentity,string?>? customScope=null)
 {_path=path;_ownership=ownership;_api=api??new NativeFramePriorityApi();_accept=accept??IsDelta;_customScope=customScope;_mutexName="Global\\RaldeTix.FramePriority."+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
  if(File.Exists(path))
  {
   try
   {
    var records=Load();
    _snapshot=new FrameGamePrioritySnapshot{RestorePending=records.Count>0,BackupCount=records.Count,GpuBackupCount=records.Count(b=>b.Property=="gpuPriority"),Message=records.Count>0?"存在三角洲优先级恢复记录，等待核对原值":"未持有三角洲优先级恢复记录",UpdatedUtc=DateTimeOffset.UtcNow};
   }
   catch(Exception ex){_snapshot=new FrameGamePrioritySnapshot{HasError=true,RestorePending=true,BackupCount=1,Message="优先级恢复记录无法读取："+ex.Message,UpdatedUtc=DateTimeOffset.UtcNow};}
  }
 }
 /// <summary>
 /// Accepts only a positive pid and start time, a fully qualified path and one fixed executable
 /// file name, compared ignoring case.
 /// </summary>
 static bool IsDelta(ProcmanProcessIdentity identity)=>identity.Pid>0&&identity.StartTimeUtcTicks>0&&Path.IsPathFullyQualified(identity.ExecutablePath)&&Path.GetFileName(identity.ExecutablePath).Equals("DeltaForceClient-Win64-Shipping.exe",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// For example, ioPriority must be 0 to 3, memoryPriority 1 to 5 and gpuPriority 0 to 4. A CPU
 /// value must be a defined FrameCpuPriority, and an unknown property is never valid.
 /// </summary>
 static bool Valid(string property,int value)=>property switch{"priority"=>Enum.IsDefined((FrameCpuPriority)value),"ioPriority"=>value is >=0 and <=3,"memoryPriority"=>value is >=1 and <=5,"gpuPriority"=>value is >=0 and <=4,_=>false};
 List<Backup> Load()
 {
  if(!File.Exists(_path))
  {
   // Once records were known, a missing file throws instead of returning empty. An empty list
   // would let the next apply record the current, already changed value as the original.
   if(_known.Count>0)throw new IOException("优先级原值记录已丢失，未把当前值当作原值；请保留并核对恢复记录。");
   return[];
  }
  // Rejects files over 1 MiB and reparse points before reading anything.
  var info=new FileInfo(_path);if(info.Length>1_048_576||(info.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("优先级恢复记录大小或文件类型异常。");
  var values=JsonSerializer.Deserialize<List<Backup>>(File.ReadAllText(_path))??throw new IOException("优先级恢复记录为空。");
  // One bad entry rejects the whole file. Plain records must pass IsDelta, while records with a
  // CustomTargetPath need a configured custom scope and the custom-target policy. Both values must
  // be in range, and each (identity, property) pair may appear once.
  if(values.Any(b=>b is null||b.Identity is null||(b.CustomTargetPath is null?!IsDelta(b.Identity):_customScope is null||!FrameGameTargetPolicy.CustomBackup(b.Identity,b.CustomTargetPath))||!Valid(b.Property,b.Original)||!Valid(b.Property,b.Applied))||values.Select(b=>(b.Identity,b.Property)).Distinct().Count()!=values.Count)throw new IOException("优先级恢复记录包含无效或重复项。");
  // Returns a copy, so callers editing their list do not alter _known.
  _known=values;return values.ToList();
 }
 void Save(List<Backup> records)
 {
  // Writes a uniquely named temp file with CreateNew, flushes it to disk, then moves it over the
  // record file. The file therefore holds either the old or the new list, and finally removes a
  // temp file left by a failed write or move.
  BeforeSaveForTests?.Invoke();Directory.CreateDirectory(Path.GetDirectoryName(_path)!);var tmp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try
  {
   using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(s,records);s.Flush(true);}File.Move(tmp,_path,true);_known=records.ToList();
  }
  finally{if(File.Exists(tmp))File.Delete(tmp);}
 }
 internal int PendingCount
 {
  get
  {
   lock(_gate)
   {
    // An unreadable file reports at least 1, so a broken record never looks like nothing pending.
    try{return Load().Count;}
    catch{return Math.Max(1,_known.Count);}
   }
  }
 }
 static string Key(ProcmanProcessIdentity id,string property,int value)=>$"{id.Pid}:{id.StartTimeUtcTicks}:{id.ExecutablePath}:{property}:{value}";
 internal bool Sync(IReadOnlyList<ProcmanProcessIdentity> wanted,FrameGamePriorityConfig config,Func<ProcmanProcessIdentity,bool> allowed,string idle="未启用，已恢复本功能保存的原值",Func<ProcmanProcessIdentity,string,bool>? propertyAllowed=null)
 {
  lock(_gate)
  {
   using var mutex=new Mutex(false,_mutexName);
   bool held=false;
   try
   {
    // An abandoned mutex still passes ownership to this thread, so it counts as held. A timeout
    // throws and reaches the outer catch.
    try{held=mutex.WaitOne(TimeSpan.FromSeconds(10));}catch(AbandonedMutexException){held=true;}
    if(!held)throw new IOException("优先级原值记录交接超时。");
    var records=Load();
    if(wanted.Any(id=>!_accept(id)))throw new IOException("只允许操作经核验的当前游戏目标，未操作其他进程。");
    if(!config.IsValid&&wanted.Count>0)throw new IOException("优先级档位无效，未修改进程。");
    // gpuPriority follows GpuEnabled and the other three follow ProcessEnabled. With none enabled,
    // targets is empty and every record becomes a restore candidate.
    var properties=Properties.Where(p=>p=="gpuPriority"?config.GpuEnabled:config.ProcessEnabled).ToArray();
    var targets=properties.Length==0?Array.Empty<ProcmanProcessIdentity>():wanted.Distinct().ToArray();
    var errors=new List<string>();
    var counts=new Dictionary<string,int>{["priority"]=0,["ioPriority"]=0,["memoryPriority"]=0,["gpuPriority"]=0};
    // Iterates over an array copy because records is replaced after each Save. Each restored or
    // dropped record is saved at once, so a later failure keeps earlier progress.
    foreach(var saved in records.Where(b=>!targets.Contains(b.Identity)||!properties.Contains(b.Property)).ToArray())
    {
     try
     {
      using var lease=_ownership.Enter(saved.Identity,saved.Property);
      var state=_api.IdentityState(saved.Identity);
      // When the process is gone, the record is dropped without writing anything.
      if(state=="missing"){lease.Game(true,"game");var remaining=records.Where(b=>b!=saved).ToList();Save(remaining);records=remaining;continue;}
      if(state!="same")throw new IOException("原进程身份无法确认，保留原值记录");
      using var handle=_api.OpenForRestore(saved.Identity,saved.CustomTargetPath is not null);int current=handle.Read(saved.Property);
      // The original is written back only when the current value still equals the value this
      // feature applied and the owner is system, game or this feature. Otherwise the record is
      // kept and an error is reported.
      if(current!=saved.Original)
      {
       if(lease.Owner is not("system"or"game"or"frame-priority"))throw new IOException("进程管理手动/规则设置优先，请先解除该属性的接管");
       if(current!=saved.Applied)throw new IOException("当前值与本功能写入值不符，未覆盖外部变更");
       handle.Write(saved.Property,saved.Original);
       if(handle.Read(saved.Property)!=saved.Original)throw new IOException("原值恢复回读不符");
      }
      lease.Game(true,"game");
      var newList=records.Where(b=>b!=saved).ToList();Save(newList);records=newList;
     }
     catch(Exception ex){errors.Add($"PID {saved.Identity.Pid} {saved.Property} 恢复失败：{ex.Message}");}
    }
    // While any stale record survives, the apply loop is skipped, so new levels are never layered
    // over an unrestored original.
    bool restorePending=records.Any(b=>!targets.Contains(b.Identity)||!properties.Contains(b.Property));
    if(!restorePending)foreach(var identity in targets)foreach(var property in properties)
    {
     // The default arm can only be gpuPriority, since Properties has four entries.
     var requested=property switch{"priority"=>(int)config.Cpu,"ioPriority"=>(int)config.Io,"memoryPriority"=>(int)config.Memory,_=>(int)config.Gpu};
     var locationKey=Key(identity,property,requested);
     try
     {
      using var lease=_ownership.Enter(identity,property);
      // Applies only while the property is unowned or already held by this feature.
      if(lease.Owner!="system"&&lease.Owner!="frame-priority")throw new IOException("该属性已由其他自动功能或进程管理手动/规则设置接管，未覆盖");
      if(propertyAllowed!=null&&!propertyAllowed(identity,property))throw new IOException("该属性已有启用的自动设置或进程规则，帧格未覆盖");
      using var api=_api.OpenForApply(identity);
      int actual=api.Read(property);
      if(!Valid(property,actual))throw new IOException("当前优先级不在可恢复范围，未修改");
      // allowed and _accept are checked again after the handle opens, and once more before the
      // write, because either can change meanwhile.
      if(!allowed(identity)||!_accept(identity))throw new IOException("帧格、游戏目标或恢复门禁已变化，未写入");
      var saved=records.FirstOrDefault(b=>b.Identity==identity&&b.Property==property);
      if(_blocked.TryGetValue(locationKey,out string? blocked))throw new IOException(blocked+"（本次进程不再重复写入；关闭并重新开启功能后可重试）");
      // The backup is saved before any write. An existing Original is kept: if Normal was saved
      // with High applied and the config moves to AboveNormal, the new record keeps Normal as its
      // original with AboveNormal applied.
      if(saved is null||saved.Applied!=requested)
      {
       var targetScope=_customScope?.Invoke(identity);
       if(targetScope is not null&&!FrameGameTargetPolicy.CustomBackup(identity,targetScope)||targetScope is null&&!IsDelta(identity))throw new IOException("当前游戏目标的恢复范围未确认，未写入。");
       var backup=new Backup(identity,property,saved?.Original??actual,requested,targetScope);
       var newList=records.Where(b=>b!=saved).Append(backup).ToList();Save(newList);records=newList;
      }
      if(actual!=requested)
      {
       if(!allowed(identity)||!_accept(identity))throw new IOException("提交前执行条件已失效，未写入");
       try
       {
        api.Write(property,requested);
        if(api.Read(property)!=requested)throw new IOException("请求档位与实际回读不符");
       }
       catch(Exception ex){_blocked[locationKey]=ex.Message;throw;}
      }
      // Counts include properties that were already at the requested level.
      lease.Game(false,"frame-priority");counts[property]++;
     }
     catch(Exception ex){errors.Add($"PID {identity.Pid} {property} 未生效：{ex.Message}");}
    }
    if(targets.Length==0)_blocked.Clear();
    // With no targets, the message is either the idle text or a notice that records remain.
    // Otherwise it is either a pending-restore notice or per-property counts out of the instance
    // count.
    var msg=targets.Length==0?records.Count==0?idle:"优先级恢复尚未完成，已保留原值记录。":
      restorePending?"旧优先级恢复未完成，未开始新的锁定。":
     (config.ProcessEnabled?$"CPU {FrameGamePriorityConfig.CpuLabel(config.Cpu)} {counts["priority"]}/{targets.Length}；IO {FrameGamePriorityConfig.IoLabel(config.Io)} {counts["ioPriority"]}/{targets.Length}；内存 {FrameGamePriorityConfig.MemoryLabel(config.Memory)} {counts["memoryPriority"]}/{targets.Length}（回读确认）":"")+
      (config.GpuEnabled?$"；GPU {FrameGamePriorityConfig.GpuLabel(config.Gpu)} {counts["gpuPriority"]}/{targets.Length}（回读确认）":"");
    if(errors.Count>0)msg=string.Join("；",errors)+"；"+msg;
    // Maintaining is true only when targets exist and no restore is pending. The return value is
    // false whenever any per-item error occurred.
    Volatile.Write(ref _snapshot,new FrameGamePrioritySnapshot{Maintaining=targets.Length>0&&!restorePending,HasError=errors.Count>0,RestorePending=restorePending,BackupCount=records.Count,InstanceCount=targets.Length,CpuAppliedCount=counts["priority"],IoAppliedCount=counts["ioPriority"],MemoryAppliedCount=counts["memoryPriority"],GpuAppliedCount=counts["gpuPriority"],GpuProtocolVersion=1,GpuBackupCount=records.Count(b=>b.Property=="gpuPriority"),Message=msg,UpdatedUtc=DateTimeOffset.UtcNow});
    return errors.Count==0;
   }
   catch(Exception ex)
   {
    // Whole-call failures, such as a mutex timeout, a bad record file or a rejected target, report
    // a pending restore with at least one backup.
    Volatile.Write(ref _snapshot,new FrameGamePrioritySnapshot{HasError=true,RestorePending=true,BackupCount=Math.Max(1,_known.Count),Message="游戏优先级未完成："+ex.Message,UpdatedUtc=DateTimeOffset.UtcNow});
    return false;
   }
   finally{if(held)mutex.ReleaseMutex();}
  }
 }
}
/// <summary>属性级接口工厂；测试注入可替换，生产固定为本地原生 API。</summary>
internal sealed class NativeFramePriorityApi:IFramePriorityApi
{
 public string IdentityState(ProcmanProcessIdentity identity)=>ProcmanIdentity.State(identity);
 public IFramePriorityHandle Open(ProcmanProcessIdentity identity)=>new Handle(identity,ProcmanCapabilities.Pin(identity,false));
 /// <summary>
 /// The apply handle takes its custom flag from the current GameTargetService setting, while the
 /// restore handle uses the flag stored with the record.
 /// </summary>
 public IFramePriorityHandle OpenForApply(ProcmanProcessIdentity identity)=>new Handle(identity,ProcmanCapabilities.Pin(identity,GameTargetService.Default.IsCustom));
 public IFramePriorityHandle OpenForRestore(ProcmanProcessIdentity identity,bool customTarget)=>new Handle(identity,ProcmanCapabilities.Pin(identity,customTarget));
 private sealed class Handle(ProcmanProcessIdentity identity,IDisposable pin):IFramePriorityHandle
 {
  public int Read(string property)
  {
   var r=property switch{"priority"=>ProcmanCapabilities.ReadPriority(identity.Pid),"ioPriority"=>ProcmanCapabilities.ReadIoPriority(identity.Pid),"memoryPriority"=>ProcmanCapabilities.ReadMemoryPriority(identity.Pid),"gpuPriority"=>ProcmanCapabilities.ReadGpuPriority(identity.Pid),_=>throw new IOException("未知优先级属性")};
   if(!r.Ok)throw new IOException(r.Error);
   // CPU priority is read as a ProcessPriorityClass name and returned as its integer value. IO
   // priority goes through a name mapping, the other properties parse as plain integers, and
   // anything else throws.
   if(property=="priority"&&Enum.TryParse<ProcessPriorityClass>(r.Value,out var cls))return(int)cls;
   if(property=="ioPriority")return ProcmanCapabilities.IoPriorityFromName(r.Value??"");
   if(int.TryParse(r.Value,out int value))return value;throw new IOException("优先级查询值无法解析");
  }
  public void Write(string property,int value)
  {
   // A privilege is acquired only for RealTime CPU priority or IO level 3, and the using releases
   // it when Write returns.
   using var privilege=property=="priority"&&value==(int)ProcessPriorityClass.RealTime||property=="ioPriority"&&value==3?FramePriorityPrivilege.Acquire():null;
   var r=property switch{"priority"=>ProcmanCapabilities.SetPriority(identity.Pid,(ProcessPriorityClass)value),"ioPriority"=>ProcmanCapabilities.SetIoPriority(identity.Pid,value),"memoryPriority"=>ProcmanCapabilities.SetMemoryPriority(identity.Pid,value),"gpuPriority"=>ProcmanCapabilities.SetGpuPriority(identity.Pid,value),_=>throw new IOException("未知优先级属性")};
   if(!r.Ok)throw new IOException(r.Error);
  }
  /// <summary>
  /// Disposing the handle releases the pin taken when it was opened.
  /// </summary>
  public void Dispose()=>pin.Dispose();
 }
}
