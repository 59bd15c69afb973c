namespace RaldeTix.Services.Plugins;

/// <summary>插件声明式界面中的一个控件及其默认值。</summary>
public sealed record PluginControl(string Id, PluginControlType Type, string? DefaultInput = null,
    double DefaultNumber = 0, bool? DefaultToggle = null, string DefaultSelect = "");
