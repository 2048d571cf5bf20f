/*
 * Runs a minimal HTTP server on the loopback address for game-state POSTs. An accept thread starts
 * one thread per connection. Each connection reads keep-alive requests in a loop, answers each
 * with an empty 200 and passes POST bodies to Handle. Handle feeds the shared parser under a lock
 * and forwards the result to GameLink. The parser object also serves as the lock for the listener,
 * `lastAt` and `inGame`. Connected only reflects how recent the last packet was, so CheckTimeout
 * must be called periodically to clear the lights after the game goes quiet.
 */
using System.Net.Sockets;
using System.Text;

namespace DeviceBattery;

// Local loopback POST server receiving CS2 GSI JSON.
internal static class Cs2Server
{
    public const int Port = 27532;

    private static TcpListener? listener;
    private static readonly Cs2Parser parser = new();
    /// <summary>
    /// Starts far in the past so Connected is false until the first packet arrives.
    /// </summary>
    private static double lastAt = -100; // 上次收到数据的逻辑时间
    private static bool inGame;          // 最近的数据包里是对局还是主菜单

    public static bool Connected => Now.Seconds - lastAt < 6; // 6 秒没数据 = 断开
    public static bool InGame => Connected && inGame;

    public static void Start()
    {
        lock (parser)
        {
            // A second Start while listening does nothing.
            if (listener != null) return;
            try
            {
                var l = new TcpListener(System.Net.IPAddress.Loopback, Port);
                // If the port is taken, this throws before `listener` is assigned, so a later
                // Start can try again.
                l.Start();
                listener = l;
                var th = new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "game.cs2" };
                th.Start();
            }
            catch (Exception ex) { GameLink.Log($"CS2 接收端口 {Port} 打不开(被占用?) {ex.Message}"); }
        }
    }

    /// <summary>
    /// Stopping the listener makes AcceptTcpClient throw, which ends AcceptLoop through its
    /// `break`.
    /// </summary>
    public static void Stop() { lock (parser) { try { listener?.Stop(); } catch { } listener = null; } }

    private static void AcceptLoop(TcpListener l)
    {
        while (true)
        {
            TcpClient c;
            try { c = l.AcceptTcpClient(); } catch { break; }
            var th = new Thread(() => Serve(c)) { IsBackground = true }; th.Start();
        }
    }

    private static void Serve(TcpClient c)
    {
        using (c)
        try
        {
            // An idle keep-alive connection throws after 15 seconds. The exception is swallowed
            // below and the client is disposed.
            c.ReceiveTimeout = 15_000;
            var s = new BufferedStream(c.GetStream());
            while (ReadRequest(s, out var method, out var body, out var close))
            {
                // The reply is written before parsing, so the sender gets its answer even when the
                // body fails to parse.
                var resp = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: "
                    + (close ? "close" : "keep-alive") + "\r\n\r\n");
                s.Write(resp); s.Flush();
                if (method == "POST" && body.Length > 0) Handle(body);
                if (close) break;
            }
        }
        catch { /* 断线、超时:下一个连接接上即可 */ }
    }

    // ---- 最小 HTTP/1.1:读一个请求(头 + Content-Length 正文);方法名 + 正文 + 是否要断开。池化连接:同一条流里连续读请求直到 close ----
    public static bool ReadRequest(Stream s, out string? method, out string body, out bool close)
    {
        method = null; body = ""; close = false;
        var head = new StringBuilder(); int b, n = 0;
        // Reads one byte at a time until the blank line ending the headers. A header block longer
        // than 16384 bytes abandons the connection.
        while ((b = s.ReadByte()) >= 0) { head.Append((char)b); if (++n > 16384) return false; if (n >= 4 && head[n-1]=='\n' && head[n-2]=='\r' && head[n-3]=='\n' && head[n-4]=='\r') break; }
        if (b < 0) return false;
        var lines = head.ToString().Split("\r\n");
        method = lines[0].Split(' ')[0];
        int len = 0;
        foreach (var h in lines.Skip(1))
        {
            int i = h.IndexOf(':'); if (i <= 0) continue;
            var key = h[..i].Trim().ToLowerInvariant(); var val = h[(i + 1)..].Trim();
            // If TryParse fails, len becomes 0, so a malformed Content-Length is treated as an
            // empty body.
            if (key == "content-length") int.TryParse(val, out len);
            if (key == "connection" && val.Equals("close", StringComparison.OrdinalIgnoreCase)) close = true;
        }
        // Bodies above 1 MiB (1 << 20 = 1048576 bytes) end the connection instead of being
        // buffered.
        if (len < 0 || len > 1 << 20) return false;
        var data = new byte[len]; int got = 0;
        // Read may return fewer bytes than asked, so this loops until the body is complete. End of
        // stream partway through counts as failure.
        while (got < len) { int r = s.Read(data, got, len - got); if (r <= 0) return false; got += r; }
        body = Encoding.UTF8.GetString(data); return true;
    }

    private static void Handle(string json)
    {
        if (!GameLink.On) return; // 关着仍收 POST 并回应,但不解析
        double now = Now.Seconds;
        GameState? gs; List<GameEvent> fx;
        lock (parser)
        {
            try { (gs, fx) = parser.Feed(json, now); }
            catch (Exception ex) { GameLink.Log("CS2 数据解析失败 " + ex.Message); return; }
            // Connected is checked before `lastAt` is updated, so this logs on the first packet
            // after a gap of 6 seconds or more.
            if (!Connected) GameLink.Log("CS2 已连接");
            if (inGame != (gs != null)) GameLink.Log(gs != null ? "CS2 进入对局" : "CS2 回到主菜单");
            lastAt = now; inGame = gs != null;
        }
        // GameLink is called outside the lock so a slow consumer does not block other connections
        // from parsing.
        if (gs != null) GameLink.FeedCs2(gs, fx); else GameLink.ClearCs2();
    }

    // 连续 6 秒没数据 = 游戏退出:下一帧清灯
    public static void CheckTimeout()
    {
        // `lastAt > 0` skips the initial value and the value after a reset, so the timeout fires
        // and logs once per silence.
        bool was; lock (parser) { was = lastAt > 0 && !Connected; if (was) { inGame = false; lastAt = -100; } }
        if (was) { GameLink.Log("CS2 断开(超过 6 秒没数据)"); GameLink.ClearCs2(); }
    }
}
