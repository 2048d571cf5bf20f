/*
 * Builds and checks the 32-byte packets for a 2.4G receiver, and keeps the last battery reading
 * for the tray tooltip. A light link calls LinkOpening before it opens the interface and
 * LinkClosed after, and both also update the status text. Frames are encoded by Frame and can be
 * screened with Allowed before writing. A reply goes through Pct, and its percentage is handed to
 * Note, which feeds both BatteryTap and Diag.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>AL98 PRO 的 2.4G 接收器(0C45:FEFC),32 字节包(发出时前加报告号 0):
/// AA 10 读设备信息,AA 37 读电量(回包第 3 字节是百分比),AA 35 画面包:包号、颗数、14 颗 RGB565(高字节在前),8 包一帧 112 颗。</summary>
internal static class AL98ProRx
{
    public const string Tag = "yunzii-al98pro-24g";
    public const int Vid = 0x0C45, Pid = 0xFEFC, Len = 32, PerPacket = 14, Packs = 8;

    /// <summary>
    /// These three fields are static and only read back by Diag; level stays null until the first
    /// Note.
    /// </summary>
    private static int? level;
    private static DateTime levelAt;
    private static string state = "还没有打开过接收器";

    public static HidDevice? Find()
    {
        // The report length asked for is Len + 1, leaving room for the leading report number, and
        // any exception during the lookup counts as no device.
        try { return HidFind.Find(Vid, Pid, null, Len + 1); }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    /// <summary>托盘里"没有读到电量"那一行的悬停说明。</summary>
    public static string Diag => $"AL98 PRO 接收器 {Vid:X4}:{Pid:X4}:{state}" +
        (level is int v ? $";上次电量 {v}%({levelAt:HH:mm:ss})" : ";还没读到电量(推灯时每 60 秒读一次)");

    /// <summary>开灯光接口前向电量那边登记;拿不到许可就先不开。</summary>
    public static bool LinkOpening() { state = "打开灯光接口"; return BatteryTap.Shared.LinkOpening(Tag); }

    public static void LinkClosed() { state = "灯光接口已关"; BatteryTap.Shared.LinkClosed(Tag); }

    static byte[] Cmd(byte c) { var p = new byte[Len]; p[0] = 0xAA; p[1] = c; return p; }
    public static byte[] Info() => Cmd(0x10);
    public static byte[] Battery() => Cmd(0x37);

    /// <summary>整帧 → 8 个 AA 35 包;灯号 i 的颜色取 rgb[i * 3 ..],不够的当黑。</summary>
    public static byte[][] Frame(byte[] rgb)
    {
        var res = new byte[Packs][];
        for (int n = 0; n < Packs; n++)
        {
            var p = Cmd(0x35); p[2] = (byte)n; p[3] = PerPacket;
            for (int k = 0; k < PerPacket; k++)
            {
                // This is the byte offset of LED n*14+k in the flat RGB array: packet 2, slot 3 is
                // LED 31 at offset 93. Slots past the end of the array stay zero, which is black.
                int i = (n * PerPacket + k) * 3;
                if (i + 2 >= rgb.Length) continue;
                int c = HpGt06Protocol.Rgb565(rgb[i], rgb[i + 1], rgb[i + 2]);
                // The 14 colours take two bytes each, filling p[4..31], which is exactly the
                // 32-byte packet.
                p[4 + k * 2] = (byte)(c >> 8); p[5 + k * 2] = (byte)c;
            }
            res[n] = p;
        }
        return res;
    }

    /// <summary>白名单:原样的 AA 10 / AA 37,或包号 0..7、颗数 14 的 AA 35。</summary>
    public static bool Allowed(byte[] p)
    {
        if (p is not { Length: Len } || p[0] != 0xAA) return false;
        // The info and battery commands must match exactly, with every byte after the command
        // zero; AA 35 packets are checked only for index and count, never for their colour bytes.
        if (p[1] is 0x10 or 0x37) return p.Skip(2).All(b => b == 0);
        return p[1] == 0x35 && p[2] < Packs && p[3] == PerPacket;
    }

    /// <summary>AA 37 回包里的电量(读到 33 字节时首字节是报告号);不是电量回包或超过 100 给 null。</summary>
    public static int? Pct(byte[] buf, int n)
    {
        // A 33-byte read carries the report number first: with n = 33, buf[1] = AA, buf[2] = 37
        // and buf[3] = 85, the result is 85.
        int off = n == Len + 1 ? 1 : 0;
        if (n - off < 3 || buf[off] != 0xAA || buf[off + 1] != 0x37 || buf[off + 2] > 100) return null;
        return buf[off + 2];
    }

    public static void Note(int pct)
    {
        level = pct; levelAt = DateTime.Now; state = "推灯中";
        // The reading is always recorded as not charging.
        BatteryTap.Shared.Note(Tag, BatteryFamily.HfdAA37, new BatteryValue(pct, false), "AL98 PRO");
    }
}
