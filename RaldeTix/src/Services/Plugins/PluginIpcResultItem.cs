namespace RaldeTix.Services.Plugins;

/// <summary>插件调用结果中的逐项状态。</summary>
public sealed record PluginIpcResultItem(string Id, string Status, string Message);
