/*
 * Drives a board that has 112 key LEDs plus a light box and a space bar strip, both written as one
 * extra region starting at byte 336. BoxSlots picks which key colours feed the box, and BuildBox
 * copies those colours out of a full frame. DfChunks splits the region into 0xDF writes built by
 * DfPkt, and DfAllowed and DeAllowed check a packet's shape. Settings decide whether the strip is
 * used and in which direction it runs.
 */
namespace DeviceBattery;

/// <summary>
/// RK K99:键灯 112 个,之后是灯箱(112 起 49 灯)和空格灯条(161 起 50 灯),
/// 这两段经 0xDF 写段送到 336 起的地址,再用 0xDE 包收尾。
/// </summary>
internal static class RkK99 {
    public const int Vid = 0x19F5;
    public const int DdBytes = 0x150;   // 336
    public const int Chunk = 56;        // 单段最多 56 字节
    public const int BoxFirst = 112;
    public const int BoxCount = 49;
    public const int BoxOff = 336;
    public const int SpaceFirst = 161;
    public const int SpaceCount = 50;
    public static readonly int[] Pids = [0xA01C, 0xA049];
    public static HidSharp.HidDevice? Find(int pid) => FlAlpha.Find(pid, Vid);
    public static bool Present(int pid) {
        try { return HidFind.Present(Vid, pid) && Find(pid) != null; } catch { return false; }
    }

    /// <summary>A049 is the K99 behind its 2.4G receiver: frames go between boundary packets 01 / 02.</summary>
    public static bool Wireless(int pid) => pid == Pids[1];

    /// <summary>Frame boundary on the receiver: 01 opens a frame, 02 closes it (all other bytes zero).</summary>
    public static byte[] Boundary(int edge) { var p = new byte[65]; p[1] = 0x55; p[2] = (byte)(edge == 1 ? 1 : 2); return p; }

    /// <summary>The 07 key table read through the receiver holds every key code of the K99 map.</summary>
    public static bool LooksLikeK99(Dictionary<int, List<int>> t, (int Code, int Slot)[] keys)
        => keys.Any(k => k.Code > 0) && keys.Where(k => k.Code > 0).All(k => t.ContainsKey(k.Code));

    public static bool Lightbox => Settings.Bool("lights.rk-k99.lightbox", true);

    /// 没设置过就是 null
    public static bool? SpacebarForce
        => Settings.Has("lights.rk-k99.spacebarPatch") ? Settings.Bool("lights.rk-k99.spacebarPatch", false) : null;

    public static bool SpaceReverse => Settings.Bool("lights.rk-k99.spaceReverse", false);

    /// 写段的结束地址:只写灯箱到 504,连空格灯条到 633
    public static int BoxEnd(bool space) => space ? 633 : 504;
    public static byte[]? DfPkt(int off, byte[] data, int dataOff, int len, int end) {
        // These packets never address below 336. With end 504, the last accepted chunk is off 448,
        // len 56.
        if (off < DdBytes || len < 1 || len > Chunk || off + len > end
            || data == null || dataOff < 0 || dataOff + len > data.Length) return null;
        var p = new byte[65];
        p[1] = 0x55; p[2] = 0xDF;
        p[5] = (byte)len; p[6] = (byte)off; p[7] = (byte)(off >> 8);
        Array.Copy(data, dataOff, p, 9, len);
        int s = 0; for (int i = 5; i < 65; i++) s += p[i]; p[4] = (byte)s;
        return p;
    }
    public static bool DfAllowed(byte[]? p, int end) {
        if (p == null || p.Length != 65 || p[0] != 0 || p[1] != 0x55 || p[2] != 0xDF) return false;
        int len = p[5], off = p[6] | p[7] << 8;
        // Only the header, length and address range are checked; bytes 3, 4, 8 and the payload are
        // not.
        return len >= 1 && len <= Chunk && off >= DdBytes && off + len <= end;
    }

    /// 收尾包 0xDE
    public static byte[] DePkt() {
        // Byte 5 is the only nonzero byte in the checksummed range, so the checksum in byte 4 is
        // also 56.
        var p = new byte[65]; p[1] = 0x55; p[2] = 0xDE; p[5] = RkK99.Chunk; p[4] = RkK99.Chunk; return p;
    }
    public static bool DeAllowed(byte[]? p) {
        if (p == null || p.Length != 65 || p[0] != 0 || p[1] != 0x55 || p[2] != 0xDE) return false;
        if (p[5] != RkK99.Chunk || p[6] != 0 || p[7] != 0) return false;
        for (int i = 9; i < 65; i++) if (p[i] != 0) return false;
        return true;
    }

    /// 沿最上(或最下)一排键均匀取 count 个点,每点取中心最近的键的插口
    public static int[] BoxSlots(System.Collections.Generic.IReadOnlyList<KeySlot> keys, bool bottom = false, int count = BoxCount) {
        float Mid(KeySlot l) => l.Rect.X + l.Rect.Width / 2f;      // rect.x 是左缘,中心是 x + w/2
        if (keys == null || keys.Count == 0 || count < 2) return [];
        float edge = bottom ? keys.Max(k => k.Rect.Bottom) : keys.Min(k => k.Rect.Top);
        // Keys whose top (or bottom) lies within 4 units of the extreme edge form the row, sorted
        // left to right by centre.
        var row = keys.Where(k => Math.Abs((bottom ? k.Rect.Bottom : k.Rect.Top) - edge) < 4f)
            .OrderBy(Mid).ToArray();
        if (row.Length == 0) return [];
        float l = Mid(row[0]), r = Mid(row[^1]);
        var o = new int[count];
        for (int i = 0; i < count; i++) {
            // Points run evenly from the leftmost to the rightmost centre: with l = 0, r = 480 and
            // count 49 they fall every 10 units. Several points may pick the same key, and strict
            // less-than keeps the leftmost of two equally near keys.
            float cx = l + (r - l) * i / (count - 1);
            KeySlot best = row[0];
            foreach (var k in row) if (Math.Abs(Mid(k) - cx) < Math.Abs(Mid(best) - cx)) best = k;
            o[i] = best.Slot;
        }
        return o;
    }

    /// 空格灯条第 j 个点对应的 LED 号,默认从右往左
    public static int SpaceLed(int j, bool spaceReverse) => SpaceFirst + (spaceReverse ? j : BoxCount - j);

    /// 从整帧 rgb 里取出灯箱(和开着时的空格灯条)的颜色,排成从 336 起的写段数据
    public static byte[] BuildBox(byte[] rgb, int[] boxSlots, int[] spaceSlots, bool spaceOn, bool spaceReverse) {
        // The buffer is 168 bytes without the strip and 297 with it; LEDs that are never written
        // stay zero.
        var o = new byte[BoxEnd(spaceOn) - DdBytes];
        if (spaceOn && spaceSlots != null) {
            for (int j = 0; j < spaceSlots.Length && j < SpaceCount; j++) {
                int s = spaceSlots[j];
                if (s < 0 || s * 3 + 2 >= rgb.Length) continue;
                // Strip LEDs are placed by their number relative to 112, so LED 210 lands at byte
                // 294, the last triple of the 297-byte buffer.
                int at = (SpaceLed(j, spaceReverse) - BoxFirst) * 3;
                if (at + 2 >= o.Length) continue;
                o[at] = rgb[s * 3]; o[at + 1] = rgb[s * 3 + 1]; o[at + 2] = rgb[s * 3 + 2];
            }
        }
        if (boxSlots != null) {
            for (int i = 0; i < boxSlots.Length && i < BoxCount; i++) {
                int s = boxSlots[i];
                if (s < 0 || s * 3 + 2 >= rgb.Length) continue;
                o[i * 3] = rgb[s * 3]; o[i * 3 + 1] = rgb[s * 3 + 1]; o[i * 3 + 2] = rgb[s * 3 + 2];
            }
        }
        return o;
    }

    /// 写段切分:(地址, 长度),每段最多 Chunk 字节
    public static List<(int, int)> DfChunks(bool spaceOn) {
        var o = new List<(int, int)>();
        // Without the strip this gives three 56-byte chunks at 336, 392 and 448. With it there are
        // five full chunks and then 17 bytes at 616.
        for (int n = BoxEnd(spaceOn) - DdBytes, i = 0; i < n; i += Chunk) o.Add((DdBytes + i, Math.Min(Chunk, n - i)));
        return o;
    }

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("rk_k99_map.json");
    /// <summary>
    /// Both PIDs share the settings prefix and map, and only the first gets the plain id. Leds
    /// counts the 112 key LEDs, while the box and strip go through the 0xDF region.
    /// </summary>
    public static readonly Board[] Boards = Pids.Select(pid => new Board {
        Id = pid == Pids[0] ? "rk-k99" : $"rk-k99-{pid:x4}",
        Title = "RK K99 星刃",
        P = "lights.rk-k99.",
        DeviceTag = $"VID_19F5&PID_{pid:X4}",
        Keys = Map.Keys,
        Leds = 112,
        MakeLink = () => new FlAlphaLink(pid, true),
        Present = () => Present(pid),
    }).ToArray();
}
