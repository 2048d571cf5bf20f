/*
 * Describes two G610 boards that share a key grid taken from G813, and drives their lighting
 * through G610Link. G610Link opens two HID interfaces of the same product id: one for 64-byte zone
 * packets, one for 20-byte commits. Send turns an RGB frame into one brightness level per key,
 * then writes only the changed keys. It resends every key about once a second, and again after
 * each reconnect. The NUM/CAPS/SCROLL indicators go out in their own zone packet with their own
 * commit. Release writes full brightness to every key and closes both streams.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>罗技 G610 / G610 Red(单色白光)。
/// 64 字节长包 0x12 0xff 0x0c 0x3d 按区写入键位亮度,每包最多 14 键;20 字节短包 0x11 0xff 0x0c 0x5d 提交。</summary>
static class G610
{
    public const int Vid = 0x046D;

    public static HidDevice? Find(int pid, uint usage)
    {
        // Any exception during enumeration becomes null, so Present and EnsureOpen treat a failing
        // lookup the same as an absent device.
        try { return HidFind.Find(Vid, pid, usage); } catch { return null; }
    }

    /// <summary>沿用 G813 的键位网格:有键码的键、Fn 与媒体键。</summary>
    public static readonly KeySlot[] Keys = G813.Keys
        .Where(k => k.Code > 0 || k.Name == "Fn" || k.Name.StartsWith("Media")).ToArray();

    /// <summary>媒体键:按横坐标排序后的前 4 个媒体键槽位及其键码;不足 4 个则为空数组。</summary>
    public static readonly (byte key, int slot)[] Media = BuildMedia();

    public static readonly Board Brown = Make(0xC333, "g610");
    public static readonly Board Red = Make(0xC338, "g610r");

    static (byte, int)[] BuildMedia()
    {
        // Media slots are sorted left to right, so w[0] is the leftmost media key on the grid.
        var w = G813.Keys.Where(k => k.Name.StartsWith("Media")).OrderBy(k => k.Rect.X).Select(k => k.Slot).ToArray();
        // Each pair binds a fixed key code to the n-th media slot from the left. With fewer than
        // four slots the array is empty, so Send never builds a media zone.
        return w.Length >= 4 ? [(183, w[0]), (182, w[1]), (205, w[2]), (181, w[3])] : [];
    }

    /// <summary>
    /// Leds is the full G813 grid length, so Send indexes the rgb buffer by G813 slot number.
    /// Present probes only the long-packet interface.
    /// </summary>
    static Board Make(int pid, string id) => new()
    {
        Id = id, Title = "G610", Mono = true, P = "lights.g610.", DeviceTag = $"VID_046D&PID_{pid:X4}", Keys = Keys,
        Leds = G813.Keys.Length, MakeLink = () => new G610Link(pid), Present = () => Find(pid, 0xFF43_0604) != null,
    };

    public static byte Mono(byte r, byte g, byte b) => MonoLight.Level(r, g, b);
}

/// <summary>G610 灯光连接:长包接口写键位亮度,短包接口提交。</summary>
sealed class G610Link : IFrameLink
{
    readonly int pid;
    HidStream? big, small;
    bool logged;
    byte[]? prev;                            // 上一帧亮度,用于逐键差量
    (bool n, bool c, bool s) lastInd;

    /// <summary>
    /// Main's order fixes the layout of prev and cur: Main keys take indices 0 to Main.Length-1,
    /// and media keys follow.
    /// </summary>
    static readonly KeySlot[] Main = G610.Keys.Where(k => k.Code > 0 || k.Name == "Fn")
        .Select(k => k.Code > 0 ? k : new KeySlot(k.Slot, k.Name, 0xE7, k.Rect)).ToArray();   // Fn 借用 0xE7 键码

    public G610Link(int pid) => this.pid = pid;
    public bool Connected => big != null;
    public int FrameMs => 30;

    void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [g610] {s}\n");
        }
        catch { }
    }

    DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue;
    bool EnsureOpen()
    {
        if (big != null) return true;
        // lastTry is stamped before the attempt, so failed opens are spaced at least a second
        // apart.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;   // 失败后每秒最多重试一次
        lastTry = DateTime.UtcNow;
        try
        {
            big = G610.Find(pid, 0xFF43_0604)?.Open();               // 64 字节长包:键位亮度
            small = G610.Find(pid, 0xFF43_0602)?.Open();            // 20 字节短包:提交
        }
        catch { Drop(); }
        // Both interfaces are required: if either is missing, the other is closed as well. The
        // message is logged once per outage, because logged is cleared only after a successful
        // open.
        if (big == null || small == null)
        { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(先退出 G HUB / LGS)"); } Drop(); return false; }
        // Clearing prev forces the next Send to write every key, because after a reconnect nothing
        // is known about what the device shows.
        big.WriteTimeout = small.WriteTimeout = 200; prev = null; logged = false;
        Log("灯光接口已连上");
        return true;
    }

    void Drop() { try { big?.Dispose(); } catch { } try { small?.Dispose(); } catch { } big = small = null; }

    /// <summary>写入按键区(0x01)与媒体键区(0x02),然后提交。</summary>
    void Write(IList<(byte code, byte level)> keys, IList<(byte code, byte level)>? media = null)
    {
        Group(0x01, keys);
        if (media is { Count: > 0 }) Group(0x02, media);
        Commit();
    }

    void Commit()
    {
        var c = new byte[20]; c[0] = 0x11; c[1] = 0xFF; c[2] = 0x0C; c[3] = 0x5D;
        small!.Write(c);
    }

    /// <summary>
    /// Keys go out in chunks of up to 14, each with its count in p[7]. For example, 30 keys give
    /// packets of 14, 14 and 2. The last entry of a full chunk (i=13) occupies bytes 60..63, which
    /// fits in 64. An empty list sends nothing.
    /// </summary>
    void Group(byte zone, IList<(byte code, byte level)> keys)
    {
        const int n = 14;
        for (int at = 0; at < keys.Count; at += n)
        {
            int cnt = Math.Min(n, keys.Count - at);
            var p = new byte[64]; p[0] = 0x12; p[1] = 0xFF; p[2] = 0x0C; p[3] = 0x3D;
            p[5] = zone; p[7] = (byte)cnt;
            for (int i = 0; i < cnt; i++)
            {
                var (c, l) = keys[at + i];
                int o = 8 + i * 4; p[o] = c; p[o + 1] = p[o + 2] = p[o + 3] = l;   // [键码][亮度 ×3]
            }
            big!.Write(p);
        }
    }

    static byte Lv(byte[] rgb, int slot) => MonoLight.Level(rgb, slot);

    /// <summary>差量发送:只发亮度变化的键,指示灯只在变化时发;每秒一次全量。</summary>
    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            // 1. 按键与媒体键亮度
            var cur = Main.Select(k => Lv(rgb, k.Slot)).Concat(G610.Media.Select(m => Lv(rgb, m.slot))).ToArray();
            // A full frame happens when there is no previous frame or more than a second has
            // passed since the last full one. prev! is dereferenced only when full is false, which
            // implies prev is set.
            bool full = prev == null || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
            var k1 = new List<(byte, byte)>();
            var k2 = new List<(byte, byte)>();
            for (int i = 0; i < Main.Length; i++) if (full || cur[i] != prev![i]) k1.Add(((byte)Main[i].Code, cur[i]));
            for (int i = 0; i < G610.Media.Length; i++) { int p = Main.Length + i; if (full || cur[p] != prev![p]) k2.Add((G610.Media[i].key, cur[p])); }
            // Write is skipped when nothing changed. If only media keys changed, Group(0x01)
            // receives an empty list and emits no packet, but the commit still follows.
            if (k1.Count > 0 || k2.Count > 0) Write(k1, k2);

            // 2. 指示灯(NUM/CAPS/SCROLL):未变且非全量时跳过
            var ind = (Rainy75.NumOn(), Rainy75.CapsOn(), Rainy75.ScrollOn());
            // lastInd starts as all false, so the first full frame always sends the indicators.
            if (full || ind != lastInd)
            {
                Group(0x40, [(0x01, ind.Item1 ? (byte)0xFF : (byte)0), (0x02, ind.Item2 ? (byte)0xFF : (byte)0), (0x03, ind.Item3 ? (byte)0xFF : (byte)0)]);
                Commit();
                lastInd = ind;
            }
            if (full) lastFull = DateTime.UtcNow;
            // prev advances only after every write succeeded. On an exception the catch drops the
            // streams, and the next EnsureOpen clears prev anyway.
            prev = cur;
            return true;
        }
        catch (Exception e)
        {
            Log("发送失败:" + e.Message);
            // Dropping both streams makes the next Send reopen them, subject to the one-second
            // retry spacing.
            Drop();
            return false;
        }
    }

    /// <summary>停止:全部写回最亮白光。</summary>
    public void Release()
    {
        // Only attempted while the long interface is open. Failures are ignored so that Drop still
        // runs.
        if (big != null) try { Write(Main.Select(k => ((byte)k.Code, (byte)0xFF)).ToList(), G610.Media.Select(m => (m.key, (byte)0xFF)).ToList()); Log("停止:全部键写回最亮白光"); } catch { }
        prev = null; Drop();
    }
}
