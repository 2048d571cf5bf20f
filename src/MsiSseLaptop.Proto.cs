using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// MSI laptops with SteelSeries per-key RGB: the keyboard's lighting interface 1038:1122 and the light bar /
/// logo interface 1038:1161. It holds the key map, the whitelist and the 0C frame packets that
/// MsiSseLaptopLink sends, one feature report each. A 0C frame only sets colours in the keyboard's memory.
/// Packet: report id 00, then 0C 00 n, then n entries of (light id, R, G, B) with the ids rising; the link
/// pads it to the report length.
/// </summary>
internal static class MsiSseLaptop
{
    public const int Vid = 0x1038, Pid = 0x1122, BarPid = 0x1161;
    public const string Id = "msi-sse-laptop", Title = "微星笔记本(赛睿逐键 RGB)· 实验", MapFile = "msi_sse_laptop_map.json";
    const byte Cmd = 0x0C;
    /// <summary>4 header bytes + 130 × 4 = 524 bytes, inside the 525-byte feature report.</summary>
    public const int MaxEntries = 130;
    /// <summary>The light bar's LEDs, left to right; each shows the keys above its stretch of the keyboard.</summary>
    public const int BarLeds = 12;
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map = UnitMap.Load(MapFile);
    static readonly int[] Slots = Map.Keys.Select(k => k.Slot).Where(s => s >= 0 && s < 128).Distinct().OrderBy(s => s).Take(MaxEntries).ToArray();

    /// <summary>The keyboard entries of a frame: (slot, R, G, B) for each mapped key; a short frame leaves keys black.</summary>
    public static byte[] ToKb(byte[] rgb)
    {
        var e = new byte[Slots.Length * 4];
        for (int i = 0; i < Slots.Length; i++)
        {
            int s = Slots[i]; e[i * 4] = (byte)s;
            if ((s + 1) * 3 <= rgb.Length) Array.Copy(rgb, s * 3, e, i * 4 + 1, 3);
        }
        return e;
    }

    /// <summary>The light bar's entries: LED i takes the mean colour of the keys in the i-th of BarLeds columns.</summary>
    public static byte[] ToBar(byte[] rgb)
    {
        var keys = Map.Keys.Where(k => k.Slot >= 0 && (k.Slot + 1) * 3 <= rgb.Length).ToArray();
        var e = new byte[BarLeds * 4];
        if (keys.Length == 0) { for (int i = 0; i < BarLeds; i++) e[i * 4] = (byte)i; return e; }
        double x0 = keys.Min(k => k.Rect.Left), w = Math.Max(1, keys.Max(k => k.Rect.Right) - x0);
        for (int i = 0; i < BarLeds; i++)
        {
            var col = keys.Where(k => Math.Min(BarLeds - 1, (int)((k.Cx - x0) / w * BarLeds)) == i).ToArray();
            e[i * 4] = (byte)i;
            for (int c = 0; c < 3 && col.Length > 0; c++) e[i * 4 + 1 + c] = (byte)Math.Round(col.Average(k => rgb[k.Slot * 3 + c]));
        }
        return e;
    }

    public static byte[] KbPacket(byte[] entries) => Packet(entries);
    public static byte[] BarPacket(byte[] entries) => Packet(entries);
    static byte[] Packet(byte[] entries) => new byte[] { 0x00, Cmd, 0x00, (byte)(entries.Length / 4) }.Concat(entries).ToArray();

    /// <summary>Only 0C frames pass: 1 to 130 whole entries, light ids rising, nothing after them.</summary>
    public static bool Allowed(byte[]? p)
    {
        if (p == null || p.Length < 8 || p[0] != 0 || p[1] != Cmd || p[2] != 0) return false;
        int n = p[3];
        if (n < 1 || n > MaxEntries || p.Length != 4 + n * 4) return false;
        for (int i = 1; i < n; i++) if (p[4 + i * 4] <= p[4 + (i - 1) * 4]) return false;
        return true;
    }

    /// <summary>The interface with usage page FFC0 and a feature report of at least 525 bytes, or null.</summary>
    public static HidDevice? Find(int pid)
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Vid, pid).FirstOrDefault(d =>
            {
                try { return d.GetMaxFeatureReportLength() >= 525 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => u >> 16 == 0xFFC0)); }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    public static void LogLine(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [msi-sse] {s}\n");
        }
        catch { }
    }

    public static readonly Board Board = new()
    {
        Id = Id, Title = Title, P = "lights." + Id + ".", DeviceTag = "VID_1038&PID_1122",
        Keys = Map.Keys, Leds = 128,
        MakeLink = () => new MsiSseLaptopLink(),
        Present = () => Find(Pid) != null,
    };
}
