using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Frame link for a TunerUsb.Profile: each frame is the profile's packets rendered with the
/// colours (Profile.Frame), written in order as feature or output reports, with each packet's
/// delay after it. A failed write closes the stream; the next frame reopens it at most once a
/// second.
/// </summary>
sealed class TunerUsbLink : IFrameLink
{
    readonly TunerUsb.Profile p;
    readonly object io = new();
    HidStream? s;
    DateTime lastTry = DateTime.MinValue;

    public TunerUsbLink(TunerUsb.Profile p) { this.p = p; }

    public bool Connected => s != null;
    public int FrameMs => p.FrameMs;
    public string? OfflineNote => TunerUsb.Hint;

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (s == null)
            {
                if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
                lastTry = DateTime.UtcNow;
                var d = TunerUsb.Find(p);
                try { s = d?.Open(); } catch { s = null; }
                if (s == null) return false;
                s.WriteTimeout = 500;
            }
            try
            {
                var frame = p.Frame(rgb);
                for (int i = 0; i < frame.Length; i++)
                {
                    if (p.Packets![i].Feature) s.SetFeature(frame[i]); else s.Write(frame[i]);
                    if (p.Packets[i].DelayMs > 0) Thread.Sleep(p.Packets[i].DelayMs);
                }
                return true;
            }
            catch (Exception e) when (e is IOException or TimeoutException or ObjectDisposedException)
            {
                Release();
                return false;
            }
        }
    }

    public void Release() { lock (io) { try { s?.Dispose(); } catch { } s = null; } }
}

/// <summary>
/// Boards sharing one SinoWealth id (258A:0049) tell their model apart by the model number in
/// feature report 5: bytes 1-2, little-endian. Each device path is asked once unless refresh.
/// </summary>
static class TunerSinoModel
{
    static readonly Dictionary<string, int?> seen = new();

    public static bool Matches(HidDevice d, int[] models, bool refresh)
    {
        var path = d.DevicePath ?? "";
        int? model;
        lock (seen)
            if (refresh || !seen.TryGetValue(path, out model)) seen[path] = model = Read(d);
        return model is int m && models.Contains(m);
    }

    static int? Read(HidDevice d)
    {
        try
        {
            using var s = d.Open();
            var b = new byte[Math.Max(3, d.GetMaxFeatureReportLength())];
            b[0] = 5;
            s.GetFeature(b);
            return b[1] | b[2] << 8;
        }
        catch { return null; }
    }
}

/// <summary>Cooler Master product ids that take the "cm-direct2" packet set.</summary>
static class CmDirectSession
{
    public static readonly int[]? Pids = { 0x0047, 0x0055, 0x0057, 0x0089, 0x008D };
}

/// <summary>
/// Wooting One (v1 firmware) colour reports: each rendered packet ends with a CRC-16/CCITT
/// (poly 0x1021, start 0xFFFF) of bytes 1..126, little-endian in bytes 127 and 128.
/// </summary>
static class WootingOneFrame
{
    public static byte[][] Render(TunerUsb.Packet[] packets, byte[] rgb) =>
        packets.Select(p =>
        {
            var d = p.Render(rgb);
            ushort crc = Crc(d, 1, 126);
            d[127] = (byte)crc; d[128] = (byte)(crc >> 8);
            return d;
        }).ToArray();

    internal static ushort Crc(byte[] d, int from, int n)
    {
        ushort c = 0xFFFF;
        for (int i = from; i < from + n; i++)
        {
            c ^= (ushort)(d[i] << 8);
            for (int k = 0; k < 8; k++) c = (c & 0x8000) != 0 ? (ushort)(c << 1 ^ 0x1021) : (ushort)(c << 1);
        }
        return c;
    }
}
