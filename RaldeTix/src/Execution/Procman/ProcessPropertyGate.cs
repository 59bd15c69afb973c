/*
 * Keeps a JSON ledger of owner claims, keyed by process identity and property, and guards every
 * read-modify-write of it with a machine-wide named mutex derived from the ledger path. Enter
 * takes the mutex, loads the ledger and returns a Lease that holds both. The Lease's Owner,
 * SetOwner and Game members read or change that shared dictionary and persist it through Save, and
 * the mutex is released only when the Lease is disposed. TryEnterGameLease adds a game claim on
 * top of Enter, and TryCompleteMissingTimerRecovery runs its own lock, load, clear and save cycle
 * for timer-ignore records.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// One named mutex serializes every owner-ledger mutation.
/// </summary>
public sealed class ProcessPropertyGate
{
    private readonly string _path, _mutexName;
    internal static Action? SnapshotReadForTests;
    /// <summary>
    /// The mutex name hashes the upper-cased full path, so relative or differently cased spellings
    /// of the same ledger file share one lock, while different files get distinct locks.
    /// </summary>
    public ProcessPropertyGate(string path) { _path = path; _mutexName = @"Global\RaldeTix.ProcessProperties." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))); }
    internal static ProcessPropertyGate Default => new(Path.Combine(AppDataPaths.Root, "procman-owners.json"));
    /// <summary>
    /// GamePid and GameStart (UTC ticks) identify the game process holding a claim, and GameRole is
    /// its role. Override is an explicit owner that takes precedence over the game claim.
    /// </summary>
    internal sealed class Claim { public int GamePid { get; set; } public long GameStart { get; set; } public string? GameRole { get; set; } public string? Override { get; set; } }
    private static bool GameAlive(Claim claim)
    {
        if (claim.GamePid == 0) return false;
        // Matching the start ticks as well as the PID keeps a reused PID from counting as the
        // original game. ArgumentException means there is no such process. Any other failure is
        // treated as alive, so uncertainty never drops a claim.
        try { using var process = Process.GetProcessById(claim.GamePid); return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == claim.GameStart; }
        catch (ArgumentException) { return false; }
        catch { return true; }
    }
    public Lease Enter(ProcmanProcessIdentity identity, string property)
    {
        string Key(string p) => ProcmanChangeLog.ChangeKey(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, p);
        var mutex = new Mutex(false, _mutexName);
        bool ok;
        try { ok = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { ok = true; }
        if (!ok) { mutex.Dispose(); throw new IOException("进程属性交接锁超时。"); }
        try
        {
            SnapshotReadForTests?.Invoke();
            // A missing file yields an empty ledger, but a file that deserializes to null is
            // rejected rather than treated as empty.
            var claims = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, Claim>>(File.ReadAllText(_path)) ?? throw new InvalidDataException("所有权文件为空。") : [];
            string recordKey = Key(property);
            // Both timer-ignore variants share one record under the timer-ignore-bit key. A single
            // older record under either variant's own key is moved there. More than one existing
            // record causes a refusal that changes nothing.
            if (property == "timer-ignore" || property == "timer-ignore-list")
            {
                recordKey = Key("timer-ignore-bit");
                var overlapping = new[] { recordKey, Key("timer-ignore"), Key("timer-ignore-list") }.Where(claims.ContainsKey).ToArray();
                if (overlapping.Length > 1) throw new IOException("定时器忽略存在重叠的历史归属记录，已保留责任，未修改进程。");
                if (overlapping.Length == 1 && overlapping[0] != recordKey) { claims[recordKey] = claims[overlapping[0]]; claims.Remove(overlapping[0]); }
            }
            // From here the Lease owns the mutex. Any exception before this point reaches the
            // catch, which releases and disposes the mutex.
            return new Lease(mutex, this, claims, recordKey, identity, property);
        }
        catch { mutex.ReleaseMutex(); mutex.Dispose(); throw; }
    }
    /// <summary>Complete one verified missing-PID cleanup without adopting a recreated process identity.</summary>
    internal bool TryCompleteMissingTimerRecovery(ProcmanProcessIdentity identity, string property, Func<string> identityState, Action completeJournal)
    {
        string Key(string p) => ProcmanChangeLog.ChangeKey(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, p);
        if (property is not ("timer-ignore" or "timer-ignore-list")) throw new ArgumentException("Only timer-ignore recovery supports missing-target cleanup.", nameof(property));
        var mutex = new Mutex(false, _mutexName);
        try
        {
            bool ok; try { ok = mutex.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { ok = true; }
            if (!ok) throw new IOException("进程属性交接锁超时。");
            try
            {
                var claims = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, Claim>>(File.ReadAllText(_path)) ?? throw new InvalidDataException("所有权文件为空。") : [];
                // The state is checked only after the lock is held and the ledger is loaded. Any
                // result other than "missing" returns false without saving or completing the
                // journal.
                if (identityState() != "missing") return false;
                // A claim is cleared if its GameRole equals the property, or if it sits under the
                // property's own key with no role. Claims that still carry an Override are kept,
                // with their game fields zeroed.
                foreach (var key in new[] { Key(property), Key("timer-ignore-bit") })
                    if (claims.TryGetValue(key, out var claim) && (claim.GameRole == property || (key == Key(property) && claim.GameRole is null)))
                    {
                        claim.GamePid = 0; claim.GameStart = 0; claim.GameRole = null;
                        if (claim.Override is null) claims.Remove(key);
                    }
                // The journal is completed only after the ledger write succeeds, and both happen
                // while the lock is held.
                Save(claims); completeJournal(); return true;
            }
            finally { mutex.ReleaseMutex(); }
        }
        finally { mutex.Dispose(); }
    }
    private void Save(Dictionary<string, Claim> claims)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Serializing into a uniquely named temp file and then moving it over the ledger means a
        // failed write leaves the previous ledger in place.
        string tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, claims); stream.Flush(true);
        }
        File.Move(tmp, _path, true);
    }
    public static IDisposable? TryEnterGame(int pid, string property, bool restoring = false) => TryEnterGameLease(pid, property, restoring);
    internal static Lease? TryEnterGameLease(int pid, string property, bool restoring = false)
    {
        var identity = ProcmanIdentity.TryIdentify(pid);
        if (identity is null) return null;
        Lease? lease = null;
        // The lease is kept only when the current owner is "system" or "game". Any other owner,
        // and any exception, disposes the lease and returns null, so callers cannot tell refusal
        // from failure.
        try { lease = Default.Enter(identity, property); if (lease.Owner is not ("system" or "game")) { lease.Dispose(); return null; } lease.Game(restoring); return lease; }
        catch { lease?.Dispose(); return null; }
    }
    public sealed class Lease : IDisposable
    {
        private readonly Mutex _mutex;
        /// <summary>
        /// The creating thread is recorded because the mutex is thread-owned, and
        /// AuthorizesGameWrite answers true only on that thread.
        /// </summary>
        private readonly int _threadId = Environment.CurrentManagedThreadId;
        private readonly ProcessPropertyGate _store;
        private readonly Dictionary<string, Claim> _claims;
        private readonly string _key;
        private bool _gameWriteAuthorized, _disposed;
        internal ProcmanProcessIdentity Identity { get; }
        internal string Property { get; }
        internal Lease(Mutex mutex, ProcessPropertyGate store, Dictionary<string, Claim> claims, string key, ProcmanProcessIdentity identity, string property)
        { _mutex = mutex; _store = store; _claims = claims; _key = key; Identity = identity; Property = property; }
        /// <summary>
        /// This is true only after a non-restoring Game call, before disposal, and for the same PID
        /// and property.
        /// </summary>
        internal bool AuthorizesGameWrite(int pid, string property) => !_disposed && _gameWriteAuthorized && _threadId == Environment.CurrentManagedThreadId && Identity.Pid == pid && Property == property;
        /// <summary>
        /// Override wins. Otherwise a live game claim reports its role, or "game" if it has none. A
        /// missing record or a dead game reads as "system"; for example, a null Override with an
        /// exited GamePid gives "system".
        /// </summary>
        public string Owner { get { if (!_claims.TryGetValue(_key, out var c)) return "system"; var o = c.Override ?? (GameAlive(c) ? c.GameRole ?? "game" : null); return o ?? "system"; } }
        public void SetOwner(string owner)
        {
            // Any owner change revokes earlier game-write authorization.
            _gameWriteAuthorized = false;
            if (!_claims.TryGetValue(_key, out var c)) _claims[_key] = c = new Claim();
            c.Override = owner;
            // A null owner with no live game claim removes the record rather than storing an empty
            // one.
            if (owner is null && !GameAlive(c))
                _claims.Remove(_key);
            _store.Save(_claims);
        }
        internal void Game(bool restore, string role = "game")
        {
            _gameWriteAuthorized = false;
            if (!_claims.TryGetValue(_key, out var c))
                _claims[_key] = c = new Claim();
            // Restore clears the game fields and drops the record unless an Override remains. It
            // then saves without granting write authorization.
            if (restore)
            {
                c.GamePid = 0; c.GameStart = 0; c.GameRole = null;
                if (c.Override is null) _claims.Remove(_key);
            }
            else
            {
                using var self = Process.GetCurrentProcess();
                // If this process already holds the claim in the same role, authorization is
                // granted without rewriting the ledger.
                if (c.GamePid == self.Id && c.GameStart == self.StartTime.ToUniversalTime().Ticks && (c.GameRole ?? "game") == role)
                {
                    _gameWriteAuthorized = true;
                    return;
                }
                c.GamePid = self.Id; c.GameStart = self.StartTime.ToUniversalTime().Ticks; c.GameRole = role;
            }
            _store.Save(_claims);
            _gameWriteAuthorized = !restore;
        }
        /// <summary>
        /// Dispose is idempotent. ReleaseMutex must run on the owning thread, and the finally
        /// disposes the mutex even if the release throws.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; try { _mutex.ReleaseMutex(); } finally { _mutex.Dispose(); } }
    }
}
