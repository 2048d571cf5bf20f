using HidSharp;

namespace DeviceBattery;

/// <summary>TICKTYPE EVO75 键盘 + Peldera E75L 实验固件。
/// 键灯 80 颗；v3 回执宣告灯条时另有 25 颗灯条 LED，共 105 颗。整帧按 8 颗一包发送。</summary>
static class TicktypeEvo75 {
    /// <summary>
    /// 80 key LEDs plus 25 strip LEDs make 105. In packets of 8 that is 10 packets for keys only,
    /// or 14 with the strip, the last holding 1 LED.
    /// </summary>
    public const int Vid = 0x36B0, Pid = 0x30A9, Leds = 80, Chunk = 8, StripLeds = 25, TotalLeds = 105;
    public const string Id = "ticktype-evo75-lm";
    public const string Hint = "需兼容的 E75L 实验固件；v2/r2 或 v3/r3 + ST1 显示灯条分区。25 个装饰灯逻辑地址，实体灯珠数、方向及邻键位置待实机确认；REV_0017 基底缺失";
    public static volatile string? ActivePath;
    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Owner)[] Alias) Map =
        UnitMap.Load("ticktype_evo75_lm_map.json");
    /// <summary>
    /// StripA interleaves 80–86 with 87–93, 14 LEDs in all; StripB is 94–104, 11 LEDs.
    /// </summary>
    public static readonly int[] StripA = [80, 87, 81, 88, 82, 89, 83, 90, 84, 91, 85, 92, 86, 93];
    public static readonly int[] StripB = Enumerable.Range(94, 11).ToArray();
    /// <summary>灯条 LED（按 StripA、StripB 顺序）取色用的键盘 LED。</summary>
    public static readonly int[] Owners = [0,1,2,3,4,5,6,7,8,9,10,11,12,13,13,13,
        28,28,43,43,57,57,70,70,79];
    /// <summary>固件宣告灯条时发布的两段灯条分区。</summary>
    public static readonly HiveZone[] Zones = MakeZones();
    public static Board Board = new() { Id=Id, Title="TICKTYPE EVO75 · 实验固件·未实测",
        P="lights.ticktype-evo75-lm.", DeviceTag=@"VID_36B0&PID_30A9",
        Keys=Map.Keys, Leds=Leds, MakeLink=() => new TicktypeEvo75Link(), Present=Present };

    static HiveZone[] MakeZones() {
        // Pos gives n evenly spaced points from lo to hi inclusive, and needs n > 1. For example,
        // Pos(14, 0, .5) steps by .5/13 ≈ 0.038.
        double[] Pos(int n, double lo, double hi) => Enumerable.Range(0, n).Select(i => lo + (hi - lo) * i / (n - 1)).ToArray();
        // StripA covers loop positions 0–0.5 and StripB covers 0.5–1, sharing the point 0.5.
        return [
            new HiveZone { Id="stripA", Name="灯条 A（方向待确认）", Leds=StripA,
                LoopPos=Pos(14, 0, .5), LocalPos=Pos(14, 0, 1), Segs=[StripA] },
            new HiveZone { Id="stripB", Name="灯条 B（方向待确认）", Leds=StripB,
                LoopPos=Pos(11, .5, 1), LocalPos=Pos(11, 0, 1), Segs=[StripB] }];
    }
    public static void PublishStrip(bool supported) =>
        Board.Strips = supported ? Zones : Array.Empty<HiveZone>();

    public static byte[] RenderFrame(byte[] rgb, bool strip) {
        var f = new byte[(strip ? TotalLeds : Leds) * 3];
        // Only the 80 key colours are taken from rgb; any strip bytes in the input are ignored.
        Array.Copy(rgb, f, Math.Min(Leds * 3, rgb.Length));
        if (strip) {
            // Each strip LED copies the colour of its owner key. All owners are below 80, so none
            // reads another strip LED.
            var all = StripA.Concat(StripB).ToArray();
            for (int i = 0; i < all.Length; i++)
                for (int c = 0; c < 3; c++) f[all[i] * 3 + c] = f[Owners[i] * 3 + c];
        }
        return f;
    }

    public static HidDevice? Find() {
        try { return HidFind.Find(Vid, Pid, 0xFF600061u); } catch { return null; }
    }
    public static byte[] Query(bool v3 = false) {
        var p = new byte[32]; p[1] = (byte)'L'; p[2] = (byte)'M'; p[3] = 0x11; p[4] = v3 ? (byte)3 : (byte)0; return p;
    }
    /// <summary>整帧里第 c 包 → 32 字节报文。</summary>
    public static byte[] ChunkPkt(byte frame, int c, byte[] rgb, bool strip = false) {
        var p = new byte[32];
        int total = strip ? TotalLeds : Leds; int pb = (total + Chunk - 1) / Chunk;
        // Out-of-range c yields an all-zero packet, which Allowed rejects because byte 1 is not
        // 'L'.
        if (c < 0 || c >= pb) return p;
        int i = c * Chunk, n = Math.Min(Chunk, total - i);
        p[1] = (byte)'L'; p[2] = (byte)'M'; p[3] = (byte)(strip ? 0x13 : 0x10); p[4] = frame; p[5] = (byte)i; p[6] = (byte)n;
        // Missing input colours stay zero. 8 LEDs × 3 bytes fill bytes 8–31 exactly.
        int bytes = Math.Max(0, Math.Min(n * 3, rgb.Length - i * 3));
        if (bytes > 0) Array.Copy(rgb, i * 3, p, 8, bytes);
        return p;
    }
    /// <summary>只放行查询包(0x11/0x12)和写帧包(0x10 键灯、0x13 含灯条)。</summary>
    public static bool Allowed(byte[]? p) {
        if (p == null || p.Length != 32 || p[0] != 0 || p[1] != 'L' || p[2] != 'M') return false;
        if (p[3] == 0x11 || p[3] == 0x12) {
            // 0x12 must carry 0 in byte 4; 0x11 may carry 0 or 3.
            if (p[4] != 0 && !(p[3] == 0x11 && p[4] == 3)) return false;
            for (int i = 5; i < 32; i++) if (p[i] != 0) return false;
            return true;
        }
        if (p[3] != 0x10 && p[3] != 0x13) return false;
        int i0 = p[5], n = p[6];
        // A packet may not pass the LED count for its command. Start 104 with 1 LED passes for
        // 0x13 (105) but fails for 0x10 (80).
        if (n < 1 || n > 8 || i0 + n > (p[3] == 0x13 ? TotalLeds : Leds) || p[7] != 0) return false;
        // Every byte after the n colours must be zero.
        for (int i = 8 + n * 3; i < 32; i++) if (p[i] != 0) return false;
        return true;
    }

    /// <summary>回执是 01 + 原包第 1–6 字节；查询回执还带 LED 数与固件标识。</summary>
    public static bool IsAck(byte[] r, int off, byte[] req) {
        if (r.Length < off + 8 || r[off] != 1) return false;
        // Bytes 1–6 must echo the request: command, frame, start LED and count.
        for (int i = 1; i < 7; i++) if (r[off + i] != req[i]) return false;
        // A query ack must report 80 LEDs and a version byte of 3 for a v3 query, or 2 otherwise.
        if (req[3] == 0x11)
            return r.Length >= off + 16 && r[off + 7] == Leds && r[off + 8] == 'E' &&
                r[off + 9] == '7' && r[off + 10] == '5' && r[off + 11] == 'L' &&
                r[off + 12] == (req[4] == 3 ? 3 : 2) && r[off + 13] == 8 && r[off + 14] == 0xE8 && r[off + 15] == 3;
        return r[off + 7] == req[7];
    }
    /// <summary>查询回执里带 ST1 灯条描述(25 颗、0x13 写帧、共 105 颗)。</summary>
    public static bool HasStrip(byte[] r, int off) {
        if (!IsAck(r, off, Query(true)) && !IsAck(r, off, Query(false))) return false;
        // The strip descriptor sits right after the 16-byte query ack, so it needs off + 22 bytes.
        return r.Length >= off + 22 && r[off + 16] == 'S' && r[off + 17] == 'T' && r[off + 18] == 1 &&
            r[off + 19] == StripLeds && r[off + 20] == 0x13 && r[off + 21] == TotalLeds;
    }
    static bool Probe(HidDevice d) {
        using var s = d.Open(); s.WriteTimeout = 200;
        var rx = new byte[Math.Max(33, d.GetMaxInputReportLength())];
        s.ReadTimeout = 1;
        // Stale reports are drained first so an old reply is not taken as the handshake.
        for (int i = 0; i < 32; i++) { try { if (s.Read(rx) <= 0) break; } catch { break; } }
        // The v3 query is tried first. Each query gets 300ms, and a timeout or FF reply moves on
        // to the other query.
        foreach (bool v3 in new[] { true, false }) {
            var q = Query(v3); if (!Allowed(q)) return false;
            var w = new byte[33]; Array.Copy(q, 0, w, 1, 32);
            s.Write(w);
            var deadline = DateTime.UtcNow.AddMilliseconds(300);
            while (DateTime.UtcNow < deadline) {
                s.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                int n; try { n = s.Read(rx); } catch (TimeoutException) { break; }
                // 17 bytes is the report ID plus the 16 bytes that IsAck checks for a query.
                if (n >= 17 && IsAck(rx, 1, q)) {
                    PublishStrip(n >= 23 && HasStrip(rx, 1));
                    // rx[13] is the version byte (off 1 + 12).
                    Log($"E75L v{rx[13]} 握手通过"); return true;
                }
                if (n >= 2 && rx[1] == 0xFF) break; // 回 FF：换另一种查询再试
            }
        }
        // If no handshake succeeds, any previously published strip zones are withdrawn.
        PublishStrip(false);
        return false;
    }
    public static bool Present() {
        var d = Find();
        if (d == null) { PublishStrip(false); return false; }
        // While a link holds this device path open, presence is reported without probing it again.
        try { if (ActivePath != null && d.DevicePath == ActivePath) return true; } catch { return false; }
        return HidProbe.Check(Id, d, Probe, 1500);
    }
    public static void Log(string s) {
        try {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            // Logging failures are swallowed so a log error never interrupts sending.
            Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Id}] {s}\n");
        } catch { }
    }
}
