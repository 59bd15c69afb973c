/*
 * Runs as a standalone worker that applies or recovers a file update for an installed program
 * directory, using a session folder. Main first checks that the worker runs from the session's
 * worker folder, that the target matches the InstallLocation in the uninstall registry key, and
 * that the manifest validates (and, for apply, the payload). It then takes a named mutex, records
 * the session as active, and hands shutdown of the running program to a PowerShell coordinator.
 * After that a file transaction applies or rolls back. Every stage is reported to status.json, and
 * the finally block releases the mutex and may relaunch the program or show an error box.
 */
using System.Text.Json;
using RaldeTix.Updates;

internal class Program
{
    /// <summary>
    /// Shared state for Main: the full session path and the install root without a trailing
    /// separator. WriteStatus always targets the session's status.json, so the session must be set
    /// before the first call.
    /// </summary>
    private sealed class WorkerContext {
        public string session = "";
        public string root = "";
        internal void WriteStatus(string state,string detail) => FileUpdateRules.AtomicJson(Path.Combine(session,"status.json"),new{state,detail,timeUtc = DateTimeOffset.UtcNow});
    }
    private static int Main(string[] args){
        var context = new WorkerContext();
        // --describe is handled before any argument-count check and only prints fixed module JSON.
        if(args != null && args.Length==1 && args[0]=="--describe") {Console.WriteLine("{\"moduleId\":\"file-updater\",\"protocol\":1}");return 0;}
        // Exit code 2 means bad usage. The expected order is mode, session folder, a token, and
        // install root. The token is passed to FileUpdateRules.Read and must later match the
        // approval file.
        if(args.Length!=4 || args[0] is not ("--apply" or "--recover")) return 2;
        context.session = Path.GetFullPath(args[1]);context.root = Path.GetFullPath(args[3]).TrimEnd(Path.DirectorySeparatorChar);
        Mutex? mutex = null;bool owned=false;bool startFallback=false;string? failure=null;
        try {
            RaldeTix.Updates.ProtectedSessions.Validate(context.session);
            string baseDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // Case-insensitive check that the executable's own folder is exactly <session>\worker.
            if(!baseDir.Equals(Path.Combine(context.session,"worker"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新器必须从本次受保护会话运行。");
            using var uninstall = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7A3E9C4D-52B8-4E1F-9A6C-D0F1B2E3A4C5}_is1");
            var installLocation = uninstall?.GetValue("InstallLocation") as string;
            // A missing key, missing value or different folder all stop the run before anything is
            // locked or changed.
            if(installLocation is null || !Path.GetFullPath(installLocation).TrimEnd(Path.DirectorySeparatorChar).Equals(context.root,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("目标不是本工具登记的安装目录。");
            var manifestBytes = File.ReadAllBytes(Path.Combine(context.session,"manifest.json"));
            var manifest = FileUpdateRules.Read(manifestBytes,args[2],true);
            string payload = Path.Combine(context.session,"payload");
            // Recover does not need the payload, so the payload is only validated for apply.
            if(args[0]=="--apply") FileTransaction.ValidatePayload(context.root,payload,manifest);
            mutex = new Mutex(false,"Local\\RaldeTix_7A3E9C4D_Deployment");
            // WaitOne(0) never blocks. An abandoned mutex is still acquired by this thread, so it
            // counts as owned and the finally block releases it.
            try { owned = mutex.WaitOne(0); }catch(AbandonedMutexException) { owned = true; }
            if(!owned) throw new IOException("其他安装或更新正在运行。");
            string activePath = FileUpdateFallback.ActivePath(context.root);
            if(File.Exists(activePath)){
                var oldSession=JsonSerializer.Deserialize<string>(File.ReadAllBytes(activePath)); RaldeTix.Updates.ProtectedSessions.Validate(oldSession);
                string oldJournal=Path.Combine(oldSession!, "transaction", "journal.json");
                // Another session whose journal is neither Committed nor RolledBack blocks this
                // run. Rerunning the same session (for example --recover) passes, and so does a
                // recorded session without a journal.
                if(File.Exists(oldJournal)){ var state=JsonSerializer.Deserialize<FileJournal>(File.ReadAllBytes(oldJournal), FileUpdateRules.Json)!.State; if(state is not ("Committed"or"RolledBack") && oldSession!=context.session) throw new IOException("上次更新事务尚未完成，请先使用保留的独立更新器 --recover 恢复："+oldSession); }
            }
            // The active marker now points to this session, so a later run can detect an
            // unfinished transaction here.
            FileUpdateRules.AtomicJson(activePath,context.session);
            context.WriteStatus("Ready","文件已核验，正在请求安全退出。");
            if(args[0]=="--apply"){
                string approval=Path.Combine(context.session,"apply-approved.txt");
                var wait=System.Diagnostics.Stopwatch.StartNew();
                while(!File.Exists(approval)&&wait.Elapsed<TimeSpan.FromSeconds(30)) Thread.Sleep(100);
                if(!File.Exists(approval)||!File.ReadAllText(approval).Equals(args[2],StringComparison.OrdinalIgnoreCase)) throw new IOException("主程序未确认更新器就绪，本次未退出或替换文件。");
            }
            var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32")};
            // ArgumentList passes each item separately, so paths containing spaces need no manual
            // quoting.
            foreach(var argument in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-File", Path.Combine(baseDir,"DeploymentControl.ps1"),"-InstallRoot", context.root,"-Mode","install","-ReportPath",Path.Combine(context.session,"handover.txt")}) psi.ArgumentList.Add(argument);
            using(var coordinator=System.Diagnostics.Process.Start(psi) ?? throw new IOException("安全退出协调器未启动。")){
                // Waits up to 620,000 ms (620 s). On timeout the coordinator is left running and
                // nothing is replaced.
                if(!coordinator.WaitForExit(620_000)) throw new IOException("安全退出仍未完成，未强杀进程或替换文件。");
                // Only exit codes 0 and 10 count as a completed handover. Any other code raises an
                // error carrying the text of the handover report.
                if(coordinator.ExitCode is not (0 or 10)) throw new IOException("安全交接未完成："+File.ReadAllText(Path.Combine(context.session,"handover.txt")));
            }
            // Set only after a successful handover, so the finally block never relaunches the
            // program while the old instance may still be running.
            startFallback=true;
            string tx=Path.Combine(context.session,"transaction");
            // Status takes the journal's final state, and the detail text depends on whether the
            // transaction was already Committed.
            if(args[0]=="--recover") {FileTransaction.Rollback(tx,context.root);var journal=JsonSerializer.Deserialize<FileJournal>(File.ReadAllBytes(Path.Combine(tx,"journal.json")),FileUpdateRules.Json)!;context.WriteStatus(journal.State,journal.State=="Committed"?"该事务已提交，无需恢复。":"上次文件替换已恢复。");}
            else {
                context.WriteStatus("Applying","已安全退出，正在备份并替换文件。");
                // Verification callback given to Apply. It writes a health request with a fresh
                // nonce, launches the installed executable in verify mode, and throws unless the
                // process exits with 0 and health-ok.txt contains exactly that nonce.
                FileTransaction.Apply(context.root,payload,manifest,tx,()=>{context.WriteStatus("Verifying","正在校验新版启动。");var nonce=Guid.NewGuid().ToString("N");FileUpdateRules.AtomicJson(Path.Combine(context.session,"health-request.json"),new{nonce,root=context.root,manifest.Version});
                var psi=new System.Diagnostics.ProcessStartInfo(Path.Combine(context.root,"RaldeTix.exe")){UseShellExecute=false,WorkingDirectory=context.root};foreach(var argument in new[]{"--verify-file-update",context.session,nonce}) psi.ArgumentList.Add(argument);
                // 45 s for the verifier, then a kill and 10 s more. Each outcome throws a
                // different error.
                using(var verifier=System.Diagnostics.Process.Start(psi) ?? throw new IOException("新版启动验证未启动。")){if(!verifier.WaitForExit(45_000)){if(!verifier.HasExited)verifier.Kill();if(!verifier.WaitForExit(10_000)) throw new IOException("只读验证进程尚未退出，保留恢复证据。");throw new IOException("新版只读启动验证超时，将恢复旧文件。");}
                var marker=Path.Combine(context.session,"health-ok.txt"); if(verifier.ExitCode!=0||!File.Exists(marker)||File.ReadAllText(marker)!=nonce) throw new IOException("新版启动失败，将恢复原文件。");}
                });
                // Registry failures don't fail the update; they are appended to the Committed
                // status. EstimatedSize is rounded up to whole KB: 1,500,000 bytes gives 1,501,023
                // / 1024 = 1465. An overflow in the checked cast lands in the same catch. A new
                // installation id is written every time, and also under the Alpha name when
                // DisplayVersion starts with "Alpha".
                string suffix="";try{using var uninstallKey=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7A3E9C4D-52B8-4E1F-9A6C-D0F1B2E3A4C5}_is1",true)?? throw new IOException("卸载登记不可写。");uninstallKey.SetValue("DisplayVersion",manifest.Version,Microsoft.Win32.RegistryValueKind.String);var totalBytes=manifest.Files.Sum(f=>f.SizeBytes);var estimatedKb=checked((int)((totalBytes+1023)/1024));uninstallKey.SetValue("EstimatedSize",estimatedKb,Microsoft.Win32.RegistryValueKind.DWord);string installId=Guid.NewGuid().ToString("D");uninstallKey.SetValue("UpdateChannelInstallationVersion",manifest.DisplayVersion,Microsoft.Win32.RegistryValueKind.String);if(manifest.DisplayVersion.StartsWith("Alpha",StringComparison.OrdinalIgnoreCase))uninstallKey.SetValue("UpdateChannelAlphaInstallationId",installId,Microsoft.Win32.RegistryValueKind.String);uninstallKey.SetValue("UpdateChannelInstallationId",installId,Microsoft.Win32.RegistryValueKind.String);}catch(Exception registryException){suffix="；文件已更新，但系统版本登记未更新："+registryException.Message;}
                context.WriteStatus("Committed","文件更新及启动校验完成"+suffix);
            }
            return 0;
        }catch(Exception ex){failure=ex.Message;try{RaldeTix.Updates.ProtectedSessions.Validate(context.session);context.WriteStatus("Failed",ex.ToString()); }catch{}Console.Error.WriteLine(ex);return 1;}
        finally{
            // ReleaseMutex is only valid for the owning thread, so it is guarded by owned.
            if(owned) mutex?.ReleaseMutex(); mutex?.Dispose();
            if(startFallback){
                bool resumed=false;
                string journalPath=Path.Combine(context.session,"transaction","journal.json");
                try{
                    var journal=File.Exists(journalPath)?JsonSerializer.Deserialize<FileJournal>(File.ReadAllBytes(journalPath),FileUpdateRules.Json):null;
                    // The program is relaunched only when there is no journal or the journal is in
                    // a final state. An in-between journal is left alone for --recover.
                    if(!File.Exists(journalPath) || journal?.State is "Committed" or "RolledBack"){
                        var psi=new System.Diagnostics.ProcessStartInfo(Path.Combine(context.root,"RaldeTix.exe")){UseShellExecute=false,WorkingDirectory=context.root};
                        // Fallback resume is attempted only for a failed apply that has left a
                        // fallback intent file.
                        if(failure!=null&&args[0]=="--apply"){
                            string intentPath=Path.Combine(context.session,"full-fallback-intent.json");
                            if(File.Exists(intentPath)){
                                string nonce=JsonSerializer.Deserialize<FileFallbackIntent>(File.ReadAllBytes(intentPath),FileUpdateRules.Json)!.Nonce;
                                FileUpdateFallback.ReadIntent(context.session,context.root,nonce);
                                using var current=System.Diagnostics.Process.GetCurrentProcess();string readyPath=Path.Combine(context.session,"full-fallback-ready.json");
                                // The ready file carries the intent's nonce, the failure reason,
                                // and this process's id and UTC start ticks.
                                FileUpdateRules.AtomicJson(readyPath,new FileFallbackReady{Nonce=nonce,Reason=failure,WorkerPid=current.Id,WorkerStartUtcTicks=current.StartTime.ToUniversalTime().Ticks});
                                foreach(var argument in new[]{"--resume-file-update-fallback",context.session,nonce})psi.ArgumentList.Add(argument);
                                resumed=true;
                            }
                        }
                        // A null from Process.Start counts as not resumed. Any exception in this
                        // block does the same.
                        if(System.Diagnostics.Process.Start(psi)is null)resumed=false;
                    }
                }catch{ resumed=false; }
                // The error box appears only for a failure that did not hand off to fallback
                // resume.
                if(failure!=null&&!resumed)WorkerNotice.Show("增量更新未完成。已保留更新记录和备份，请核对更新结果；必要时使用完整安装包。\n\n"+failure+"\n\n记录目录："+context.session);
            }
        }
    }
}
internal static class WorkerNotice {
    [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private static extern int MessageBoxW(nint window,string text,string caption,uint flags);
    /// <summary>
    /// 0x10 is the standard Win32 error icon flag, shown with the default OK button and no owner
    /// window.
    /// </summary>
    internal static void Show(string text)=>MessageBoxW(0,text,"三角帧不掉洲 · 文件更新",0x10);
}
