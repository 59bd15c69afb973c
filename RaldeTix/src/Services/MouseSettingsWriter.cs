using System.ComponentModel;
using System.Runtime.InteropServices;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>
/// 写入鼠标加速运行参数并回读确认。写入前把当前参数交给 backup 保存；写入或回读失败时
/// 按当前参数回滚，并调用 rollbackRegistry 还原登记值。
/// </summary>
internal sealed class MouseSettingsWriter(IMouseSettingsApi api)
{
    /// <summary>
    /// Nothing is written unless the parameters are valid and both the read and the backup succeed,
    /// so the backup holds the same values that rollback writes.
    /// </summary>
    public OperationResult Apply(MouseParameters target, Action<MouseParameters>? backup = null,
        bool persist = false, Action? rollbackRegistry = null)
    {
        if (!target.Valid) return OperationResult.Fail("鼠标参数无效，未修改。");
        MouseParameters current;
        try
        {
            current = api.Read();
            backup?.Invoke(current);
        }
        catch (Exception ex) { return OperationResult.Fail("鼠标参数未修改：" + ex.Message); }
        try
        {
            api.Write(target, persist);
            // Record inequality compares all three fields, so any field that differs on readback
            // fails the check.
            if (api.Read() != target) throw new IOException("鼠标参数回读不一致。");
            return OperationResult.Ok(target.Acceleration == 0
                ? "已关闭鼠标加速，立即生效并通过回读。" : "已设置鼠标加速参数，立即生效并通过回读。");
        }
        catch (Exception ex)
        {
            try
            {
                // Rollback uses the same persist flag, and rollbackRegistry runs only after the
                // native rollback succeeds.
                api.Write(current, persist);
                rollbackRegistry?.Invoke();
                return OperationResult.Fail("鼠标参数写入未确认，已回滚原参数：" + ex.Message);
            }
            catch (Exception rollback)
            {
                return new OperationResult
                {
                    IsPartial = true, OutcomeUnknown = true,
                    Message = "鼠标参数写入未确认，回滚也未完成，备份保留：" + ex.Message + "；" + rollback.Message
                };
            }
        }
    }

    internal sealed class NativeApi : IMouseSettingsApi
    {
        private const uint SpiGetMouse = 0x0003;
        private const uint SpiSetMouse = 0x0004;
        private const uint SpifUpdateIniFile = 0x01;
        private const uint SpifSendChange = 0x02;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfoW(uint action, uint param, [In, Out] int[] values, uint winIni);

        public MouseParameters Read()
        {
            // SPI_GETMOUSE fills three ints: the two thresholds, then acceleration, in the order
            // the constructor takes them.
            var values = new int[3];
            if (!SystemParametersInfoW(SpiGetMouse, 0, values, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new MouseParameters(values[0], values[1], values[2]);
        }

        public void Write(MouseParameters parameters, bool persist)
        {
            var values = new[] { parameters.Threshold1, parameters.Threshold2, parameters.Acceleration };
            // With persist the change is also written to the user profile; without it only the
            // current session changes.
            if (!SystemParametersInfoW(SpiSetMouse, 0, values, persist ? SpifUpdateIniFile | SpifSendChange : SpifSendChange))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
