using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

internal static class Yogo75Pro
{
    public const string Id = "atk-yogo75pro";
    public const string Hint = "YOGO75 Pro 有线测试支持。先在 ATK HUB 选择音乐律动，再退出驱动。停止时会尝试恢复原厂灯效，再次播放前可能需要重新选择音乐律动。点阵屏和无线暂不支持。";

    /// <summary>
    /// The result maps each entry's "cell" to its "slot". A missing resource, a missing "keys"
    /// array, a malformed entry or a duplicate cell all give an empty map. Start then rejects it,
    /// because it needs exactly 84 entries.
    /// </summary>
    static Dictionary<int, int> Cells()
    {
        try
        {
            using var r = KeyMap.Resource("atk_yogo75pro_map.json");
            if (r is null) return new();
            var keys = JsonNode.Parse(r)?["keys"]?.AsArray();
            return keys == null ? new() : keys.ToDictionary(k => k!["cell"]!.GetValue<int>(), k => k!["slot"]!.GetValue<int>());
        }
        catch { return new(); }
    }

    public static HidDevice? Find()
    {
        // Only an interface with 65-byte input and output reports under report ID 0 qualifies.
        // That is one ID byte plus the 64-byte packets the session builds.
        return HidFind.Find(14139, 4507, 0xFF600061, null, 0, (d) =>
            d.GetMaxInputReportLength() == 65 && d.GetMaxOutputReportLength() == 65 &&
            d.GetReportDescriptor().InputReports.Any(r => r.ReportID == 0 && r.Length == 65) &&
            d.GetReportDescriptor().OutputReports.Any(r => r.ReportID == 0 && r.Length == 65));
    }
    public static bool Present()
    {
        try { return Find() is not null; }
        catch { return false; }
    }
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("atk_yogo75pro_map.json");
    public static readonly Dictionary<int, int> SourceCells = Cells();
    public static readonly Board Board = new()
    {
        Id = Id, Title = "ATK YOGO75 Pro · 有线测试",
        P = "lights.atk-yogo75pro.", DeviceTag = "VID_373B&PID_119B",
        Keys = Map.Item1, Leds = 85, Present = Present,
        MakeLink = () => new Yogo75Link(),
    };
}

/// <summary>
/// Any failure in Start or Send latches Fault, after which neither can run again, so a new session
/// is needed.
/// </summary>
internal sealed class Yogo75Session(Func<byte[], byte[]?> exchange, IReadOnlyDictionary<int, int> cells)
{
    private ushort seq;
    bool ending;
    bool exitHandshake;
    public bool Ready { get; private set; }
    public bool Fault { get; private set; }
    public bool StreamAttempted { get; private set; }
    public int? ModeAfterStop { get; private set; }
    public Dictionary<int, int> Map { get; private set; } = null!;
    public byte[]? KeyTable { get; private set; }
    public byte[]? LedTable { get; private set; }

    /// <summary>
    /// Every packet must pass this whitelist. Reads: at most 56 bytes, offset up to 336. Colour
    /// writes: only while streaming, inside 170 bytes, even offset and length. Exit commands: 0x10
    /// always; 0x2F only inside Stop after 0x10 and a streamed frame.
    /// </summary>
    byte[] Q(byte cmd, int off = 0, int len = 0, byte[]? data = null)
    {
        data ??= [];
        var bounded = cmd is 0x12 or 0x14 or 0x16 or 0x32 && off is >= 0 and <= 336 && len is > 0 and <= 56 && data.Length == 0;
        var write = cmd == 0x2E && Ready && !Fault && !ending &&
            off >= 0 && off + data.Length <= 170 &&
            len == data.Length && len is > 0 and <= 56 && off % 2 == 0 && len % 2 == 0;
        var exit = off == 0 && len == 0 && data.Length == 0 &&
            (cmd == 0x10 || (cmd == 0x2F && ending && exitHandshake && StreamAttempted));
        if (!(bounded || write || exit)) throw new IOException("YOGO75 command/state blocked");
        // The reply must echo seq along with cmd, offset and length, so a stale reply to an
        // earlier packet is refused; seq wraps at 65536.
        seq++;
        var p = new byte[64];
        p[0] = 0xAA; p[1] = cmd; p[2] = (byte)off; p[3] = (byte)(off >> 8);
        p[4] = (byte)len; p[5] = (byte)seq; p[6] = (byte)(seq >> 8);
        Array.Copy(data, 0, p, 8, data.Length);
        var r = exchange(p);
        if (r is null || r.Length != 64 || r[0] is not (0x55 or 0xAA) ||
            r[1] != cmd || r[2] != p[2] || r[3] != p[3] || r[4] != p[4] ||
            r[5] != p[5] || r[6] != p[6] || r[2] == 0xFF)
            throw new IOException($"YOGO75 no valid ACK for {cmd:X2} @{off}");
        return r;
    }

    byte[] Read(byte cmd, int bytes)
    {
        var output = new byte[bytes];
        // Example: 392 bytes take seven 56-byte reads at offsets 0 to 336, the last matching the
        // limit in Q; 168 bytes take three.
        for (int i = 0; i < bytes; i += 56)
        {
            int count = Math.Min(56, bytes - i);
            Array.Copy(Q(cmd, i, count), 8, output, i, count);
        }
        return output;
    }

    public void Start()
    {
        if (Fault || ending) throw new IOException("YOGO75 session faulted/stopped");
        try
        {
            Q(0x10);
            if (!Q(0x12, 0, 56).AsSpan(8, 6).SequenceEqual(new byte[] { 0xAA, 0xBB, 0x3B, 0x37, 0x9B, 0x11 }))
                throw new IOException("YOGO75 returned identity mismatch");
            var state = Q(0x14, 0, 56);
            // Proceeds only when the device already reports mode 0xFE; nothing here sets it.
            if (state[10] != 0xFE) throw new IOException("YOGO75 requires existing factory music mode254; no configuration was changed");
            KeyTable = Read(0x16, 392);
            LedTable = Read(0x32, 168);
            var cellList = cells.ToList();
            if (cellList.Count != 84 || cellList.Any(c => c.Key is < 0 or >= 128 || c.Value is < 0 or >= 84) ||
                cellList.Select(c => c.Value).Distinct().Count() != 84)
                throw new IOException("YOGO75 source geometry/cells incomplete");
            // The first 128 bytes give each cell's LED, with 0xFF meaning none; exactly 84
            // distinct LEDs below 84 must appear.
            var leds = LedTable.Take(128).Where(x => x != 0xFF).ToArray();
            if (leds.Length != 84 || leds.Any(x => x >= 84) || leds.Distinct().Count() != 84)
                throw new IOException("YOGO75 main LED table incomplete/ambiguous");
            // Keys are the source slots and values the LED indexes; slots were checked distinct
            // above, so Add cannot meet a duplicate.
            var dynamic = new Dictionary<int, int>();
            foreach (var (cell, slot) in cellList)
            {
                int led = LedTable[cell];
                if (led >= 84) throw new IOException("YOGO75 mapped cell has no main LED");
                dynamic.Add(slot, led);
            }
            if (dynamic.Values.Distinct().Count() != 84) throw new IOException("YOGO75 dynamic LED coverage incomplete");
            Map = dynamic; Ready = true;
        }
        catch { Ready = false; Fault = true; throw; }
    }

    public void Send(byte[] rgb)
    {
        if (!Ready || Fault || ending) throw new IOException("YOGO75 not ready");
        try
        {
            // 85 LEDs of two bytes each; index 84 is never mapped, so its bytes stay zero.
            var body = new byte[170];
            // The first deconstructed value is the Map key, which indexes rgb; the second is the
            // LED index, placing the colour at byte LED*2.
            foreach (var (cell, slot) in Map)
            {
                if (rgb.Length < cell * 3 + 3) throw new IOException("YOGO75 short source frame");
                int i = cell * 3;
                // RGB565, little-endian: (255,128,64) gives 31<<11 | 32<<5 | 8 = 0xFC08, stored as
                // 08 FC.
                ushort c = (ushort)((rgb[i] >> 3) << 11 | (rgb[i + 1] >> 2) << 5 | rgb[i + 2] >> 3);
                body[slot * 2] = (byte)c; body[slot * 2 + 1] = (byte)(c >> 8);
            }
            // Set before the first write so Stop still runs the exit handshake if a write fails
            // partway.
            StreamAttempted = true;
            // Chunks of 56, 56, 56 and 2 bytes at offsets 0, 56, 112 and 168, all even as Q
            // requires.
            for (int i = 0; i < body.Length; i += 56)
            {
                var chunk = body.Skip(i).Take(Math.Min(56, body.Length - i)).ToArray();
                Q(0x2E, i, chunk.Length, chunk);
            }
        }
        catch { Ready = false; Fault = true; throw; }
    }

    public bool Stop()
    {
        // A repeat call sends nothing and reports whether the first call read the mode back.
        if (ending) return ModeAfterStop.HasValue;
        // Setting ending first makes Q refuse colour writes and admit 0x2F. Exit commands ignore
        // Fault, so a faulted session can still be stopped.
        ending = true; Ready = false;
        // Nothing was written, so the device is left untouched.
        if (!StreamAttempted) return true;
        try
        {
            Q(0x10);
            exitHandshake = true;
            Q(0x2F);
            var state = Q(0x14, 0, 56);
            ModeAfterStop = state[10];
            return true;
        }
        catch { Fault = true; return false; }
    }
}

internal sealed class Yogo75Link : IFrameLink
{
    readonly object gate = new();
    HidStream? stream; Yogo75Session? session; bool fault;
    public bool TypingYieldUsesActivity => true;
    public bool Connected => stream != null && (session?.Ready == true) && !fault;
    public string OfflineNote => Yogo75Pro.Hint;
    /// <summary>
    /// About 10 fps while typing and about 29 fps otherwise.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active(Yogo75Pro.Id) ? 100 : 34;
    static void Log(string s) => SideBar.Log("[" + Yogo75Pro.Id + "] " + s);
    byte[]? Exchange(byte[] p)
    {
        var outBuf = new byte[65]; Array.Copy(p, 0, outBuf, 1, 64);
        stream!.Write(outBuf);
        var sw = Stopwatch.StartNew();
        // Polls for up to 900 ms, each Read waiting up to 100 ms, and a timeout just retries.
        // Reports with other sequence bytes are discarded; other read errors propagate.
        while (sw.ElapsedMilliseconds < 900)
        {
            var b = new byte[65];
            int n; try { n = stream.Read(b); } catch (TimeoutException) { continue; }
            var r = n == 65 && b[0] == 0 ? b.Skip(1).Take(64).ToArray() : b.Take(n).ToArray();
            if (r.Length == 64 && r[5] == p[5] && r[6] == p[6]) return r;
        }
        return null;
    }
    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            if (fault) return false;
            try
            {
                // A Start failure latches fault and leaves the stream open for Release to dispose.
                if (stream is null)
                {
                    var device = Yogo75Pro.Find(); if (device is null) return false;
                    stream = device.Open(); stream.ReadTimeout = 100; stream.WriteTimeout = 300;
                    session = new Yogo75Session(Exchange, Yogo75Pro.SourceCells); session.Start();
                    Log("373B:119B/原模式254/完整84主键灯表已核；10fps RAM RGB565，不控制屏幕");
                }
                session!.Send(rgb);
                return true;
            }
            catch (Exception ex) { fault = true; Log("已停发：" + ex.Message); return false; }
        }
    }
    /// <summary>
    /// Clearing fault at the end lets the next Send reopen from scratch; without a session nothing
    /// is logged.
    /// </summary>
    public void Release()
    {
        lock (gate)
        {
            try
            {
                if (!(session?.Stop() ?? true))
                    Log("10→2F停止未确认；未跳过ACK继续发指令，请重连键盘");
                else if (session?.ModeAfterStop is int mode)
                    Log($"10→2F ACK已确认，14回读模式{mode}（网页实测停止为4）；未写配置");
            }
            catch (Exception ex) { Log("停止失败：" + ex.Message); }
            finally { try { stream?.Dispose(); } catch { } stream = null; session = null; fault = false; }
        }
    }
}
