/*
 * Tracks in memory which controller may write each managed process property, using the same keys
 * as the change log. A lease outranks a declared external owner, which in turn outranks the
 * default "system". A generation counter advances when leases are added, taken over or released,
 * so holders can check whether their view is still current.
 */
namespace RaldeTix.Execution.Procman;

/// <summary>统一协调 system/manual/responsiveness 对单一受管属性的写权，避免 manual 覆盖 responsiveness 暂态。</summary>
public sealed class ProcmanControlCoordinator
{
    public const string OwnerSystem = "system";
    public const string OwnerManual = "manual";
    public const string OwnerResponsiveness = "responsiveness";
    public const string PrefixRule = "rule:";
    private readonly object _gate = new();
    private readonly Dictionary<string, Lease> _leases = new();
    private readonly Dictionary<string, string> _externalOwners = new();
    private long _generation;

    private sealed record Lease(string Owner, long Generation);
    public static string Key(int pid, long startTicks, string path, string capability)
        => ProcmanChangeLog.ChangeKey(pid, startTicks, path, capability);

    public long Generation { get { lock (_gate) return _generation; } }
    public void DeclareExternalOwner(int pid, long startTicks, string path, string capability, string owner)
    { if (owner == OwnerSystem) throw new ArgumentException("system 不是可登记的控制方。"); lock (_gate) _externalOwners[Key(pid,startTicks,path,capability)] = owner; }
    public void ClearExternalOwner(int pid, long startTicks, string path, string capability)
    { lock (_gate) _externalOwners.Remove(Key(pid,startTicks,path,capability)); }
    public string OwnerOf(int pid, long startTicks, string path, string capability)
    {
        var key=Key(pid,startTicks,path,capability);
        lock(_gate) return _leases.TryGetValue(key,out var lease)?lease.Owner:_externalOwners.TryGetValue(key,out var e)?e:OwnerSystem;
    }
    public bool IsExternallyOwned(int pid, long startTicks, string path, string capability)
    { lock(_gate){ string k=Key(pid,startTicks,path,capability); return !_leases.ContainsKey(k) && _externalOwners.ContainsKey(k); } }
    public bool TryAcquire(int pid, long startTicks, string path, string capability, string owner, out string currentOwner)
    {
        string key=Key(pid,startTicks,path,capability);
        // Acquire succeeds only if the property is at "system" or already held by the same owner.
        // The lease stores the generation from before the increment, and renewing an existing
        // lease leaves the counter unchanged.
        lock(_gate) { currentOwner=OwnerOf(pid,startTicks,path,capability); if(currentOwner!=OwnerSystem&&currentOwner!=owner)return false; var isNew=!_leases.ContainsKey(key); _leases[key]=new Lease(owner,_generation); if(isNew)_generation++; return true; }
    }
    public string Takeover(int pid, long startTicks, string path, string capability, string owner)
    {
        string key=Key(pid,startTicks,path,capability);
        // Takeover ignores the current owner, drops any external declaration, and stamps the lease
        // with the incremented generation; it returns the previous owner.
        lock(_gate) { var old=OwnerOf(pid,startTicks,path,capability); _leases[key]=new Lease(owner,++_generation); _externalOwners.Remove(key); return old; }
    }
    public string Release(int pid, long startTicks, string path, string capability)
    { string key=Key(pid,startTicks,path,capability); lock(_gate){ if(!_leases.Remove(key)) return OwnerSystem; _generation++; return OwnerSystem; } }
    public bool IsGenerationValid(long generation) { lock(_gate) return generation==_generation; }
}
