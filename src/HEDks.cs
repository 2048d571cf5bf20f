using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// dks 行程表: 10 位掩码, 按 3 位一档编码成若干段 [From, To](取值 0~3).
internal static class HEDks {
    /// 段 [From, To]: 单档占 3·From 一位, 跨档占 3·From 到 3·To-2.
    public readonly record struct Seg(int From, int To);

    /// <summary>
    /// Returns null for a value outside 0~3, for To &lt; From, or when two segments overlap or
    /// touch. At least one clear bit must separate them. last starts at -2 so a segment at bit 0
    /// passes. Examples: (1,1) is bit 3, (0,2) is bits 0..4 = 0x1F, (3,3) is bit 9.
    /// </summary>
    public static ushort? Encode(IEnumerable<Seg> segs) {
        int m = 0, last = -2;
        foreach (var (a, b) in segs.OrderBy(x => x.From)) {
            if (a < 0 || a > 3 || b < a || b > 3) return null;
            int lo = 3 * a, hi = b == a ? lo : 3 * b - 2;
            if (lo <= last + 1) return null;
            for (int k = lo; k <= hi; k++) m |= 1 << k;
            last = hi;
        }
        return (ushort)m;
    }

    /// <summary>
    /// Returns null for anything over 10 bits or for a run Encode cannot produce. 0 gives an empty
    /// list.
    /// </summary>
    public static List<Seg> Decode(ushort m) {
        if (m > 1023) return null;
        var segs = new List<Seg>();
        int i = 0;
        while (i < 10) {
            if (((m >> i) & 1) != 1) { i++; continue; }
            int lo = i; while (i < 10 && ((m >> i) & 1) == 1) i++;
            int len = i - lo;
            if (lo % 3 != 0) return null;
            // Run length to span: len 1 gives To = From, len 2 gives From+1, len 5 gives From+2.
            int j = (len - 1 + 2) / 3, a = lo / 3, b = System.Math.Min(3, a + j);
            // The run must round-trip exactly, which rejects lengths such as 3 or 4.
            if (Encode([new Seg(a, b)]) != (ushort)((1 << len) - 1 << lo)) return null;
            segs.Add(new Seg(a, b));
        }
        return segs;
    }
}
