/*
 * Hides or shows the DPC child's main window and asks it to close. A window counts only when its
 * process, lack of owner, control set and exact title all match, and each is re-read before
 * acting. Handles hidden here are tracked so they can be shown again.
 */
namespace RaldeTix.Execution.OptimalClock;

internal sealed record DpcWindowInfo(IntPtr Handle, uint Pid, IntPtr Owner, string Title, bool MainControls, bool Visible, bool Enabled);
internal sealed class DpcWindowPolicy
{
    private readonly IDpcWindowApi _api; private readonly uint _pid; private readonly Func<bool> _identityAlive; private readonly HashSet<IntPtr> _hidden=[];
    public DpcWindowPolicy(IDpcWindowApi api,uint pid,Func<bool> identityAlive){_api=api;_pid=pid;_identityAlive=identityAlive;}
    /// <summary>
    /// Owner must be zero, so owned dialogs of the same process never qualify.
    /// </summary>
    internal static bool IsMain(DpcWindowInfo w,uint expectedPid)=>w.Pid==expectedPid&&w.Owner==0&&w.MainControls&&(w.Title is "DPC Latency Checker" or "DPC Latency Checker V1.4.0");
    private DpcWindowInfo? ReadMain(IntPtr handle){ if(!_identityAlive()) return null; var w=_api.Read(handle,_pid); return w is not null&&IsMain(w,_pid)?w:null; }
    internal void Maintain(bool hidden)
    {
        if(!_identityAlive()) return;
        var windows=_api.Windows(_pid);
        foreach(var candidate in windows.Where(w=>IsMain(w,_pid)))
        {
            var w=ReadMain(candidate.Handle); if(w is null) continue;
            // A disabled main window or a visible window it owns marks a pending dialog, which
            // must stay reachable.
            var owner=!w.Enabled||windows.Any(x=>x.Pid==_pid&&x.Owner==candidate.Handle&&x.Visible);
            // A handle is tracked only when the hide call succeeds; a failed one is retried on the
            // next call.
            if(hidden&&!owner&&w.Visible){ if(_api.Show(candidate.Handle,false)) _hidden.Add(candidate.Handle); }
            else if((!hidden&&!w.Visible)||(owner&&_hidden.Contains(candidate.Handle)))
                if(_api.Show(candidate.Handle,true)) _hidden.Remove(candidate.Handle);
        }
        // Drops tracked handles that no longer read as a main window, such as destroyed ones.
        _hidden.RemoveWhere(h=>ReadMain(h) is null);
    }
    internal bool CloseNormally()
    {
        if(!_identityAlive()) return false; bool sent=false;
        foreach(var candidate in _api.Windows(_pid).Where(w=>IsMain(w,_pid)))
        {
            var w=ReadMain(candidate.Handle); if(w is null) continue;
            // Disabled windows are shown instead of closed, leaving the pending dialog for the
            // user.
            if(!w.Enabled) { _api.Show(candidate.Handle,true); continue; }
            sent|=_api.Close(candidate.Handle);
        }
        // True means at least one close was posted, not that the window closed.
        return sent;
    }
    internal void Reveal() { Maintain(hidden:false); }
}
