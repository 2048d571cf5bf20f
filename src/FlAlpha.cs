/*
 * Builds and checks the 65-byte command packets for this protocol and decodes the 128-entry key
 * table read from the board into a key code to LED slot lookup. Permute then turns that lookup
 * into per-position LED lists, and falls back to an identity layout when LedTable rejects the
 * table. Boards exposes one entry per PID, each creating an FlAlphaLink.
 */
namespace DeviceBattery;

/// <summary>
/// 腹灵协议单元键盘(Alpha75 HE):写包、按键矩阵表解析、LED 插口排列。
/// </summary>
internal static class FlAlpha {
    public const int Vid = 0x19F5;
    public const int Bytes = 384;       // 0x180
    public const int Chunk = 56;        // 单段最多 56 字节
    public static readonly int[] Pids = [0xFB84, 0xFB93];
    /// <summary>
    /// The second lookup, with null and 65, runs only when the one with 0x10000u yields null.
    /// </summary>
    public static HidSharp.HidDevice? Find(int pid, int vid = Vid)
        => HidFind.Find(vid, pid, 0x10000u) ?? HidFind.Find(vid, pid, null, 65);

    public static bool Present(int pid) {
        try { return HidFind.Present(Vid, pid) && Find(pid, Vid) != null; } catch { return false; }
    }

    /// 允许发送的命令白名单
    public static readonly HashSet<byte> Allowed = [3, 7, 221];

    /// 命令包:[0][55][cmd][?][sum][len][off lo][off hi][?][data…];
    /// 03 是固定 32 字节的控制包,只有 0xDD 带数据,且不超过 ddMax
    public static byte[]? Pkt(byte cmd, int len, int off, byte[]? data = null, int dataOff = 0, int ddMax = Bytes) {
        if (!Allowed.Contains(cmd)) return null;
        var p = new byte[65];
        p[1] = 0x55; p[2] = cmd;
        if (cmd == 3) p[5] = 32;
        else {
            // With cmd 0xDD and ddMax 336, off 280 and len 56 pass because they end at 336, but
            // off 300 and len 56 fail; command 7 may reach 384.
            if (len < 1 || len > Chunk || off < 0 || off + len > (cmd == 0xDD ? Math.Min(ddMax, Bytes) : Bytes)) return null;
            p[5] = (byte)len; p[6] = (byte)off; p[7] = (byte)(off >> 8);
            if (cmd == 0xDD) {
                if (data == null || dataOff + len > data.Length) return null;
                Array.Copy(data, dataOff, p, 9, len);
            } else if (data != null) return null;
        }
        // The checksum is the low byte of the sum of bytes 5 to 64; for a 03 packet it is simply
        // 32.
        int s = 0; for (int i = 5; i < 65; i++) s += p[i]; p[4] = (byte)s;
        return p;
    }

    /// 矩阵里 3 字节一项的键码:00 xx 是普通码;FF 是无码;类型 10 的单个修饰位换成 E0 起的修饰键码
    public static int? Code(byte ty, byte c1, byte c2) {
        if (c1 == 0) return c2 != 0 ? (int?)c2 : null;
        if (c1 == 0xFF && (ty == 0xF0 || ty == 0x10 && c2 == 0)) return 0xFF;
        // c1 is nonzero here and must have exactly one bit set. For example c1 = 0x04 has two
        // trailing zeros and gives 0xE2.
        if (ty == 0x10 && c2 == 0 && (c1 & (c1 - 1)) == 0)
            return 0xE0 + System.Numerics.BitOperations.TrailingZeroCount((int)c1);
        return null;
    }

    /// 从 128 个插口的键码表建 code → 插口表;认不出 Esc 或对上的键不到一半就不用这张表
    public static Dictionary<int, List<int>>? LedTable(byte[] km, KeySlot[] keys) {
        if (km.Length < Bytes) return null;
        var bySlot = new Dictionary<int, List<int>>();     // code → 插口们
        for (int i = 0; i < 128; i++) {
            var c = Code(km[i * 3], km[i * 3 + 1], km[i * 3 + 2]);
            if (c is null) continue;
            if (!bySlot.TryGetValue(c.Value, out var l)) bySlot[c.Value] = l = [];
            l.Add(i);
        }
        // 同一 code 下类型 10 的插口排在前面
        foreach (var c in bySlot.Keys.ToList())
            bySlot[c] = [.. bySlot[c].Where(i => km[i * 3] == 0x10), .. bySlot[c].Where(i => km[i * 3] != 0x10)];
        int matched = keys.Count(k => bySlot.ContainsKey(k.Code));
        // Integer division applies: with 87 keys at least 43 codes must be found, and code 0x29
        // must be among them.
        if (!bySlot.ContainsKey(0x29) || matched < keys.Length / 2) return null;
        return bySlot;
    }

    /// 没有表就按插口原样排;有表按键码把插口分给各键,剩下没人用的插口保持原位
    public static int[][] Permute(Dictionary<int, List<int>>? t, KeySlot[] keys) {
        if (t is null) return Enumerable.Range(0, 128).Select(v => new[] { v }).ToArray();
        var perm = new int[128][];
        var used = new HashSet<int>();
        foreach (var k in keys) {
            if (k.Slot < 0 || k.Slot >= 128 || perm[k.Slot] != null) continue;
            if (!t.TryGetValue(k.Code, out var l)) continue;
            // Slots already taken by an earlier key with the same code are skipped, so duplicate
            // codes split the slots instead of sharing them.
            perm[k.Slot] = [.. l.Where(x => !used.Contains(x))];
            used.UnionWith(perm[k.Slot]);
        }
        // Position v falls back to LED v only when it got nothing, LED v is unused, and no key
        // with a mapped code sits at v. A mapped key whose LEDs were all taken keeps an empty
        // list.
        for (int v = 0; v < 128; v++) if ((perm[v] is null || perm[v].Length == 0) && !used.Contains(v)
            && !keys.Any(k => k.Slot == v && t.ContainsKey(k.Code))) { perm[v] = [v]; used.Add(v); }
        // Every leftover null becomes an empty array, so callers can index all 128 entries.
        for (int j = 0; j < 128; j++) perm[j] ??= [];
        return perm;
    }

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("alpha75he_map.json");

    public static readonly Board[] Boards = Pids.Select((pid, i) => new Board {
        Id = i == 0 ? "fl-alpha75he" : $"fl-alpha75he-{pid:x4}",
        Title = "Alpha75 HE",
        P = "lights.fl-alpha75he.",
        DeviceTag = $"VID_19F5&PID_{pid:X4}",
        Keys = Map.Keys,
        Leds = 128,
        MakeLink = () => new FlAlphaLink(pid),
        Present = () => Present(pid),
    }).ToArray();
}
