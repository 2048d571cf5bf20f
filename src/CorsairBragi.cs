namespace DeviceBattery;

using HidSharp;
using System.Diagnostics;
using System.Text.Json;

/// <summary>Corsair Bragi keyboards: model table, device lookup and lighting packets.</summary>
internal static class CorsairBragi
{
    /// <summary>
    /// Built once, when the class is first used. A model whose key map is empty or has no hardware
    /// LEDs never appears here.
    /// </summary>
    public static readonly Board[] Boards = Load();

    internal sealed record Model(string id, string title, int pid, string map, int size, byte reg, bool planar, bool pin);

    private static Board[] Load()
    {
        using var s = KeyMap.Resource("tuner_bragi.json");
        // Without the model table resource there are no boards at all.
        if (s == null) return [];
        var list = new List<Board>();
        foreach (var m in JsonSerializer.Deserialize<Model[]>(s)!)
        {
            var map = Corsair.Load(m.map + ".json");
            if (map.Keys.Length == 0 || map.HwLeds == 0) continue;
            list.Add(new Board
            {
                Id = m.id, Title = m.title, P = $"lights.{m.id}.",
                DeviceTag = $"VID_1B1C&PID_{m.pid:X4}",
                Keys = map.Keys, Leds = map.Keys.Length,
                MakeLink = () => new BragiLink(m, map),
                Present = () => Find(m) != null,
            });
        }
        return [.. list];
    }

    internal static HidDevice? Find(Model m)
    {
        // A pinned frame size is matched exactly; otherwise only the known report sizes are accepted.
        if (m.size > 0)
            return HidFind.Find(0x1B1C, m.pid, 0xFF42_0001u, m.size, null,
                d => d.DevicePath.Contains("mi_01", StringComparison.OrdinalIgnoreCase)
                     && d.GetMaxInputReportLength() >= m.size);
        return HidFind.Find(0x1B1C, m.pid, 0xFF42_0001u, null, null,
            d => d.DevicePath.Contains("mi_01", StringComparison.OrdinalIgnoreCase)
                 && d.GetMaxOutputReportLength() is 65 or 129 or 1025
                 && d.GetMaxInputReportLength() >= d.GetMaxOutputReportLength());
    }

    /// <summary>
    /// A pinned size wins. Otherwise the output report length is used, or 65 when there is no
    /// device or the length cannot be read.
    /// </summary>
    internal static int SizeOf(Model m, HidDevice? d)
    {
        if (m.size > 0) return m.size;
        try { return d != null ? d.GetMaxOutputReportLength() : 65; }
        catch { return 65; }
    }

    /// <summary>One lighting update split into write packets: the color planes
    /// planar, or a 0x12-prefixed table; the first packet carries an 08 06 header,
    /// the rest 08 07. <paramref name="k55"/> prepends four zero bytes.</summary>
    internal static IEnumerable<byte[]> Frame(byte[] hw, bool planar, int width, bool k55 = false)
    {
        byte[] body;
        if (planar)
        {
            // Planar regroups RGB triplets into three colour planes. With 3 LEDs, R0 G0 B0 R1 G1
            // B1 R2 G2 B2 becomes R0 R1 R2 G0 G1 G2 B0 B1 B2.
            var leds = hw.Length / 3;
            body = new byte[hw.Length];
            for (int i = 0; i < leds; i++)
                for (int c = 0; c < 3; c++)
                    body[c * leds + i] = hw[3 * i + c];
        }
        else body = new byte[] { 0x12, 0 }.Concat(hw).ToArray();
        // The header records the length before the K55 prefix.
        int advertisedLength = body.Length;
        if (k55) body = new byte[] { 0, 0, 0, 0 }.Concat(body).ToArray();
        for (int offset = 0; offset < body.Length;)
        {
            // The advertised length is little-endian. With width 64 and a 300-byte body, the first
            // packet carries 57 bytes after its 7-byte header and the rest carry 61, 61, 61 and
            // 60, five packets in all. An empty planar body yields no packets.
            byte[] head = offset == 0
                ? [0x08, 0x06, 0x00, (byte)advertisedLength, (byte)(advertisedLength >> 8), 0x00, 0x00]
                : [0x08, 0x07, 0x00];
            int length = Math.Min(body.Length - offset, width - head.Length);
            yield return head.Concat(body.AsSpan(offset, length).ToArray()).ToArray();
            offset += length;
        }
    }
}

internal sealed class BragiLink(CorsairBragi.Model model, Corsair.Map map) : CorsairLink(model.id)
{
    private byte endpoint;
    private bool claimed, opened;
    /// <summary>
    /// Stays 65 until FindDev reads the device's real report length.
    /// </summary>
    private int size = model.size > 0 ? model.size : 65;
    private bool K55 => model.pid == 0x1BA1;

    protected override HidDevice? FindDev()
    {
        var d = CorsairBragi.Find(model);
        if (d != null) size = CorsairBragi.SizeOf(model, d);
        return d;
    }

    protected override byte[]? HwFrame(byte[] rgb) => Corsair.HwFrame(map, rgb);

    private bool Write(byte[] command)
    {
        // Commands are zero-padded to size - 1 bytes behind report ID 0. A command longer than
        // that throws here instead of returning false.
        var report = new byte[size - 1];
        command.CopyTo(report, 0);
        // A report refused by Corsair.K100Allowed is never written and counts as a failed write.
        if (!Corsair.K100Allowed(report)) return false;
        var data = new byte[size];
        report.CopyTo(data, 1);
        try { stream!.Write(data); return true; }
        catch { return false; }
    }

    private byte[]? Ask(params byte[] command)
    {
        if (!Write(command)) return null;
        return ReadAck(command[1], 175);
    }

    /// <summary>
    /// Reports that do not start 00 08 &lt;opcode&gt; are skipped until waitMs runs out, and any
    /// read error or timeout ends the wait. The returned slice drops the report ID, so index 2 is
    /// the status byte.
    /// </summary>
    private byte[]? ReadAck(byte opcode, int waitMs)
    {
        var sw = Stopwatch.StartNew();
        var buf = new byte[size];
        while (sw.ElapsedMilliseconds < waitMs)
            try
            {
                stream!.ReadTimeout = Math.Max(1, waitMs - (int)sw.ElapsedMilliseconds);
                int n = stream.Read(buf);
                if (n >= 5 && buf[0] == 0x00 && buf[1] == 0x08 && buf[2] == opcode) return buf[1..n];
            }
            catch { break; }
        return null;
    }

    /// <summary>Handover 08 02 41, re-grab 08 02 03, then 08 02 &lt;reg&gt;;
    /// open with 08 01 03 00 02 and the endpoint 08 0D 00 &lt;endpoint&gt;. A reply
    /// status of 0x01, 0x05 or 0x06 falls back to endpoint 0x01 unless the model is pinned.</summary>
    protected override bool Start()
    {
        var h1 = Ask(0x08, 0x02, 0x41);
        var h2 = Ask(0x08, 0x02, 0x03);
        // Both handover replies need status 0 and a 32-bit value of 1 at offset 3. On the K55 the
        // first reply must carry 2 instead.
        if (h1 == null || h1.Length < 7 || h1[2] != 0
            || BitConverter.ToUInt32(h1, 3) != (K55 ? 2u : 1u)
            || h2 == null || h2.Length < 7 || h2[2] != 0 || BitConverter.ToUInt32(h2, 3) != 1) return false;
        // The reply to the register write is not checked. From here on Stop must release the
        // claim.
        Ask(0x08, 0x02, model.reg);
        claimed = true;
        if (Ask(0x08, 0x01, 0x03, 0x00, 0x02)?[2] == 0)
        {
            endpoint = K55 ? (byte)0x01 : (byte)0x22;
            var ack = Ask(0x08, 0x0D, 0x00, endpoint);
            if (ack?[2] is 0x01 or >= 0x05 and <= 0x06 && !model.pin)
            {
                endpoint = 0x01;
                ack = Ask(0x08, 0x0D, 0x00, endpoint);
            }
            if (ack?[2] == 0)
            {
                opened = true;
                return true;
            }
        }
        Stop();                      // endpoint refused: release the claim
        return false;
    }

    protected override bool PushFrame(byte[] hw)
    {
        // Endpoint 0x01 always gets the planar layout, whatever the model says. Packets are size -
        // 1 wide so Write can add the report ID.
        foreach (var p in CorsairBragi.Frame(hw, model.planar || endpoint == 0x01, size - 1, K55))
        {
            // A header packet waits briefly for its ACK; a nonzero status drops the link.
            if (!Write(p) || p[1] == 0x06 && ReadAck(0x06, 4) is { } a && a[2] != 0)
            {
                // Only a received nonzero header status fails the frame, and no ACK within 4 ms is
                // let through. Stop runs before Drop so the release commands are sent first.
                Stop();
                Drop();
                return false;
            }
            // Continuation packets are paced by 2 ms.
            if (p[1] == 0x07) Thread.Sleep(2);
        }
        return true;
    }

    protected override void Idle()
    {
        // The keep-alive probe goes out only after 50 s without a send.
        if ((DateTime.UtcNow - lastSend).TotalSeconds < 50) return;
        // A missing reply also fails here, since null is not equal to 0.
        if (Ask(0x08, 0x12)?[2] != 0) { Stop(); Drop(); } // about to lapse: re-claim
        // This is reset even after a drop, so the next probe is another 50 s away.
        lastSend = DateTime.UtcNow;
    }

    protected override void Stop()
    {
        // Each release step is sent only for what Start reached. The flags clear even when no
        // reply comes, so a second Stop sends nothing.
        if (opened) Ask(0x08, 0x05, 0x01, 0x00);
        if (claimed) Ask(0x08, 0x01, 0x03, 0x00, 0x01);
        opened = claimed = false;
    }
}
