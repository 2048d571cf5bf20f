using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DeviceBattery;

/// <summary>
/// Client for the local Chroma REST service. One instance holds at most one session URI.
/// </summary>
internal sealed class ChromaSdkLink : IDisposable
    {
        public const int Port = 54235;
        public const string DefaultBase = "http://127.0.0.1:54235/razer/chromasdk";
        readonly string baseUrl;
        readonly HttpClient http;

        public string? Uri { get; private set; }
        public long SessionId { get; private set; }

        public ChromaSdkLink(string baseUrl = DefaultBase, int timeoutMs = 800)
        {
            this.baseUrl = baseUrl;
            // Bypasses any system proxy for the loopback call. The same limit applies to
            // connecting and to the whole request.
            http = new HttpClient(new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            })
            { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        }

        // 返回 (HTTP 状态码, 解析出的 JSON 或 null);不通就是 (0, null)
        (int http, JsonElement? json) Call(HttpMethod m, string url, string? body = null)
        {
            try
            {
                using var req = new HttpRequestMessage(m, url);
                if (body != null)
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var res = http.Send(req);
                using var s = res.Content.ReadAsStream();
                using var r = new StreamReader(s);
                string text = r.ReadToEnd();
                JsonElement? root = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(text))
                        root = JsonDocument.Parse(text).RootElement.Clone();
                }
                catch { }
                return ((int)res.StatusCode, root);
            }
            catch
            {
                return (0, null);   // 连不上:Razer Synapse 没跑 / chroma 被禁用
            }
        }

        /// <summary>
        /// Returns -1 when there is no integer "result". Callers also use -1 to mean "no
        /// connection".
        /// </summary>
        static int ResultOf(JsonElement? j)
            => j is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty("result", out var r) && r.TryGetInt32(out var v) ? v : -1;

        // uri 替换
        public static string? Local(string? uri) => uri?.Replace("://localhost:", "://127.0.0.1:", StringComparison.OrdinalIgnoreCase);

        public static string AppJson(string title, string description)
            => JsonSerializer.Serialize(new
            {
                title,
                description,
                author = new { name = "Peldera", contact = "https://peldera.show" },
                device_supported = new[] { "keyboard" },
                category = "application",
            });

        public int Register(string title = "Peldera", string description = "Peldera keyboard lighting")
        {
            // Cleared first so a failed registration leaves no stale session URI.
            Uri = null;
            var (code, body) = Call(HttpMethod.Post, baseUrl, AppJson(title, description));
            if (code == 200 && body is { ValueKind: JsonValueKind.Object } e)
            {
                if (e.TryGetProperty("uri", out var u) && u.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(u.GetString()))
                {
                    Uri = Local(u.GetString()!)!.TrimEnd('/');
                    SessionId = e.TryGetProperty("sessionid", out var sid) && sid.TryGetInt64(out var s) ? s : 0;
                    return 0;
                }
                int r = ResultOf(body);
                // A 200 response without a uri whose result is 0 still counts as failure (-1).
                return r != 0 ? r : -1;
            }
            return code == 0 ? -1 : ResultOf(body);
        }

        public int Heartbeat()
        {
            if (Uri == null) return -1;
            var (code, body) = Call(HttpMethod.Put, Uri + "/heartbeat");
            if (code != 200) return -1;
            // A non-200 response gives -1. A 200 response gives 0 if it has "tick" or has no
            // result; otherwise the nonzero result passes through.
            return body is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty("tick", out _) ? 0 : (ResultOf(body) is var r && r == -1 ? 0 : r);
        }

        // 6 行 × 22 列的网格 JSON。
        public int Keyboard(string effectJson)
        {
            if (Uri == null) return -1;
            var (code, body) = Call(HttpMethod.Put, Uri + "/keyboard", effectJson);
            if (code == 0) return -1;
            int r = ResultOf(body);
            // This always comes to the body's result code, or -1 when there is none, whatever the
            // status.
            return r != -1 || code != 200 ? r : -1;
        }

        // 释放会话,Synapse 重新接管。
        public int Release()
        {
            string? u = Uri;
            // Uri is cleared before the DELETE, so the session is unusable afterwards even if the
            // DELETE fails.
            Uri = null;
            if (u == null) return 0;
            var (code, body) = Call(HttpMethod.Delete, u);
            return code == 0 ? -1 : (ResultOf(body) is var r && r == -1 ? 0 : r);
        }

        public void Dispose()
        {
            try { http.Dispose(); } catch { }
        }
    }
