namespace DeviceBattery;

/// <summary>
/// FGG-family boards/models (MAD 60 HE, ATK RS7 V1, MAD 68 HE RGB, NANO68): shared HID constants,
/// block framing, writer detection, and the model table. Everything model-specific lives in <see cref="Mad60Model"/>.
/// </summary>
internal static class Mad60He
{
    public const int Vid = 0x373B;
    public const uint Usage = 0xFF600061;
    public const int Rs7FastMs = 17;
    public const double Rs7SlowHoldSec = 30;
    /// <summary>
    /// The second block of a 15-column row carries 7 cells (8 + 7 = 15); every other block carries
    /// 8.
    /// </summary>
    public static int BlockSize(int cols, int col) => col == 8 && cols == 15 ? 7 : 8;
    public static List<byte[]> Blocks(Mad60Model m, byte[] col, byte[] prev, bool tailFill, bool onlyChanged)
    {
        List<byte[]> o = new List<byte[]>();
        for (int r = 0; r < m.Rows; r++)
            foreach (int sc in new int[] { 0, 8 })
            {
                // 5 header bytes plus up to 8 RGB triples: 5 + 8 * 3 = 29.
                byte[] p = new byte[29];
                p[0] = 7; p[1] = 66; p[2] = (byte)r; p[3] = (byte)sc;
                p[4] = (byte)BlockSize(m.Cols, sc);
                // The block starts as unchanged only when diffing is on and prev matches in
                // length; any differing copied cell clears it, and unchanged blocks are not sent.
                bool same = onlyChanged && prev != null && prev.Length == col.Length;
                for (int i = 0; i < p[4]; i++)
                {
                    int ch = sc + i, idx = r * m.Cols + ch;
                    // Channels past the last column stay zero unless tailFill is set, which copies
                    // the next row's leading cells; the grid-size bound stops reads past the final
                    // cell.
                    if (ch >= m.Cols && !(tailFill && idx < m.Rows * m.Cols)) continue;
                    Array.Copy(col, idx * 3, p, 5 + i * 3, 3);
                    if (same && (prev[idx * 3] != col[idx * 3] || prev[idx * 3 + 1] != col[idx * 3 + 1]
                                 || prev[idx * 3 + 2] != col[idx * 3 + 2])) same = false;
                }
                if (!same) o.Add(p);
            }
        return o;
    }
    public static string Hint => Mad60.Hint;
    static bool NameOk(HidSharp.HidDevice d, string key)
    {
        // A null key accepts any product name.
        if (key == null) return true;
        // Spaces are stripped and case folded, so "Mad 60" matches key "MAD60"; a failed name read
        // rejects the device.
        try { return (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains(key); }
        catch { return false; }
    }
    public static HidSharp.HidDevice Find(int pid, Mad60Model m)
    {
        try
        {
            return HidFind.Find(Vid, pid, Usage, 33, null, d =>
            {
                if (!NameOk(d, m.NameKey)) return false;
                if (m == Mad68)
                {
                    string path = d.DevicePath ?? "";
                    if (!path.Contains("mi_01", StringComparison.OrdinalIgnoreCase)) return false;
                    bool input32 = d.GetReportDescriptor().InputReports
                        .Any(r => r.ReportID == 0 && (r.Length == 32 || r.Length == 33));
                    bool output32 = d.GetReportDescriptor().OutputReports
                        .Any(r => r.ReportID == 0 && (r.Length == 32 || r.Length == 33));
                    return input32 && output32;
                }
                return true;
            });
        }
        catch { return null; }
    }
    /// <summary>
    /// Same bounds as the restore guard, so a read result can later pass as a restore.
    /// </summary>
    public static bool FxOk(byte[] r) => r != null && r.Length >= 9 && r[0] == 8 && r[1] == 65
                                         && r[2] <= 39 && r[3] <= 15 && r[8] <= 210;
    static readonly object gate = new object();
    static readonly Dictionary<int, Session> pending = new Dictionary<int, Session>();
    public static Session Pending(int pid) { lock (gate) return pending.TryGetValue(pid, out var s) ? s : null; }
    /// <summary>
    /// A null session removes the entry.
    /// </summary>
    public static void SetPending(int pid, Session s) { lock (gate) { if (s == null) pending.Remove(pid); else pending[pid] = s; } }
    public record Session(byte[] Orig, byte[] Start, (int r, int sc, byte[] bytes)[] Backup);
    // Request guard applied before every send: only the known write shapes pass, with every
    // unused byte zero; everything else is refused.
    public static bool Allowed(byte[] p, Session s, int rows, int cols = 14)
    {
        if (p.Length != 32) return false;
        if (p[0] == 0x01) return Z(1);
        if (p[0] == 0x08 && p[1] == 0x41) return Z(2);
        if (p[0] == 0x07 && p[1] == 0x42) // block write: [07 42 row col cnt, rgb...]
            return Blk() && Z(5 + 3 * p[4]);
        if (p[0] == 0x08 && p[1] == 0x45) return Blk() && Z(5);
        if (p[0] == 0x07 && p[1] == 0x41) // firmware config restore
        {
            // Restore is refused without a session and passes only when bytes 2..8 equal the saved
            // Start or Orig snapshot.
            if (s == null || !Z(9) || p[2] > 39 || p[8] > 210) return false;
            byte[] expect = p[2..9];
            return expect.SequenceEqual(s.Start) || expect.SequenceEqual(s.Orig);
        }
        return false;
        bool Z(int i) { for (int k = i; k < 32; k++) if (p[k] != 0) return false; return true; }
        // cols defaults to 14, so a 15-column board must pass its own width or its 7-cell block
        // fails the count check.
        bool Blk() => p[2] <= rows - 1 && (p[3] == 0 || p[3] == 8) && p[4] == BlockSize(cols, p[3]);
    }
    /// <summary>
    /// Longer input is truncated to 32 bytes and shorter input is zero-padded.
    /// </summary>
    public static byte[] Pkt(params byte[] a) { byte[] p = new byte[32]; Array.Copy(a, p, Math.Min(32, a.Length)); return p; }
    /// <summary>
    /// MAD 60 HE - 5x14 grid, one board per product id.
    /// </summary>
    public static readonly Mad60Model Mad60 = new Mad60Model(
        "mad60he", "MAD 60 HE", "lights.mad60he.",
        new[] { 0x1054, 0x11C2, 0x1202, 0x1055, 0x1056, 0x105D, 0x1121, 0x1122 },
        5, 14, "mad60he_map.json", "MAD60", true, "FGG HUB",
        "只支持插线；用前先关掉 FGG HUB 网页驱动。停止后如果灯没回原样，拔插一次 USB 线即可");

    /// <summary>
    /// ATK RS7 V1 - MAD 60 HE with two extra columns and a sixth row (6x16), USB 373B:1044.
    /// Hub is ATK HUB.
    /// </summary>
    public static readonly Mad60Model Rs7V1 = new Mad60Model(
        "atk-rs7v1", "ATK RS7 · 测试", "lights.atk-rs7v1.",
        new[] { 0x1044 }, 6, 16, "rs7v1_map.json", null, false,
        "ATK HUB", "只支持插线；用前先关掉 ATK HUB 网页驱动（hub.atkgear.com）。测试版，键位不对请用校准；停止后如果灯没回原样，拔插一次 USB 线即可");

    /// <summary>
    /// MAD 68 HE RGB (USB 373B:1058/105C). 5x15 grid on the same 0xFF600061 interface;
    /// only the MI_01 interface with 32/33-byte reports is used.
    /// </summary>
    public static readonly Mad60Model Mad68 = new Mad60Model(
        "mad68he-legacy", "MAD 68 HE RGB · 有线实验适配", "lights.mad68he-legacy.",
        new[] { 0x1058, 0x105C }, 5, 15, "tuner_mad68he_legacy_map.json", "MAD68",
        true, "FGG HUB",
        "插线后退出 FGG HUB。Peldera 会先读取原灯效和 75 格灯色，停止时写回。");

    /// <summary>
    /// 美加狮 NANO68 LL (USB 373B:10A3/10C5). Uses the MAD 68 HE RGB map across a 75-slot 5x15 grid.
    /// </summary>
    public static readonly Mad60Model Nano68Ll = new Mad60Model(
        "nano68-ll", "美加狮 NANO68 · 测试", "lights.nano68-ll.",
        new[] { 0x10A3, 0x10C5 }, 5, 15, "tuner_mad68he_legacy_map.json", "NANO68",
        true, "FGG HUB",
        "插线后退出 FGG HUB 网页驱动（hub.fgg.com.cn）。测试版，灯位不对请用校准；Peldera 会先读取原灯效和 75 格灯色，停止时写回。");

    public static readonly Mad60Model[] Models = { Mad60, Rs7V1, Mad68, Nano68Ll };
    public static readonly Board[] Boards = Models.SelectMany(m => m.Pids.Select(pid =>
    {
        string tag = m.Tag(pid);
        return new Board
        {
            Id = tag, Title = m.Title, P = m.P, DeviceTag = $"VID_373B&PID_{pid:X4}",
            Keys = m.Map.keys, Leds = m.Map.leds,
            MakeLink = () => new Mad60HeLink(m, pid),
            Present = () => Find(pid, m) != null,
        };
    })).ToArray();
}
