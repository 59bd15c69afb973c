using System.Diagnostics;
using System.IO;
using RaldeTix.Services.Backends;

namespace RaldeTix.Services;

/// <summary>
/// 游戏目标的唯一来源。依赖目标的操作在 BeginOperation 的租约内执行，切换目标要等租约全部结束；
/// 有功能登记了原值恢复失败时拒绝切换，避免恢复落到新目标上。
/// </summary>
public sealed class GameTargetService
{
    public static GameTargetService Default { get; } = new();

    private const string DeltaName = "三角洲行动";
    private readonly object _gate = new();
    private readonly Dictionary<string, bool> _restoreFailures = new(StringComparer.Ordinal);
    private int _operations;
    private GameTarget _current;

    private GameTargetService()
    {
        _current = Delta(1);
        try
        {
            var settings = AppSettingsStore.Read();
            if (settings.CustomGameModeEnabled && ValidCustom(settings.CustomGameExecutablePath, out var path))
                _current = Custom(path, 1);
        }
        catch (Exception ex) { Log.Warn("游戏目标：设置读取失败，使用三角洲：" + ex.Message); }
    }

    public event Action<GameTarget>? Changed;

    public GameTarget Current { get { lock (_gate) return _current; } }
    public bool IsCustom => Current.IsCustom;

    public static string CanonicalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new IOException("不是本地完整程序路径。");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>依赖当前目标的操作租约；租约存在期间目标不会切换。</summary>
    public IDisposable BeginOperation()
    {
        lock (_gate) _operations++;
        return new Lease(this);
    }

    public void SetRestoreFailure(string feature, bool failed)
    {
        lock (_gate)
        {
            if (failed) _restoreFailures[feature] = true;
            else _restoreFailures.Remove(feature);
        }
    }

    public async Task<OperationResult> ChangeAsync(bool custom, string? executablePath)
    {
        string path = "";
        if (custom && !ValidCustom(executablePath, out path))
            return OperationResult.Fail("自定义游戏程序路径无效或文件不存在。");
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        GameTarget next;
        while (true)
        {
            lock (_gate)
            {
                if (_restoreFailures.Count > 0)
                    return OperationResult.Fail("以下功能的原值恢复未完成，暂不切换游戏目标：" + string.Join("、", _restoreFailures.Keys));
                if (_operations == 0)
                {
                    if (_current.IsCustom == custom && string.Equals(_current.ExecutablePath, path, StringComparison.OrdinalIgnoreCase))
                        return OperationResult.Ok("游戏目标未变化。");
                    next = custom ? Custom(path, _current.Generation + 1) : Delta(_current.Generation + 1);
                    _current = next;
                    break;
                }
            }
            if (DateTime.UtcNow > deadline) return OperationResult.Fail("仍有操作在使用当前游戏目标，请稍后再切换。");
            await Task.Delay(50).ConfigureAwait(false);
        }
        Changed?.Invoke(next);
        return OperationResult.Ok("游戏目标已切换为" + next.DisplayName + "。");
    }

    /// <summary>
    /// 当前目标的进程。自定义目标按完整映像路径匹配；三角洲按主程序名在已识别安装目录下匹配，
    /// includeDeltaBackup 时不限安装目录。includeChildren 同时返回这些进程的直接子进程。
    /// </summary>
    public Process[] GetProcesses(bool includeChildren = false, bool includeDeltaBackup = false)
    {
        var target = Current;
        string[] roots = target.IsCustom || includeDeltaBackup ? [] : DeltaForceLocator.FindAllRoots().ToArray();
        var matched = new List<Process>();
        foreach (var process in Process.GetProcessesByName(target.ProcessName))
        {
            var path = ImagePath(process.Id);
            bool match = path is not null && (target.IsCustom
                ? path.Equals(target.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                : includeDeltaBackup || roots.Any(r => path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
            if (match) matched.Add(process); else process.Dispose();
        }
        if (includeChildren && matched.Count > 0)
        {
            var parents = matched.Select(p => p.Id).ToHashSet();
            IReadOnlyList<BackendProcessTree.Entry> snapshot;
            try { snapshot = BackendNativeProcessSnapshot.Read(); } catch (System.ComponentModel.Win32Exception) { snapshot = []; }
            foreach (var entry in snapshot)
            {
                if (!parents.Contains(entry.ParentPid) || parents.Contains(entry.Pid)) continue;
                try { matched.Add(Process.GetProcessById(entry.Pid)); } catch (ArgumentException) { }
            }
        }
        return [.. matched];
    }

    public bool IsRunning()
    {
        var processes = GetProcesses();
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    public GameProcessIdentity? Identify(Process process)
    {
        try
        {
            var generation = Current.Generation;
            var path = ImagePath(process.Id);
            if (path is null || process.HasExited) return null;
            return new GameProcessIdentity(process.Id, process.StartTime.ToUniversalTime(), path, generation);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>进程仍是同一 PID、同一启动时间与映像路径，且身份属于当前目标代次。</summary>
    public bool Matches(Process process, GameProcessIdentity identity)
    {
        var now = Identify(process);
        return now is not null && identity.Generation == Current.Generation && now.Id == identity.Id
               && now.StartTimeUtc == identity.StartTimeUtc
               && now.ExecutablePath.Equals(identity.ExecutablePath, StringComparison.OrdinalIgnoreCase);
    }

    private static GameTarget Delta(long generation) =>
        new(false, "", DeltaName, DeltaForceLocator.ProcessName, generation);

    private static GameTarget Custom(string path, long generation) =>
        new(true, path, Path.GetFileNameWithoutExtension(path), Path.GetFileNameWithoutExtension(path), generation);

    private static bool ValidCustom(string? value, out string path)
    {
        path = "";
        try
        {
            path = CanonicalPath((value ?? "").Trim().Trim('"'));
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path);
        }
        catch (IOException) { return false; }
        catch (ArgumentException) { return false; }
    }

    private sealed class Lease(GameTargetService owner) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                lock (owner._gate) owner._operations--;
        }
    }

    private static string? ImagePath(int pid) => RaldeTix.Execution.Procman.ProcmanIdentity.TryIdentify(pid)?.ExecutablePath;
}
