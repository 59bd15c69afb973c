using System.Collections.ObjectModel;
using RaldeTix.Services;
using RaldeTix.Services.Plugins;

namespace RaldeTix.ViewModels;

/// <summary>
/// 插件页：列出插件管理器持有的插件。本版本的插件宿主是替身（见 README），只持有修改尚未恢复的插件标识。
/// </summary>
public sealed class PluginViewModel
{
    public PluginViewModel() : this(ServiceLocator.Plugins.PendingRestore) { }

    /// <summary>
    /// Each pending identifier becomes one unauthorized item, with the id doubling as its name and
    /// empty author and version.
    /// </summary>
    internal PluginViewModel(IReadOnlyList<string> pendingRestore)
    {
        foreach (var id in pendingRestore)
            Items.Add(new PluginListItem
            {
                Id = id, Name = id, Author = "", Version = "", StateText = "插件修改尚未恢复",
                IsAuthorized = false, IsPendingRestore = true,
            });
    }

    public ObservableCollection<PluginListItem> Items { get; } = [];

    public string EmptyText => Items.Count == 0 ? "没有已安装的插件。" : "";

    /// <summary>A lost session outranks a live process; no status means the plugin is not running.</summary>
    internal static string RunStatusText(PluginRunStatus? status)
    {
        if (status is null) return "插件未运行。";
        // The checks run in a fixed order. A lost contact wins over everything. A dead process
        // says "exited" only when the running flag is still set. A live process reads as running
        // only once the session is connected.
        string state = status.LostContact ? "已与插件进程失去联系"
            : !status.ProcessAlive ? status.IsRunningFlag ? "插件进程已退出" : "插件未运行"
            : status.SessionConnected ? status.Persistent ? "常驻运行中" : "运行中"
            : "正在连接插件会话";
        // An empty Detail ends the text with a full stop; otherwise a colon and the detail follow.
        // For example, a lost session with Detail "x" reads "已与插件进程失去联系：x".
        return state + (status.Detail.Length > 0 ? "：" + status.Detail : "。");
    }
}
