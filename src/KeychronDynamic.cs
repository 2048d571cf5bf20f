using System.Linq;

namespace DeviceBattery;

/// <summary>Keychron Z6 Ultra 8K on-board 动态背光专属层。
/// 先读完整快照(LED 数、矩阵、键码映射、原 type / 效果 / 亮度 / HSV),激活时切到效果 23,退出时原样恢复并回读。
/// 矩阵行里 FF = 这一格没有 LED,不进映射。</summary>
internal static class KeychronDynamic {
    /// <summary>
    /// Cells are keyed as row &lt;&lt; 5 | col, so columns must stay below 32. For example, row 5,
    /// col 12 gives key 172.
    /// </summary>
    private static int? Z6DefaultCode(int row, int col) => z6Default.TryGetValue(row << 5 | col, out int code) ? code : null;

    public static bool Name(string s) => (s ?? "").Trim() == "Keychron Z6 Ultra 8K";
    /// <summary>
    /// Both the input and output report lengths must be 32 bytes for this to count as the lighting
    /// interface.
    /// </summary>
    public static bool Interface(int vid, string name, int input, int output) => vid == 0x3434 && Name(name) && input == 32 && output == 32;
    /// <summary>
    /// The reply must echo 0xA8 and the subcommand, carry a zero status byte, and be at least n
    /// bytes long.
    /// </summary>
    private static bool A8(byte[] r, byte sub, int n) => r != null && r.Length >= n && r[0] == 0xA8 && r[1] == sub && r[2] == 0;
    private static bool Via(byte[] r, byte ch, byte item) => r != null && r.Length >= 4 && r[0] == 0x08 && r[1] == ch && r[2] == item;

    /// <summary>完整快照;不接受成功一半。</summary>
    public static Snapshot Read(KeychronKey[] layout, System.Func<byte[], byte[]> q) {
        byte[] Q(byte[] bh) => q(bh);
        void Need(bool bi, string bk) { if (!bi) throw new System.IO.InvalidDataException("Z6 " + bk); }
        byte[] v = Q([0xA0]); Need(v != null && v.Length >= 4 && v[0] == 0xA0 && v[1] > 0 && v[1] <= 32, "A0");
        byte[] fa = Q([0xA1]); Need(fa != null && fa.Length >= 4 && fa[0] == 0xA1, "A1");
        // The firmware string is taken from the bytes after the A1 header up to the first zero,
        // one char per byte.
        string fw = new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.TakeWhile(System.Linq.Enumerable.Skip(fa, 1), bl => bl != 0), bl => (char)bl)));
        // The string must contain "-ZK" or "-ZL" followed by its end or a non-alphanumeric
        // character.
        Need(System.Text.RegularExpressions.Regex.IsMatch(fw, @"-Z[KL](?:$|[^A-Za-z0-9])"), "firmware family");
        byte[] lc = Q([0xA8, 5]); Need(A8(lc, 5, 4) && lc[3] > 0 && lc[3] <= 128, "LED count");
        int leds = lc[3];
        var rows = new System.Collections.Generic.List<(int row, int col, int code)>(); var hit = new System.Collections.Generic.HashSet<int>(); int fnCell = 0;
        // The six rows each return 21 LED slots starting at byte 3, so a valid reply is at least
        // 24 bytes.
        for (byte r = 0; r < 6; r++) { byte[] mr = Q([0xA8, 6, r, 0xFF, 0xFF, 0xFF]); Need(A8(mr, 6, 24), "matrix row " + r);
            // Every LED index must be below the count and appear only once across the whole
            // matrix.
            for (int col = 0; col < 21; col++) { int led = mr[3 + col]; if (led == 0xFF) continue; Need(led < leds && hit.Add(led), "matrix duplicate/range"); rows.Add((r, col, led)); } }
        Need(hit.Count == leds && System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, leds), hit.Contains), "matrix coverage");
        // ToDictionary throws if two layout keys share a code. Only entries with Code > 0 take
        // part.
        var map = new System.Collections.Generic.Dictionary<int, int>(); var identity = System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.Where(layout, k => k.Code > 0), k => k.Code, k => k.Led);
        // The layout must hold exactly one Fn entry with code 0, or Single throws.
        int FnLed = System.Linq.Enumerable.Single(layout, k => k.Code == 0 && k.Name == "Fn").Led;
        // The keycode is big-endian in bytes 4 and 5, after an echo of the command, layer, row and
        // col.
        int Code(byte layer, int row, int col) { byte[] vr = Q([4, layer, (byte)row, (byte)col]); Need(vr != null && vr.Length >= 6 && vr[0] == 4 && vr[1] == layer && vr[2] == row && vr[3] == col, "VIA cell"); return vr[4] << 8 | vr[5]; }
        bool Fn(int c) => c == 0x5221 || c == 0x5223;
        foreach (var cell in rows) {
            // The layer 2 code is tried first. The layer 0 code and then the built-in table are
            // fallbacks, and each fallback increments fnCell.
            int fw2 = Code(2, cell.row, cell.col); int df = Code(0, cell.row, cell.col);
            if (!identity.TryGetValue(fw2, out int led)) {
                if (Fn(fw2) && Fn(df)) led = FnLed;
                else if (identity.TryGetValue(df, out led)) fnCell++;
                else {
                    var z = Z6DefaultCode(cell.row, cell.col);
                    if (z is int zc && (identity.TryGetValue(zc, out led) || Fn(zc))) { if (Fn(zc)) led = FnLed; fnCell++; }
                    else Need(false, "unknown VIA code " + fw2.ToString("X4"));
                }
            }
            // The map runs from layout LED to matrix LED. Two cells resolving to one layout key
            // fail the read instead of overwriting.
            Need(!map.ContainsKey(led), "ambiguous duplicate keycode"); map.Add(led, cell.code);
        }
        Need(map.Count == leds, "key coverage");
        byte[] type = Q([0xA8, 7]); Need(A8(type, 7, 4) && type[3] is >= 0 and <= 4, "original type");
        byte[] effect = Q([8, 3, 2]); Need(Via(effect, 3, 2), "original effect"); byte[] brightness = Q([8, 3, 1]); Need(Via(brightness, 3, 1), "original brightness");
        // HSV is read 9 LEDs at a time, 3 bytes each. For example, 87 LEDs take 10 requests, the
        // last covering 6 LEDs.
        var colors = new System.Collections.Generic.List<byte>(); for (int start = 0; start < leds; start += 9) { int cnt = System.Math.Min(9, leds - start); byte[] rr = Q([0xA8, 9, (byte)start, (byte)cnt]); Need(A8(rr, 9, 3 + cnt * 3), "original HSV"); colors.AddRange(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(rr, 3), cnt * 3)); }
        return new Snapshot(leds, fw, map, type[3], effect[3], brightness[3], [.. colors]);
    }

    /// <summary>A8 08 把原 type 关成 0 并回读确认;VIA 03 02 再切到效果 23,最后回读效果确认。</summary>
    public static bool Activate(Snapshot s, System.Func<byte[], byte[]> q) {
        // Type is turned off only when it was not already 0, and the write is confirmed by reading
        // it back.
        if (s.Type != 0) { if (!A8(q([0xA8, 8, 0]), 8, 3)) return false; byte[] t = q([0xA8, 7]); if (!A8(t, 7, 4) || t[3] != 0) return false; }
        // The write is skipped when the effect is already 23. The final readback below always
        // runs.
        if (s.Effect != 23) { byte[] eff = q([7, 3, 2, 23]); if (eff == null || eff.Length < 3 || eff[0] != 7 || eff[1] != 3 || eff[2] != 2) return false; }
        byte[] now = q([8, 3, 2]);
        return Via(now, 3, 2) && now[3] == 23;
    }

    /// <summary>统一恢复原 HSV、原 type 与原效果,并完整回读。</summary>
    public static bool Restore(Snapshot s, System.Func<byte[], byte[]> q) {
        // ok accumulates with &=, so every step still runs after an earlier failure.
        bool ok = true; for (int start = 0; start < s.Leds; start += 9) { int cnt = System.Math.Min(9, s.Leds - start); var w = new byte[4 + cnt * 3]; w[0] = 0xA8; w[1] = 10; w[2] = (byte)start; w[3] = (byte)cnt; System.Array.Copy(s.Hsv, start * 3, w, 4, cnt * 3); ok &= A8(q(w), 10, 3); }
        // Type and effect are written back only under the same conditions Activate changed them.
        // Brightness is never written, only verified.
        if (s.Type != 0) ok &= A8(q([0xA8, 8, s.Type]), 8, 3);
        if (s.Effect != 23) { byte[] eff = q([7, 3, 2, s.Effect]); ok &= eff != null && eff.Length >= 3 && eff[0] == 7 && eff[1] == 3 && eff[2] == 2; }
        byte[] t = q([0xA8, 7]); byte[] e = q([8, 3, 2]); byte[] b = q([8, 3, 1]);
        ok &= A8(t, 7, 4) && t[3] == s.Type && Via(e, 3, 2) && e[3] == s.Effect && Via(b, 3, 1) && b[3] == s.Brightness;
        // Each HSV chunk read back must match the snapshot byte for byte.
        for (int start = 0; start < s.Leds; start += 9) { int cnt = System.Math.Min(9, s.Leds - start); byte[] rr = q([0xA8, 9, (byte)start, (byte)cnt]); ok &= A8(rr, 9, 3 + cnt * 3) && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(rr, 3), cnt * 3), System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(s.Hsv, start * 3), cnt * 3)); }
        return ok;
    }

    private static readonly System.Collections.Generic.Dictionary<int, int> z6Default =
        "0,0,0029;0,2,003A;0,3,003B;0,4,003C;0,5,003D;0,6,003E;0,7,003F;0,8,0040;0,9,0041;0,10,0042;0,11,0043;0,12,0044;0,13,0045;0,14,0046;0,15,0047;0,16,0048;0,17,7700;0,18,7701;0,19,7703;1,0,0035;1,1,001E;1,2,001F;1,3,0020;1,4,0021;1,5,0022;1,6,0023;1,7,0024;1,8,0025;1,9,0026;1,10,0027;1,11,002D;1,12,002E;1,13,002A;1,14,0049;1,15,004A;1,16,004B;1,17,0053;1,18,0054;1,19,0055;1,20,0056;2,0,002B;2,1,0014;2,2,001A;2,3,0008;2,4,0015;2,5,0017;2,6,001C;2,7,0018;2,8,000C;2,9,0012;2,10,0013;2,11,002F;2,12,0030;2,13,0031;2,14,004C;2,15,004D;2,16,004E;2,17,005F;2,18,0060;2,19,0061;2,20,0057;3,0,0039;3,1,0004;3,2,0016;3,3,0007;3,4,0009;3,5,000A;3,6,000B;3,7,000D;3,8,000E;3,9,000F;3,10,0033;3,11,0034;3,12,0028;3,17,005C;3,18,005D;3,19,005E;4,0,00E1;4,2,001D;4,3,001B;4,4,0006;4,5,0019;4,6,0005;4,7,0011;4,8,0010;4,9,0036;4,10,0037;4,11,0038;4,12,00E5;4,15,0052;4,17,0059;4,18,005A;4,19,005B;5,0,00E0;5,1,00E3;5,2,00E2;5,6,002C;5,10,00E6;5,11,00E7;5,12,5223;5,13,00E4;5,14,0050;5,15,0051;5,16,004F;5,17,0062;5,19,0063;5,20,0058".Split(';').Select(e => e.Split(',')).ToDictionary(p => (int.Parse(p[0]) << 5) | int.Parse(p[1]), p => System.Convert.ToInt32(p[2], 16));

    /// <summary>
    /// Hsv holds Leds * 3 bytes in LED order.
    /// </summary>
    public sealed record Snapshot(int Leds, string Firmware, System.Collections.Generic.Dictionary<int, int> Map, byte Type, byte Effect, byte Brightness, byte[] Hsv);
}
