namespace RaldeTix.AgentBridge;
using RaldeTix.Services;

/// <summary>
/// Admission gates for agent requests; each check throws InvalidOperationException with a
/// user-facing message instead of returning a status.
/// </summary>
public static class AgentAdmission{
 public static void CheckTweak(string action, SystemTweak? tweak, ulong? totalBytes){
  if(action!="system.tweaks.apply") return;
  if(tweak==SystemTweak.LowMemoryLegacyBackup) throw new InvalidOperationException("该标识仅用于原备份恢复，请使用低内存引导操作。");
  // The size test only applies when totalBytes is known and nonzero; null or 0 skips it, so those
  // two tweaks stay open when memory size is unknown.
  if(totalBytes is>0 and<=16UL*1024*1024*1024 && tweak is SystemTweak.MemoryCompression or SystemTweak.PageCombining) throw new InvalidOperationException("16GB及以下内存不开放关闭内存压缩或分页合并，请使用低内存配置引导。");
 }
 public static void Check(AgentAction action,bool enabled,bool maintaining,bool elevated,bool? deltaRunning){
  if(!enabled||maintaining) throw new InvalidOperationException("MCP 已关闭或主程序正在维护，未接收新操作。");
  if(action.Mutating&&action.Name!="app.review"&&!elevated) throw new InvalidOperationException("请以管理员身份打开主程序后再修改；MCP 不自动提权。");
  // A null deltaRunning blocks these modules just like true; only a confirmed false lets them
  // through.
  if(action.Module is "system" or "gpu" or "runtime" or "ace"||action.Name=="system.low-memory.status")
   if(deltaRunning!=false) throw new InvalidOperationException(deltaRunning==true?"请完全退出三角洲后执行该栏目操作。":"无法确认三角洲运行状态，操作未执行。");
 }
}
