using Microsoft.Win32;
using RaldeTix.Services.TweakDb;

namespace RaldeTix.Inspection;

/// <summary>系统开关只读检测。HAGS（硬件加速 GPU 计划）：GraphicsDrivers\HwSchMode 为 2 时开启。</summary>
public static class SystemSwitchInspection
{
    public static (BxState State, string Message) ReadHags()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
            // A missing key or value reads as null and counts as off. Any value other than the
            // ints 1 and 2, including a non-int, is Uncertain.
            return key?.GetValue("HwSchMode") switch
            {
                2 => (BxState.On, "硬件加速 GPU 计划已开启。"),
                1 or null => (BxState.Off, "硬件加速 GPU 计划未开启。"),
                var other => (BxState.Uncertain, $"HwSchMode 值无法识别：{other}"),
            };
        }
        catch (Exception ex) { return (BxState.Uncertain, "无法读取硬件加速 GPU 计划：" + ex.Message); }
    }
}
