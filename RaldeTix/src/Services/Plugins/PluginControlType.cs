namespace RaldeTix.Services.Plugins;

/// <summary>插件声明式界面支持的控件类型。</summary>
public enum PluginControlType
{
    Input,
    Number,
    Toggle,
    Select
}
