using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace RaldeTix.Services;

internal sealed class WindowsPendulumPreparationEnvironment(string applicationRoot) : IPendulumPreparationEnvironment, IDisposable
{
    private readonly string _applicationRoot = applicationRoot;
    private readonly List<FileStream> _locks = [];
    private string PackageDirectory => System.IO.Path.Combine(System.IO.Path.GetFullPath(_applicationRoot),"Drivers", "PendulumTimer");

    public string Sid => WindowsIdentity.GetCurrent().User?.Value ?? throw new IOException("无法确认当前用户。");
    public string BootId => WindowsBootIdentity.Read() ?? "";

    public string? Blocker()
    {
        if (!RaldeTix.Inspection.PendulumGlobalInspection.ExperimentalWindows10 || RuntimeInformation.OSArchitecture != Architecture.X64)
            return "自动准备仅适用于 Windows 10 1809+ x64。";
        if (!ElevationHelper.IsElevated) return "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
        if (OfflineModeGuard.BlocksNormalAutomation) return "恢复流程中，暂不能准备驱动。";
        try { return DeltaForceLocator.IsGameRunning() ? "请先退出三角洲，再准备驱动和测试签名环境。" : null; }
        catch { return "无法确认游戏已退出，未准备驱动。"; }
    }

    public void VerifyPackage()
    {
        NoLinks(PackageDirectory);
        (string File, string Sha)[] files =
        [
            ("RaldeTixPendulumTimerV1.sys","9a7e35234617b1d4a86a0dddeb0a819821189b18783028ceecb6db4591f65522"),
            ("RaldeTix-Pendulum-Test.cer","f17846143ec0d30187488ceaa4c36fed809ab0d710a70e58c9cd4a09d5449fec"),
            ("Setup-Driver.ps1","ddcd110f2f9665126658a4da2be6e1ed4587f6cee7c321b17093e871c38f4670"),
            ("driver-package.json","324e0b70c8243a930fc949ef9ee9596c6bffe4279561fc9387bd419c8388f3b0")
        ];
        foreach (var item in files)
        {
            var p = System.IO.Path.Combine(PackageDirectory, item.File);
            NoLinks(p);
            // Each stream stays open with FileShare.Read until Dispose, so the verified files
            // cannot be rewritten between hashing and later use by bcdedit or PowerShell.
            var s = new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read); _locks.Add(s);
            // The size cap of 1048576 bytes (1 MiB) is checked before hashing, so an oversized
            // file is rejected without reading it all.
            if (s.Length>1048576 || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).Equals(item.Sha,StringComparison.OrdinalIgnoreCase)) throw new IOException("随包文件核对失败，未信任或执行："+item.File);
        }
        using var cert = Certificate();
        // The bundled certificate must be public-key only and match the expected thumbprint before
        // it may be added to any machine store.
        if (cert.HasPrivateKey || !cert.Thumbprint.Equals("C2299164271DFA0918C6CE7280272CD0CB296B1B", StringComparison.OrdinalIgnoreCase)) throw new IOException("随包测试公钥身份不匹配。");
    }
    private static void NoLinks(string path)
    {
        // Walks from the full path up to the root. A reparse point at any level (junction,
        // symlink) rejects the path, so every ancestor is checked, not only the leaf.
        for (var p=System.IO.Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=System.IO.Path.GetDirectoryName(p))
            if ((File.Exists(p)||Directory.Exists(p)) && File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("准备路径不能经过重解析点。");
    }
    private X509Certificate2 Certificate() => new(System.IO.File.ReadAllBytes(System.IO.Path.Combine(PackageDirectory, "RaldeTix-Pendulum-Test.cer")));
    public bool TestModeActive() => RaldeTix.Inspection.PendulumWin10DriverInspection.ReadTestSigning();
    public bool TrustPresent(bool publisher)
    {
        using var s=new X509Store(publisher?StoreName.TrustedPublisher:StoreName.Root,StoreLocation.LocalMachine); s.Open(OpenFlags.OpenExistingOnly);
        // Presence is matched by the SHA-256 certificate hash, the same value pinned for the .cer
        // file in VerifyPackage.
        return s.Certificates.Cast<X509Certificate2>().Any(c=>c.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).Equals("f17846143ec0d30187488ceaa4c36fed809ab0d710a70e58c9cd4a09d5449fec",StringComparison.OrdinalIgnoreCase));
    }
    public void AddTrust(bool publisher)
    {
        using var c=Certificate(); using var s=new X509Store(publisher?StoreName.TrustedPublisher:StoreName.Root,StoreLocation.LocalMachine);
        s.Open(OpenFlags.ReadWrite|OpenFlags.OpenExistingOnly); s.Add(c);
    }
    public PendulumWin10DriverStatus Driver() => RaldeTix.Inspection.PendulumWin10DriverInspection.Read();
    public PendulumPreparationRecord? Read() => RaldeTix.Inspection.PendulumPreparationInspection.Read();
    private static void EnsureDirectory()
    {
        var dir = RaldeTix.Inspection.PendulumPreparationInspection.DirectoryPath;
        NoLinks(dir);
        if (!Directory.Exists(dir))
        {
            var info=Directory.CreateDirectory(dir);
            // Protection is set with inheritance discarded and Administrators as owner. Only
            // SYSTEM and Administrators get full control, and Users get read and execute.
            var acl=new DirectorySecurity(); acl.SetAccessRuleProtection(true,false); acl.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
            foreach (var sid in new[]{"S-1-5-18","S-1-5-32-544"}) acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        // This runs even when the directory already existed, so a pre-existing directory with
        // other permissions is still rejected.
        RaldeTix.Inspection.PendulumPreparationInspection.VerifyProtectedDirectory();
    }
    public void Save(PendulumPreparationRecord record)
    {
        RaldeTix.Inspection.PendulumPreparationInspection.Validate(record);
        if (record.Sid != Sid) throw new IOException("准备记录用户不匹配。");
        EnsureDirectory();
        var path = RaldeTix.Inspection.PendulumPreparationInspection.RecordPath;
        NoLinks(path);
        var temp = System.IO.Path.Combine(RaldeTix.Inspection.PendulumPreparationInspection.DirectoryPath,"state-"+Guid.NewGuid().ToString("N")+".tmp");
        // WriteThrough plus Flush(true) puts the JSON on disk before the rename, so a crash leaves
        // either the old record or the complete new one.
        using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(s,record); s.Flush(true);}
        ProtectCreatedFile(temp);
        // The replace happens only after the temp file has its protected ACL, so the record path
        // never holds an unprotected file.
        File.Move(temp,path,true);
        var r = RaldeTix.Inspection.PendulumPreparationInspection.Read();
        // Reading back confirms that the on-disk record is the one just written (id, stage, child
        // PID) and not a stale or substituted file.
        if (r?.Id!=record.Id || r.Stage!=record.Stage || r.ChildPid!=record.ChildPid) throw new IOException("自动准备记录落盘回读失败。");
    }
    private static void ProtectCreatedFile(string path)
    {
        NoLinks(path);
        var acl=new FileSecurity(); acl.SetAccessRuleProtection(true,false); acl.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        foreach (var sid in new[]{"S-1-5-18","S-1-5-32-544"}) acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),FileSystemRights.Read,AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(acl);
        RaldeTix.Inspection.PendulumPreparationInspection.VerifyProtectedFile(path);
    }
    public void CheckPreviousChild(PendulumPreparationRecord record)
    {
        if (record.ChildKind.Length==0) return;
        if (record.ChildBootId==BootId && record.ChildPid is {} pid && record.ChildStartTicks>0)
        {
            // A live child is recognised only when its UTC start ticks match exactly.
            // GetProcessById throws ArgumentException when the PID is gone, and that counts as
            // finished.
            try { using var p=Process.GetProcessById(pid); if (p.StartTime.ToUniversalTime().Ticks==record.ChildStartTicks && !p.HasExited) throw new IOException("上次准备子进程仍在运行，未启动第二份操作。"); }
            catch(ArgumentException){}
        }
        else if (record.ChildBootId==BootId) throw new IOException("上次子进程登记未完成；请完成 Windows 重启后再核对，未重复执行。");
        // The child fields are cleared and saved so the next Run starts from a clean registration.
        record.ChildPid=null; record.ChildStartTicks=0; record.ChildKind=""; Save(record);
    }
    /// <summary>
    /// ParseExact with "N" throws unless the id is a 32-digit hex Guid, so the id cannot inject
    /// path characters into the backup file name.
    /// </summary>
    private string BackupPath(PendulumPreparationRecord record) => System.IO.Path.Combine(RaldeTix.Inspection.PendulumPreparationInspection.DirectoryPath,"bcd-before-"+Guid.ParseExact(record.Id,"N").ToString("N")+".bcd");
    public void BackupBoot(PendulumPreparationRecord record)
    {
        var path=BackupPath(record);
        if (File.Exists(path))
        {
            NoLinks(path);
            // An existing backup is not overwritten. bcdedit must be able to enumerate it as a
            // store, or Run throws on a nonzero exit.
            Run(record,"bcd-backup-check",System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"bcdedit.exe"),["/store",path,"/enum","all"]);
        }
        else
        {
            Run(record,"bcd-export",System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"bcdedit.exe"),["/export",path]);
            ProtectCreatedFile(path);
        }
        using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        RaldeTix.Inspection.PendulumPreparationInspection.VerifyProtectedFile(path);
        // The backup must be 4 KiB to 16 MiB. Its hash is stored so EnableTestSigning can confirm
        // the same file is still in place.
        if (s.Length<4096||s.Length>16777216) throw new IOException("BCD备份大小异常，未修改启动设置。");
        record.BootBackupSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));
    }
    public void EnableTestSigning(PendulumPreparationRecord record)
    {
        var path=BackupPath(record);
        NoLinks(path);
        using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); RaldeTix.Inspection.PendulumPreparationInspection.VerifyProtectedFile(path);
        // Test signing is enabled only while the backup still matches the hash taken in
        // BackupBoot.
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).Equals(record.BootBackupSha,StringComparison.OrdinalIgnoreCase)) throw new IOException("BCD备份核对失败，未修改启动设置。");
        Run(record,"bcd-testsigning",System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"bcdedit.exe"),["/set","{current}","testsigning","on"]);
    }
    public void InstallOrStart(PendulumPreparationRecord record)
    {
        using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64); using var key=root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RaldeTixPendulumTimerV1");
        var action=key==null?"Install":"Start";
        // When ImagePath already equals the quoted driver path, RepairPath runs first, and then
        // Start runs because the key exists.
        if (key?.GetValue("ImagePath") is string p && p=="\""+RaldeTix.Inspection.PendulumWin10DriverInspection.DriverPath+"\"") Setup(record,"RepairPath");
        Setup(record,action);
    }
    private void Setup(PendulumPreparationRecord record,string action) => Run(record,"driver-"+action,System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe"),["-NoProfile","-NonInteractive","-ExecutionPolicy","RemoteSigned","-File",System.IO.Path.Combine(PackageDirectory,"Setup-Driver.ps1"),"-Action",action]);
    private void Run(PendulumPreparationRecord record,string kind,string exe,string[] arguments)
    {
        // Blocker is re-checked before every child, so starting the game or losing elevation
        // mid-sequence stops the next step.
        var b=Blocker(); if (b is not null) throw new IOException(b);
        // The child's kind and boot id are saved before the process starts, so a crash between
        // start and the PID save still leaves a record. CheckPreviousChild then refuses to run
        // again until after a reboot.
        record.ChildKind=kind; record.ChildBootId=BootId; record.ChildPid=null; record.ChildStartTicks=0; Save(record);
        // Console tools write in the OEM code page. UTF-8 is used if the provider has no encoding
        // for it.
        var cpStdOut = System.Globalization.CultureInfo.InstalledUICulture.TextInfo.OEMCodePage;
        var encDefault = CodePagesEncodingProvider.Instance.GetEncoding(cpStdOut) ?? Encoding.UTF8;
        var p=new Process{StartInfo=new(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,
                                             StandardOutputEncoding=encDefault,StandardErrorEncoding=encDefault,WorkingDirectory=PackageDirectory}};
        foreach (var a in arguments) p.StartInfo.ArgumentList.Add(a);
        try{
        if (!p.Start()) throw new IOException("准备子进程未启动。");
            // PID and start time are saved together. A reused PID after the first process exits
            // will have a different start time and will not count as a live child.
            record.ChildPid=p.Id; record.ChildStartTicks=p.StartTime.ToUniversalTime().Ticks; Save(record);
            var o=p.StandardOutput.ReadToEndAsync(); var e=p.StandardError.ReadToEndAsync();
            // Waits at most 20 seconds for both output streams and the exit. A timeout throws and
            // leaves the child registered in the record.
            Task.WhenAll(o,e,p.WaitForExitAsync()).WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
            record.ChildPid=null;record.ChildStartTicks=0;record.ChildKind="";Save(record);
            // Output in the error message is capped at 4096 characters.
            if (p.ExitCode!=0){var m=(o.Result+"\n"+e.Result).Trim(); if(m.Length>4096)m=m[..4096]; throw new IOException($"{kind} 失败（退出码 {p.ExitCode}）：{m}");}
        }finally{p?.Dispose();}
    }
    public void Dispose() { foreach (var s in _locks) s.Dispose(); }
}
