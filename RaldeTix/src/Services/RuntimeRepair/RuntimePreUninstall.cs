namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// 按核验清单逐项卸载全部 C++ 运行库登记：先由卸载器整理批次，再逐项执行并记录，
/// 任一步失败或结果未确认即停止；全部完成后重新扫描，确认批次中的登记已不在。
/// </summary>
internal static class RuntimePreUninstall
{
    internal static async Task<RuntimeRemovalResult> RunAsync(VcRedistScanReport scan,
        Func<IReadOnlyList<VcRedistEntry>, CancellationToken, Task<IReadOnlyList<VcRedistEntry>>> prepare,
        Func<VcRedistEntry, TimeSpan, IProgress<string>, CancellationToken, Task<RuntimeStepResult>> execute,
        Func<CancellationToken, Task<VcRedistScanReport>> rescan,
        Func<TimeSpan, TimeSpan> timeout,
        RuntimeRepairDiagnostics diagnostics, IProgress<string>? progress, CancellationToken token)
    {
        // The batch is whatever prepare returns from the preview. Later steps and the rescan use
        // only these entries.
        var batch = await prepare(RuntimeBulkUninstall.Preview(scan.All).Entries, token);
        diagnostics.Save("pre-uninstall-batch.json", batch);
        int completed = 0; bool started = false, reboot = false;
        foreach (var entry in batch)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report($"卸载 C++ 运行库 [{completed + 1}/{batch.Count}]：{entry.DisplayName}");
            started = true;
            // A null progress is replaced so execute always receives one. The 30-minute figure
            // passes through timeout before use.
            var result = await execute(entry, timeout(TimeSpan.FromMinutes(30)), progress ?? new Progress<string>(), token);
            diagnostics.Save($"pre-uninstall-{completed + 1}.json", new { entry, result });
            // A retained registration (skipped with a passed postcheck) counts as handled.
            if (!result.Success && !(result.Skipped && result.PostcheckPassed && !result.OutcomeUnknown))
                return new(completed, started, reboot || result.RequiresReboot, result);
            completed++;
            // Nothing more is uninstalled once an uninstaller asks for a restart.
            if (result.RequiresReboot) return new(completed, started, true, null);
        }
        // The rescan runs only when every entry was handled without a restart request.
        var after = await rescan(token);
        diagnostics.Save("pre-uninstall-after.json", after);
        // Only registrations from the batch, matched by KeyName ignoring case, count as left.
        // Others found by the rescan are ignored.
        var left = RuntimeBulkUninstall.Preview(after.All).Entries.Where(e => batch.Any(b => b.KeyName.Equals(e.KeyName, StringComparison.OrdinalIgnoreCase))).ToArray();
        return left.Length == 0 ? new(completed, started, reboot, null)
            : new(completed, started, reboot, new RuntimeStepResult(null, "卸载后复检仍有 C++ 登记：" + string.Join("；", left.Select(e => e.DisplayName)), PostcheckPassed: false));
    }
}
