/*
 * Reads and writes a global NVIDIA GPU sharing percentage through a driver-based backend when it
 * opens, otherwise through functions exported by the NVIDIA App control-panel library. That
 * library is loaded only after its path is checked for reparse points and its signature,
 * publisher, SHA-256 hash and product version all match, while a read-only handle pins the file.
 * Read, Write and Dispose share one lock. Each result is tagged with a hash of the present NVIDIA
 * devices. Write checks the caller's snapshot against a fresh read before writing and reads again
 * afterwards to confirm.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

internal sealed class NativeNvidiaGpuShareApi : INvidiaGpuShareApi, IDisposable
{
    /// <summary>
    /// Compared case-insensitively because Convert.ToHexString returns uppercase digits.
    /// </summary>
    internal const string VerifiedLibrarySha256 = "a7703de492d47d4e75d6f77e7350a860b927f35be719b5e78a94e4d50d236da1";
    /// <summary>
    /// Write calls Read while holding this lock, which works because Monitor locks are reentrant.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// _driver and _library are alternatives: EnsureLoaded returns early once either is set, so at
    /// most one backend is active.
    /// </summary>
    private DriverNvidiaGpuShareApi? _driver;
    private nint _library;
    /// <summary>
    /// Opened with FileShare.Read and held until Dispose, so other handles cannot write to the file
    /// between hashing and loading.
    /// </summary>
    private FileStream? _pin;
    private Setting? _get;
    private Setting? _set;
    private Close? _close;

    /// <summary>
    /// Version goes in as 1 and must come back as 1; Supported must come back as 0 or 1.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal struct InfoV1
    {
        [FieldOffset(0)] public uint Version;
        [FieldOffset(4)] public byte Supported;
        [FieldOffset(8)] public int Current;
        [FieldOffset(12)] public int Default;
        [FieldOffset(16)] public int Minimum;
        [FieldOffset(20)] public int Maximum;
        [FieldOffset(24)] public int Step;
        [FieldOffset(28)] public uint PresetMask;
    }
    /// <summary>
    /// The caller fills Version and Percent; the call must set Written to 1 and leave Error at 0.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct SetV1
    {
        [FieldOffset(0)] public uint Version;
        [FieldOffset(4)] public int Percent;
        [FieldOffset(8)] public byte Written;
        [FieldOffset(12)] public int Error;
    }
    /// <summary>
    /// Shared signature of the get and set exports: scope, target by reference, setting id, buffer
    /// and its byte size, returning zero on success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int Setting(uint scope, ref ulong target, uint id, nint data, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int Init(uint flags, nint reserved);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int Close();

    /// <summary>
    /// Passes a version-1 buffer to the get export with scope 1, target 0 and id 838, then reads it
    /// back. A nonzero result throws.
    /// </summary>
    internal static NvidiaGpuShareInfo Query(Setting get, string hardwareKey)
    {
        var data = Marshal.AllocHGlobal(32);
        try
        {
            Marshal.StructureToPtr(new InfoV1 { Version = 1 }, data, false);
            ulong target = 0;
            var result = get(1, ref target, 838, data, 32);
            if (result != 0) throw new IOException("NVIDIA 比例查询失败：" + result);
            var info = Marshal.PtrToStructure<InfoV1>(data);
            // Because && binds tighter than ||, the range checks run only when Supported is 1.
            // Example: Minimum 0, Maximum 100, Step 5 passes, while Minimum 60, Maximum 40 throws.
            if (info.Version != 1 || info.Supported > 1 || info.Supported == 1 &&
                (info.Current is < 0 or > 100 || info.Default is < 0 or > 100 ||
                 info.Minimum is < 0 or > 100 || info.Maximum is < 0 or > 100 ||
                 info.Minimum > info.Maximum || info.Step is < 1 or > 100))
                throw new IOException("NVIDIA 比例回读的结构或范围无法确认。");
            return new NvidiaGpuShareInfo
            {
                Supported = info.Supported == 1, HardwareKey = hardwareKey, Current = info.Current,
                Default = info.Default, Minimum = info.Minimum, Maximum = info.Maximum,
                Step = info.Step, PresetMask = info.PresetMask
            };
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// A percent outside 0–100 is rejected before any native call.
    /// </summary>
    internal static void Apply(Setting set, int percent)
    {
        if (percent is < 0 or > 100) throw new IOException("NVIDIA 后台比例越界。");
        var data = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.StructureToPtr(new SetV1 { Version = 1, Percent = percent }, data, false);
            ulong target = 0;
            var result = set(1, ref target, 839, data, 16);
            // The buffer is read back even on a nonzero result, so the message reports the Written
            // and Error values returned.
            var value = Marshal.PtrToStructure<SetV1>(data);
            if (result != 0 || value.Version != 1 || value.Percent != percent || value.Written != 1 || value.Error != 0)
                throw new IOException($"NVIDIA 比例写入未被确认：API={result}，Written={value.Written}，Error={value.Error}");
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Keeps video controllers whose device ID has the fixed PCI vendor prefix and whose status is
    /// OK. It uppercases, de-duplicates and sorts the IDs, joins them with newlines and hashes
    /// them, so the same set of devices yields the same key in any enumeration order.
    /// </summary>
    private static string HardwareKey()
    {
        var ids = new List<string>();
        using var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID, Status FROM Win32_VideoController");
        searcher.Options.Timeout = TimeSpan.FromSeconds(2);
        using var collection = searcher.Get();
        foreach (var item in collection)
            using (item)
            {
                if (item["PNPDeviceID"] is string id && id.StartsWith(@"PCI\VEN_10DE&", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item["Status"] as string, "OK", StringComparison.OrdinalIgnoreCase))
                    ids.Add(id.ToUpperInvariant());
            }
        if (ids.Count == 0) throw new IOException("未核验到当前 NVIDIA 显卡。");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', ids.Distinct().Order()))));
    }

    /// <summary>
    /// Only I/O, access, missing-entry-point and security failures from the driver fall through to
    /// the library path, and their message is kept for the error text. Other exceptions propagate.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_driver is not null || _library != 0) return;
        string? driverFailure = null;
        try { _driver = DriverNvidiaGpuShareApi.Open(); return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EntryPointNotFoundException or System.Security.SecurityException)
        {
            driverFailure = ex.Message;
        }
        var expectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVIDIA app", "NvCpl", "nvcpl.dll");
        if (!File.Exists(expectedPath))
            throw new IOException("独立驱动模式不可用：" + driverFailure + " 未安装可供兼容模式使用的 NVIDIA App。");
        // Reject reparse points in the fixed target and every parent before pinning/loading.
        for (var item = expectedPath; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("NVIDIA App 库路径包含重解析点，未加载。");
        // Keep a read-only handle until disposal, then load from the path already verified.
        _pin = new FileStream(expectedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Any failure from here on disposes the pin and any loaded library before rethrowing, so a
        // later call starts over.
        try
        {
            if (!TrustedNvidia(expectedPath)) throw new IOException("NVIDIA App 库签名或发布者无法确认。");
            var hash = Convert.ToHexString(SHA256.HashData(_pin));
            // Hashing reads the pinned stream to its end, so the position is reset.
            _pin.Position = 0;
            if (!hash.Equals(VerifiedLibrarySha256, StringComparison.OrdinalIgnoreCase) ||
                FileVersionInfo.GetVersionInfo(expectedPath).ProductVersion?.Trim() != "11.0.9.585")
                throw new IOException("当前 NVIDIA App 库尚未通过本版兼容核验，未调用内部设置接口。请使用 NVIDIA App 调整，或更新工具兼容清单。");
            _library = LoadLibraryEx(expectedPath, nint.Zero, 0x00000900);
            // A zero handle reports the Win32 error code captured by SetLastError.
            if (_library == 0) throw new IOException("无法加载 NVIDIA App 库：" + Marshal.GetLastWin32Error());
            _get = G<Setting>("NvCplApiGetSetting");
            _set = G<Setting>("NvCplApiSetSetting");
            if (G<Init>("NvCplApiInit").Invoke(0, nint.Zero) != 0) throw new IOException("NVIDIA App API 初始化失败。");
            // Close is bound only after Init returns 0, so Dispose calls it only for an
            // initialized API.
            _close = G<Close>("NvCplApiClose");
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// The hardware key is recomputed on every read. The `with` copy adds the HAGS state to
    /// whichever backend produced the result.
    /// </summary>
    public NvidiaGpuShareInfo Read()
    {
        lock (_gate)
        {
            EnsureLoaded();
            var key = HardwareKey();
            return (_driver?.Read(key) ?? Query(_get!, key)) with
            {
                HagsEnabled = Inspection.SystemSwitchInspection.ReadHags().State == RaldeTix.Services.TweakDb.BxState.Applied
            };
        }
    }
    /// <summary>
    /// Acts as a compare-and-set. If the expected snapshot showed Current 40 but the fresh read
    /// shows 50, or the device key differs, or fresh.Allows rejects the percent, nothing is
    /// written. Afterwards the key must be unchanged and Current must equal the percent.
    /// </summary>
    public void Write(NvidiaGpuShareInfo expected, int percent)
    {
        lock (_gate)
        {
            var fresh = Read();
            if (expected.HardwareKey != fresh.HardwareKey || expected.Current != fresh.Current || !fresh.Allows(percent))
                throw new IOException("NVIDIA 显卡、比例或支持范围在写入前已变化。");
            if (_driver is not null) _driver.Write(fresh, percent);
            else Apply(_set!, percent);
            var after = Read();
            if (after.HardwareKey != fresh.HardwareKey || after.Current != percent)
                throw new IOException("NVIDIA 比例写后回读不一致。");
        }
    }

    /// <summary>
    /// GetExport throws when the name is missing; inside EnsureLoaded that failure triggers
    /// Dispose.
    /// </summary>
    private T G<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));
    /// <summary>
    /// Safe to call repeatedly because each field is cleared. The finally block frees the library
    /// even if Close throws.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _driver?.Dispose();
            _driver = null;
            if (_library != 0)
            {
                try { _close?.Invoke(); } finally { NativeLibrary.Free(_library); _library = 0; _close = null; }
            }
            _pin?.Dispose();
            _pin = null;
            _get = _set = null;
        }
    }
    /// <summary>
    /// Path is marshaled as an unmanaged wide string and released by DestroyStructure in
    /// TrustedNvidia.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public nint Handle, Subject; }
    private struct TrustData { public uint Size; public nint Policy, Sip; public uint Ui, Revocation, Choice; public nint File; public uint State; public nint StateData, Url; public uint Flags, Context; }
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryEx")] private static extern nint LoadLibraryEx(string name, nint file, uint flags);
    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0 for the file with no UI and the signing
    /// certificate's simple name is exactly "NVIDIA Corporation". Any exception yields false.
    /// </summary>
    internal static bool TrustedNvidia(string path)
    {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = filePtr, Flags = 0x00001000 };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            if (WinVerifyTrust(new nint(-1), ref action, ref data) != 0) return false;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.GetNameInfo(X509NameType.SimpleName, false) == "NVIDIA Corporation";
        }
        catch { return false; }
        finally { Marshal.DestroyStructure<TrustFile>(filePtr); Marshal.FreeHGlobal(filePtr); }
    }
}
