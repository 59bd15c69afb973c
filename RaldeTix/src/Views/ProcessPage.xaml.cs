/*
 * Fetches the background-management settings from the backend and shows them on the process page.
 * The fetched status rebuilds the shared set of excluded executable paths and marks each process
 * row against it. It can also load saved memory settings into the input controls, then writes the
 * memory status text and rebuilds the exclusion list, giving each path its own remove button.
 */
namespace RaldeTix.Views;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.AgentBridge;
using RaldeTix.Controls;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
public sealed partial class ProcessPage : Page
{
private bool _backgroundBusy;
private bool _timerIgnoreBusy;
private bool _backgroundConfigLoaded;
private bool _memoryPrelaunchBusy;
private bool _syncMemoryPrelaunch;
private bool _memoryPrelaunchShown;
private TweakStatus? _memoryPrelaunchStatus;
private bool _ruleSaveBusy;
private bool _workspaceReady;
private object? _lastProcessTab;
private bool _timerIgnoreRefreshAttached;
private bool _timerIgnoreRefreshing;
private const int PageSize=300;
private ProcessRowVm? _selected;
private ProcmanTopologyResult? _topology;
private bool _suppressSelection;
private bool _detachedFromWindow;
private bool _listBusy;
private bool _listQueued;
private long _listGeneration;
private int _offset;
private bool? _wideWorkspace;
private bool _propertyBusy;
private bool _memoryBusy;
/// <summary>
/// Sends "procman.background.get" with an empty payload and no cancellation, and RequireData
/// unwraps the reply into a status object.
/// </summary>
private async Task<ProcmanBackgroundStatus> ReadBackgroundAsync()
=>BackendResults.RequireData<ProcmanBackgroundStatus>(await BackendProcmanService.Instance.InvokeAsync("procman.background.get",new{},CancellationToken.None),"后台管理设置");
/// <summary>
/// If syncControls is false, the memory input boxes are left as the user edited them, while status
/// text and exclusions still refresh.
/// </summary>
private void DisplayBackground(ProcmanBackgroundStatus status,bool syncControls)
{
    // Clearing before UnionWith replaces the set, so paths dropped from the config stop matching
    // rows, and duplicates collapse.
    _backgroundExcludedPaths.Clear();
    _backgroundExcludedPaths.UnionWith(status.Config.ExcludedExecutablePaths);
    _backgroundConfigLoaded=true;
    // The set must be filled before this loop and before UpdateSelectedExclusion reads it.
    foreach(var row in _rows)row.BackgroundExcluded=_backgroundExcludedPaths.Contains(row.ExecutablePath);
    UpdateSelectedExclusion();
    if(syncControls)
	    {
	        MemoryPressureBox.Value=status.Config.MemoryPressurePercent;
	        MemoryBatchLimitBox.Value=status.Config.MemoryBatchLimit;
	        // Config stores seconds but the box shows minutes, so 1800 seconds shows as 30.
	        MemoryCooldownBox.Value=status.Config.MemoryCooldownSeconds/60d;
	        // "aggressive" maps to 1, "delta-stable" to 2, and any other value falls back to 0.
	        MemoryModeCombo.SelectedIndex=status.Config.MemoryMode switch{"aggressive"=>1,"delta-stable"=>2,_=>0};
	    }
	    UpdateMemoryModeDescription();
	    MemoryBatchPolicyText.Text="可设置范围：1–256 个进程。";
	    MemoryCooldownPolicyText.Text="可设置范围：1–1440 分钟。";
	    // The format shows at most one decimal, so an effective cooldown of 90 seconds reads 1.5.
	    HelpTip.SetText(MemoryParametersTitle,$"自动回收需内存持续高压至少 30 秒，并满足清理间隔。当前策略间隔 {status.EffectiveMemoryCooldownSeconds / 60.0:0.#} 分钟。自动候选扫描、批次与同一进程重复回收共用该间隔；压力每 30 秒检查；紧急策略可能提高最短间隔。普通模式使用单次数量上限，激进和稳洲模式不使用。修改后点击保存生效。");
    AutomaticMemoryStatusText.Text=status.AutomaticMemoryActive?$"自动回收已启用，模式：{(status.Config.MemoryMode=="aggressive"?"激进回收":status.Config.MemoryMode=="delta-stable"?"稳洲回收":"普通回收")}。":status.Config.AutomaticMemoryEnabled?"自动回收等待帧格同步，请在帧格页核对状态。":"自动回收已随帧格停用。";
	    // A non-empty Note replaces the text chosen above, and the later lines append to whichever
	    // text remains.
	    if(status.Note.Length>0)AutomaticMemoryStatusText.Text=$"自动回收暂停：{status.Note}";
    if(status.LastCheckUtc is{} lastCheck)AutomaticMemoryStatusText.Text+=$" 最近检查：{lastCheck.LocalDateTime:HH:mm:ss}。";
    if(status.Feedback.Length>0)AutomaticMemoryStatusText.Text+=$"\n{status.Feedback}";
    var report=status.LastReport;if(report is not null){AutomaticMemoryStatusText.Text+=$"\n最近一轮：\n{string.Join("\n",report.Items.Select(i=>$"{i.Name} · PID {i.Pid}：{i.Message}"))}";AutomaticMemoryStatusText.Text+=MemoryTelemetryText(report);}
    // Old rows are cleared first so that rows do not stack up on each refresh.
    BackgroundExclusionsPanel.Children.Clear();
    if(status.Config.ExcludedExecutablePaths.Count==0)BackgroundExclusionsPanel.Children.Add(new TextBlock{Text="尚无自定义排除项。游戏、工具、系统等保护仍然生效。",TextWrapping=TextWrapping.Wrap});
    foreach(var path in status.Config.ExcludedExecutablePaths)
	    {
	        var row=new Grid{ColumnSpacing=12};
	        row.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
	        row.Children.Add(new TextBlock{Text=path,TextWrapping=TextWrapping.Wrap,IsTextSelectionEnabled=true,VerticalAlignment=VerticalAlignment.Center});
	        // Tag holds the path, so the shared click handler can tell which exclusion to remove.
	        var remove=new Button{Content="移除",Tag=path};Grid.SetColumn(remove,1);remove.Click+=RemoveExclusion_Click;row.Children.Add(remove);
	        BackgroundExclusionsPanel.Children.Add(row);
    }
}
}
