/*
 * Describes one keyboard family's light port and builds its frames. Packets turns 140 RGB slots
 * into sixteen 5F HSV packets, and Allowed is the check every outgoing packet must pass. Map,
 * extraIn and Boards turn a JSON layout into one Board per Models entry; static initialisers run
 * in textual order, so Map must stay above the fields that read it.
 */
using HidSharp;
namespace DeviceBattery;

/// <summary>
/// GTS68 的灯光口(usage 0xFF60 / 0x61,32 字节定长包)。
/// </summary>
internal static class GTS68
{
    public const int Vid = 0x36F9, Leds = 140, PerPacket = 9, Len = 32;
    public const uint Usage = 0xFF60_0061;

    /// <summary>
    /// Any lookup failure is reported as null, so callers only test for a missing device.
    /// </summary>
    public static HidDevice Find(int pid)
    { try { return HidFind.Find(Vid, pid, Usage); } catch { return null; } }

    /// <summary>
    /// 允许发出去的包:6A/6B 模式帧(其余字节为 0),以及 5F HSV 包(起点按 9 对齐、1..9 颗、尾部为 0)。
    /// </summary>
    public static bool Allowed(byte[] p)
    {
        if (p == null || p.Length != Len) return false;
        if (p[0] is 0x6A or 0x6B) return p.Skip(1).All(b => b == 0);
        if (p[0] != 0x5F) return false;
        // Start is big-endian in bytes 1–2 and count is in byte 3; each LED takes three HSV bytes
        // from byte 4 onward, and every byte after them must be zero.
        int start = (p[1] << 8) | p[2], count = p[3];
        if (start % 9 != 0 || count < 1 || count > 9 || start + count > Leds) return false;
        return p.Skip(4 + count * 3).All(b => b == 0);
    }

    public static (byte, byte, byte) Hsv(byte r, byte g, byte b)
    {
        static byte q(double v) => (byte)Math.Clamp(Math.Round(v * 255, MidpointRounding.AwayFromZero), 0, 255);
        double ri = r / 255.0, gi = g / 255.0, bi = b / 255.0;
        double max = Math.Max(ri, Math.Max(gi, bi)), min = Math.Min(ri, Math.Min(gi, bi)), df = max - min;
        double h = 0;
        if (df > 0)
        {
            // Hue is measured in sixths of a turn and scaled to 0..255. Pure blue has its max on
            // b, so h = 4/6, giving (170, 255, 255); grey gives hue and saturation 0.
            h = max == ri ? (gi - bi) / df : max == gi ? (bi - ri) / df + 2 : (ri - gi) / df + 4;
            h /= 6; if (h < 0) h += 1;
        }
        double s = max > 0 ? df / max : 0;
        return (q(h), q(s), q(max));
    }

    public static bool IsUpper(int led) => led >= 72 && led < Leds;

    /// <summary>一帧 = 140 颗灯,每包 9 颗的 HSV,共 16 个 5F 包。</summary>
    public static List<byte[]> Packets(byte[] rgbIn, byte[] alt = null)
    {
        // Input is padded or cut to 140 slots before DualLed.Fill applies the layout's copy pairs
        // and AltFrame.
        var rgb = new byte[Leds * 3]; Array.Copy(rgbIn, rgb, Math.Min(rgbIn.Length, rgb.Length));
        DualLed.Fill(rgb, (byte[])rgb.Clone(), extraIn, alt, IsUpper, false);
        var list = new List<byte[]>();
        for (int start = 0; start < Leds; start += PerPacket)
        {
            // The last packet starts at 135 and carries 5 LEDs.
            int count = Math.Min(PerPacket, Leds - start);
            var p = new byte[Len]; p[0] = 0x5F; p[1] = (byte)(start >> 8); p[2] = (byte)start; p[3] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                int g = start + i;
                var (h, s, v) = Hsv(rgb[g * 3], rgb[g * 3 + 1], rgb[g * 3 + 2]);
                p[4 + i * 3] = h; p[5 + i * 3] = s; p[6 + i * 3] = v;
            }
            list.Add(p);
        }
        return list;
    }

    public static readonly (int Pid, string Key, string Title)[] Models =
        { (0xAB17, "gts68", "GTS68 · 测试"), (0xAB18, "gts68pro", "GTS68 PRO · 测试") };
    /// <summary>灯位布局,从 gts68_map.json 读取。</summary>
    public static readonly (KeySlot[] Keys, int Pad, (int Dst, int Src)[] Extra) Map = UnitMap.Load("gts68_map.json");

    /// <summary>
    /// Copy pairs that point past the 140 LEDs are dropped.
    /// </summary>
    static readonly (int Dst, int Src)[] extraIn = Map.Extra.Where(e => e.Dst < Leds && e.Src < Leds).ToArray();

    public static readonly Board[] Boards = Models.Select(m => new Board
    {
        Id = m.Key, Title = m.Title, P = "lights." + m.Key + ".", DeviceTag = $"VID_36F9&PID_{m.Pid:X4}",
        Keys = Map.Keys, Leds = GTS68.Leds,
        MakeLink = () => new GTS68Link(m.Pid, m.Key),
        Present = () => Find(m.Pid) != null
    }).ToArray();
}
