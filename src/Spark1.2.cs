/*
 * Describes one HID keyboard family: finding the device and building fixed 65-byte command
 * packets. Payload builders (Wr, WrMulti, ReadReq) make data that Pkt checks through Ok against a
 * caller-given writable slot set, then frames with a header and checksum. Value and Slot convert
 * between slot numbers and wire bytes. Map, MapValues and Board are built once at type
 * initialisation from the tag's map file.
 */
using HidSharp;

namespace DeviceBattery;

// Spark 1 家族：aurora65sl（极光 65 星闪版）。
internal static class Spark1 {
    public const int Vid = 0x1CA5, Pid = 0x0F01;
    public const string Tag = "aurora65sl";
    public const uint Usage = 0xFFA00001u;
    public const string Hint = "只支持插线；先关掉星闪官方驱动网页；灯效要先在官方驱动里切成『自定义』";
    public const string NeedCustom = "请先在 IPI / 星闪官方驱动里把灯效切成『自定义』，再回来播放";

    public static volatile string? Issue;

    // 每包 14 灯槽
    public const int PerPacket = 14;

    // 槽 ⇆ 字节：1-119 直填；120-127 = 0xE0-0xE7；其余不写
    public static byte? Value(int slot) => slot is >= 120 and <= 127 ? (byte)(slot - 120 + 0xE0)
        : slot is >= 1 and < 120 ? (byte)slot : null;
    /// <summary>
    /// Inverse of Value for bytes it produces, e.g. Value(121)=0xE1 and Slot(0xE1)=121; bytes below
    /// 0xE0 pass through unchanged.
    /// </summary>
    public static int Slot(byte v) => v < 0xE0 ? v : v - 0xE0 + 120;

    public static bool NameOk(string? n) => (n ?? "").ToUpperInvariant().Replace(" ", "").Contains("AURORA65");
    // 产品名检查结果按设备路径缓存
    private static readonly Dictionary<string, bool> names = [];
    /// <summary>
    /// The lock makes lookup and store one step; a throwing GetProductName returns false without
    /// caching, so a later call retries.
    /// </summary>
    private static bool NameOk(HidDevice d) {
        lock (names) {
            if (names.TryGetValue(d.DevicePath, out bool v)) return v;
            string? n;
            try { n = d.GetProductName(); } catch { return false; }
            return names[d.DevicePath] = NameOk(n);
        }
    }
    public static HidDevice? Find() => HidFind.Find(Vid, Pid, Usage, 65, null, NameOk);
    /// <summary>
    /// The cheap VID/PID check runs before the full Find; any exception counts as absent.
    /// </summary>
    public static bool Present() { try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; } }

    /// <summary>
    /// Cmd 42 with leading 0 is a 57-byte read request (ReadReq's shape); any other cmd 42 payload
    /// must be a write record.
    /// </summary>
    public static bool Ok(byte cmd, byte[] d, HashSet<byte> writable) => cmd switch {
        1 => d is [1, 2, 3, 4, _, _],
        0 => (d is [1, _, _] or [38, _, _]) && d[1] == 0xFF && d[2] == 0xFF,
        0x18 => d.Length == PrgbRead.Length && d[0] == 0,
        43 => d is [0, < 6, < 6],
        42 => d is [0, ..] ? d.Length == 57 : CheckPairs(d, writable),
        _ => false,
    };
    // 写入记录：首字节 1，之后每 4 字节一条（槽值 + 颜色），槽值须可写、不重复、不为 0xFE
    private static bool CheckPairs(byte[] d, HashSet<byte> writable) {
        // Length is 1 + 4k with k from 1 to 14, so 5 to 57 bytes.
        if (d.Length is < 5 or > 57 || (d.Length - 1) % 4 != 0 || d[0] != 1) return false;
        HashSet<byte> seen = [];
        for (int i = 1; i < d.Length; i += 4) {
            // WrMulti and Wr turn a 0xFE colour byte into 0xFD, so their output passes this test.
            if (!writable.Contains(d[i]) || d[i] == 0xFE || d[i + 1] == 0xFE || !seen.Add(d[i])) return false;
        }
        return true;
    }
    // 固定 65 字节：[1]=0x5C [2]=长度 [3]=命令 [4]=校验 [5..]=数据；校验 = (145+n+cmd+末字节)&0xFF
    public static byte[]? Pkt(byte cmd, byte[] data, byte fill, HashSet<byte> writable) {
        // The 60-byte limit keeps data inside bytes 5 to 64.
        if (!Ok(cmd, data, writable) || data.Length > 60) return null;
        byte[] p = new byte[65];
        // Byte 0 stays 0; every other unused byte gets fill.
        for (int i = 1; i < 65; i++) p[i] = fill;
        int n = data.Length;
        p[1] = 0x5C; p[2] = (byte)n; p[3] = cmd;
        // Example: Wr(5, [10,20,30]) under cmd 42 gives 145+5+42+30=222, so 0xDE.
        p[4] = (byte)((145 + n + cmd + (n > 0 ? data[^1] : 0)) & 0xFF);
        Array.Copy(data, 0, p, 5, n);
        return p;
    }

    // 颜色首字节 0xFE 改写为 0xFD
    public static byte[] WrMulti(IEnumerable<(byte, byte[])> g) {
        List<byte> r = [1];
        foreach (var (v, c) in g) {
            r.Add(v);
            r.Add(c[0] == 0xFE ? (byte)0xFD : c[0]);
            r.Add(c[1]);
            r.Add(c[2]);
        }
        return [.. r];
    }
    public static byte[] Wr(byte v, byte[] c) => [1, v, c[0] == 0xFE ? (byte)0xFD : c[0], c[1], c[2]];

    // 回读请求：首字节 0，之后 PerPacket 条，每条槽值 + 3 个 0；不足的槽填 0xFF
    public static byte[] ReadReq(IList<byte> vs) {
        List<byte> r = [0];
        // Only the first PerPacket values are used; three values give 57 bytes with the last 11
        // slots 0xFF.
        for (int i = 0; i < PerPacket; i++) r.AddRange([i < vs.Count ? vs[i] : (byte)0xFF, 0, 0, 0]);
        return [.. r];
    }

    // 颜色相同不算变；读回全黑算变；否则任一通道差 ≥ 4 才算变
    public static bool Changed(byte[] a, byte[] b) {
        // Example: (100,50,0) vs (102,50,0) is unchanged; vs (0,0,0) is changed.
        if (a[0] == b[0] && a[1] == b[1] && a[2] == b[2]) return false;
        if (b[0] == 0 && b[1] == 0 && b[2] == 0) return true;
        for (int i = 0; i < 3; i++) {
            if (Math.Abs(a[i] - b[i]) >= 4) return true;
        }
        return false;
    }

    public static readonly ValueTuple<KeySlot[], int, (int, int)[]> Map = UnitMap.Load($"{Tag}_map.json");
    /// <summary>
    /// Slots outside 1-127 drop out because Value returns null.
    /// </summary>
    public static readonly HashSet<byte> MapValues = [.. Map.Item1.Select(k => Value(k.Slot)).Where(v => v != null).Select(v => v!.Value)];
    /// <summary>
    /// 43 bytes: 5 zeros, 28 of 0xFF, 10 zeros; Ok for cmd 0x18 needs this length and a leading 0.
    /// </summary>
    public static readonly byte[] PrgbRead = [.. new byte[5], .. Enumerable.Repeat((byte)0xFF, 28), .. new byte[10]];

    public static readonly Board Board = new() {
        Id = "aurora65sl", Title = "极光65 星闪版", P = "lights.aurora65sl.", DeviceTag = "VID_1CA5&PID_0F01",
        Keys = Map.Item1, Leds = 128,
        MakeLink = () => new Spark1Link(), Present = Present,
    };
}
