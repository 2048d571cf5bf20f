using HidSharp;

namespace DeviceBattery;

/// <summary>
/// TICKTYPE DP104 on the Peldera test firmware: the same "LM" packets as the EVO75 test firmware
/// (32-byte reports on FF60/0x61), 104 key LEDs, 13 write packets of 8 LEDs (0x10). A board is
/// taken only after it answers the 0x11 query with 104 LEDs; the EVO75 and the WOB boards that
/// share the vendor id are never asked.
/// </summary>
static class TicktypeDp104
{
    public const int Vid = 0x36B0, Leds = 104, Chunk = 8;
    public const string Id = "ticktype-dp104-lm";
    public static volatile string? ActivePath;
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map = UnitMap.Load("ticktype_dp104_lm_map.json");
    public static Board Board = new() { Id = Id, Title = "TICKTYPE DP104 · 实验固件·未实测", P = "lights." + Id + ".", DeviceTag = "VID_36B0",
        Keys = Map.Keys, Leds = Leds, MakeLink = () => new TicktypeDp104Link(), Present = Present };

    static bool Other(int pid) => pid == TicktypeEvo75.Pid || WobLab.Models.Any(m => m.Pid == pid);

    public static HidDevice? Find()
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Vid).FirstOrDefault(d =>
            {
                if (Other(d.ProductID)) return false;
                try { return d.GetMaxOutputReportLength() == 33 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061u)); }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    static byte[] Query() { var p = new byte[32]; p[1] = (byte)'L'; p[2] = (byte)'M'; p[3] = 0x11; return p; }

    /// <summary>整帧里第 c 包 → 32 字节报文:00 'L' 'M' 10 帧号 起始灯 灯数 00,再 8 颗灯的颜色。</summary>
    public static byte[] ChunkPkt(byte frame, int c, byte[] rgb)
    {
        var p = new byte[32];
        // Out-of-range c yields an all-zero packet, which Allowed rejects.
        if (c < 0 || c >= (Leds + Chunk - 1) / Chunk) return p;
        int i = c * Chunk, n = Math.Min(Chunk, Leds - i);
        p[1] = (byte)'L'; p[2] = (byte)'M'; p[3] = 0x10; p[4] = frame; p[5] = (byte)i; p[6] = (byte)n;
        int bytes = Math.Max(0, Math.Min(n * 3, rgb.Length - i * 3));
        if (bytes > 0) Array.Copy(rgb, i * 3, p, 8, bytes);
        return p;
    }

    /// <summary>只放行查询包(0x11)和写帧包(0x10)。</summary>
    public static bool Allowed(byte[]? p)
    {
        if (p == null || p.Length != 32 || p[0] != 0 || p[1] != 'L' || p[2] != 'M') return false;
        if (p[3] == 0x11) { for (int i = 4; i < 32; i++) if (p[i] != 0) return false; return true; }
        if (p[3] != 0x10) return false;
        int i0 = p[5], n = p[6];
        if (n < 1 || n > Chunk || i0 + n > Leds || p[7] != 0) return false;
        for (int i = 8 + n * 3; i < 32; i++) if (p[i] != 0) return false;
        return true;
    }

    /// <summary>回执是 01 + 原包第 1–6 字节;查询回执第 7 字节是灯数 104。</summary>
    public static bool IsAck(byte[] r, int off, byte[] req)
    {
        if (r.Length < off + 8 || r[off] != 1) return false;
        for (int i = 1; i < 7; i++) if (r[off + i] != req[i]) return false;
        return req[3] == 0x11 ? r[off + 7] == Leds : r[off + 7] == req[7];
    }

    static bool Probe(HidDevice d)
    {
        using var s = d.Open(); s.WriteTimeout = 200;
        var rx = new byte[Math.Max(33, d.GetMaxInputReportLength())];
        s.ReadTimeout = 1;
        for (int i = 0; i < 32; i++) { try { if (s.Read(rx) <= 0) break; } catch { break; } }
        var q = Query(); if (!Allowed(q)) return false;
        var w = new byte[33]; Array.Copy(q, 0, w, 1, 32);
        s.Write(w);
        var deadline = DateTime.UtcNow.AddMilliseconds(300);
        while (DateTime.UtcNow < deadline)
        {
            s.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
            int n; try { n = s.Read(rx); } catch (TimeoutException) { break; }
            if (n >= 9 && IsAck(rx, 1, q)) { Log("DP104 握手通过"); return true; }
            if (n >= 2 && rx[1] == 0xFF) break;
        }
        return false;
    }

    public static bool Present()
    {
        var d = Find();
        if (d == null) return false;
        // While a link holds this device path open, presence is reported without probing it again.
        try { if (ActivePath != null && d.DevicePath == ActivePath) return true; } catch { return false; }
        return HidProbe.Check(Id, d, Probe, 1500);
    }

    public static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Id}] {s}\n");
        }
        catch { }
    }
}
