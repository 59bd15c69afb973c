/*
 * Checks, repairs and rolls back a fixed set of x86 and x64 DirectX DLLs listed in an embedded
 * JSON catalog. Sources loads and validates the catalog, and PreviewAsync inspects each installed
 * target to build status rows plus a fingerprint of what it saw. RepairAsync reruns the preview
 * under a lock and only proceeds if that fingerprint still matches; it then backs up each target,
 * journals it and replaces it atomically. RestoreAsync replays that journal in reverse. The static
 * Gate and the sibling lock file serialize repair and restore, and the journal's Complete flag is
 * the shared signal that a recovery is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace RaldeTix.Services;

public static class NonCppRuntimeMaintenance
{
   /// <summary>
   /// Serializes RepairAsync and RestoreAsync within this process; the lock file opened by Acquire
   /// covers other processes.
   /// </summary>
   static readonly SemaphoreSlim Gate = new(1, 1);
   /// <summary>
   /// ReadAcl compares all three sections as SDDL, so an owner or group change counts as an ACL
   /// mismatch, not just a DACL change.
   /// </summary>
   const AccessControlSections AclSections = AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;
   /// <summary>
   /// Requires exactly 186 entries and 186 distinct architecture/name pairs, compared
   /// case-insensitively, so a duplicate or a missing entry rejects the whole catalog before any
   /// entry is validated.
   /// </summary>
   internal static NonCppSource[] Sources() { using var s = typeof(NonCppRuntimeMaintenance).Assembly.GetManifestResourceStream("NonCppRuntime.catalog.json") ?? throw new IOException("缺少内置 DirectX 文件清单。"); var f = JsonSerializer.Deserialize<NonCppCatalog>(s)?.Files ?? throw new IOException("DirectX 清单无效。"); if (f.Length != 186 || f.Select(f => f.Architecture + "/" + f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 186) throw new IOException("DirectX 清单范围不完整。"); foreach (var e in f) Validate(e); return f; }
   /// <summary>
   /// An entry with Architecture x64 and Name foo.dll must have RelativePath exactly x64/foo.dll.
   /// OsManaged must be true for D3DCompiler_47.dll and xinput9_1_0.dll and false for every other
   /// name, or the entry is rejected.
   /// </summary>
   internal static void Validate(NonCppSource f) { if (f.Architecture is not ("x86" or "x64") || Path.GetFileName(f.Name) != f.Name || !f.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.RelativePath != f.Architecture + "/" + f.Name || f.Sha256.Length != 64 || !f.Sha256.All(Uri.IsHexDigit) || !Version.TryParse(f.Version, out _) || f.Length <= 0 || f.OsManaged != (f.Name.Equals("D3DCompiler_47.dll", StringComparison.OrdinalIgnoreCase) || f.Name.Equals("xinput9_1_0.dll", StringComparison.OrdinalIgnoreCase))) throw new IOException("DirectX 清单条目无效。"); }
   /// <summary>
   /// Any failure while checking counts as pending, so callers err toward showing recovery.
   /// </summary>
   public static bool HasPendingRecovery { get { try { return Pending(new NonCppRuntimeEnvironment()); } catch { return true; } } }
   /// <summary>
   /// Each public entry point builds a fresh NonCppRuntimeEnvironment and reloads the catalog
   /// before delegating to the internal overload.
   /// </summary>
   public static Task<NonCppRuntimePreview> PreviewAsync(CancellationToken token) => PreviewAsync(new NonCppRuntimeEnvironment(), Sources(), token);
   public static Task<OperationResult> RepairAsync(string fingerprint, System.IProgress<string> progress, CancellationToken token) => RepairAsync(new NonCppRuntimeEnvironment(), Sources(), fingerprint, progress, token);
   public static Task<OperationResult> RestoreAsync(System.IProgress<string> progress, CancellationToken token) => RestoreAsync(new NonCppRuntimeEnvironment(), Sources(), progress, token);
   static string JournalPath(INonCppRuntimeEnvironment e) => Path.Combine(e.State, "journal.json");
   /// <summary>
   /// Only tests that the journal exists, whether or not its Complete flag is set.
   /// </summary>
   public static bool HasBackup => File.Exists(JournalPath(new NonCppRuntimeEnvironment()));
   /// <summary>
   /// A missing journal or state directory means nothing is pending. A journal that is linked,
   /// unreadable, malformed or not marked Complete counts as pending.
   /// </summary>
   static bool Pending(INonCppRuntimeEnvironment e) { var p = JournalPath(e); try { NoLinks(p); return JsonSerializer.Deserialize<NonCppJournal>(File.ReadAllText(p))?.Complete != true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } catch { return true; } }
   /// <summary>
   /// The lock path is State plus .lock, a sibling of the state directory, so it survives the
   /// Directory.Move calls that rename State. FileShare.None makes a second open fail until the
   /// caller disposes the stream.
   /// </summary>
   static FileStream Acquire(INonCppRuntimeEnvironment e) { var l = e.State + ".lock"; NoLinks(l, true); Directory.CreateDirectory(Path.GetDirectoryName(l)!); return new(l, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
   /// <summary>
   /// Returns uppercase hex, which is why catalog hashes are upper-cased before the ordinal
   /// comparisons elsewhere.
   /// </summary>
   internal static string Hash(string path) { using var s = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); return Convert.ToHexString(SHA256.HashData(s)); }
   /// <summary>
   /// Walks from the full path up to the root and rejects any reparse point on the path or its
   /// ancestors. The final component must not be a directory unless missing is true. With missing
   /// true, absent components are skipped; with it false, a missing path throws.
   /// </summary>
   internal static void NoLinks(string path, bool missing = false) { for (var p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p)) try { var a = File.GetAttributes(p); if ((a & FileAttributes.ReparsePoint) != 0) throw new IOException("路径含链接，未执行：" + p); if (p == Path.GetFullPath(path) && !missing && (a & FileAttributes.Directory) != 0) throw new IOException("目标不是普通文件：" + p); } catch (FileNotFoundException) when (missing) { } catch (DirectoryNotFoundException) when (missing) { } }
   static string Source(INonCppRuntimeEnvironment e, NonCppSource f) => Path.Combine(e.Assets, f.Architecture, f.Name);
   /// <summary>
   /// Compares the COFF machine field with 0x8664 for x64 and 0x014C otherwise. A non-PE file gives
   /// false, while other I/O errors propagate.
   /// </summary>
   internal static bool ArchitectureMatches(string path, string arch) { try { using var s = File.OpenRead(path); using var r = new PEReader(s); return r.PEHeaders.PEHeader != null && (ushort)r.PEHeaders.CoffHeader.Machine == (arch == "x64" ? 0x8664 : 0x014C); } catch (BadImageFormatException) { return false; } }
   /// <summary>
   /// The bundled payload must match the catalog length and hash, carry the right machine type and
   /// pass e.Trusted; any mismatch throws.
   /// </summary>
   static void VerifySource(INonCppRuntimeEnvironment e, NonCppSource f) { var p = Source(e, f); NoLinks(p); var i = new FileInfo(p); if (i.Length != f.Length || Hash(p) != f.Sha256.ToUpperInvariant() || !ArchitectureMatches(p, f.Architecture) || !e.Trusted(p)) throw new IOException("内置 DirectX 载荷校验失败：" + f.RelativePath); }
   /// <summary>
   /// Builds a four-part version from the file's version resource; PreviewAsync compares it against
   /// the catalog Version.
   /// </summary>
   static Version FileVersion(string path) { var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path); return new(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart); }
   /// <summary>
   /// Failures are caught per entry, except cancellation, so one bad file adds an unverifiable row
   /// and an error rather than stopping the scan. A target is ok if it exists, its architecture
   /// matches, and either its hash equals the catalog or it is trusted with a version at least the
   /// catalog's. That keeps a newer signed file. OsManaged rows are never marked for repair.
   /// </summary>
   internal static async Task<NonCppRuntimePreview> PreviewAsync(INonCppRuntimeEnvironment e, NonCppSource[] sources, CancellationToken token)
   { var rows = new List<NonCppRuntimeFile>(); var states = new List<string>(); var errors = new List<string>(); foreach (var f in sources) { token.ThrowIfCancellationRequested(); try { Validate(f); if (!f.OsManaged) VerifySource(e, f); var target = e.Target(f); NoLinks(target, true); bool exists; try { File.GetAttributes(target); exists = true; } catch (FileNotFoundException) { exists = false; } catch (DirectoryNotFoundException) { exists = false; } string oldHash = exists ? Hash(target) : "missing"; bool ok = exists && ArchitectureMatches(target, f.Architecture) && (oldHash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase) || (e.Trusted(target) && FileVersion(target) >= Version.Parse(f.Version))); rows.Add(new(f.Name, f.Architecture, ok ? "正常" : f.OsManaged ? "系统组件待核对" : exists ? "需修复" : "缺失", f.OsManaged ? "Windows 维护：本工具不覆盖；异常请用 Windows 系统修复。" : ok ? "文件与架构符合要求；保留可信较新版本。" : "将使用固定清单中的微软载荷修复。", !f.OsManaged && !ok, f.OsManaged) { ObservedHash = oldHash }); states.Add(f.RelativePath + ":" + oldHash + ":" + f.Sha256); } catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add(f.RelativePath + "：" + ex.Message); rows.Add(new(f.Name, f.Architecture, "无法核验", ex.Message, false, f.OsManaged)); } }
      // The fingerprint hashes the serialized list of relativePath:observedHash:catalogHash
      // strings, so any target whose bytes change before repair alters it. Entries that threw
      // contribute nothing to that list but add an error, which makes the first result argument
      // false. RecoveryPending reports mere journal existence, while only an incomplete journal
      // adds a blocking error.
      var pending = File.Exists(JournalPath(e)); if (Pending(e)) errors.Add("存在未完成非 C++ 修复；请先核对并恢复修复前文件，不能覆盖旧证据。"); var blocker = await e.BlockerAsync(token); if (blocker != null) errors.Add(blocker); var fp = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(states))); return new(errors.Count == 0, string.Join('\n', errors), fp, rows) { RecoveryPending = pending }; }
   /// <summary>
   /// Writes journal.json.tmp, flushes it to disk, then moves it over the journal, so a reader sees
   /// either the old or the new journal whole.
   /// </summary>
   static void Save(INonCppRuntimeEnvironment e, NonCppJournal journal) { NoLinks(e.State, true); Directory.CreateDirectory(e.State); var path = JournalPath(e); NoLinks(path, true); var temp = path + ".tmp"; NoLinks(temp, true); using (var s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, journal); s.Flush(true); } File.Move(temp, path, true); }
   static string ReadAcl(string path) => new FileInfo(path).GetAccessControl(AclSections).GetSecurityDescriptorSddlForm(AclSections);
   /// <summary>
   /// An empty expected string means no ACL was recorded and throws. On mismatch only the Access
   /// section is applied, then all three sections are reread, and any remaining difference throws
   /// and keeps the journal.
   /// </summary>
   static void VerifyOrRestoreAcl(string path, string expected) { if (expected.Length == 0) throw new IOException("缺少原权限备份。"); if (ReadAcl(path) == expected) return; var s = new FileSecurity(); s.SetSecurityDescriptorSddlForm(expected, AccessControlSections.Access); new FileInfo(path).SetAccessControl(s); if (ReadAcl(path) != expected) throw new IOException("权限/属主未恢复，记录保留。"); }
   /// <summary>
   /// Stages into a uniquely named temp file beside the target and checks its hash. An absent
   /// target gets a move; otherwise the target's hash is rechecked while holding a read handle that
   /// permits deletion, before File.Replace. The finally block removes any leftover temp file.
   /// </summary>
   static void AtomicCopy(string source, string target, string expectedHash, string currentHash)
   { var temp = target + ".RaldeTix-" + Guid.NewGuid().ToString("N") + ".tmp"; NoLinks(temp, true); try { using (var input = File.OpenRead(source)) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); } if (Hash(temp) != expectedHash) throw new IOException("暂存文件校验失败，未提交。"); NoLinks(target, true); if (currentHash == "missing") File.Move(temp, target); else using (var current = File.Open(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) { if (Convert.ToHexString(SHA256.HashData(current)) != currentHash) throw new IOException("提交前目标已改变。"); File.Replace(temp, target, null); } } finally { if (File.Exists(temp)) File.Delete(temp); } }
   /// <summary>
   /// Holds both the Gate and the lock file while repairing. If a journal exists (the preview
   /// blocks incomplete ones), the whole state directory is renamed with a -completed- suffix to
   /// keep the earlier backups. Each target is rehashed against the preview's ObservedHash and must
   /// not exceed 65536 × 1024 = 67,108,864 bytes. Its backup entry is saved with Complete false
   /// before the copy, so a crash leaves a pending journal. RegistrationAttempted is saved before
   /// each RegisterAsync call. A failure after any backup reports a partial, unknown outcome.
   /// </summary>
   internal static async Task<OperationResult> RepairAsync(INonCppRuntimeEnvironment e, NonCppSource[] sources, string fingerprint, System.IProgress<string> progress, CancellationToken token)
   { await Gate.WaitAsync(token); var backups = new List<NonCppBackup>(); try { using (Acquire(e)) { var preview = await PreviewAsync(e, sources, token); if (!preview.CanRepair) return OperationResult.Fail(preview.Blocker); if (fingerprint.Length == 0 || fingerprint != preview.Fingerprint) return OperationResult.Fail("检测结果已变化，请重新检测并确认。"); var repair = sources.Where(f => preview.Files.Any(r => r.Name == f.Name && r.Architecture == f.Architecture && r.NeedsRepair)).ToArray(); if (repair.Length == 0) return new OperationResult { Success = true, Message = "非 C++ 文件检测完成，无需修复；系统组件提示请单独处理。" }; if (File.Exists(JournalPath(e))) { NoLinks(e.State, true); Directory.Move(e.State, e.State + "-completed-" + Guid.NewGuid().ToString("N")); } NoLinks(e.State, true); Directory.CreateDirectory(e.State); foreach (var f in repair) { token.ThrowIfCancellationRequested(); var blocker = await e.BlockerAsync(token); if (blocker != null) throw new IOException(blocker); VerifySource(e, f); var target = e.Target(f); NoLinks(target, true); var row = preview.Files.Single(r => r.Name == f.Name && r.Architecture == f.Architecture); using var current = row.ObservedHash != "missing" ? File.Open(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete) : null; var before = current == null ? "missing" : Convert.ToHexString(SHA256.HashData(current)); if (before != row.ObservedHash || (current != null && current.Length > 65536L * 1024)) throw new IOException("目标已变化，请重新检测。"); var acl = current == null ? "" : current.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group); var backup = Path.Combine(e.State, f.Architecture + "-" + f.Name + ".bak"); NoLinks(backup, true); if (current != null) { current.Position = 0; using var copy = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None); current.CopyTo(copy); copy.Flush(true); } backups.Add(new(f.Name, f.Architecture, before, f.Sha256.ToUpperInvariant(), acl, false)); Save(e, new(false, backups.ToArray())); progress?.Report("修复 DirectX：" + f.RelativePath); AtomicCopy(Source(e, f), target, f.Sha256.ToUpperInvariant(), before); if (Hash(target) != f.Sha256.ToUpperInvariant()) throw new IOException("写后文件校验失败。"); if (acl.Length > 0 && ReadAcl(target) != acl) throw new IOException("替换后权限核验失败，保留恢复记录。"); } foreach (var f in repair.Where(f => f.RegisterCom)) { token.ThrowIfCancellationRequested(); var blocker = await e.BlockerAsync(token); if (blocker != null) throw new IOException(blocker); var index = backups.FindIndex(b => b.Name == f.Name && b.Architecture == f.Architecture); backups[index] = backups[index] with { RegistrationAttempted = true }; Save(e, new(false, backups.ToArray())); await e.RegisterAsync(f, e.Target(f), token); } Save(e, new(true, backups.ToArray())); return new() { Success = true, Message = $"已修复并回读 {repair.Length} 个 DirectX 文件；仅对清单内需要的 COM 组件注册。备份保留。Windows 维护组件未覆盖。", DiagnosticsDirectory = e.State }; } } catch (Exception ex) { return new() { Success = false, IsPartial = backups.Count > 0, OutcomeUnknown = backups.Count > 0, Message = "非 C++ 修复未完成：" + ex.Message + "；已写入时保留备份和责任记录。", DiagnosticsDirectory = e.State }; } finally { Gate.Release(); } }
   /// <summary>
   /// Saves the journal as incomplete before touching files, so an interrupted restore stays
   /// pending. Entries are undone in reverse repair order. A target already at its before-hash is
   /// left alone; one at neither the before nor the applied hash throws rather than being
   /// overwritten. A before-hash of missing means the applied file is rehashed and deleted. Every
   /// entry is read back, and its ACL restored, before the next.
   /// </summary>
   internal static async Task<OperationResult> RestoreAsync(INonCppRuntimeEnvironment e, NonCppSource[] sources, System.IProgress<string> progress, CancellationToken token)
   { await Gate.WaitAsync(token); try { using (Acquire(e)) { var blocker = await e.BlockerAsync(token); if (blocker != null) return OperationResult.Fail(blocker); var path = JournalPath(e); NoLinks(path); var journal = JsonSerializer.Deserialize<NonCppJournal>(File.ReadAllText(path)) ?? throw new IOException("备份记录无效。"); if (journal.Files.Length == 0 || journal.Files.Select(b => b.Architecture + b.Name).Distinct().Count() != journal.Files.Length) throw new IOException("备份记录范围无效。"); Save(e, journal with { Complete = false }); foreach (var b in journal.Files.AsEnumerable().Reverse()) { token.ThrowIfCancellationRequested(); blocker = await e.BlockerAsync(token); if (blocker != null) throw new IOException(blocker); var expected = sources.Single(f => f.Name == b.Name && f.Architecture == b.Architecture && !f.OsManaged); if (b.AppliedHash != expected.Sha256.ToUpperInvariant()) throw new IOException("备份与固定清单不符。"); var target = e.Target(expected); NoLinks(target, true); var backup = Path.Combine(e.State, expected.Architecture + "-" + expected.Name + ".bak"); if (b.BeforeHash != "missing") { NoLinks(backup); if (Hash(backup) != b.BeforeHash) throw new IOException("备份字节不可信。"); } var current = File.Exists(target) ? Hash(target) : "missing"; if (current != b.BeforeHash) { if (current != b.AppliedHash) throw new IOException("文件已由其他操作改变，未覆盖：" + expected.Name); progress?.Report("恢复 DirectX 文件：" + expected.RelativePath); if (b.BeforeHash == "missing") { using var s = File.Open(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); if (Convert.ToHexString(SHA256.HashData(s)) != b.AppliedHash) throw new IOException("恢复前文件发生变化。"); File.Delete(target); } else AtomicCopy(backup, target, b.BeforeHash, b.AppliedHash); } if ((File.Exists(target) ? Hash(target) : "missing") != b.BeforeHash) throw new IOException("恢复回读失败。"); if (b.BeforeHash != "missing") VerifyOrRestoreAcl(target, b.Acl); }
            // When any COM registration was attempted, the state directory stays in place with
            // Complete false, so Pending remains true. Otherwise it is renamed with a -restored-
            // suffix, removing the journal path so HasBackup becomes false.
            if (journal.Files.Any(b => b.RegistrationAttempted)) return new() { Success = false, IsPartial = true, OutcomeUnknown = true, Message = "文件已恢复；COM 注册变更不能证明已撤销，记录继续保留。这不是完整系统恢复。", DiagnosticsDirectory = e.State }; Directory.Move(e.State, e.State + "-restored-" + Guid.NewGuid().ToString("N")); return new() { Success = true, Message = "已核验恢复修复前文件。备份留存。" }; } } catch (Exception ex) { return new() { Success = false, OutcomeUnknown = true, Message = "恢复未确认，记录保留：" + ex.Message, DiagnosticsDirectory = e.State }; } finally { Gate.Release(); } }
}
/// <summary>
/// Verify returns true only if WinVerifyTrust returns zero for the file's embedded signature and
/// the signing certificate's simple name equals Microsoft Corporation; any exception gives false.
/// The TrustFile struct is marshaled into unmanaged memory, and DestroyStructure releases its
/// marshaled path string before the block is freed.
/// </summary>
internal static class NonCppRuntimeTrust
{ [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private struct TrustFile{public uint Size;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]public string? Path;public IntPtr Handle,Subject;} private struct TrustData{public uint Size;public IntPtr Policy,Sip;public uint Ui,Revocation,Choice;public IntPtr File;public uint State;public IntPtr StateData,Url;public uint Flags,Context;public IntPtr Signature;} [System.Runtime.InteropServices.DllImport("wintrust.dll",SetLastError=false,ExactSpelling=true)] private static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data) ; internal static bool Verify(string path) { var f=new TrustFile{Size=(uint)System.Runtime.InteropServices.Marshal.SizeOf<TrustFile>(),Path=path};var fp=System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<TrustFile>());try{System.Runtime.InteropServices.Marshal.StructureToPtr(f,fp,false);var d=new TrustData{Size=(uint)System.Runtime.InteropServices.Marshal.SizeOf<TrustData>(),Ui=2,Choice=1,File=fp,Flags=4096};var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");if(WinVerifyTrust(new IntPtr(-1),ref action,ref d)!=0)return false;using var cert=new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));return cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName,false)=="Microsoft Corporation";}catch{return false;}finally{System.Runtime.InteropServices.Marshal.DestroyStructure<TrustFile>(fp);System.Runtime.InteropServices.Marshal.FreeHGlobal(fp);} }
}
