/*
 * Checks whether this 64-bit Windows machine can run a strong repair of system components, and
 * runs that repair. It probes the UCRT and its CRT API-set contracts, reads the registry flags
 * that signal a pending restart, and launches DISM or SFC through the shared process runner.
 * ExecuteAsync captures each tool's output into the diagnostics directory. For SFC it then
 * re-reads the captured stdout and applies a text summary check before it reports a pass.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace RaldeTix.Services.RuntimeRepair;
internal sealed class RuntimeStrongRepairEnvironment:IRuntimeStrongRepairEnvironment
{
 private RuntimeRepairDiagnostics diagnostics; private readonly RuntimeRepairProcessRunner _runner;
 /// <summary>
 /// The runner is built once per instance and shared by the preflight pending check and every
 /// repair step.
 /// </summary>
 public RuntimeStrongRepairEnvironment(RuntimeRepairDiagnostics diagnostics){this.diagnostics=diagnostics;_runner=new(AppDataPaths.Root,null);}
 [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)] private static extern nint LoadLibraryExW(string file,nint reserved,uint flags);
 [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Ansi,ExactSpelling=true)] private static extern nint GetProcAddress(nint module,string name);
 [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool FreeLibrary(nint module);
 /// <summary>
 /// Fails outright unless the OS is Windows 10 or later and the process is 64-bit. If the runner's
 /// pending check returns a message, that message is reported ahead of the preflight snapshot's
 /// blocker.
 /// </summary>
 public Task<OperationResult> CheckReadyAsync(CancellationToken token)
 { token.ThrowIfCancellationRequested(); if(!OperatingSystem.IsWindowsVersionAtLeast(10,0,0,0)||!Environment.Is64BitProcess) return Task.FromResult(OperationResult.Fail("强力系统组件修复需要 Windows 10/11 x64。")); var pending=_runner.CheckPending(RuntimeRepairPreflight.InstallerBusy()); var snapshot=RuntimeRepairPreflight.Read(); return Task.FromResult(pending!=null||snapshot.Blocker!=null?OperationResult.Fail(pending??snapshot.Blocker):OperationResult.Ok("系统修复预检通过。"));}
 /// <summary>
 /// Reads the 64-bit registry view. A restart is pending if either Component Based Servicing key
 /// exists, and Windows Update's RebootRequired key is reported separately.
 /// PendingFileRenameOperations is split into "source\ntarget" pairs, so three entries give (3+1)/2
 /// = 2 pairs, and the last pair has an empty target. The list is empty when the value is missing
 /// or is not a multi-string.
 /// </summary>
 public Task<RuntimeSystemRestartState> ReadRestartStateAsync(CancellationToken token){token.ThrowIfCancellationRequested(); using var baseKey=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var a=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");using var b=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootInProgress");using var c=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");using var d=baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");var raw=d?.GetValue("PendingFileRenameOperations") as string[]??[];var pending=Enumerable.Range(0,(raw.Length+1)/2).Select(i=>raw[i*2]+"\n"+(i*2+1<raw.Length?raw[i*2+1]:"")).ToArray(); return Task.FromResult(new RuntimeSystemRestartState(a!=null||b!=null,c!=null,pending));}
 public Task<IReadOnlyList<RuntimeSystemProbe>> ProbeAsync(CancellationToken token)=>RuntimeSystemProbeProcess.ProbeAsync(token);
 /// <summary>
 /// Probes ucrtbase.dll in System32 for x64 and in SysWOW64 for x86, then checks each contract
 /// through this process's own loader.
 /// </summary>
 internal static IReadOnlyList<RuntimeSystemProbe> ProbeInProcess(CancellationToken token = default)
 { var list=new List<RuntimeSystemProbe>(); foreach(var arch in new[]{"x64","x86"}){token.ThrowIfCancellationRequested();var root=arch=="x64"?Environment.SystemDirectory:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"SysWOW64");list.Add(ProbeUcrt(Path.Combine(root,"ucrtbase.dll"),arch));}
   // Flag 0x800 is LOAD_LIBRARY_SEARCH_SYSTEM32, so only System32 copies are resolved. A contract
   // passes only if the load succeeds and its sample export resolves. The finally block always
   // releases a loaded module.
   foreach(var (file,export) in Contracts){token.ThrowIfCancellationRequested();var module=LoadLibraryExW(file,IntPtr.Zero,0x800);try{var ok=module!=IntPtr.Zero&&GetProcAddress(module,export)!=IntPtr.Zero;list.Add(new("x64/"+file,ok,ok?"系统加载器解析及导出抽查通过。":"契约加载或导出解析失败。"));}finally{if(module!=IntPtr.Zero)FreeLibrary(module);}}
   return list;
 }
 /// <summary>
 /// Only checks the file's PE headers: the MZ signature, the e_lfanew offset stored at byte 60, the
 /// PE signature and the machine type (0x8664 for x64, 0x14c for x86). The offset must leave room
 /// for the 4-byte signature plus the 2-byte machine field. Any exception becomes a failed probe
 /// carrying its message, so this method never throws.
 /// </summary>
 internal static RuntimeSystemProbe ProbeUcrt(string path,string arch){try{if(arch!="x64"&&arch!="x86")throw new InvalidDataException("架构无效。");using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var reader=new BinaryReader(stream);if(reader.ReadUInt16()!=0x5A4D)throw new InvalidDataException("文件格式异常。");stream.Position=60;var offset=reader.ReadInt32();if(offset<64||offset>stream.Length-6)throw new InvalidDataException("PE 头异常。");stream.Position=offset;if(reader.ReadUInt32()!=0x4550|| reader.ReadUInt16()!=(arch=="x64"?0x8664:0x14c))throw new InvalidDataException("UCRT 架构不符。");return new(arch+"/ucrtbase.dll",true,"文件存在及 PE 架构抽查通过；完整性由 SFC 检查。");}catch(Exception ex){return new(arch+"/ucrtbase.dll",false,ex.Message);}}
 /// <summary>
 /// Pairs each CRT API-set contract with one export that it is expected to resolve.
 /// </summary>
 internal static readonly (string File,string Export)[] Contracts={("api-ms-win-crt-runtime-l1-1-0.dll","_initterm"),("api-ms-win-crt-heap-l1-1-0.dll","malloc"),("api-ms-win-crt-stdio-l1-1-0.dll","fopen"),("api-ms-win-crt-string-l1-1-0.dll","strlen"),("api-ms-win-crt-convert-l1-1-0.dll","atoi"),("api-ms-win-crt-math-l1-1-0.dll","sqrt"),("api-ms-win-crt-time-l1-1-0.dll","_time64"),("api-ms-win-crt-locale-l1-1-0.dll","setlocale")};
 /// <summary>
 /// DISM writes its log into the given directory. SFC output is decoded as UTF-16. Any other step
 /// throws.
 /// </summary>
 internal static ProcessStartInfo Command(RuntimeSystemRepairStep step,string directory)
 { var psi=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,step==RuntimeSystemRepairStep.Dism?"Dism.exe":"sfc.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}; if(step==RuntimeSystemRepairStep.Dism) foreach(var a in new[]{"/Online","/Cleanup-Image","/RestoreHealth","/NoRestart","/English","/LogPath:"+Path.Combine(directory,"strong-dism.log")}) psi.ArgumentList.Add(a); else if(step==RuntimeSystemRepairStep.SystemFiles){psi.ArgumentList.Add("/scannow");psi.StandardOutputEncoding=System.Text.Encoding.Unicode;psi.StandardErrorEncoding=System.Text.Encoding.Unicode;}else throw new ArgumentOutOfRangeException(nameof(step)); return psi;
 }
 internal static bool SfcSummaryPassed(string output)
 {
  // Drops NUL characters and all whitespace, then lowercases, so a phrase still matches when the
  // output spacing or line wrapping varies.
  var normalized=Regex.Replace(output.Replace("\0",""),@"\s+","").ToLowerInvariant();
  // Failure markers are checked first, so output that contains both a failure phrase and a success
  // phrase counts as failed.
  if(new[]{"unabletofix","couldnotperform","couldnotstart","无法修复","无法执行","无法启动","無法修復","無法執行","無法啟動"}.Any(normalized.Contains))return false;
  return normalized.Contains("windowsresourceprotectiondidnotfindanyintegrityviolations")||normalized.Contains("windowsresourceprotectionfoundcorruptfilesandsuccessfullyrepairedthem")||
   normalized.Contains("windows资源保护未找到任何完整性冲突")||normalized.Contains("windows资源保护找不到任何完整性冲突")||normalized.Contains("windows資源保護找不到任何完整性違規")||normalized.Contains("windows資源保護未發現任何完整性違規")||
   normalized.Contains("windows資源保護找到損毀的檔案並成功修復")||normalized.Contains("windows资源保护找到了损坏文件并成功修复了它们")||normalized.Contains("windows资源保护找到了损坏文件并成功修复了这些文件");
 }
 public async Task<RuntimeStepResult> ExecuteAsync(RuntimeSystemRepairStep step,TimeSpan timeout,IProgress<string>? progress,CancellationToken token)
 {
  // Both tasks start out completed, so the WhenAll below still finishes if attach is never
  // invoked.
  var stderrTask=Task.CompletedTask;
  var stdoutTask=Task.CompletedTask;
  var name="strong-"+step;
  using var capture=new CancellationTokenSource();
  var display=new RuntimeSystemRepairProgress(step,progress);
  void attach(Process process)
  {
   // Stdout also feeds the progress display; stderr is only logged.
   stdoutTask=diagnostics.CaptureOutputAsync(process.StandardOutput,name+"-stdout.log",capture.Token,display.Observe);
   stderrTask=diagnostics.CaptureOutputAsync(process.StandardError,name+"-stderr.log",capture.Token);
  }
  progress?.Report(display.Status());
  var runResult=await _runner.RunAsync(Command(step,diagnostics.DirectoryPath),name,timeout,progress,token,attach,display.Status);
  // If the outcome is unknown, capture is cancelled at once; otherwise the readers get five
  // seconds to drain.
  capture.CancelAfter(runResult.OutcomeUnknown?TimeSpan.Zero:TimeSpan.FromSeconds(5));
  // A capture timeout or error is only saved as a warning and does not change the step result.
  try{await Task.WhenAll(stdoutTask,stderrTask).WaitAsync(TimeSpan.FromSeconds(6));}catch(Exception ex){diagnostics.Save(name+"-output-warning.json",new{error=ex.Message});}
  // Only an SFC run that succeeded without needing a reboot gets the summary postcheck on its
  // saved stdout log.
  if(runResult.Success&&!runResult.RequiresReboot&&step==RuntimeSystemRepairStep.SystemFiles)
  {
   try
   {
    // A missing pass phrase, or a failure to read the log, turns the result into a failed
    // postcheck while keeping the other run fields.
    var log=File.ReadAllText(Path.Combine(diagnostics.DirectoryPath,name+"-stdout.log"));if(!SfcSummaryPassed(log))return runResult with{PostcheckPassed=false,Details="SFC 未确认系统文件完整性通过；请查看诊断目录中的输出及 Windows Logs/CBS/CBS.log。未继续卸载运行库。"};
   }catch(Exception ex){return runResult with{PostcheckPassed=false,Details="SFC 输出未确认："+ex.Message};}
  }
  return runResult;
 }
}
