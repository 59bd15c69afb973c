/*
 * Verifies that a redistributable installer is a Microsoft-signed 14.x package, and runs a
 * two-phase cleanup of stale MSI display registrations. Preview surveys residues, plans only
 * msi-orphan entries and fingerprints the plan with the scan and pending install. Run repeats that
 * work, insists the fingerprint still matches, deletes, then rescans to confirm. The environment
 * interface supplies scanning, tracing and removal, with defaults routing cleanup through the
 * shared residue code.
 */
namespace RaldeTix.Services;
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Runtime.InteropServices;using System.Security.Cryptography.X509Certificates;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;
internal static class Vc14PackageTrust
{
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct TrustFile{public uint Size;[MarshalAs(UnmanagedType.LPWStr)]public string Path;public nint Handle;public nint Subject;}
    private struct TrustData{public uint Size;public nint Policy;public nint Sip;public uint Ui;public uint Revocation;public uint Choice;public nint File;public uint State;public nint StateData;public nint Url;public uint Flags;public uint Context;public nint Signature;}
    [DllImport("wintrust.dll",EntryPoint="WinVerifyTrust",ExactSpelling=true)]private static extern int WinVerifyTrust(nint window,ref Guid action,ref TrustData data);
    internal static bool Verify(string path,string version,string arch)
    {
        if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path)||!File.Exists(path))return false;
        var info=FileVersionInfo.GetVersionInfo(path);
        // Version info is checked before any signature work: matching file version, major part 14,
        // exact company string, and a description naming the architecture in parentheses, for
        // example "(x64)".
        if(!Vc14Catalog.SameVersion(info.FileVersion??"",version)||info.FileMajorPart!=14||info.CompanyName!="Microsoft Corporation"||!Regex.IsMatch(info.FileDescription??"",@"Microsoft Visual C\+\+ .*Redistributable \("+arch+@"\)",RegexOptions.IgnoreCase))return false;
        // The file structure is copied into unmanaged memory because TrustData refers to it by
        // pointer; the finally block frees it on every return path after this point.
        var native=new TrustFile{Size=(uint)Marshal.SizeOf<TrustFile>(),Path=path};nint file=Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try{Marshal.StructureToPtr(native,file,false);var data=new TrustData{Size=(uint)Marshal.SizeOf<TrustData>(),Ui=2,Choice=1,File=file,Flags=0x1000};var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            if(WinVerifyTrust(new nint(-1),ref action,ref data)!=0)return false;
            using var cert=new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // A valid signature alone is not enough; the signing certificate's simple name must
            // also be exactly "Microsoft Corporation".
            return cert.GetNameInfo(X509NameType.SimpleName,false)=="Microsoft Corporation";
        }finally{Marshal.DestroyStructure<TrustFile>(file);Marshal.FreeHGlobal(file);}
    }
}
internal static class Vc14RegistrationCleanup
{
    /// <summary>
    /// Only residues of kind msi-orphan become plan items; the architecture is x64 when the name
    /// contains " X64 " in any letter case, otherwise x86.
    /// </summary>
    private static IReadOnlyList<Vc14RemovalPlanItem> Plan(IReadOnlyList<Vc14ResidueItem> residues)=>residues.Where(r=>r.Kind=="msi-orphan").Select(r=>new Vc14RemovalPlanItem(r.KeyName,r.Name.Contains(" X64 ",StringComparison.OrdinalIgnoreCase)?"x64":"x86",r.Name,r.Version,"msi-orphan",r.RegistrationFingerprint,"备份后仅删除此失效显示登记",r.Detail,"","","",r.HiveName,r.ViewName,"")).ToArray();
    internal static Vc14ReinstallPreview Preview(IVc14ReinstallEnvironment environment)
    {
        var scan=environment.Scan();
        try
        {
            // Blockers are checked in order and the first one wins: the environment's own blocker,
            // then safe mode, then incomplete MSI detection, then an empty plan.
            var blocker=environment.Blocker();
            if(environment.IsSafeMode&&blocker is null)blocker="仅清理显示登记请在正常模式执行，无需进入安全模式或临时启用 Installer。";
            if(scan.Issues.Count>0&&blocker is null)blocker="MSI 检测未完成，不能确认显示登记失效：\n"+string.Join("\n",scan.Issues);
            IReadOnlyList<Vc14ResidueItem> items=blocker is null?environment.Residues(scan):[];
            var plan=Plan(items);
            // When nothing is confirmed, the message lists up to eight kept candidates whose key
            // names match no scanned product code.
            if(plan.Count==0&&blocker is null)blocker="未发现已确认可清理的失效 MSI 显示登记。\n"+string.Join("\n",items.Where(r=>r.Kind=="keep"&&Vc14MsiOrphans.IsCandidate(r.Name)&&!scan.Products.Any(p=>p.Code.Equals(r.KeyName,StringComparison.OrdinalIgnoreCase))).Select(r=>r.Name+"："+r.Detail).Take(8));
            // The fingerprint binds the plan to the scan and pending install, so Run can detect
            // any change between preview and execution.
            return new(scan,plan,Vc14Reinstall.StageFingerprint(plan,Vc14RepairMode.CleanupOnly,environment.PendingInstall(),scan,null,Vc14Baseline.Approved),blocker is null,blocker??"");
        }catch(Exception ex){return new(scan,[],"",false,"失效登记核验未完成："+ex.Message);}
    }
    internal static OperationResult Run(IVc14ReinstallEnvironment environment,string fingerprint,IProgress<string> progress,CancellationToken token)
    {
        OperationResult? completed=null;
        // The preview is rebuilt here rather than taken from the caller, and a caller fingerprint
        // differing from the fresh one stops the run.
        try{token.ThrowIfCancellationRequested();var p=Preview(environment);if(!p.CanRepair)return new(){Message=p.Blocker};if(fingerprint!=p.Fingerprint)return new(){Message="显示登记或 MSI 状态已变化，请重新预览确认。"};
        var confirmed=environment.Residues(p.Scan).Where(r=>r.Kind=="msi-orphan").ToArray();
        // Residues are surveyed again and refingerprinted, so evidence that changed after the
        // inner preview still stops the cleanup before anything is deleted.
        if(Vc14Reinstall.StageFingerprint(Plan(confirmed),Vc14RepairMode.CleanupOnly,environment.PendingInstall(),p.Scan,null,Vc14Baseline.Approved)!=fingerprint)return new(){Message="显示登记证据已变化，未执行清理，请重新预览。"};
        // completed is set once cleanup returns, which is how the catch blocks tell a failure
        // before deletion from one after it.
        environment.Trace("confirmed-registration-cleanup",new{p.Fingerprint,Items=confirmed});var r=completed=environment.CleanupRegistrations(p.Scan,confirmed,progress,token);
        // Success needs a rescan with no issues, the same scan fingerprint as the preview, and
        // none of the confirmed hive, view and key combinations still present; otherwise the
        // result is partial.
        if(!r.Success)return r;var after=environment.Scan();environment.Trace("registration-cleanup-postcheck",after);if(after.Issues.Count>0||Vc14Catalog.Fingerprint(after)!=Vc14Catalog.Fingerprint(p.Scan)||environment.Residues(after).Any(x=>confirmed.Any(c=>c.HiveName==x.HiveName&&c.ViewName==x.ViewName&&c.KeyName==x.KeyName)))return new(){IsPartial=true,DiagnosticsDirectory=r.DiagnosticsDirectory,Message="清理后登记仍存在或 MSI 状态发生变化，未确认完成；保留备份，请核对。\n"+r.Message};
        return new(){Success=true,DiagnosticsDirectory=r.DiagnosticsDirectory,Message=r.Message+"\n仅处理了失效显示登记，已安装运行库组件保持原状；未执行运行库安装或卸载。"};
        }catch(OperationCanceledException){return new(){IsPartial=completed is not null,OutcomeUnknown=completed is not null,DiagnosticsDirectory=completed?.DiagnosticsDirectory??environment.DiagnosticsDirectory,Message="已停止后续登记清理，请核对保留的备份。"};}
        catch(Exception ex){return new(){IsPartial=completed is not null,OutcomeUnknown=completed is not null,DiagnosticsDirectory=completed?.DiagnosticsDirectory??environment.DiagnosticsDirectory,Message="失效登记清理未完成："+ex.Message};}
    }
}
/// <summary>
/// Exit codes 0 and 3010 count as success, while 1641 and 3010 set Reboot; an unknown outcome or
/// failed postcheck overrides any exit code.
/// </summary>
public sealed record Vc14StepResult(int? ExitCode,bool Unknown=false,string Detail="",bool PostcheckPassed=true){public bool Success=>!Unknown&&PostcheckPassed&&ExitCode is 0 or 3010;public bool Reboot=>ExitCode is 1641 or 3010;}
public interface IVc14ReinstallEnvironment
{
    Vc14Scan Scan();string Blocker();void VerifyBaselines();void VerifyInstalled();string DiagnosticsDirectory{get;}void Trace(string stage,object value);Task<Vc14StepResult>RemoveAsync(Vc14RemovalPlanItem item,IProgress<string> progress,CancellationToken token);Task<Vc14StepResult>InstallAsync(string arch,IProgress<string> progress,CancellationToken token);
    SafeInstallerPreparation TemporaryInstaller()=>null;
    void PrepareTemporaryInstaller(string fingerprint,CancellationToken token)=>throw new NotSupportedException();
    OperationResult RestoreTemporaryInstaller()=>OperationResult.Ok();
    bool IsSafeMode=>false;IReadOnlyList<Vc14RemovalPlanItem> Plan(Vc14Scan scan)=>Vc14Reinstall.BuildRemovalPlan(scan);
    OperationResult Cleanup(Vc14Scan scan,IProgress<string> progress,CancellationToken token)=>Vc14ResidueCleanup.Run(scan,this,progress,token);
    /// <summary>
    /// By default registration cleanup reuses the general residue cleanup, restricted by a
    /// fingerprint of the confirmed items.
    /// </summary>
    IReadOnlyList<Vc14ResidueItem> Residues(Vc14Scan scan)=>Vc14ResidueCleanup.Survey(scan);Vc14Baseline Baseline=>Vc14Baseline.Approved;OperationResult CleanupRegistrations(Vc14Scan scan,IReadOnlyList<Vc14ResidueItem> confirmed,IProgress<string> progress,CancellationToken token)=>Vc14ResidueCleanup.Run(scan,this,progress,token,Vc14ResidueCleanup.Fingerprint(confirmed));
    /// <summary>
    /// Staged resume is unsupported by default: there is no pending record, saving one throws, and
    /// completing does nothing.
    /// </summary>
    Vc14Continuation PendingInstall()=>null;void SavePendingInstall(Vc14Continuation record)=>throw new NotSupportedException("此执行环境不支持分阶段恢复记录。");void CompletePendingInstall(){}void VerifyInstalled(string arch)=>VerifyInstalled();
    /// <summary>
    /// File repair throws by default, so only environments that override it can offer the original
    /// MSI reinstall.
    /// </summary>
    Task<Vc14StepResult> ForceFileRepairAsync(string arch,IProgress<string> progress,CancellationToken token)=>throw new IOException("当前执行环境不支持所选 14.x 原始MSI文件重装。");
}
