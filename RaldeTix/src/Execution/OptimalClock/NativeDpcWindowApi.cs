/*
 * Reads, shows and closes top-level windows through user32. Windows lists top-level windows of a
 * process and keeps only handles that Read turns into a DpcWindowInfo. Read gathers the title,
 * owner, visibility and enabled state. It also reports whether the window's child controls include
 * the three control ids. Show and Close act only on windows of the expected process.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace RaldeTix.Execution.OptimalClock;

internal sealed class NativeDpcWindowApi(uint? expectedPid=null):IDpcWindowApi
{
    /// <summary>
    /// Show and Close check this pid, not the pid passed to Windows or Read; it defaults to the
    /// current process.
    /// </summary>
    private readonly uint _expectedPid=expectedPid??(uint)Environment.ProcessId;
    private delegate bool EnumProc(IntPtr window,IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback,IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent,EnumProc callback,IntPtr data);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window,StringBuilder text,int count);
    [DllImport("user32.dll",EntryPoint="GetDlgCtrlID")] private static extern int GetDlgCtrlID(IntPtr window);
    [DllImport("user32.dll",EntryPoint="GetWindow")] private static extern IntPtr GetWindow(IntPtr window,uint command);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window,int command);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern bool PostMessage(IntPtr window,uint message,IntPtr wParam,IntPtr lParam);
    public IReadOnlyList<DpcWindowInfo> Windows(uint pid)
    {
        List<DpcWindowInfo> result=[];
        // Returning false from the callback stops EnumWindows, so at most 32 windows are
        // collected.
        EnumWindows((h,_)=>{ var w=Read(h,pid); if(w is not null) result.Add(w); return result.Count<32; },0);
        return result;
    }
    public DpcWindowInfo? Read(IntPtr handle,uint pid)
    {
        // A handle whose owning process cannot be read, or differs from pid, yields null.
        if(!IsWindow(handle)||GetWindowThreadProcessId(handle,out uint actual)==0||actual!=pid) return null;
        // Titles longer than the buffer are cut off at the capacity.
        StringBuilder title=new(256); GetWindowText(handle,title,title.Capacity);
        // Only child controls of the same process count, and collection stops after 128 distinct
        // ids.
        HashSet<int> ids=[]; EnumChildWindows(handle,(child,_)=>{ if(GetWindowThreadProcessId(child,out uint cp)!=0&&cp==pid) ids.Add(GetDlgCtrlID(child)); return ids.Count<128; },0);
        // MainControls is true only when all of 1000, 1001 and 1007 are present.
        return new(handle,actual,GetWindow(handle,4/*GW_OWNER*/),title.ToString(),ids.Contains(1000)&&ids.Contains(1001)&&ids.Contains(1007),IsWindowVisible(handle),IsWindowEnabled(handle));
    }
    private bool StillOwned(IntPtr handle)=>GetWindowThreadProcessId(handle,out uint p)!=0&&p==_expectedPid;
    /// <summary>
    /// ShowWindowAsync returns without waiting, so Windows and Read can still see the old
    /// visibility for a while.
    /// </summary>
    public bool Show(IntPtr handle,bool visible)=>StillOwned(handle)&&ShowWindowAsync(handle,visible?4:0);
    /// <summary>
    /// The close message is posted, not sent, so success means queued, not handled.
    /// </summary>
    public bool Close(IntPtr handle)=>StillOwned(handle)&&PostMessage(handle,0x10/*WM_CLOSE*/,0,0);
}
