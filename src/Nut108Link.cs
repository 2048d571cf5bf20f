namespace DeviceBattery;

using HidSharp;

/// <summary>Nut108 的 VIA 接口逐键写色。</summary>
internal sealed class Nut108Link : IFrameLink
{
    /// <summary>
    /// Slot numbers outside 0..146 are dropped and duplicates removed, so each key is read at
    /// takeover and written back at most once.
    /// </summary>
    private readonly int[] slots = Nut108.Map.Item1.Select(k => k.Slot).Where(s => s >= 0 && s < 147).Distinct().ToArray();
    private HidStream? stream;
    private byte origEffect = 0xFF;
    private bool logged;
    private DateTime lastTry = DateTime.MinValue;
    private Dictionary<int, (byte S, byte H)>? orig;
    private readonly Dictionary<int, (byte S, byte H)> shown = new();

    public bool TypingYieldUsesActivity => true;
    public bool Connected => stream != null;
    /// <summary>
    /// Frames go out every 50 ms while the typing-yield window for "nut108" is active, and every 34
    /// ms otherwise.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active("nut108") ? 50 : 34;
    private void Log(string s)
    {
        try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [nut108] {s}\n"); } catch { }
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // Opening is retried at most once a second. Calls inside that second return false without
        // touching the device.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try { stream = Nut108.Find()?.Open(); } catch { stream = null; }
        // The failure is logged once, and a successful open clears the flag for the next failure.
        if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开 VIA 接口(要用有线连接)"); } return false; }
        stream.WriteTimeout = 200;
        logged = false;
        Log("VIA 接口已连上");
        return true;
    }

    /// <summary>发一个命令读一个应答,超时返回空。</summary>
    private byte[] Q(params byte[] p)
    {
        // Byte 0 stays zero as the report ID and the payload starts at byte 1. Anything past 32
        // payload bytes is cut off.
        var rep = new byte[33];
        Array.Copy(p, 0, rep, 1, Math.Min(32, p.Length));
        stream!.Write(rep);
        // All reads share one 80 ms budget. Replies whose first byte does not echo the command are
        // skipped, and an empty array means no answer.
        var end = DateTime.UtcNow.AddMilliseconds(80);
        var buf = new byte[stream.Device.GetMaxInputReportLength()];
        while (DateTime.UtcNow < end)
        {
            stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = stream.Read(buf); } catch (TimeoutException) { break; }
            var off = n >= 33 ? 1 : 0;                       // 有报告号垫片就跳过
            if (n - off >= 1 && buf[off] == p[0]) return buf.Skip(off).Take(32).ToArray();
        }
        return Array.Empty<byte>();
    }

    /// <summary>RGB 转固件存的色相饱和度。</summary>
    private static (byte S, byte H) Hs(byte r, byte g, byte b)
    {
        int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
        // Any colour whose brightest channel is below 40 becomes (0,0), which turns the key off.
        if (mx < 40) return (0, 0);
        int c = mx - mn; double h = 0;
        if (c > 0) h = mx == r ? (double)(g - b) / c % 6 : mx == g ? (double)(b - r) / c + 2 : (double)(r - g) / c + 4;
        // Pure red (255,0,0) gives H=0, S=255. Pure green gives H=85 (2/6 of 255), S=255. White
        // gives S=0, H=0 and is bumped to H=1 below.
        int H = (int)Math.Round(((h / 6 % 1 + 1) % 1) * 255), S = mx == 0 ? 0 : c * 255 / mx;
        if (S == 0 && H == 0) H = 1;                         // 0,0 是官方的"关"
        return ((byte)S, (byte)H);
    }

    /// <summary>接管:记下原灯效、当前存储色(回写用)、改成直控。</summary>
    private bool TakeOver()
    {
        var l = Q(0x08, 0x03, 0x02);
        // Without the current effect there is no takeover, so every Send fails and tries again.
        if (l.Length < 4) { Log("读不到当前灯效,不接管"); return false; }
        origEffect = l[3];
        orig = new();
        foreach (var s in slots)
        {
            // A slot is addressed as row s/21 and column s%21, so slot 50 becomes (2, 8). Keys
            // that give no reply are left out of orig and are never restored.
            var r = Q(0x08, 0x00, 0x03, 0x00, (byte)(s / 21), (byte)(s % 21));
            if (r.Length >= 8) orig[s] = (r[6], r[7]);
        }
        Q(0x07, 0x03, 0x02, 45);
        shown.Clear();
        foreach (var (s, hs) in orig) shown[s] = hs;         // 写回别把没动到的键刷成别的颜色
        Log($"接管:原灯效 {origEffect},读到 {orig.Count} 个键的原色");
        return true;
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        // On any failure the stream and orig are dropped, so the next Send reopens the device and
        // takes over again.
        try
        {
            if (orig == null && !TakeOver()) return false;
            // 只发变了的键，优先发变动大的，限报文数
            var want = new List<(int slot, (byte S, byte H) hs, int dist)>();
            foreach (var slot in slots)
                if ((slot + 1) * 3 > rgb.Length) continue;
                else
                {
                    var hs = Hs(rgb[slot * 3], rgb[slot * 3 + 1], rgb[slot * 3 + 2]);
                    shown.TryGetValue(slot, out var cur);
                    // A slot missing from shown compares against (0,0) and is always queued.
                    if (cur.H != hs.H || cur.S != hs.S || !shown.ContainsKey(slot))
                        want.Add((slot, hs, Math.Min(Math.Abs(hs.H - cur.H), 256 - Math.Abs(hs.H - cur.H)) * 2 + Math.Abs(hs.S - cur.S) + ((hs.H == 0 && hs.S == 0) || (cur.H == 0 && cur.S == 0) ? 600 : 0)));
                }
            // Each frame writes at most 24 keys, largest change first. The rest keep their old
            // value in shown and are picked up by later frames.
            foreach (var (slot, hs, _) in want.OrderByDescending(w => w.dist).Take(24))
            {
                Q(0x07, 0x00, 0x03, 0x00, (byte)(slot / 21), (byte)(slot % 21), hs.S, hs.H);
                shown[slot] = hs;
            }
            return true;
        }
        catch (Exception ex)
        { Log("发送失败:" + ex.Message); try { stream?.Dispose(); } catch { } stream = null; orig = null; return false; }
    }

    /// <summary>
    /// Only keys whose shown colour differs from the original are rewritten. The effect is restored
    /// only if it was read (0xFF means unknown).
    /// </summary>
    public void Release()
    {
        if (stream != null && orig != null)
        {
            try
            {
                foreach (var (s, hs) in orig)
                    if (!shown.TryGetValue(s, out var now) || now.H != hs.H || now.S != hs.S)
                        Q(0x07, 0x00, 0x03, 0x00, (byte)(s / 21), (byte)(s % 21), hs.S, hs.H);
                if (origEffect != 0xFF) Q(0x07, 0x03, 0x02, origEffect);
                Log($"已写回原色和原灯效 {origEffect}");
            }
            catch (Exception ex) { Log("写回失败:" + ex.Message); }
        }
        // These are cleared even when the write-back fails, so a later Send starts with a full
        // takeover.
        orig = null; shown.Clear();
        try { stream?.Dispose(); } catch { }
        stream = null;
    }
}
