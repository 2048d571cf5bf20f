using HidSharp;

namespace DeviceBattery;

/// <summary>
/// NuPhy keyboards on NuPhyIO firmware (19F5, usage page 1 / usage 0, 65-byte output reports).
/// Request: 00 | 55 cmd 00 sum | len offLo offHi mode | payload; sum is the low byte of bytes 4..63
/// of the frame, and the payload is XORed with the EE handshake key. Replies start AA cmd with the
/// payload at byte 8 of the frame. Only the commands NuPhyIoLink uses pass (Pkt returns null).
/// </summary>
internal static class NuPhyIo
{
    public const int Vid = 0x19F5;

    /// <summary>Leds is the map's LED count (D1 must read it back); KeyLeds the key LEDs that are sent.</summary>
    public sealed class Model
    {
        public string Id { get; }
        public string Title { get; }
        public int Pid { get; }
        public Version? MinFw { get; }
        public (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map { get; }
        public byte Leds => (byte)Map.LedCount;
        public int KeyLeds => Map.Keys.Length == 0 ? 0 : Map.Keys.Max(k => k.Slot) + 1;

        public Model(string id, string title, int pid, string map, Version? minFw = null)
        { Id = id; Title = title; Pid = pid; MinFw = minFw; Map = UnitMap.Load(map); }
    }

    public static readonly Model Air75V3 = new("nuphy-air75v3", "NuPhy Air75 V3 · 实验", 0x1028, "nuphy_air75v3_map.json");
    public static readonly Model Air65V3 = new("nuphy-air65v3", "NuPhy Air65 V3 · 测试", 0x102B, "nuphy_air65v3_map.json", new Version(1, 0, 5, 6));
    public static readonly Model Halo65V2 = new("nuphy-halo65v2", "NuPhy Halo65 V2 · 测试", 0x1036, "nuphy_halo65v2_map.json");
    public static readonly Model Halo75V2 = new("nuphy-halo75v2", "NuPhy Halo75 V2 · 测试", 0x1037, "nuphy_halo75v2_map.json");
    static readonly Model[] Models = [Air75V3, Air65V3, Halo65V2, Halo75V2];

    public static bool Is(string id) => Models.Any(m => m.Id == id);

    public static readonly Board[] Boards = Models.Select(m => new Board
    {
        Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".", DeviceTag = $"VID_{Vid:X4}&PID_{m.Pid:X4}",
        Keys = m.Map.Keys, Leds = m.Leds, FeedbackDevice = () => Find(m.Pid),
        MakeLink = () => new NuPhyIoLink(m), Present = () => Find(m.Pid) != null,
    }).ToArray();

    public static HidDevice? Find(int pid)
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Vid, pid).FirstOrDefault(d =>
            {
                try { return d.GetMaxOutputReportLength() >= 65 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0x00010000u)); }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// One request, or null when the whitelist refuses it: EE (handshake, 36 bytes, header zero),
    /// reads A0 / A1 / D1 / D5 (4-byte header only), D6 (one byte at 0 or 4 of the effect
    /// record) and D8 (up to 14 LEDs of 4 bytes, each index below leds).
    /// </summary>
    public static byte[]? Pkt(byte cmd, byte[] data, byte key, int leds, bool raw)
    {
        bool ok = cmd switch
        {
            0xEE => raw && data.Length == 36 && data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 0,
            0xA0 or 0xA1 or 0xD1 or 0xD5 => !raw && data.Length == 4 && data[0] > 0 && data[0] <= 56,
            0xD6 => !raw && data.Length == 5 && data[0] == 1 && data[1] is 0 or 4 && data[2] == 0,
            0xD8 => !raw && data.Length >= 8 && data.Length <= 60 && data[0] == data.Length - 4
                    && Enumerable.Range(0, (data.Length - 4) / 4).All(i => data[4 + i * 4] < leds),
            _ => false,
        };
        if (!ok) return null;
        var f = new byte[65];
        f[1] = 0x55; f[2] = cmd;
        Array.Copy(data, 0, f, 5, Math.Min(4, data.Length));
        for (int i = 4; i < data.Length; i++) f[5 + i] = (byte)(data[i] ^ key);
        int sum = 0; for (int i = 5; i < 65; i++) sum += f[i];
        f[4] = (byte)sum;
        return f;
    }

    /// <summary>A1 回包(已解 key)前 4 字节是固件版本 a.b.c.d。</summary>
    public static Version? FwVersion(byte[]? idt) => idt is { Length: >= 4 } ? new Version(idt[0], idt[1], idt[2], idt[3]) : null;

    /// <summary>Air75 V3:固件 1.0.16.6 起 D5 原灯效记录是 17 字节;更旧或读不到版本返回 0(不改灯效)。</summary>
    public static int AirStateLength(byte[]? idt) => FwVersion(idt) is { } v && v >= new Version(1, 0, 16, 6) ? 17 : 0;
}
