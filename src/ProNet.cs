using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace DeviceBattery;

/// <summary>
/// Pro 里建连接的那一趟：3 次，最坏多花 1.3 秒 + 最后一次自己的时限。重试只建连接那一趟，
/// 读回应不碰（碰了就会变成重复提交）。
/// </summary>
internal static class ProNet
{
    // 重试与退避：最多 3 次，间隔 300ms、1s；总时长超过 10 秒不再重试。
    public const int MaxTries = 3;
    /// <summary>
    /// There is one delay per retry, so the array length must stay MaxTries - 1. Delays[i - 1] is
    /// read before the second and third tries.
    /// </summary>
    static readonly TimeSpan[] Delays = { TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1) };
    static readonly TimeSpan RetryWindow = TimeSpan.FromSeconds(10);

    /// <summary>建连接那一趟；返回 Code/Body：Code≥0 = 拿到回应，-1 = 没拿到回应。</summary>
    public static async Task<(int Code, string? Body, Exception? LastError)> Post(
        HttpClient http, string url, string payload, Action<string>? log,
        Func<TimeSpan, Task>? delay = null)
    {
        delay ??= d => Task.Delay(d);   // 测试里替换，不让单元测试真睡
        var sw = Stopwatch.StartNew();; Exception? last = null;
        for (var i = 0; i < MaxTries; i++)
        {
            if (i > 0) await delay(Delays[i - 1]);
            var t0 = sw.Elapsed; HttpResponseMessage r;
            // Returns once the headers arrive. The body is read below under its own time limit.
            try { r = await http.SendAsync(new(HttpMethod.Post, url) { Content = new StringContent(payload, Encoding.UTF8, "application/json") },
                HttpCompletionOption.ResponseHeadersRead); }
            catch (Exception ex)
            {
                last = ex;
                // 超时/取消不重试。
                static bool Client(Exception e) => e is TaskCanceledException or OperationCanceledException;
                // HttpClient timeouts surface as TaskCanceledException, so they end the loop as
                // well.
                var more = !Client(ex) && i + 1 < MaxTries && sw.Elapsed < RetryWindow;
                log?.Invoke($"第{i + 1}次没拿到回应({(sw.Elapsed - t0).TotalMilliseconds:0}ms,{Brief(ex)}){(more ? ",稍后自动重试" : "")}");
                if (!more) break; continue;
            }
            using (r)
            {
                // The body read is limited to the client timeout, or to 15 seconds when the client
                // has none.
                using var cts = new CancellationTokenSource(http.Timeout == Timeout.InfiniteTimeSpan
                    ? TimeSpan.FromSeconds(15) : http.Timeout);
                // Any status code counts as a response and is returned as is. Error codes are not
                // retried.
                try { return ((int)r.StatusCode, await r.Content.ReadAsStringAsync(cts.Token), null); }
                catch (Exception ex) { log?.Invoke($"第{i + 1}次读回应出错(HTTP {(int)r.StatusCode},{Brief(ex)}),不重试"); return (-1, null, ex); }
            }
        }
        return (-1, null, last);
    }

    // 连接池：空闲 20 秒回收，连接最长用 2 分钟。
    public static SocketsHttpHandler ShortPoolHandler() => new()
    {
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    };

    // 异常摘要：最多三层异常类型 + 截到 80 字的消息。
    static string Brief(Exception e)
    {
        var kinds = new List<string>();
        for (var c = e; c != null && kinds.Count < 3; c = c.InnerException)
            kinds.Add(c is SocketException se ? $"SocketException {se.SocketErrorCode}" : c.GetType().Name);
        // A 120-character message keeps 80 characters plus an ellipsis, e.g. "HttpRequestException
        // ← SocketException ConnectionRefused: …".
        var msg = e.Message.Length > 80 ? e.Message[..80] + "…" : e.Message;
        return string.Join(" ← ", kinds) + ": " + msg;
    }
}
