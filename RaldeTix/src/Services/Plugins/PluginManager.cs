// Stand-in: the plugin package store (installed packages, authorisation, pending restores) is not
// part of this build; no plugin is installed through it.
namespace RaldeTix.Services;

/// <summary>已安装插件的清单；本版本不安装插件，清单为空。</summary>
internal sealed class PluginManager
{
    internal IReadOnlyList<string> PendingRestore { get; } = [];
}
