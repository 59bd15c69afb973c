using System.Drawing;
using H.NotifyIcon.Core;

namespace RaldeTix.Native;

/// <summary>
/// 托盘图标：静默启动与关闭到托盘时留下的入口，双击或菜单可显示主窗口，菜单可退出。
/// 图标在自己的线程上处理消息，回调由调用方转回界面线程。
/// </summary>
internal sealed class AppTray : IDisposable
{
    /// <summary>
    /// The icon comes from the running executable. It is kept in a field so its handle stays valid
    /// while the tray uses it.
    /// </summary>
    private readonly Icon _icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
    private readonly TrayIconWithContextMenu _tray;

    internal AppTray(Action show, Action exit)
    {
        _tray = new TrayIconWithContextMenu
        {
            Icon = _icon.Handle,
            ToolTip = "RaldeTix",
            ContextMenu = new PopupMenu { Items = { new PopupMenuItem("显示主窗口", (_, _) => show()), new PopupMenuSeparator(), new PopupMenuItem("退出", (_, _) => exit()) } }
        };
        _tray.MessageWindow.MouseEventReceived += (_, e) => { if (e.MouseEvent == MouseEvent.IconLeftDoubleClick) show(); };
        // Create runs only after the menu and the double-click handler are attached.
        _tray.Create();
    }

    public void Dispose()
    {
        _tray.Dispose();
        // The icon is disposed after the tray, which holds its handle.
        _icon.Dispose();
    }
}
