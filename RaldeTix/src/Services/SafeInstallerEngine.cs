using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// 安全模式下临时启用 Windows Installer：先记录原状态，再写 SafeBoot MSIServer 登记并启动服务；
/// Restore 按记录停止本次启动的服务、恢复登记并归档记录。
/// </summary>
internal sealed class SafeInstallerEngine(SafeInstallerWindowsPlatform platform, SafeInstallerFileStore store)
{
    /// <summary>
    /// Zeroing the PID and start ticks lets a restart of the service between Preview and Enable
    /// keep the fingerprint. Any other change to the state alters it.
    /// </summary>
    private static string Fingerprint(SafeInstallerState state) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state with { ServicePid = 0, ServiceStartTicks = 0 })));

    internal SafeInstallerPreparation Preview()
    {
        var state = platform.Read();
        var fingerprint = Fingerprint(state);
        if (state.Mode == 0) return new(false, false, fingerprint, "当前为正常模式，无需临时启用 Windows Installer。");
        var entry = state.Entry;
        if (entry.Exists && entry.HasDefault && entry.Default.Equals("Service", StringComparison.OrdinalIgnoreCase))
            return new(false, false, fingerprint, "安全模式下 Windows Installer 已登记可用。");
        string? blocker = !state.Elevated ? "需要管理员权限才能临时启用 Windows Installer。"
            : store.Read() is not null ? "上次临时 Installer 设置仍待恢复，请先恢复。"
            : !state.ServiceExists ? "未找到 Windows Installer 服务。"
            : state.Disabled ? "Windows Installer 服务已禁用，不会自动修改启动配置。"
            : entry.Exists && (entry.HasDefault || entry.Subkeys != 0 || entry.OtherHash.Length > 0 || entry.Owner.Length > 0) ? "安全模式 MSIServer 登记已有其他内容，不覆盖。"
            : null;
        return new(true, blocker is null, fingerprint, blocker ??
            "将临时写入安全模式 MSIServer 登记并启动 Windows Installer 服务；操作结束后按记录停止服务并删除该登记。");
    }

    internal void Enable(string fingerprint, bool start, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var preview = Preview();
        if (!preview.Required || !preview.CanEnable) throw new IOException("无法临时启用 Windows Installer：" + preview.Detail);
        // Enable runs Preview again, so the checks apply to the current state and the caller's
        // fingerprint must still match it.
        if (preview.Fingerprint != fingerprint) throw new IOException("Windows Installer 状态已变化，请重新预览。");
        var state = platform.Read();
        using var owner = Process.GetCurrentProcess();
        // ServiceState 4 means running. Before records the leaf as it was, and Restore puts it
        // back from that.
        var journal = new SafeInstallerJournal(Guid.NewGuid().ToString("D"), state.Mode, state.Entry, state.ServiceState == 4,
            owner.Id, owner.StartTime.ToUniversalTime().Ticks, WriteIntent: true, StartIntent: start);
        // The journal is written before the registry, so an interrupted enable is still restored.
        store.Save(journal, true);
        // The journal Id is written as the owner marker, which is how Restore recognizes its own
        // entry.
        platform.WriteEntry(state.Mode, journal.Id);
        if (!start) return;
        platform.StartService();
        var started = platform.Read();
        if (started.ServiceState != 4) throw new IOException("Windows Installer 服务未进入运行状态。");
        // The update records which service process was started. Restore stops only that same
        // process.
        store.Save(journal with { ServicePid = started.ServicePid, ServiceStartTicks = started.ServiceStartTicks }, false);
    }

    internal OperationResult Restore()
    {
        var journal = store.Read();
        if (journal is null) return OperationResult.Ok("没有待恢复的临时 Installer 设置。");
        // While an install is in progress, the journal stays in place so a later Restore can
        // retry.
        if (platform.InstallerBusy()) return new OperationResult { Message = "Windows Installer 事务仍忙，临时设置暂不恢复，记录保留。", OutcomeUnknown = true };
        var state = platform.Read();
        // Only the service process this run started is stopped; one that was running before, or
        // was restarted by something else since, is left alone.
        if (journal.StartIntent && !journal.WasRunning && state.ServiceState != 1 && state.ServicePid == journal.ServicePid && state.ServiceStartTicks == journal.ServiceStartTicks)
            platform.StopService();
        if (journal.WriteIntent)
        {
            var current = platform.ReadEntry(journal.Mode);
            // A leaf with no owner marker is still restored. Only a marker from another journal
            // blocks the restore.
            if (current.Exists && current.Owner.Length > 0 && current.Owner != journal.Id)
                return new OperationResult { Message = "安全模式 MSIServer 登记已被其他操作改写，未恢复，记录保留。", OutcomeUnknown = true };
            platform.RestoreEntry(journal.Mode, journal.Before);
            if (platform.ReadEntry(journal.Mode) != journal.Before)
                return new OperationResult { Message = "安全模式 MSIServer 登记恢复后复核不一致，记录保留。", OutcomeUnknown = true };
        }
        // The journal moves to history only after every check has passed. Any earlier return
        // leaves it active.
        store.Complete(journal);
        return OperationResult.Ok("已恢复临时启用前的 Windows Installer 安全模式设置。");
    }
}
