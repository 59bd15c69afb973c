/*
 * Runs the DPC session on Windows. It checks the start preconditions and takes a per-user named
 * semaphore together with an opened, verified input file as the run lock. It persists the session
 * journal as JSON and reads it back, then archives the journal once it is unchanged. Launched or
 * rediscovered processes are wrapped in Owned, which re-checks exit state, start time and image
 * path before acting and keeps the window in line on a timer. Service reports the dpclat_driver
 * service state and checks its driver image by length and SHA-256.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Execution.OptimalClock;

internal sealed class NativeDpcSessionApi : IDpcSessionApi
{
    /// <summary>
    /// Optional sink handed to each Owned for window-maintenance errors; null is allowed.
    /// </summary>
    private readonly Action<string, object?>? _diagnostics;

    public NativeDpcSessionApi(Action<string, object?>? diagnostics = null)
    {
        _diagnostics = diagnostics;
        // Captured once, so the pair ControllerPid plus ControllerStartTicks still identifies this
        // process if the PID is later reused; ControllerAlive compares against the same UTC tick
        // form.
        ControllerStartTicks = ReadControllerStartTicks();
    }

    /// <summary>
    /// Read on every access; a null identity throws IOException instead of yielding an empty id.
    /// </summary>
    public string BootId => WindowsBootIdentity.Read() ?? throw new IOException("启动身份未确认。");
    public int ControllerPid => Environment.ProcessId;
    public long ControllerStartTicks { get; }

    private static long ReadControllerStartTicks()
    {
        using var process = Process.GetCurrentProcess();
        return process.StartTime.ToUniversalTime().Ticks;
    }

    public void CheckStartAllowed()
    {
        if (!PendulumGlobalInspection.ExperimentalWindows10 || !Environment.Is64BitProcess) throw new IOException("仅在 Win10 1809+ x64 使用自备 DPC 路径。");
        if (!ElevationHelper.IsElevated) throw new IOException("当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。");
        if (OfflineModeGuard.BlocksNormalAutomation) throw new IOException("恢复模式中不能启动 DPC。");
        if (DeltaForceLocator.IsGameRunning()) throw new IOException("请先退出三角洲再启动 DPC；系统/反作弊兼容性须在玩家环境验证。");
        // Only the message of a failed file verification is surfaced.
        var status = DpcPendulumInspection.Read();
        if (!status.FileVerified) throw new IOException(status.Message);
    }

    public IDisposable LockInput(string path)
    {
        // The user SID in the name makes the lock per-user, and the Global prefix makes it visible
        // across logon sessions of that user.
        string sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new IOException("无法确认DPC会话用户。");
        var gate = new Semaphore(1, 1, "Global\\RaldeTix.PendulumDpc.v1." + sid);
        // Zero timeout makes a busy lock fail at once; with a maximum count of 1 only one lease
        // can exist per name.
        if (!gate.WaitOne(0))
        {
            gate.Dispose();
            throw new IOException("另一钟摆会话正在运行DPC；未重复启动。");
        }
        // If opening the verified file fails, the slot is released and the handle closed before
        // rethrowing, so a failed start does not leave the lock held.
        try { return new InputLease(DpcPendulumInspection.OpenVerified(path), gate); }
        catch { gate.Release(); gate.Dispose(); throw; }
    }

    private sealed class InputLease(IDisposable file, Semaphore gate) : IDisposable
    {
        private IDisposable? _file = file;
        private Semaphore? _gate = gate;
        private int _disposed;
        public void Dispose()
        {
            // The exchange makes every Dispose after the first a no-op, so the semaphore (maximum
            // count 1) is never released twice, which would throw.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _file!.Dispose(); _gate!.Release(); _gate.Dispose();
        }
    }

    public DpcPendulumJournal? Read() => DpcPendulumInspection.ReadJournal();

    public void Save(DpcPendulumJournal record)
    {
        // Validation and link checks run before anything is written, so an invalid record or a
        // linked path never reaches disk.
        DpcPendulumInspection.ValidateJournal(record);
        DpcPendulumInspection.NoLinks(DpcPendulumInspection.JournalPath);
        Directory.CreateDirectory(DpcPendulumInspection.DataDirectory);
        DpcPendulumInspection.NoLinks(DpcPendulumInspection.DataDirectory);
        // The record is written to a fresh uniquely named file with write-through and Flush(true),
        // then moved over the journal, so the journal is replaced by a fully flushed file.
        string temp = Path.Combine(DpcPendulumInspection.DataDirectory, Guid.NewGuid().ToString("N") + ".tmp");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, record);
            stream.Flush(true);
        }
        File.Move(temp, DpcPendulumInspection.JournalPath, overwrite: true);
        // Read-back is compared by re-serialising both records; any difference, such as a
        // concurrent writer, throws.
        var saved = Read();
        if (saved == null || JsonSerializer.Serialize(saved) != JsonSerializer.Serialize(record))
            throw new IOException("DPC 常驻记录写入回读失败。");
    }

    public void Archive(DpcPendulumJournal record)
    {
        // The journal is moved only if its content still serialises identically to the caller's
        // record.
        var saved = Read();
        if (saved == null || JsonSerializer.Serialize(saved) != JsonSerializer.Serialize(record))
            throw new IOException("DPC 常驻记录已变化，未清除。");
        // A new GUID in the name keeps repeated archives of the same record Id from colliding.
        File.Move(DpcPendulumInspection.JournalPath,
            Path.Combine(DpcPendulumInspection.DataDirectory,
                $"released-{record.Id}-{Guid.NewGuid():N}.json"));
    }

    public IDpcOwnedProcess Launch(string path)
    {
        // The window is created but starts minimised; the working directory is the executable's
        // own folder.
        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path)!,
            CreateNoWindow = false,
            WindowStyle = ProcessWindowStyle.Minimized
        };
        var process = Process.Start(startInfo) ?? throw new IOException("未能启动 DPC。");
        // The start time read here becomes the process identity; if reading it fails the process
        // is only asked to close, not killed.
        try { return new Owned(process, path, process.StartTime.ToUniversalTime().Ticks, _diagnostics); }
        catch { try { process.CloseMainWindow(); } catch { } process.Dispose(); throw; }
    }

    public IDpcOwnedProcess? Find(int pid, long ticks, string path)
    {
        Process process;
        // ArgumentException means no process has this PID, reported as not found.
        try { process = Process.GetProcessById(pid); } catch (ArgumentException) { return null; }
        var owned = new Owned(process, path, ticks, _diagnostics);
        try
        {
            // Alive returns false for an exited or reused PID but throws on an image mismatch;
            // both paths dispose the wrapper.
            if (!owned.Alive) { owned.Dispose(); return null; }
            return new Recovered(owned, DpcPendulumInspection.OpenVerified(path));
        }
        catch { owned.Dispose(); throw; }
    }

    /// <summary>
    /// Ties the rediscovered process to the reopened input file so one Dispose closes both.
    /// </summary>
    private sealed class Recovered(IDpcOwnedProcess process, IDisposable source) : IDpcOwnedProcess
    {
        public int Pid => process.Pid;
        public long StartTicks => process.StartTicks;
        public bool Alive => process.Alive;
        public bool CloseNormally(int timeoutMs) => process.CloseNormally(timeoutMs);
        public void Dispose() { process.Dispose(); source.Dispose(); }
    }

    /// <summary>
    /// Wraps a DPC process whose identity is its PID, recorded start ticks and expected full image
    /// path.
    /// </summary>
    private sealed class Owned(Process process, string expectedPath, long expectedTicks, Action<string, object?>? diagnostics) : IDpcOwnedProcess
    {
        /// <summary>
        /// Serialises timer callbacks, CloseNormally and Dispose; _closing, set under this lock,
        /// stops later ticks from acting.
        /// </summary>
        private readonly object _windowGate = new();
        private System.Threading.Timer? _windowTimer;
        private DpcWindowPolicy? _windows;
        private bool _closing;
        private string _windowError = "";

        /// <summary>
        /// Built lazily on first use, which only happens inside _windowGate.
        /// </summary>
        private DpcWindowPolicy Windows => _windows ??= new DpcWindowPolicy(
            new NativeDpcWindowApi((uint)Pid), (uint)Pid, () => Alive);
        public int Pid => process.Id;
        public long StartTicks => expectedTicks;
        public bool Alive
        {
            get
            {
                // Exit or a start-time mismatch (PID reused) counts as not alive.
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != expectedTicks) return false;
                // 32768 characters; size goes in as the capacity and comes back as the length
                // written.
                var path = new StringBuilder(32768);
                uint size = (uint)path.Capacity;
                if (!QueryFullProcessImageName(process.Handle, 0, path, ref size))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // A mismatch throws instead of returning false, so an unknown program is neither
                // treated as gone nor closed; expectedPath must already be a full path.
                if (!string.Equals(Path.GetFullPath(path.ToString()), expectedPath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("DPC进程映像与记录原件不同，未关闭未知程序；请核对启动重定向或其他软件干预。");
                return true;
            }
        }

        public bool CloseNormally(int timeoutMs)
        {
            // Closing is flagged and the timer stopped first so maintenance cannot re-hide or
            // alter the window during shutdown.
            lock (_windowGate)
            {
                _closing = true;
                _windowTimer?.Dispose();
                _windowTimer = null;
                if (!Alive) return true;
                // Falls back to CloseMainWindow when the window policy cannot close it.
                if (!Windows.CloseNormally())
                    process.CloseMainWindow();
            }
            // The wait runs outside the lock so Dispose is not blocked for up to timeoutMs.
            bool exited = process.WaitForExit(timeoutMs) && process.HasExited;
            if (!exited)
                lock (_windowGate) { if (Alive) Windows.Reveal(); }
            return exited;
        }

        public void BeginWindowMaintenance()
        {
            lock (_windowGate)
            {
                // Idempotent: nothing after closing starts or if a timer already runs; otherwise
                // one pass now, then every 1000 ms.
                if (_closing || _windowTimer != null) return;
                MaintainWindow(null);
                _windowTimer = new System.Threading.Timer(MaintainWindow, null, 1000, 1000);
            }
        }

        private void MaintainWindow(object? state)
        {
            lock (_windowGate)
            {
                if (_closing) return;
                try
                {
                    if (!Alive) return;
                    // The hidden setting is re-read each tick, so a change takes effect within
                    // about a second.
                    Windows.Maintain(AppSettingsStore.ReadRequired().OptimalClockDpcWindowHidden);
                    _windowError = "";
                }
                catch (Exception ex)
                {
                    // Only a message different from the last one is logged, so a repeating failure
                    // is logged once; a successful pass resets it.
                    if (_windowError != ex.Message)
                        PendulumDiagnosticLog.Emit(
                            diagnostics, "dpc-window-maintenance-error", new { Pid, Error = ex.ToString() });
                    _windowError = ex.Message;
                }
            }
        }

        public void Dispose()
        {
            lock (_windowGate)
            {
                // The flag makes any timer callback still queued return without touching the
                // disposed process.
                _closing = true;
                _windowTimer?.Dispose();
                _windowTimer = null;
                process.Dispose();
            }
        }
    }

    public bool ControllerAlive(int pid, long ticks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Same PID plus start-tick check as ControllerStartTicks; a reused PID gives false.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == ticks;
        }
        catch (ArgumentException) { return false; }
    }

    public DpcServiceObservation Service()
    {
        // Connect-only access to the service control manager.
        IntPtr manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Query-status plus query-config access.
            IntPtr service = OpenService(manager, "dpclat_driver", 0x0004 | 0x0001);
            if (service == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                // 1060 is the Win32 "service does not exist" code, reported as an absent service
                // rather than an error.
                if (error == 1060) return new DpcServiceObservation(false, false, false, "");
                throw new Win32Exception(error);
            }
            try
            {
                if (!QueryServiceStatus(service, out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // A configuration larger than 8192 bytes makes the query fail and throw.
                IntPtr buffer = Marshal.AllocHGlobal(8192);
                try
                {
                    if (!QueryServiceConfig(service, buffer, 8192, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The string pointers point into buffer, so they are read before it is freed.
                    var config = Marshal.PtrToStructure<ServiceConfig>(buffer);
                    var raw = Marshal.PtrToStringUni(config.Path) ?? "";
                    var path = NormalizeServicePath(raw);
                    bool imageVerified = false;
                    long? driverBytes = null;
                    string driverSha = "";
                    // 1/3 are kernel driver and demand start; the detail starts as the first
                    // failing rule and is overwritten once the file is read.
                    string detail = config.Type != 1 || config.Start != 3 ? $"服务类型/启动类型不匹配（{config.Type}/{config.Start}，期望1/3）"
                        : path.Length == 0 ? "驱动映像路径不符合已知DPC驱动路径规则" : "";
                    if (config.Type == 1 && config.Start == 3 && path.Length > 0)
                    {
                        try
                        {
                            // Read failures are recorded in detail, not thrown, so the observation
                            // still returns.
                            DpcPendulumInspection.NoLinks(path);
                            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                            (driverBytes, driverSha, imageVerified) = ReadDriverIdentity(file);
                            detail = imageVerified ? "原版驱动字节数及SHA256匹配"
                                : driverBytes is 21_232 ? $"驱动原件SHA256不匹配（{driverSha}）"
                                : $"驱动原件长度不匹配（{driverBytes}字节，期望21232字节；未计算SHA256）";
                        }
                        catch (IOException ex) { detail = $"驱动原件读取失败（0x{ex.HResult:X8}）：{ex.Message}"; }
                        catch (UnauthorizedAccessException ex) { detail = $"驱动原件读取被拒绝（0x{ex.HResult:X8}）：{ex.Message}"; }
                    }
                    // Current state 4 is the running state.
                    return new DpcServiceObservation(true, status.Current == 4, imageVerified, path) { State = status.Current, Type = config.Type, Start = config.Start, RawImagePath = raw, DriverBytes = driverBytes, DriverSha256 = driverSha, Detail = detail };
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Hashes from the stream's current position only when the length equals the expected 21,232
    /// bytes; otherwise the hash is empty and Verified is false.
    /// </summary>
    internal static (long Bytes, string Sha256, bool Verified) ReadDriverIdentity(Stream file)
    {
        const string original = "636519d3293feb6779f089865c8c59a0763e720afefbad46fdb164fc06b9127e";
        long bytes = file.Length;
        // Convert yields uppercase hex, hence the case-insensitive comparison below.
        string sha = bytes == 21_232 ? Convert.ToHexString(SHA256.HashData(file)) : "";
        return (bytes, sha, bytes == 21_232 && sha.Equals(original, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: \SystemRoot\System32\drivers\dpclat.sys drops its 12-character prefix and joins the
    /// Windows folder, giving C:\Windows\System32\drivers\dpclat.sys; a \??\ prefix is stripped
    /// first.
    /// </summary>
    internal static string NormalizeServicePath(string raw)
    {
        if (raw.StartsWith(@"\??\", StringComparison.Ordinal)) raw = raw[4..];
        if (raw.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            raw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), raw[12..]);
        if (raw.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
            raw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), raw);
        string name = Path.GetFileName(raw);
        // Only a drive-letter path with no quote, no further colon and one of the two driver file
        // names is accepted; anything else yields "", which Service treats as unknown.
        if (raw.Length < 4 || !char.IsAsciiLetter(raw[0]) || raw[1] != ':' || raw[2] != '\\' ||
            raw.Contains('"') || raw.IndexOf(':', 2) >= 0 ||
            (!name.Equals("dpclat_driver.sys", StringComparison.OrdinalIgnoreCase) &&
             !name.Equals("dpclat.sys", StringComparison.OrdinalIgnoreCase))) return "";
        return Path.GetFullPath(raw);
    }

    /// <summary>
    /// Current delegates to the native clock query; Delay blocks the calling thread.
    /// </summary>
    public uint Current() => OptimalClockNative.QueryCurrent100ns();
    public void Delay(int milliseconds) => Thread.Sleep(milliseconds);

    /// <summary>
    /// Sequential layout mirrors the QUERY_SERVICE_CONFIGW field order, which PtrToStructure
    /// depends on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceConfig
    {
        public uint Type, Start, Error;
        public IntPtr Path, Group;
        public uint Tag;
        public IntPtr Dependencies, Account, Display;
    }

    /// <summary>
    /// Mirrors SERVICE_STATUS; Current is the service's current state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceState
    {
        public uint Type, Current, Controls, Exit, Specific, Checkpoint, Hint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceState state);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, uint size, out uint needed);

    [DllImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Flags 0 requests the Win32 path form, which Alive normalises and compares.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
}
