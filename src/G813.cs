/*
 * Builds the on-screen key layout of one keyboard. BuildLayout lists each key with its name, code,
 * lighting zone and position in key units, then shifts all keys so the leftmost starts at X 0.
 * BuildKeys scales that grid into the bounding box of KeyMap.K99 and returns KeySlots indexed by
 * position in Layout. Present looks for the device by the same IDs that G813Link opens.
 */
using System.Drawing;
using System.Linq;

namespace DeviceBattery;

/// <summary>G813 全尺寸机械键盘：画面布局</summary>
internal static class G813
{
    public const int Vid = 0x046D, Pid = 0xC33F;
    /// <summary>
    /// X, Y, W and H are in key units. Zone is the byte that Push sends to address this key's
    /// light.
    /// </summary>
    public sealed record Key(string Name, int Code, byte Zone, double X, double Y, double W, double H);

    public static bool Present() => HidFind.Present(Vid, Pid);

    static Key[] BuildLayout()
    {
        var ks = new System.Collections.Generic.List<Key>();
        // Without an explicit zone, codes at or above 0xE0 subtract 120 and other codes subtract
        // 3, so Esc (41) gets 38 and left Shift (225) gets 105. Keys with code 0 pass their zone
        // explicitly.
        void K(string n, int code, double x, double y, double w = 1, double h = 1, int zone = -1)
        {
            byte z = zone >= 0 ? (byte)zone : code >= 0xE0 ? (byte)(code - 120) : (byte)(code - 3);
            ks.Add(new Key(n, code, z, x, y, w, h));
        }
        // G keys and the Logo sit at X -1.25. The shift at the end makes them the left column and
        // moves every other key right by 1.25.
        for (int i = 0; i < 5; i++) K($"G{i + 1}", 0, -1.25, 2.4 + i, h: 1.0, zone: 180 + i); // G 侧排高度与主键帽齐
        K("Logo", 0, -1.25, 0.0, h: 0.8, zone: 210);
        // 多媒体键：与 F 行同高，位于数字区上方
        var mcs = new[] { 0x9E, 0x9B, 0x9D, 0x9C };
        for (int i = 0; i < 4; i++) K($"Media{i + 1}", 0, 18.5 + i, 1.10, zone: mcs[i]);
        double r = 1.10;
        K("Esc", 41, 0, r);
        for (int i = 0; i < 4; i++) K($"F{i + 1}", 58 + i, 2 + i, r);
        for (int i = 0; i < 4; i++) K($"F{i + 5}", 62 + i, 6.5 + i, r);
        for (int i = 0; i < 4; i++) K($"F{i + 9}", 66 + i, 11 + i, r);
        K("PrtSc", 70, 15.25, r);
        K("ScrLk", 71, 16.25, r);
        K("Pause", 72, 17.25, r);
        r = 2.4;
        K("` ~", 53, 0, r);
        var digits = new[] { "1 !", "2 @", "3 #", "4 $", "5 %", "6 ^", "7 &", "8 *", "9 (", "0 )" };
        for (int i = 0; i < digits.Length; i++) K(digits[i], 30 + i, 1 + i, r);
        K("- _", 45, 11, r);
        K("= +", 46, 12, r);
        K("Backspace", 42, 13, r, 2);
        K("Insert", 73, 15.25, r);
        K("Home", 74, 16.25, r);
        K("PgUp", 75, 17.25, r);
        K("Num Lock", 83, 18.5, r);
        K("Num /", 84, 19.5, r);
        K("Num *", 85, 20.5, r);
        K("Num -", 86, 21.5, r);
        r = 3.4;
        K("Tab", 43, 0, r, 1.5);
        var top = new (string n, int c)[] { ("Q", 20), ("W", 26), ("E", 8), ("R", 21), ("T", 23),
            ("Y", 28), ("U", 24), ("I", 12), ("O", 18), ("P", 19) };
        for (int i = 0; i < top.Length; i++) K(top[i].n, top[i].c, 1.5 + i, r);
        K("[ {", 47, 11.5, r);
        K("] }", 48, 12.5, r);
        K("\\ |", 49, 13.5, r, 1.5);
        K("Delete", 76, 15.25, r);
        K("End", 77, 16.25, r);
        K("PgDn", 78, 17.25, r);
        K("Num 7", 95, 18.5, r);
        K("Num 8", 96, 19.5, r);
        K("Num 9", 97, 20.5, r);
        K("Num +", 87, 21.5, r, 1, 2);
        r = 4.4;
        K("Caps", 57, 0, r, 1.75);
        var home = new (string n, int c)[] { ("A", 4), ("S", 22), ("D", 7), ("F", 9), ("G", 10),
            ("H", 11), ("J", 13), ("K", 14), ("L", 15), ("; :", 51), ("' \"", 52) };
        for (int i = 0; i < home.Length; i++) K(home[i].n, home[i].c, 1.75 + i, r);
        K("Enter", 40, 12.75, r, 2.25);
        K("Num 4", 92, 18.5, r);
        K("Num 5", 93, 19.5, r);
        K("Num 6", 94, 20.5, r);
        r = 5.4;
        K("Shift", 225, 0, r, 2.25);
        var bottom = new (string n, int c)[] { ("Z", 29), ("X", 27), ("C", 6), ("V", 25), ("B", 5),
            ("N", 17), ("M", 16), (", <", 54), (". >", 55), ("/ ?", 56) };
        for (int i = 0; i < bottom.Length; i++) K(bottom[i].n, bottom[i].c, 2.25 + i, r);
        K("Shift", 229, 12.25, r, 2.75);
        K("↑", 82, 16.25, r);
        K("Num 1", 89, 18.5, r);
        K("Num 2", 90, 19.5, r);
        K("Num 3", 91, 20.5, r);
        K("Num Enter", 88, 21.5, r, 1, 2);
        r = 6.4;
        K("Ctrl", 224, 0, r, 1.25);
        K("Win", 227, 1.25, r, 1.25);
        K("Alt", 226, 2.5, r, 1.25);
        K("Space", 44, 3.75, r, 6.25);
        K("Alt", 230, 10, r, 1.25);
        K("Fn", 0, 11.25, r, 1.25, zone: 111);
        K("Menu", 101, 12.5, r, 1.25);
        K("Ctrl", 228, 13.75, r, 1.25);
        K("←", 80, 15.25, r);
        K("↓", 81, 16.25, r);
        K("→", 79, 17.25, r);
        K("Num 0", 98, 18.5, r, 2);
        K("Num .", 99, 20.5, r);
        // Subtracting minX (-1.25 here) makes the layout start at 0, which BuildKeys relies on
        // when it divides the box width by the largest right edge alone.
        double minX = ks.Min(k => k.X);
        return ks.Select(k => k with { X = k.X - minX }).ToArray();
    }

    /// <summary>按 KeyMap.K99 的边界把 Layout 缩放成画面键位</summary>
    public static KeySlot[] BuildKeys(Key[]? layout = null)
    {
        // Layout must stay declared above Keys: static fields initialise in textual order, and
        // Keys calls this method with layout null.
        layout ??= Layout;
        var keys = KeyMap.K99;
        float bx0 = keys.Min(k => k.Rect.Left), by0 = keys.Min(k => k.Rect.Top);
        float bx1 = keys.Max(k => k.Rect.Right), by1 = keys.Max(k => k.Rect.Bottom);
        // 纵向范围只算主键区（Y≥1），Logo 不计入
        var main = layout.Where(k => k.Y >= 1).ToArray();
        double maxX = layout.Max(k => k.X + k.W);
        // For this layout the main rows run from Y 1.10 to 7.4, so sy maps 6.3 units onto the box
        // height, while sx maps 0..maxX onto its width.
        double minMainY = main.Min(k => k.Y), maxMainY = main.Max(k => k.Y + k.H);
        double sx = (bx1 - bx0) / maxX, sy = (by1 - by0) / (maxMainY - minMainY);
        double gap = 0.08; // 键间隙(单位)
        return layout.Select((k, i) =>
        {
            // Half the gap shifts the key right and the whole gap comes off its width, so a 1u key
            // covers 0.92 units centred in its cell.
            float x = (float)(bx0 + (k.X + gap / 2) * sx), w = (float)((k.W - gap) * sx);
            // Y<1 的键（Logo）画成主键盘上方的细条
            var rect = k.Y < 1
                ? new RectangleF(x, System.Math.Max(2f, by0 - 17), w, 14)
                : new RectangleF(x, (float)(by0 + (k.Y - minMainY + gap / 2) * sy), w, (float)((k.H - gap) * sy));
            // The slot index is the key's position in the layout. This is the same order in which
            // G813Link.Push reads the frame, three bytes per key.
            return new KeySlot(i, k.Name, k.Code, rect);
        }).ToArray();
    }

    /// <summary>键盘布局（ANSI 主键区 + G 键、Logo、多媒体键，单位 1u）</summary>
    public static readonly Key[] Layout = BuildLayout();

    /// <summary>Controls 画面的键位；主键区按 KeyMap.K99 的物理尺寸排版</summary>
    public static readonly KeySlot[] Keys = BuildKeys();
}
