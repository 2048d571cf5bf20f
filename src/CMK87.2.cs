/*
 * Detects one keyboard by VID/PID and HID usage, loads its key layout from a JSON resource, and
 * streams per-key RGB frames to it. CMK87.Load turns the resource into KeySlot rectangles shifted
 * to centre on KeyMap.Canvas, plus (slot, code) pairs that Cmk87Link uses to copy one input colour
 * into another frame slot. Cmk87Link opens the device lazily, retrying at most once a second.
 * Before frames, and again at least once a second, it sends a 0x17 packet with data 1, then splits
 * each 396-byte frame into 54-byte lines and sends only the lines that changed. Release and
 * CMK87.RestoreOnboard send 0x17 with data 0, and any send failure drops the stream so the next
 * Send reopens it.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

// 匹配为 VID&PID + FLModel 含 K217(读不到 FLModel 时也算)。
internal static class CMK87
{
    public const uint Usage = 0xFF1B0091;

    public static HidDevice Find(int vid, int pid) =>
        HidFind.Find(vid, pid, usage: Usage, flModel: null);

    public static bool Present(int vid, int pid)
    {
        try
        {
            var d = Find(vid, pid);
            FLModel.Diag(vid, pid, d);
            return d is not null && (FLModel.Of(d) is null || FLModel.Of(d).Contains("K217"));
        }
        catch
        {
            // Any exception from the lookup or the diagnostics is reported as not present rather
            // than propagated.
            return false;
        }
    }

    public static (KeySlot[] keys, (int slot, int code)[] extra) Load(
        string resource = "cmk87_map.json"
    )
    {
        using var s = KeyMap.Resource(resource);
        // A missing resource yields two empty arrays, so Map has no keys and Cmk87Link's extra
        // copies nothing.
        if (s is null)
            return ([], []);
        JsonNode j = JsonNode.Parse(s)!;
        // 模板按画布宽度水平居中,只平移不缩放
        float dx = (KeyMap.Canvas.Width - j["template"]![0]!.GetValue<int>()) / 2f;
        return (
            j["keys"]!
                .AsArray()
                .Select(n =>
                {
                    // rect is [left, top, right, bottom] and becomes x, y, width, height with only
                    // x shifted; [10, 20, 50, 60] with dx 100 gives (110, 20, 40, 40).
                    float[] r = n!["rect"]!.AsArray()
                        .Select(x => (float)x!.GetValue<int>())
                        .ToArray();
                    return new KeySlot(
                        n["slot"]!.GetValue<int>(),
                        n["name"]!.GetValue<string>(),
                        n["code"]?.GetValue<int>() ?? 0,
                        new RectangleF(r[0] + dx, r[1], r[2] - r[0], r[3] - r[1])
                    );
                })
                .ToArray(),
            j["extra"]?
                .AsArray()
                .Select(e => (e![0]!.GetValue<int>(), e[1]!.GetValue<int>()))
                .ToArray() ?? []
        );
    }

    public static void RestoreOnboard()
    {
        // All three VID/PID pairs are tried whether or not they are connected; the per-device
        // catch keeps one failure from skipping the rest.
        foreach (
            var (vid, pid) in new (int, int)[]
            {
                (0x0416, 0xC345),
                (0x05AC, 0x024F),
                (0x0416, 0xB23C),
            }
        )
        {
            try
            {
                using var s = Find(vid, pid)?.Open();
                // The same 0x17 packet with data byte 0 that Cmk87Link.Release sends.
                s?.Write(Cmk87Link.Packet(0x17, 0, 0, new byte[] { 0 }, 0, -1));
            }
            catch { }
        }
    }

    /// <summary>
    /// Loaded once when the type is initialised; Cmk87Link falls back to its extra list when none
    /// is passed.
    /// </summary>
    public static readonly (KeySlot[] keys, (int slot, int code)[] extra) Map = Load();
}

internal sealed class Cmk87Link : IFrameLink
{
    private readonly int vid,
        pid;
    /// <summary>
    /// Each (slot, code) pair copies the input colour at index code over colour index slot in the
    /// outgoing frame.
    /// </summary>
    private readonly (int, int)[] extra;
    private HidStream stream;
    private bool active;
    /// <summary>
    /// The last frame sent; null forces every line to be resent on the next Send.
    /// </summary>
    private byte[] prev;

    public int FrameMs => 18;
    /// <summary>
    /// lastTry limits reopen attempts to one per second, lastAlive times the 0x17 keep-alive,
    /// lastFull times full resends, and lastSent times the last frame written.
    /// </summary>
    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastAlive = DateTime.MinValue;
    private readonly byte[] rbuf = new byte[65];
    private DateTime lastFull = DateTime.MinValue;
    private DateTime lastSent = DateTime.MinValue;

    public Cmk87Link(int vid, int pid, (int, int)[] extra = null)
    {
        this.vid = vid;
        this.pid = pid;
        this.extra = extra ?? CMK87.Map.extra;
    }

    public bool Connected => stream is not null;

    /// <summary>
    /// The report is 64 bytes: 0x01, cmd, bank, a zero byte, idx, length, then the payload from
    /// byte 6. That leaves room for at most 58 payload bytes; a longer len makes Array.Copy throw.
    /// </summary>
    public static byte[] Packet(byte cmd, byte bank, byte idx, byte[] data, int off = 0, int len = -1)
    {
        if (len < 0)
            len = data.Length;
        var p = new byte[64];
        p[0] = 0x01;
        p[1] = cmd;
        p[2] = bank;
        p[4] = idx;
        p[5] = (byte)len;
        Array.Copy(data, off, p, 6, len);
        return p;
    }

    /// <summary>
    /// After every open attempt, successful or not, active and prev are cleared, so a reopened
    /// device first gets the 0x17 start packet and then a full frame.
    /// </summary>
    private bool EnsureOpen()
    {
        if (stream is not null)
            return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1)
            return false;
        lastTry = DateTime.UtcNow;
        try
        {
            stream = CMK87.Find(vid, pid)?.Open();
            if (stream is not null)
            {
                stream.WriteTimeout = 200;
                stream.ReadTimeout = 30;
            }
        }
        catch
        {
            stream = null;
        }
        active = false;
        prev = null;
        return stream is not null;
    }

    /// <summary>
    /// Leaves the link in the same state as a fresh instance, so the next Send reopens and restarts
    /// streaming.
    /// </summary>
    private void Drop()
    {
        try
        {
            stream?.Dispose();
        }
        catch { }
        stream = null;
        active = false;
        prev = null;
    }

    /// <summary>
    /// Each write is followed by one read of the device's reply. A read timeout is ignored, but any
    /// other exception reaches Send, which drops the stream.
    /// </summary>
    private void Write(byte[] p)
    {
        stream.Write(p);
        try
        {
            stream.Read(rbuf);
        }
        catch (TimeoutException) { }
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen())
            return false;
        try
        {
            // The keep-alive 0x17 packet goes out when streaming has not started or more than a
            // second has passed since the last one.
            if (!active || (DateTime.UtcNow - lastAlive).TotalSeconds > 1)
            {
                if (!active)
                    prev = null;
                Write(Packet(0x17, 0, 0, new byte[] { 0x01 }));
                active = true;
                lastAlive = DateTime.UtcNow;
            }
            // 396 bytes hold 132 RGB triplets; longer input is truncated and shorter input leaves
            // zeros.
            var buf = new byte[396];
            Array.Copy(rgb, buf, Math.Min(rgb.Length, buf.Length));
            // Copies only when both triplets fit; code 5 needs rgb of at least 18 bytes.
            foreach (var (slot, code) in extra)
                if ((code + 1) * 3 <= rgb.Length && (slot + 1) * 3 <= buf.Length)
                    Array.Copy(rgb, code * 3, buf, slot * 3, 3);
            // An unchanged frame is skipped only within 0.3 s of the last send, so a static image
            // is still refreshed.
            if (prev is not null && buf.AsSpan().SequenceEqual(prev))
            {
                if ((DateTime.UtcNow - lastSent).TotalSeconds < 0.3)
                    return true;
            }
            // 每秒至少整帧重发一次
            bool full = prev is null || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
            if (full)
                lastFull = DateTime.UtcNow;
            for (int line = 0; line < (buf.Length + 53) / 54; line++)
            {
                int off = line * 54;
                int len = Math.Min(54, buf.Length - off);
                if (
                    full
                    || !buf.AsSpan(off, len).SequenceEqual(prev.AsSpan(off, len))
                )
                    Write(Packet(0x0f, 0, (byte)line, buf, off, len));
            }
            prev = buf;
            var zeros = new byte[54];
            // Both bank-1 packets are sent with zero payload after every frame that is not
            // skipped.
            Write(Packet(0x0f, 1, 0, zeros));
            Write(Packet(0x0f, 1, 1, zeros, 0, 45));
            lastSent = DateTime.UtcNow;
            return true;
        }
        catch
        {
            Drop();
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless streaming is active. Clearing active means the next Send begins with the
    /// start packet again, even after a failed stop write dropped the stream.
    /// </summary>
    public void Release()
    {
        if (!active || stream is null)
            return;
        try
        {
            Write(Packet(0x17, 0, 0, new byte[] { 0 }));
        }
        catch
        {
            Drop();
        }
        active = false;
    }
}
