/*
 * Records operations that an agent submits over MCP, uses the request id and an argument
 * fingerprint to turn retries into the existing entry, and runs the entries one at a time in the
 * background. Submit validates the call, adds a queued entry and starts RunAsync. RunAsync waits
 * on a single-slot semaphore, asks the confirm delegate before mutating actions, calls execute,
 * and maps the backend result to a terminal state. All entry state sits in one dictionary guarded
 * by _sync. Cancel and Close only stop entries that are queued or awaiting confirmation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Backends;

namespace RaldeTix.AgentBridge;

public sealed record AgentOperation(Guid Id, string RequestId, string Action, string State, string Message, DateTimeOffset CreatedUtc, BackendResult? Result);
public sealed class AgentOperations
{
    private readonly Func<AgentAction, JsonElement, CancellationToken, Task<bool>> confirm;
    private readonly Func<AgentAction, JsonElement, IProgress<string>, Task<BackendResult>> execute;
    public event Action? Changed;
    public string LastMessage { get; private set; }
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Work> _work = new();
    private readonly SemaphoreSlim _serial = new(1,1);
    private bool _accepting = true;
    public AgentOperations(Func<AgentAction, JsonElement, CancellationToken, Task<bool>> confirm, Func<AgentAction, JsonElement, IProgress<string>, Task<BackendResult>> execute) { this.confirm = confirm; this.execute = execute; LastMessage = "尚无 Agent 操作。"; }
    public AgentOperation Submit(string action, JsonElement arguments, string requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128) throw new ArgumentException("需要 1–128 字符的 requestId；重试必须沿用同一编号。");
        var normalized = AgentCatalog.Validate(action, arguments); var spec = AgentCatalog.Require(action);
        // The fingerprint is the uppercase hex SHA-256 of the action, a newline and the normalized
        // JSON, so a retry matches only if both the action and its normalized arguments are
        // identical.
        var fp = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(action + "\n" + normalized.GetRawText())));
        Work work;
        lock (_sync)
        {
            if (!_accepting) throw new InvalidOperationException("MCP 接入已关闭。");
            // A repeated requestId returns the stored entry instead of starting a second run, so a
            // retry never executes twice; reusing the id with a different fingerprint is rejected.
            var existing = _work.Values.FirstOrDefault(w => w.Value.RequestId == requestId); if (existing is not null) { if (existing.Fingerprint != fp) throw new ArgumentException("requestId 已用于不同的操作或参数。"); return existing.Value; }
            // Entries are never removed, so this cap counts finished operations too and holds for
            // the whole life of this instance.
            if (_work.Count >= 256) throw new InvalidOperationException("本次接入已达 256 个操作；请等待完成后关闭并重新开启接入。");
            // At most 16 entries may be non-terminal at once, counting both queued and running
            // entries.
            if (_work.Values.Count(w => !Terminal(w.Value.State)) >= 16) throw new InvalidOperationException("排队操作已满，请等待现有操作完成。");
            work = new Work(new AgentOperation(Guid.NewGuid(), requestId, action, "queued", "等待处理。", DateTimeOffset.UtcNow, null), normalized, fp); _work.Add(work.Value.Id, work);
        }
        // The task is discarded because RunAsync catches its own exceptions. Get returns a fresh
        // snapshot that may already show a later state.
        _ = RunAsync(work, spec);
        return Get(work.Value.Id);
    }
    public AgentOperation Get(Guid id) { lock (_sync) return _work.TryGetValue(id, out var w)? w.Value : throw new ArgumentException("未找到本次接入的操作。若主程序已重启，请先核对实际状态，不要自动重提写入。"); }

    public bool HasActive { get { lock (_sync) return _work.Values.Any(w => !Terminal(w.Value.State)); } }

    public AgentOperation Cancel(Guid id)
    {
        lock (_sync)
        {
            if (!_work.TryGetValue(id, out var work)) throw new ArgumentException("操作不存在。");
            // Cancelling the token ends a pending semaphore wait or confirmation. A running entry
            // is not changed; the caller gets a copy carrying an explanatory message.
            if (work.Value.State is "queued" or "awaiting_confirmation") { work.Cancel.Cancel(); work.Value = work.Value with { State="cancelled", Message="已取消，未开始执行。" }; }
            else if (work.Value.State == "running") return work.Value with { Message="操作已开始，不能通过 MCP 强行中断；请等待后端结果或在主程序核对。" };
            return work.Value;
        }
    }
    public void Close() { lock(_sync) { _accepting=false; foreach (var work in _work.Values.Where(w=>w.Value.State is "queued" or "awaiting_confirmation")) { work.Cancel.Cancel(); work.Value=work.Value with{State="cancelled",Message="接入关闭，未开始执行。"}; } } }

    private async Task RunAsync(Work work, AgentAction spec)
    {
        var acquired = false;
        try
        {
            // Cancellation while waiting throws before acquired is set, so finally does not
            // release a slot it never took.
            await _serial.WaitAsync(work.Cancel.Token); acquired=true;
            if (spec.Mutating)
            {
                Update(work, "awaiting_confirmation", "等待主程序确认，Agent 的参数不代表用户确认。");
                // The linked source lets either an explicit cancel or the three-minute limit end
                // the confirmation wait.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(work.Cancel.Token); timeout.CancelAfter(TimeSpan.FromMinutes(3));
                if (!await confirm(spec, work.Args, timeout.Token)) { Update(work,"cancelled","用户取消或确认超时，未开始执行。"); return; }
            }
            // Checking again under the lock means that a Cancel or Close arriving after
            // confirmation still prevents execution.
            lock(_sync) { work.Cancel.Token.ThrowIfCancellationRequested(); if(!_accepting) throw new OperationCanceledException(); work.Value=work.Value with{State="running",Message="正在执行。"}; }
            Notify();
            var result = await execute(spec, work.Args, new InlineProgress(message => Update(work,"running",message)));
            var failed = result.Data is { ValueKind: JsonValueKind.Object } data && data.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.False;
            // Precedence matters. Review flags win, then isPartial, then a success:false payload,
            // and only then Status. For example, Status "ok" with Data {"success":false} gives
            // "failed".
            var state = result.RequiresReview || result.PendingRestore || Has(result,"outcomeUnknown") ? "requires_review" : Has(result,"isPartial") ? "partial" : failed ? "failed" : result.Status=="ok"?"completed":result.Status=="partial"?"partial":result.Status=="cancelled"?"cancelled":"failed";
            lock(_sync) { work.Value=work.Value with{State=state,Message=result.Message,Result=result}; LastMessage=work.Value.Action+"："+result.Message; }
            Notify();
        }
        catch (OperationCanceledException)
        {
            // If a mutating action is interrupted after it started, it becomes requires_review,
            // because its effect is unknown.
            var unstarted=Get(work.Value.Id).State!="running";
            Update(work, unstarted?"cancelled":spec.Mutating?"requires_review":"cancelled", unstarted?"操作未开始，已取消。":"执行中断，请核对实际状态与未确认记录；未报告成功。");
        }
        catch (Exception ex) { Update(work, Get(work.Value.Id).State=="running"&&spec.Mutating?"requires_review":"failed", ex.Message+"；请在设置中核对未确认操作，勿自动重试修改。"); }
        finally { if (acquired) _serial.Release(); }
    }
    /// <summary>
    /// A cancelled entry is never moved to another state here, so late progress reports cannot
    /// revive it.
    /// </summary>
    private void Update(Work w, string state, string message) { lock(_sync){ if(w.Value.State=="cancelled" && state!="cancelled") return; w.Value=w.Value with{State=state,Message=message}; LastMessage=w.Value.Action+"："+message; } Notify(); }
    /// <summary>
    /// Subscriber exceptions are swallowed so that a failing handler cannot break the run or leave
    /// the lock state inconsistent.
    /// </summary>
    private void Notify() { try { Changed?.Invoke(); } catch { } }
    private static bool Terminal(string state)=>state is "completed" or "failed" or "cancelled" or "partial" or "requires_review";
    private static bool Has(BackendResult r,string key)=>r.Data is {ValueKind:JsonValueKind.Object} d&&d.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.True;
    /// <summary>
    /// Value is replaced as a whole record under _sync, never mutated field by field.
    /// </summary>
    private sealed class Work { public AgentOperation Value; public JsonElement Args; public string Fingerprint; public CancellationTokenSource Cancel; public Work(AgentOperation operation,JsonElement args,string fingerprint){Value=operation;Args=args;Fingerprint=fingerprint;Cancel=new();} }
    private sealed class InlineProgress(Action<string> callback):IProgress<string> { public void Report(string value)=>callback(value); }
}
