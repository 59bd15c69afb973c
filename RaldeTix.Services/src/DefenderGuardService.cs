using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Principal;
using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

/// <summary>
/// 扩展库批次中安全类条目的 Defender 引导：预检防护状态，为本程序目录添加会话排除项（添加前先持久化恢复记录，
/// 只记录本次新增的路径），批次结束或后端退出时按记录移除。Defender 偏好经 PowerShell 的 *-MpPreference 读写。
/// </summary>
public static class DefenderGuard
{
    internal sealed record Session(List<string> Added, bool InitialRealTimeOn, string Sid);

    private static readonly SemaphoreSlim Gate = new(1, 1);
    internal static string RecordPath => Path.Combine(AppDataPaths.Root, "defender-session.json");
    public static bool HasPendingSession => File.Exists(RecordPath);

    /// <summary>本程序目录（后端位于其 Backends 子目录）与数据目录。</summary>
    internal static List<string> ExclusionPaths()
    {
        var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var app = dir.Name.Equals("Backends", StringComparison.OrdinalIgnoreCase) && dir.Parent is not null ? dir.Parent.FullName : dir.FullName;
        return [app, Path.GetFullPath(AppDataPaths.Root)];
    }

    /// <summary>条目写入 Windows Defender 策略键即视为安全类条目（按目录白名单判断，不信任前端的 Ops）。</summary>
    internal static bool IsSecurityItem(TweakDb.BxItem item)
        => item.Tweaks.Any(t => t.Path.Contains(@"\Windows Defender", StringComparison.OrdinalIgnoreCase));

    internal static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    private static async Task<string> RunAsync(string script)
    {
        var r = await SystemProcess.PowerShellAsync("$ErrorActionPreference='Stop'; " + script);
        if (r.Code != 0) throw new IOException("Defender 设置操作失败：" + r.StandardError.Trim());
        return r.StandardOutput.Trim();
    }

    private static bool DefenderPresent()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinDefend");
        return key?.GetValue("Start") is int start && start != 4;
    }

    public static async Task<(bool RealTimeOn, bool TamperOn)> RefreshProtectionStateAsync()
    {
        if (!DefenderPresent()) return (false, false);
        var text = await RunAsync("$s=Get-MpComputerStatus; \"$([int]$s.RealTimeProtectionEnabled)|$([int]$s.IsTamperProtected)\"");
        var parts = text.Split('|');
        return (parts[0] == "1", parts.Length > 1 && parts[1] == "1");
    }

    private static async Task<List<string>> ThirdPartyAntivirusAsync()
    {
        var text = await RunAsync("Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | ForEach-Object { $_.displayName }");
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(n => !n.Contains("Defender", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
    }

    /// <summary>批次不含安全类条目时返回 null。</summary>
    public static async Task<DefenderPreflightReport?> PreflightAsync(IReadOnlyList<DefenderBatchItem> batchItems)
    {
        var security = batchItems.Where(i => i is not null && TweakDb.BxCatalog.Database.Values.SelectMany(v => v)
            .Any(item => item.Name == i.Name && IsSecurityItem(item))).ToList();
        if (security.Count == 0) return null;
        bool present = DefenderPresent();
        var (rt, tamper) = present ? await RefreshProtectionStateAsync() : (false, false);
        List<string> thirdParty;
        try { thirdParty = await ThirdPartyAntivirusAsync(); }
        catch (IOException) { thirdParty = []; }
        return new DefenderPreflightReport
        {
            DefenderPresent = present, InitialRealTimeProtectionOn = rt, TamperProtectionOn = tamper,
            DefenderOffTweakInBatch = security.Any(i => i.TurnOn == true), DefenderRestoreTweakInBatch = security.Any(i => i.TurnOn == false),
            SecurityItemNames = security.Select(i => i.Name).Distinct().ToList(), ThirdPartyAvNames = thirdParty, ExclusionPaths = ExclusionPaths(),
        };
    }

    private static async Task<List<string>> CurrentExclusionsAsync()
        => (await RunAsync("(Get-MpPreference).ExclusionPath")).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>只添加尚不存在的排除项；添加前先写恢复记录，添加后复核。</summary>
    public static async Task AddSessionExclusionsAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (!DefenderPresent()) return;
            var existing = await CurrentExclusionsAsync();
            var session = ReadSession() ?? new Session([], (await RefreshProtectionStateAsync()).RealTimeOn, WindowsIdentity.GetCurrent().User?.Value ?? "");
            var toAdd = ExclusionPaths().Where(p => !existing.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
            if (toAdd.Count == 0) return;
            WriteSession(session with { Added = session.Added.Union(toAdd, StringComparer.OrdinalIgnoreCase).ToList() });
            await RunAsync("Add-MpPreference -ExclusionPath " + string.Join(",", toAdd.Select(Quote)));
            var after = await CurrentExclusionsAsync();
            if (toAdd.Any(p => !after.Contains(p, StringComparer.OrdinalIgnoreCase))) throw new IOException("Defender 排除项添加后复核未通过。");
        }
        finally { Gate.Release(); }
    }

    private static Session? ReadSession()
        => File.Exists(RecordPath) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(RecordPath)) ?? throw new InvalidDataException("Defender 恢复记录为空。") : null;

    private static void WriteSession(Session session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        File.WriteAllText(RecordPath + ".tmp", JsonSerializer.Serialize(session));
        File.Move(RecordPath + ".tmp", RecordPath, overwrite: true);
    }

    /// <summary>按记录移除本会话添加的排除项并复核；成功后删除记录。</summary>
    private static async Task<Session?> RemoveSessionExclusionsAsync()
    {
        var session = ReadSession();
        if (session is null) return null;
        if (session.Added.Count > 0 && DefenderPresent())
        {
            await RunAsync("Remove-MpPreference -ExclusionPath " + string.Join(",", session.Added.Select(Quote)));
            var after = await CurrentExclusionsAsync();
            if (session.Added.Any(p => after.Contains(p, StringComparer.OrdinalIgnoreCase))) throw new IOException("Defender 排除项移除后复核未通过，记录保留。");
        }
        File.Delete(RecordPath);
        return session;
    }

    public static async Task<DefenderPostApplyResult> PostApplyAsync(bool batchNotStarted = false)
    {
        await Gate.WaitAsync();
        try
        {
            Session? session;
            try { session = await RemoveSessionExclusionsAsync(); }
            catch (Exception ex) { return new DefenderPostApplyResult { CleanupSucceeded = false, Message = "Defender 临时排除项清理未完成：" + ex.Message }; }
            var (rt, _) = await RefreshProtectionStateAsync();
            bool leftOff = DefenderPresent() && !rt && (session?.InitialRealTimeOn ?? true);
            return new DefenderPostApplyResult
            {
                DefenderLeftOff = leftOff, Remind = leftOff, RequiresReboot = false,
                Message = (batchNotStarted ? "批次未开始写入；" : "") + (leftOff ? "实时防护仍处于关闭状态，请重新开启安全防护。" : "临时排除项已清理。"),
            };
        }
        finally { Gate.Release(); }
    }

    public static async Task<OperationResult> RestoreSessionAsync(bool awaitingFirstBatchWrite)
    {
        await Gate.WaitAsync();
        try
        {
            var session = await RemoveSessionExclusionsAsync();
            return session is null ? OperationResult.Skip("没有 Defender 会话恢复记录。")
                : OperationResult.Ok((awaitingFirstBatchWrite ? "批次未开始写入，" : "") + $"已移除本程序添加的 {session.Added.Count} 个 Defender 临时排除项。");
        }
        catch (Exception ex) { return OperationResult.Fail("Defender 会话恢复未完成，记录保留：" + ex.Message); }
        finally { Gate.Release(); }
    }
}
