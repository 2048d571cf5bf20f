using System.Drawing;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>CMK87 keyboard lighting interface: device lookup and the key map loaded from cmk87_map.json.</summary>
static class CMK87
{
    public const uint Usage = 0xFF1B0091u;

    public static HidDevice? Find(int vid, int pid) => HidFind.Find(vid, pid, Usage);

    public static bool Present(int vid, int pid)
    {
        try
        {
            var d = Find(vid, pid);
            FLModel.Diag(vid, pid, d);
            if (d == null) return false;
            var model = FLModel.Of(d);
            // A device whose model cannot be read still counts as present.
            return model == null || model.Contains("K217");
        }
        catch { return false; }
    }

    /// <summary>Key slots and the extra (dst, src) slot copies from the bundled map.</summary>
    public static readonly (KeySlot[] keys, (int dst, int src)[] extra) Map = Load();

    public static (KeySlot[] Keys, (int dst, int src)[] extra) Load(string resource = "cmk87_map.json")
    {
        using var s = KeyMap.Resource(resource);
        if (s == null) return ([], []);
        var n = JsonNode.Parse(s)!;
        // Example: a canvas 1000 wide and a template 900 wide give dx = 50.
        var dx = (KeyMap.Canvas.Width - n["template"]![0]!.GetValue<int>()) / 2f;  // content is left-aligned in the template; centre over the base
        var keys = n["keys"]!.AsArray().Select(n =>
        {
            // rect is [left, top, right, bottom] and becomes x, y, width, height; a missing code
            // becomes 0.
            var r = n!["rect"]!.AsArray().Select(x => (float)x!.GetValue<int>()).ToArray();
            return new KeySlot(n["slot"]!.GetValue<int>(), n["name"]!.GetValue<string>(), n["code"]?.GetValue<int>() ?? 0,
                new RectangleF(r[0] + dx, r[1], r[2] - r[0], r[3] - r[1]));
        }).ToArray();
        var extra = (n["extra"]?.AsArray().Select(e => (e![0]!.GetValue<int>(), e[1]!.GetValue<int>())).ToArray()) ?? [];
        return (keys, extra);
    }

    /// <summary>Hands the lighting back to the keyboard's onboard effects on every known model.</summary>
    public static void RestoreOnboard()
    {
        foreach (var (vid, pid) in new[] { (0x0416, 0xC345), (0x05AC, 0x024F), (0x0416, 0xB23C) })
        {
            try
            {
                using var s = Find(vid, pid)?.Open();
                // Data 0 leaves direct mode, as in Release; Send enters it with 1.
                s?.Write(Cmk87Link.Packet(0x17, 0, 0, [0]));
            }
            catch { }
        }
    }
}

/// <summary>Streams per-key colours to a CMK87 keyboard.  Only the 54-byte pages that changed are sent, with a full frame at least once a second and a keep-alive of the direct mode.</summary>
sealed class Cmk87Link : IFrameLink, ISpaceSegmentLink
{
    readonly int vid;
    readonly int pid;
    readonly int[] bank1;
    readonly int kbmLights;
    readonly Dictionary<int, int>? remap;
    readonly string? model;
    readonly (int dst, int src)[] extra;
    HidStream? stream;
    bool active;
    byte[]? prev;

    public SpaceSegments? Space { get; set; }
    public bool RawSpace { get; set; }
    public int FrameMs => 18;

    DateTime lastTry = DateTime.MinValue;
    DateTime lastAlive = DateTime.MinValue;
    readonly byte[] rbuf = new byte[65];
    DateTime lastFull = DateTime.MinValue;
    DateTime lastSent = DateTime.MinValue;

    public Cmk87Link(int vid, int pid, (int dst, int src)[]? extra = null, int[]? bank1 = null, string? model = null, Dictionary<int, int>? remap = null, int kbmLights = 0)
    {
        this.kbmLights = kbmLights;
        this.remap = remap;
        this.bank1 = bank1 ?? [];
        this.model = model;
        this.vid = vid;
        this.pid = pid;
        this.extra = extra ?? CMK87.Map.extra;
    }

    public bool Connected => stream != null;

    /// <summary>
    /// Layout is 64 bytes: 1, cmd, bank, 0, idx, len, then data from byte 6, so len above 58
    /// throws.
    /// </summary>
    public static byte[] Packet(byte cmd, byte bank, byte idx, byte[] data, int off = 0, int len = -1)
    {
        if (len < 0) len = data.Length;
        var p = new byte[64];
        p[0] = 1;
        p[1] = cmd;
        p[2] = bank;
        p[4] = idx;
        p[5] = (byte)len;
        Array.Copy(data, off, p, 6, len);
        return p;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reopen attempts are throttled to one per second.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try
        {
            var d = CMK87.Find(vid, pid);
            if (d == null || model != null && Nuvoton.ModelId(d) != model) return false;
            stream = d.Open();
            if (stream != null)
            {
                stream.WriteTimeout = 200;
                stream.ReadTimeout = 30;
            }
        }
        catch { stream = null; }
        // After any open attempt, the next Send re-enters direct mode and sends a full frame.
        active = false;
        prev = null;
        return stream != null;
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        active = false;
        prev = null;
    }

    void Write(byte[] p)
    {
        stream!.Write(p);
        // Each write waits up to 30 ms for a reply; only a timeout is tolerated, and other errors
        // reach Send, which drops the stream.
        try { stream.Read(rbuf); }
        catch (TimeoutException) { }
    }

    internal byte[] Colors(byte[] rgb)
    {
        // Bank 1 holds 33 lights by default, otherwise the highest bank1 index plus one, e.g.
        // [0,5,2] gives 18 bytes.
        var bank1Bytes = bank1.Length == 0 ? 99 : (bank1.Max() + 1) * 3;
        var b = new byte[396 + bank1Bytes];
        Array.Copy(rgb, b, Math.Min(396, rgb.Length));
        if (remap != null)
        {
            foreach (var (dst, src) in remap)
            {
                if ((src + 1) * 3 > rgb.Length) continue;
                // Destinations from 132 up index into bank1. The source is cleared so the colour
                // is not shown twice.
                var at = dst < 132 ? dst : 132 + bank1[dst - 132];
                Array.Copy(rgb, src * 3, b, at * 3, 3);
                Array.Clear(b, src * 3, 3);
            }
        }
        if (!RawSpace)
        {
            // Runs after remap, in listed order, so a later pair sees earlier copies.
            foreach (var (dst, src) in extra)
                Array.Copy(b, src * 3, b, dst * 3, 3);
            Space?.Fill(b, rgb, null);
        }
        return b;
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            if (!active || (DateTime.UtcNow - lastAlive).TotalSeconds > 1)
            {
                if (!active) prev = null;
                Write(Packet(0x17, 0, 0, [1]));
                active = true;
                lastAlive = DateTime.UtcNow;
            }
            var frame = Colors(rgb);
            // An unchanged frame is skipped only within 0.3 s of the last send.
            if (prev != null && frame.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.3)
                return true;
            var full = prev == null || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
            if (full) lastFull = DateTime.UtcNow;

            // 396 bytes give 8 pages, the last holding 18 bytes; kbmLights 100 gives 300 bytes in
            // 6 pages, the last holding 30.
            var keyBytes = kbmLights == 0 ? 396 : kbmLights * 3;
            for (var off = 0; off < keyBytes; off += 54)
            {
                var len = Math.Min(54, keyBytes - off);
                if (full || !frame.AsSpan(off, len).SequenceEqual(prev.AsSpan(off, len)))
                    Write(Packet(0x0F, 0, (byte)(off / 54), frame, off, len));
            }
            // Bank 1 is never diffed: it gets either one zeroed 27-byte page 2 or every page each
            // frame.
            if (kbmLights != 0)
                Write(Packet(0x0F, 1, 2, new byte[27]));
            else
                for (var off = 396; off < frame.Length; off += 54)
                    Write(Packet(0x0F, 1, (byte)((off - 396) / 54), frame, off, Math.Min(54, frame.Length - off)));

            prev = frame;
            lastSent = DateTime.UtcNow;
            return true;
        }
        catch
        {
            Drop();
            return false;
        }
    }

    public void Release()
    {
        if (!active || stream == null) return;
        try { Write(Packet(0x17, 0, 0, [0])); }
        catch { Drop(); }
        // Direct mode counts as left even when the write failed.
        active = false;
    }
}
