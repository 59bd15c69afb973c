/*
 * Carries out the system side of removing and reinstalling the x86/x64 Visual C++ 14.x runtime. It
 * runs preflight blocking checks, checks the bundled baseline installers by hash and version,
 * removes components according to each item's kind, installs or repairs from a baseline, and can
 * force an MSI file reinstall. Every external installer goes through RunProcessAsync. That method
 * writes a journal record under the data root before launch, updates it once the process runs, and
 * moves it into a history folder only after exit when Windows Installer is no longer busy. Each
 * removal branch re-reads registry and catalog state, compares it with the previewed plan item,
 * and throws on any difference. Trace and NewLog share one per-instance diagnostics folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace RaldeTix.Services;

internal sealed class Vc14ReinstallEnvironment : IVc14ReinstallEnvironment
{
    /// <summary>
    /// _temporaryAttempted is set by PrepareTemporaryInstaller. It stops TemporaryInstaller from
    /// offering a second preview and makes Blocker skip the leftover-marker check for this
    /// instance.
    /// </summary>
    bool _allowTemporary, _temporaryAttempted; Func<bool>? _installerBusy;
    readonly string root, logs;
    public Vc14ReinstallEnvironment(bool allowTemporaryInstaller=false, Vc14Baseline baseline=Vc14Baseline.Beta14431, string? dataRoot=null, string? diagnosticsDirectory=null, Func<bool>? installerBusy=null)
    { _allowTemporary=allowTemporaryInstaller; _installerBusy=installerBusy; Baseline=baseline; root=dataRoot??AppDataPaths.Root;
      // The default diagnostics folder is unique per instance: the "yyyyMMdd-HHmmss" timestamp
      // followed by the first 8 hex characters of a new GUID.
      logs=diagnosticsDirectory??Path.Combine(Log.LogDirectory,"vc14-reinstall-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]); }
    public Vc14Baseline Baseline{get;}
    Vc14BaselineInfo Info=>Vc14BaselineInfo.For(Baseline);
    /// <summary>
    /// A new engine is built on every access, so it carries nothing between calls; all of its state
    /// lives in the file store under root.
    /// </summary>
    SafeInstallerEngine SafeInstaller=>new(new SafeInstallerWindowsPlatform(),new SafeInstallerFileStore(root));
    /// <summary>
    /// A preview is offered only when temporary enabling was allowed, the machine is in safe mode,
    /// and no attempt has been made yet; otherwise this returns null.
    /// </summary>
    public SafeInstallerPreparation? TemporaryInstaller()=>_allowTemporary && IsSafeMode && !_temporaryAttempted ? SafeInstaller.Preview() : null;
    /// <summary>
    /// The attempt is marked before Enable runs, so an Enable that throws still counts as attempted
    /// and will not be offered again.
    /// </summary>
    public void PrepareTemporaryInstaller(string fingerprint,CancellationToken token) { if(!_allowTemporary || !IsSafeMode) throw new IOException("未授权临时启用 Installer。"); _temporaryAttempted=true; SafeInstaller.Enable(fingerprint,true,token); }
    public OperationResult RestoreTemporaryInstaller()=>SafeInstaller.Restore();
    public bool IsSafeMode=>Vc14InstallerReadiness.IsSafeMode;
    public Vc14Continuation? PendingInstall()=>new Vc14ContinuationStore(root).Read();
    public void SavePendingInstall(Vc14Continuation record)=>new Vc14ContinuationStore(root).Save(record);
    public void CompletePendingInstall()=>new Vc14ContinuationStore(root).Complete();
    public string DiagnosticsDirectory=>logs;
    /// <summary>
    /// Each trace is its own JSON file named by stage plus a GUID, so repeated stages never
    /// overwrite one another.
    /// </summary>
    public void Trace(string stage,object value){Directory.CreateDirectory(logs);RuntimeOperationJournal.Write(Path.Combine(logs,$"{stage}-{Guid.NewGuid():N}.json"),value,false);}    public Vc14Scan Scan()=>Vc14Catalog.Scan();
    /// <summary>
    /// Returns the first reason the repair must not proceed, or null when every check passes. The
    /// order runs from local checks, through pending-installation review, to the runtime guard
    /// status query.
    /// </summary>
    public string? Blocker()
    {
        if (!ElevationHelper.IsElevated) return "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
        if (RuntimeInformation.OSArchitecture != Architecture.X64) return "此修复只支持 x64 Windows 的 x86/x64 C++ 组件。";
        // A marker at this path, whether file or directory, means an earlier temporary installer
        // enable was not restored. It blocks a new session, but only until this instance has made
        // its own attempt.
        if (!_temporaryAttempted && (File.Exists(Path.Combine(root, "safe-installer-active.json")) || Directory.Exists(Path.Combine(root, "safe-installer-active.json")))) return "上次临时 Installer 设置仍待恢复，请先点击“恢复临时 Installer 设置”。";
        var installer = Vc14InstallerReadiness.Check();
        // A readiness problem is tolerated only when a temporary enable is available, required and
        // possible; otherwise the readiness message itself is returned.
        if (installer is not null) { var preparation=TemporaryInstaller(); if (preparation is null||!preparation.Required||!preparation.CanEnable) return installer; }
        var pending = new RuntimeInstallationReview(root).InspectPending(RuntimeInstallationReview.InstallerBusy(), out var reconcile);
        // A reconcile flag with no message still blocks, using a generic prompt to review the
        // unfinished operation.
        if (reconcile || pending is not null) return pending ?? "上次安装结果待核对，请先核对未完成操作。";
        if (RuntimeInstallationReview.InstallerBusy()) return "Windows Installer 仍在执行事务，请结束后重试。";
        // Waits synchronously on the async guard status. Active IFEO entries, a UE4 prerequisite
        // denial, a pending restore or any guard issue text all block.
        var guard = new RuntimeGuardService().GetStatusAsync().GetAwaiter().GetResult();
        return guard.IfeoCount > 0 || guard.Ue4PrereqDenied || guard.IfeoRestorePending || guard.Ue4RestorePending || guard.GuardIssue.Length > 0
            ? "请先关闭运行库防护并核对安装器拦截；不会自动关闭防护。" : null;
    }
    public void VerifyBaselines()
    {
        // Throws on the first baseline whose SHA-256, as uppercase hex from Convert.ToHexString,
        // or whose file version differs from Info. Each key is an architecture passed to Info.Exe.
        foreach (var expected in Info.ExeHashes)
        {
            var path = Info.Exe(expected.Key);
            using var stream=File.OpenRead(path);
            if (Convert.ToHexString(SHA256.HashData(stream))!=expected.Value||FileVersionInfo.GetVersionInfo(path).FileVersion!=Info.Version) throw new IOException($"内置 {Info.Label} 原包校验失败：{expected.Key}");
        }
    }
    public void VerifyInstalled() { VerifyInstalled("x64"); VerifyInstalled("x86"); }
    public void VerifyInstalled(string arch)
    {
        if(arch is not("x64" or "x86")) throw new IOException("DLL校验架构无效。");
        // On x64 Windows, System is the native 64-bit folder and SystemX86 is the 32-bit folder.
        var directory=Environment.GetFolderPath(arch=="x64"?Environment.SpecialFolder.System:Environment.SpecialFolder.SystemX86);
        Vc14InstalledFileVerifier.Verify(Baseline,arch,directory);
    }
    internal static string DefaultBaselinePath(string arch) => Vc14BaselineInfo.Default.Exe(arch);
    /// <summary>
    /// Dispatches on item.Kind (msi, bundle, registry or inf); any other kind throws. Each branch
    /// rechecks the item against live state before running anything.
    /// </summary>
    public async Task<Vc14StepResult> RemoveAsync(Vc14RemovalPlanItem item, IProgress<string>? progress, CancellationToken token)
    {
        if(!Vc14UninstallRules.InScope(item.Name,item.Version,item.Architecture)) throw new IOException($"卸载对象不属于 x86/x64 C++ 14.x，已拒绝：{item.Name}");
        if(item.Kind=="msi")
        {
            if(!Guid.TryParse(item.Key,out _)) throw new IOException($"待卸载 MSI 产品码无效：{item.Name}");
            // An absent product is reported through MsiResult with 1605 rather than thrown, so
            // repeating a removal that already succeeded is not fatal.
            var entry=Vc14Catalog.ReadAny(item.Key); if(entry is null) return Vc14UninstallRules.MsiResult(new(1605,false,"目标 MSI 已不安装。"));
            if(!entry.Architecture.Equals(item.Architecture,StringComparison.OrdinalIgnoreCase)||!entry.UpgradeCode.Equals(item.UpgradeCode,StringComparison.OrdinalIgnoreCase)||!Vc14Catalog.SameVersion(entry.Version,item.Version)) throw new IOException($"待卸载 MSI 身份已变化：{item.Name}");
            var dependency=Vc14DependencyPolicy.Read(entry);
            // An empty fingerprint in the plan item is rejected, so a dependency state captured at
            // preview is mandatory.
            if(string.IsNullOrEmpty(item.DependencyFingerprint)||dependency.Fingerprint!=item.DependencyFingerprint||dependency.Argument!=item.Command) throw new IOException("MSI 共享依赖或包装身份已变化，请重新预览；未执行卸载。");
            Trace("verified-uninstall-dependencies",dependency);
            var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"msiexec.exe")){UseShellExecute=false,CreateNoWindow=true};
            // Braces are stripped from the product code for the log label. The arguments are added
            // one at a time, so ArgumentList handles quoting of the log path.
            var installerLog=NewLog(item.Key.Trim('{','}')); foreach(var value in new[]{"/x",item.Key,"/qn","/norestart","/L*V",installerLog}) info.ArgumentList.Add(value);
            // The dependency argument is appended only when other clients still depend on the
            // product.
            if(dependency.Clients.Count>0) info.ArgumentList.Add(dependency.Argument);
            Trace("verified-uninstall-command",new {entry,args=info.ArgumentList.ToArray()});
            // After msiexec exits, VerifyRemoval re-reads the product entry and the verbose log,
            // so the result reflects whether the product is really gone.
            var msiResult=Vc14DependencyPolicy.VerifyRemoval(Vc14UninstallRules.MsiResult(await RunProcessAsync(info,progress,token,TimeSpan.FromMinutes(5))),()=>Vc14Catalog.ReadAny(item.Key),()=>Vc14DependencyPolicy.ReadInstallerLog(installerLog));
            Trace("msi-removal-postcheck",msiResult);
            return msiResult;
        }
        if(item.Kind=="bundle")
        {
            if(!Vc14PackageTrust.Verify(item.Identity,item.Version,item.Architecture)) throw new IOException("包装缓存身份已变化，未执行卸载。");
            // Reads the whole cached bundle into memory and compares its uppercase hex SHA-256
            // with the value captured at preview.
            if(string.IsNullOrEmpty(item.CacheSha256)||Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(item.Identity)))!=item.CacheSha256) throw new IOException("包装缓存字节已变化，请重新预览。");
            RegisteredBundleCommand(item);
            foreach(var child in item.BundleChildren??Array.Empty<Vc14BundleChild>()) {var entry=Vc14Catalog.ReadAny(child.Product.Code);if(entry is null||entry!=child.Product)throw new IOException("包装的 MSI 子组件身份已变化，请重新预览。");var dependency=Vc14DependencyPolicy.Read(entry);if(dependency.Fingerprint!=child.DependencyFingerprint||dependency.Argument!=child.DependencyArgument)throw new IOException("包装子组件的共享依赖已变化，请重新预览。");}
            var info=Vc14Reinstall.BuildBundleUninstall(item.Identity,NewLog("bundle"+item.Key.Trim('{','}')));
            Trace("verified-bundle-uninstall",new{item.Key,item.Identity,item.CacheSha256,children=item.BundleChildren,args=info.ArgumentList.ToArray()});
            var result=await RunProcessAsync(info,progress,token,TimeSpan.FromMinutes(10));
            // Failed or reboot-pending results are returned without the registry postcheck.
            if(!result.Success||result.Reboot) return result;
            using var hive=RegistryKey.OpenBaseKey(Enum.Parse<RegistryHive>(item.Hive),Enum.Parse<RegistryView>(item.View));
            using var key=hive.OpenSubKey(@$"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{item.Key}");
            // Confirmed success needs both the bundle's uninstall key gone and every child MSI
            // gone. Otherwise PostcheckPassed is set to false, and the detail says whether the
            // registration or the children remain.
            return key is null && (item.BundleChildren??Array.Empty<Vc14BundleChild>()).All(c=>Vc14Catalog.ReadAny(c.Product.Code) is null) ? result : result with {PostcheckPassed=false,Detail=result.Detail+(key is null?"；微软包装的 MSI 子组件仍在，未确认卸载成功。":"；微软包装登记仍在，未确认卸载成功。")};
        }
        if(item.Kind=="registry")
        {
            bool unsupported=Vc14UninstallRules.IsUnsupportedScript(item.Identity)||Vc14UninstallRules.IsMsiCommand(item.Identity); if(unsupported) throw new IOException("该登记命令不属于已确认的 14.x EXE 卸载路径，请重新预览。");
            // For this kind, Identity is the command string itself, so it must equal the live
            // preferred command.
            if(RegisteredBundleCommand(item)!=item.Identity) throw new IOException("登记卸载命令已变化，请重新预览。");
            var command=Vc14UninstallRules.ResolveCommand(item.Identity);var info=Vc14UninstallRules.Shell(command);return await RunProcessAsync(info,progress,token,TimeSpan.FromMinutes(10));
        }
        if(item.Kind=="inf")
        {
            // A missing INF returns exit code 0 with a note that the remaining registrations are
            // left to the residue cleanup stage.
            var path=Vc14UninstallRules.LegacyInfPath(item.Architecture);if(!File.Exists(path))return new Vc14StepResult(0,false,"共用 INF 已不在；剩余登记将在残留清理阶段处理。");
            // Validation runs both before and after the backup, so the INF checked is still the
            // one on disk when the command starts.
            Vc14UninstallRules.ValidateInf(File.ReadAllText(path),item.Architecture,Vc14Catalog.ReadAny);Vc14ResidueCleanup.BackupBeforeInfUninstall(item.Key,logs);Vc14UninstallRules.ValidateInf(File.ReadAllText(path),item.Architecture,Vc14Catalog.ReadAny);
            return await RunProcessAsync(Vc14UninstallRules.Shell(Vc14UninstallRules.LegacyInfCommand(item.Architecture),Path.GetDirectoryName(path)),progress,token,TimeSpan.FromMinutes(10));
        }
        throw new IOException($"不支持的卸载类型：{item.Kind}");
    }
    /// <summary>
    /// Re-reads the live uninstall registration and compares its display name and version with the
    /// item; a blank version is compared as the same literal used for unknown. The preferred
    /// quiet-or-normal command must match item.Command and must not be an MSI or script command; it
    /// is then returned.
    /// </summary>
    static string RegisteredBundleCommand(Vc14RemovalPlanItem item)
    {
        using var hive=RegistryKey.OpenBaseKey(Enum.Parse<RegistryHive>(item.Hive),Enum.Parse<RegistryView>(item.View)); using var key=hive.OpenSubKey(@$"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{item.Key}") ?? throw new IOException("登记已不存在，请重新预览。");
        var name=key.GetValue("DisplayName") as string??string.Empty;var version=Vc14Catalog.RegistrationVersion(key);if(name!=item.Name||(string.IsNullOrWhiteSpace(version)?"未知":version)!=item.Version)throw new IOException("包装登记身份已变化，请重新预览。");
        var command=Vc14UninstallRules.PreferredCommand(key.GetValue("QuietUninstallString") as string??"",key.GetValue("UninstallString") as string??"");if(command!=item.Command)throw new IOException("包装登记命令已变化，请重新预览。");if(command.Length>0&&(Vc14UninstallRules.IsMsiCommand(command)||Vc14UninstallRules.IsUnsupportedScript(command)))throw new IOException("包装登记命令不是可确认的 EXE 卸载命令，未执行。");return command;
    }
    public Task<Vc14StepResult> InstallAsync(string arch, IProgress<string>? progress, CancellationToken token)
    {
        // When the baseline bundle is already registered, /repair replaces /install so that
        // missing components are put back.
        var bundleRegistered = BaselineBundleRegistered(arch);
        var command = bundleRegistered ? "/repair" : "/install"; Trace("verified-install-command", new { arch, command, version = Info.Version });
        progress?.Report(arch + (command == "/repair" ? $"：旧 {Info.Label} 包装登记仍在，执行原包修复以补回组件。" : "：执行原包安装。"));
        var info = new ProcessStartInfo(Info.Exe(arch)) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var value in new[] { command, "/quiet", "/norestart", "/log", NewLog($"install-{arch}") }) info.ArgumentList.Add(value);
        return RunProcessAsync(info, progress, token, TimeSpan.FromMinutes(10));
    }
    /// <summary>
    /// Runs the pinned MSI file-repair packages for one architecture, with the Minimum role first.
    /// For each package it rechecks blockers and holds every source file open with FileShare.Read
    /// so the files cannot be written meanwhile. It then reverifies the source set and the
    /// installed product, runs the command, and validates the product again.
    /// </summary>
    public async Task<Vc14StepResult> ForceFileRepairAsync(string arch, IProgress<string>? progress, CancellationToken token)
    {
        if(IsSafeMode) throw new IOException("强制文件重装需正常模式。");
        VerifyBaselines();if(!Vc14PackageTrust.Verify(Info.Exe(arch),Info.Version,arch))throw new IOException($"{Info.Label} 微软原包签名未通过核验。");
        var sourceRoot=Info.FileRepairRoot;var packages=Vc14FileRepairSource.Verify(sourceRoot,arch,Baseline);
        foreach(var source in packages.OrderBy(p=>p.Role=="Minimum"?0:1)){
        token.ThrowIfCancellationRequested();
        // A blocker ends the loop with a non-success result instead of throwing.
        if(Blocker() is{}blocker) return new Vc14StepResult(null,false,blocker,false);
        var open=new List<FileStream>();
        try
        {
            foreach(var file in source.Files) open.Add(new(RuntimeRepair.OfficialCppCatalog.Resolve(sourceRoot,file.Path),FileMode.Open,FileAccess.Read,FileShare.Read));
            Vc14FileRepairSource.Verify(sourceRoot,arch,Baseline);Vc14FileRepairSource.ValidateInstalled(source,Vc14Catalog.ReadAny(source.Code));
            var info=Vc14FileRepairSource.BuildCommand(sourceRoot,source,NewLog($"force-file-{arch}-{source.Role}"));
            Trace("verified-force-file-command",new{source.Architecture,source.Role,source.Code,source.Files,args=info.ArgumentList.ToArray()});
            // Stops at the first failed or reboot-requiring package; later packages are not run.
            var before=await RunProcessAsync(info,progress,token,TimeSpan.FromMinutes(5));Trace("force-file-msi-result",new{source.Code,result=before});if(!before.Success||before.Reboot)return before;
            Vc14FileRepairSource.ValidateInstalled(source,Vc14Catalog.ReadAny(source.Code));
        }
        finally{foreach(var item in open) item.Dispose();}
        }return new Vc14StepResult(0,false,$"{arch}原始MSI忽略文件版本重装已执行，仍须复检实际DLL。",true);
    }
    /// <summary>
    /// Looks for the baseline bundle registration in the 64-bit view and then the 32-bit view. It
    /// returns true when the registered version matches, or when the version is blank and the
    /// dependency owners verify against the pinned baseline. Any other version throws.
    /// </summary>
    bool BaselineBundleRegistered(string arch)
    {
        if(!Info.BundleIds.TryGetValue(arch,out var id))throw new ArgumentException("不支持的原包架构。");foreach (var view in new[]{RegistryView.Registry64,RegistryView.Registry32}){using RegistryKey hive=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view);using var key=hive.OpenSubKey(@$"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{id}"); if(key is null) continue;
        var version=key.GetValue("BundleVersion") as string??string.Empty;if(!Vc14Catalog.SameVersion(version,Info.Version))
        {
            if(string.IsNullOrWhiteSpace(version)&&Vc14DependencyPolicy.HasVerifiedBaselineOwners(Info,arch,Vc14DependencyPolicy.ReadOwners(id,arch),Vc14DependencyPolicy.VerifyPinnedBaseline(Info,arch)))return true;
            throw new IOException($"已登记的 {Info.Label} 包装版本异常：{arch} · {version}");
        }
        return true;}
        return false;
    }
    string NewLog(string label)
    {
        // Keeps only letters, digits, '-' and '_', falling back to "installer" when nothing is
        // left; for example "bundle{AB-12}" becomes "bundleAB-12-" plus 8 hex characters plus
        // ".log".
        Directory.CreateDirectory(logs);var safe=new string(label.Where(c=>char.IsLetterOrDigit(c)||c is '-'or '_').ToArray());return Path.Combine(logs,$"{(safe.Length>0?safe:"installer")}-{Guid.NewGuid().ToString("N")[..8]}.log");
    }
    internal async Task<Vc14StepResult> RunProcessAsync(ProcessStartInfo info, IProgress<string>? progress, CancellationToken token, TimeSpan waitLimit)
    {
        token.ThrowIfCancellationRequested();
        var active = Path.Combine(root, "runtime-repair-active.json");
        Directory.CreateDirectory(root);
        using var owner = Process.GetCurrentProcess();
        var id = Guid.NewGuid().ToString("D");
        string? bootId = WindowsBootIdentity.Read();
        // The record stores pid and start ticks for both the installer and this process, plus the
        // boot id; together these tell a recorded process apart from a later one that reuses its
        // pid.
        object Record(string stage, int pid, long ticks) => new { Id = id, Stage = stage, Pid = pid, StartTicks = ticks, Executable = info.FileName, OwnerPid = owner.Id, OwnerStartTicks = owner.StartTime.ToUniversalTime().Ticks, CreatedUtc = DateTimeOffset.UtcNow, BootId = bootId };
        // The "prepared" record is written before launch, so a crash during Process.Start still
        // leaves a record behind.
        RuntimeOperationJournal.Write(active, Record("prepared", 0, 0), false);
        Process? process = null;
        bool started = false;
        try
        {
            process = Process.Start(info) ?? throw new IOException("安装器未启动。");
            started = true;
            RuntimeOperationJournal.Write(active, Record("running", process.Id, process.StartTime.ToUniversalTime().Ticks), true);
            Trace("installer-started", new { id, processId = process.Id, filename = info.FileName, startTicks = process.StartTime.ToUniversalTime().Ticks });
            using var waitCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            // waitLimit cancels only the wait and does not kill the process. A timeout surfaces in
            // the catch as an unconfirmed result, with the record kept.
            waitCancel.CancelAfter(waitLimit);
            progress?.Report($"正在等待安装事务，PID {process.Id}");
            var wait = process.WaitForExitAsync(waitCancel.Token);
            while (!wait.IsCompleted)
            {
                // While the process runs, progress is reported every 5 seconds. The delay shares
                // the linked token, so a timeout or cancellation ends the loop through an
                // exception.
                var tick = Task.Delay(TimeSpan.FromSeconds(5), waitCancel.Token);
                if (await Task.WhenAny(wait, tick) == wait) break;
                await tick;
                progress?.Report($"安装事务仍运行，正在等待 PID {process.Id}；日志：{logs}");
            }
            await wait;
            Trace("installer-exited", new { id, processId = process.Id, exitCode = process.ExitCode });
            var inspect = _installerBusy ?? (RuntimeInstallationReview.InstallerBusy);
            // If Windows Installer still reports busy after exit, the active record stays where it
            // is, and the result is returned without archiving.
            if(inspect())
                return new Vc14StepResult(process.ExitCode, true, $"进程已退出，但 MSI 事务仍忙，记录保留。日志：{logs}");
            var directory = Path.Combine(root, "runtime-repair-history");
            Directory.CreateDirectory(directory);
            // The archived record is named by id and exit code. Only this path and the
            // launch-failure path move the active record away.
            File.Move(active, Path.Combine(directory, $"{id}-exit-{process.ExitCode}.json"));
            return Vc14InstallerErrors.Explain(new Vc14StepResult(process.ExitCode, false, $"退出码 {process.ExitCode}；日志：{logs}"), info, logs);
        }
        catch (Exception ex)
        {
            // When launch failed, nothing ran, so the prepared record is archived as launch-failed
            // (overwriting a same-named file) and a result saying nothing changed is returned.
            if (!started)
            {
                try { var directory=Path.Combine(root,"runtime-repair-history"); Directory.CreateDirectory(directory); File.Move(active,Path.Combine(directory,$"{id}-launch-failed.json"),true); }
                catch(Exception archiveEx){ Log.Warn("启动失败记录未能归档："+archiveEx.Message); }
                return new Vc14StepResult(null, true, $"安装器启动失败（进程未运行，无系统变更）：{ex.Message}；日志：{logs}");
            }
            // After a successful launch, any exception (timeout, cancellation or a query error)
            // leaves the active record in place for later review.
            return new Vc14StepResult(null, true, $"安装器结果未确认，未强杀进程，记录保留：{ex.Message}；日志：{logs}");
        }
        finally { process?.Dispose(); }
    }
}
