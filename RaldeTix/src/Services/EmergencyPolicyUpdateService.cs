/*
 * Polls remote emergency policy documents for installed copies and hands each downloaded payload
 * to EmergencyPolicies.Store for acceptance, publishing a status string and a Changed event to
 * listeners. Start runs a background loop that checks once, then waits fifteen one-minute steps,
 * raising Changed after each step, until Stop cancels the shared Lifetime token. RequestCheck runs
 * one extra check in the background. Every check goes through CheckAsync, whose single-slot gate
 * makes an overlapping check return at once rather than queue. Downloads share one client, follow
 * redirects by hand against a host allowlist, and cap bodies at 64 KiB.
 */
using System.Net;
using System.Net.Http.Headers;

namespace RaldeTix.Services;

internal static class EmergencyPolicyUpdateService
{
    private const string SourceRoot =
        "https://raw.githubusercontent.com/TalvoZa/RaldeTix/main/emergency/";

    /// <summary>
    /// Automatic redirects are off and the client timeout is infinite, so each request is bounded
    /// only by FetchAsync's 20-second deadline and the cancellation tokens.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// CheckAsync waits on this with a zero timeout, so a check that finds the slot taken is
    /// skipped, not delayed.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Cancelled by Stop and never recreated, so after Stop the loop ends and any later CheckAsync
    /// throws OperationCanceledException at the gate wait.
    /// </summary>
    private static readonly CancellationTokenSource Lifetime = new();
    /// <summary>
    /// Stays 0 until the first Start with installed true, which sets it to 1 for good.
    /// </summary>
    private static int _started;
    private static string _status = "尚未检查紧急策略。";

    public static event Action? Changed;
    public static string Status => _status + " " + EmergencyPolicies.Status;

    public static void Start(bool installed)
    {
        // Exchange returns the previous value, so only the first installed call sees 0 and starts
        // the loop; a call with installed false leaves the flag unchanged.
        if (!installed || Interlocked.Exchange(ref _started, 1) != 0) return;
        // Not awaited; LoopAsync catches its own exceptions.
        _ = LoopAsync();
    }

    public static void Stop()
    {
        Lifetime.Cancel();
    }

    public static void RequestCheck(bool installed)
    {
        _ = RequestCheckAsync(installed);
    }

    private static async Task RequestCheckAsync(bool installed)
    {
        try
        {
            await CheckAsync(installed).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            // Cancellation after Stop is silent; any other failure becomes the status text.
            SetStatus("紧急策略检查未完成：" + e.Message);
        }
    }

    private static async Task LoopAsync()
    {
        try
        {
            while (!Lifetime.IsCancellationRequested)
            {
                await CheckAsync(true, Lifetime.Token).ConfigureAwait(false);
                // Fifteen one-minute delays give a 15-minute interval between checks while still
                // raising Changed once a minute.
                for (var minute = 0; minute < 15; minute++)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1),
                        Lifetime.Token).ConfigureAwait(false);
                    NotifyChanged();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // A non-cancellation failure ends the loop permanently, because _started stays 1 and
            // Start will not launch it again.
            Log.Warn("紧急策略轮询停止：" + e.Message);
        }
    }

    public static async Task CheckAsync(bool installed,
        CancellationToken token = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            token, Lifetime.Token);
        // With a zero timeout this returns false immediately if another check holds the gate, and
        // it throws if either linked token is already cancelled.
        if (!await Gate.WaitAsync(0, linked.Token).ConfigureAwait(false)) return;
        try
        {
            if (!installed)
            {
                SetStatus("当前为开发或解压运行实例，未接收远端紧急策略。");
                return;
            }
            var settings = AppSettingsStore.Read();
            if (!settings.EmergencyPolicyEnabled)
            {
                SetStatus("紧急策略接收已关闭。");
                return;
            }
            SetStatus("正在检查紧急策略…");
            // For example, the Internal channel fetches public.json, then internal.json; any other
            // channel fetches only public.json.
            var channels = settings.UpdateChannel == UpdateChannel.Internal
                ? new[] { "public", "internal" }
                : new[] { "public" };
            var results = new List<string>();
            foreach (var channel in channels)
            {
                try
                {
                    var bytes = await FetchAsync(SourceRoot + channel + ".json",
                        linked.Token).ConfigureAwait(false);
                    // Settings are reread after the download; if reception was disabled or the
                    // channel changed meanwhile, the check returns without accepting the payload,
                    // and the status stays at "checking".
                    var current = AppSettingsStore.Read();
                    if (!current.EmergencyPolicyEnabled ||
                        current.UpdateChannel != settings.UpdateChannel)
                    {
                        return;
                    }
                    var policy = EmergencyPolicies.Store.Accept(
                        bytes, channel, DateTimeOffset.UtcNow);
                    results.Add($"{channel} #{policy.Sequence} 已校验");
                    Log.Info(
                        $"紧急策略：{channel} #{policy.Sequence} {policy.Id} 已接收。");
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested)
                {
                    // Only cancellation of the linked token escapes. A 20-second timeout inside
                    // FetchAsync cancels only its own deadline token, so it falls to the next
                    // catch and the next channel is still tried.
                    throw;
                }
                catch (Exception e)
                {
                    results.Add(channel + " 未更新（" + e.Message + "）");
                    Log.Warn("紧急策略：" + channel + " 检查未完成，继续使用有效缓存或内置算法：" + e.Message);
                }
            }
            // The status lists one result per channel attempted, stamped with local time.
            SetStatus("检查时间 " + DateTime.Now.ToString("HH:mm:ss") + "：" +
                string.Join("；", results));
        }
        finally
        {
            Gate.Release();
        }
    }

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = 64 * 1024
        };
    }

    internal static async Task<byte[]> FetchBoundedAsync(HttpClient client,
        Uri source, CancellationToken token)
    {
        // redirect runs from 0 to 3, allowing the first request plus three redirects; a fourth
        // redirect response ends the loop and throws.
        for (var redirect = 0; redirect <= 3; redirect++)
        {
            // Checked on every hop, so a redirect cannot lead outside the allowed hosts.
            if (!Allowed(source))
                throw new InvalidDataException("紧急策略地址不受支持。");
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            request.Headers.UserAgent.ParseAdd("RaldeTix-EmergencyPolicy/1.0");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found or
                HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or
                HttpStatusCode.PermanentRedirect)
            {
                var location = response.Headers.Location ??
                    throw new InvalidDataException("策略重定向缺少地址。");
                // A relative Location is resolved against the current address.
                source = new Uri(source, location);
                continue;
            }
            response.EnsureSuccessStatusCode();
            // A declared length rejects an oversized body early; the read loop still enforces the
            // limit when the length is absent or understated.
            if (response.Content.Headers.ContentLength is > 64 * 1024)
                throw new InvalidDataException("策略响应过大。");
            await using var stream = await response.Content.ReadAsStreamAsync(token)
                .ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0) return memory.ToArray();
                // With 63,488 bytes buffered, a 4,096-byte read gives 67,584, which exceeds 65,536
                // and throws; a body of exactly 65,536 bytes is accepted.
                if (memory.Length + read > 64 * 1024)
                    throw new InvalidDataException("策略响应超过大小限制。");
                memory.Write(buffer, 0, read);
            }
        }
        throw new InvalidDataException("策略重定向次数过多。");
    }

    private static bool Allowed(Uri uri)
    {
        // Requires HTTPS on its default port, no user info, no fragment, and one of four fixed
        // host names.
        return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
            uri.Host is "raw.githubusercontent.com" or "github.com" or
                "objects.githubusercontent.com" or "release-assets.githubusercontent.com";
    }

    private static async Task<byte[]> FetchAsync(string url, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        return await FetchBoundedAsync(Client, new Uri(url), deadline.Token)
            .ConfigureAwait(false);
    }

    private static void SetStatus(string message)
    {
        _status = message;
        NotifyChanged();
    }

    private static void NotifyChanged()
    {
        // A throwing subscriber is logged so it cannot abort a check or the polling loop.
        try { Changed?.Invoke(); }
        catch (Exception e) { Log.Warn("紧急策略界面刷新失败：" + e.Message); }
    }
}
