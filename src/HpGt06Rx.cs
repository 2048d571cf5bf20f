/*
 * Finds the 2.4G receiver among local HID devices and streams lighting frames to it through a link
 * whose state is guarded by one lock. On its first accepted Send, the link opens the device and
 * runs a handshake of framed request/reply exchanges whose answers pick the realtime encoding.
 * Later Sends encode a frame and write its packets without waiting for replies. Board exposes the
 * receiver only while the wired device is absent, and the link closes itself when that device
 * appears. Nothing here clears fault, so one exception stops sending for the link's lifetime.
 */
using HidSharp;
using System.Diagnostics;

namespace DeviceBattery;

static class HpGt06Rx
{
    public const string Tag = "hp-gt06-24g";
    public static HidDevice? Find()
    {
        // A device must pass every check below; any check that throws just skips that device
        // through the empty catch.
        foreach (HidDevice d in DeviceList.Local.GetHidDevices(HpGt06RxProtocol.Vid, HpGt06RxProtocol.Pid))
        {
            try
            {
                if (!string.Equals(d.GetProductName()?.Trim(), "HP GT06", StringComparison.OrdinalIgnoreCase)) continue;
                if (d.GetMaxInputReportLength() != 64 || d.GetMaxOutputReportLength() != 64) continue;
                var descriptor = d.GetReportDescriptor();
                if (!descriptor.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061u))) continue;
                if (!descriptor.InputReports.Any(r => r.ReportID == 9 && r.Length == 64)) continue;
                if (!descriptor.OutputReports.Any(r => r.ReportID == 9 && r.Length == 64)) continue;
                return d;
            }
            catch { }
        }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    /// <summary>
    /// Present is true only when the receiver is found and the wired device is not; Leds 107
    /// matches the 321-byte (107 × 3) frames Send works with.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = Tag, Title = "HP GT06 · 2.4G 测试", P = "lights.hp-gt06.", DeviceTag = "VID_258A&PID_02D7",
        Keys = HpGt06.Map.Item1, Leds = 107, MakeLink = () => new HpGt06RxLink(),
        Present = () => Present() && !HpGt06.Present(),
    };
}

sealed class HpGt06RxLink : IFrameLink
{
    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    static void Log(string s)
    {
        try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{HpGt06Rx.Tag}] {s}\n"); } catch { }
    }
    readonly object gate = new();
    IHpGt06Transport? transport;
    bool fault, fullBoard, yielding;
    byte[][]? beads;
    HpGt06Protocol.Memory memory = new();
    List<byte[]>? previous;
    int sync;
    double lastSent = -1, lastYield = -10, statsAt = -1, maxMs;
    int writes, packets, errors, maxPackets;

    public bool Connected => transport != null && !fault;
    public int FrameMs => 50; // 20 fps

    void Write(byte[] p)
    {
        double start = Now;
        transport!.Write(p);
        maxMs = Math.Max(maxMs, (Now - start) * 1000.0);
    }
    public bool Send(byte[]? rgb)
    {
        lock (gate)
        {
            double now = Now; if (statsAt < 0) statsAt = now;
            // At most every 2 s, checks for the wired device; when it appears the transport is
            // closed and frames are refused, and when it leaves the next Send reconnects and
            // repeats the handshake.
            if (now - lastYield > 2.0) { lastYield = now; bool y = HpGt06.Present(); if (y != yielding) { yielding = y; Log(y ? "有线也插着，接收器这边停发" : "有线拔了，接收器这边恢复"); if (y) Close(); } }
            if (yielding || fault || rgb == null || rgb.Length < 315) return false;
            try
            {
                if (transport == null)
                {
                    // A missing device returns false without setting fault, so later calls try
                    // again.
                    var hid = HpGt06Rx.Find(); if (hid == null) return false;
                    transport = new HpGt06Transport(hid);
                    var uuid = Read82(1, 6);
                    // Folds the UUID bytes big-endian, so 15 00 00 00 00 05 becomes
                    // 0x150000000005, the only accepted value.
                    ulong value = 0; foreach (byte x in uuid) value = (value << 8) | x;
                    if (uuid.Length != 6 || value != 0x150000000005) throw new InvalidDataException($"GT06 2.4G UUID {value:X}");
                    var fw = Read82(2, 2); var cap = Read82(0x0F, 0); var initialized = Read0E();
                    bool capOk = cap.Length == 10 && (cap[9] & 0x01) != 0;
                    if (!capOk || initialized == null || initialized.Length < 1 || initialized[0] != 0x01)
                        throw new InvalidDataException($"GT06 2.4G cap/0E (cap={(cap.Length == 10 ? cap[9] : -1)} 0E={(initialized == null || initialized.Length == 0 ? -1 : initialized[0])})");
                    fullBoard = (cap[9] & 0x02) != 0;
                    // In capability byte cap[9], bit 0x01 is required, 0x02 allows uniform type-2
                    // frames, and both 0x18 bits make the link read the bead table for type-3
                    // frames; a null table falls back to the other types.
                    beads = (cap[9] & 0x18) == 0x18 ? ReadBeads() : null;
                    previous = null;
                    Log($"接收器握手通过：UUID150000000005 fw{fw[0] | fw[1] << 8:X} cap{cap[9]} 0E=1；实时{(beads == null ? "类型1 颜色组(空格只亮中间)" : $"类型3 全部{beads.Sum(b => b.Length)}颗灯珠565")}，20fps，不等应答；未写配置");
                }
                // Exactly 321 bytes go to the encoder: a 315-byte frame gains six zeros, leaving
                // the last two LEDs black.
                var frames = HpGt06RxProtocol.Encode(
                    rgb.Length >= 321 ? rgb.Take(321).ToArray() : rgb.Concat(new byte[321 - rgb.Length]).ToArray(), fullBoard, beads, memory);
                if (frames == null) throw new InvalidDataException("GT06 2.4G frame encode/whitelist");
                now = Now;
                // A frame identical to the last written one is skipped for up to 0.2 s, so an
                // unchanged picture is still rewritten about every 0.2 s while Send keeps being
                // called.
                if (previous != null && now - lastSent < .2 && frames.Count == previous.Count && frames.Zip(previous).All(x => x.First.AsSpan().SequenceEqual(x.Second))) return true;
                if (lastSent >= 0 && now - lastSent < .045) return true; // late frame; do not deliver a burst
                foreach (var p in frames) { Write(p); packets++; }
                writes++; maxPackets = Math.Max(maxPackets, frames.Count); lastSent = Now; previous = frames; Stats();
                return true;
            }
            catch (Exception e) { fault = true; errors++; Log("异常停发；不重试，完全重启Lumo后再测：" + e.Message); Close(); Stats(); return false; }
        }
    }

    /// <summary>
    /// Frames one wired command, waits for an ack per piece (5 tries of 150 ms each), then
    /// reassembles the reply within 2 s and returns at most 64 bytes. On timeout, optional requests
    /// return null despite the non-null type; others throw.
    /// </summary>
    byte[] Request(byte[] wired, bool optional = false)
    {
        var parts = HpGt06RxProtocol.Frames(wired, ref sync) ?? throw new InvalidOperationException("GT06 2.4G framed whitelist");
        var inbox = new List<(byte[] Bytes, int Length)>();
        byte[] scratch = new byte[64];
        // Reads until one report is stored or until passes; read timeouts end quietly, reports
        // under 2 bytes are ignored, and the inbox keeps at most 32 entries by dropping the
        // oldest.
        void Pull(double until)
        {
            while (Now < until)
            {
                int count;
                try { count = transport!.Read(scratch, Math.Max(1, (int)Math.Ceiling((until - Now) * 1000.0))); }
                catch (TimeoutException) { return; }
                if (count < 2) continue;
                var body = count == 64 ? scratch.Skip(1).ToArray() : scratch.Take(count).ToArray();
                // Skips reports whose first body byte is 8, the marker Realtime puts after report
                // ID 9.
                if (body[0] == 8) continue;
                inbox.Add(((byte[])scratch.Clone(), count));
                if (inbox.Count > 32) inbox.RemoveAt(0); return;
            }
        }
        // An ack counts only if its total, current and sync match the sent piece, so a leftover
        // ack from an earlier piece with another sync is ignored.
        bool Acked(int want) => inbox.Any(x => HpGt06RxProtocol.Parse(x.Bytes, x.Length) is { IsAck: true } r &&
            HpGt06RxProtocol.Key(r.Total, r.Current, r.Sync) == want);
        foreach (var frame in parts)
        {
            int want = HpGt06RxProtocol.KeyOf(frame);
            bool ok = false;
            for (int attempt = 0; attempt < 5 && !ok; attempt++)
            {
                Write(frame); double end = Now + .150;
                while (!(ok = Acked(want)) && Now < end) Pull(end);
            }
            if (!ok)
            {
                Log($"分帧应答超时({wired[1]:X2} {wired[2]:X2})" + (optional ? "" : "，停止，不重试"));
                if (optional) return null!;
                throw new TimeoutException("GT06 2.4G ack");
            }
        }
        var payload = new List<byte>(); int expected = 1, processed = 0; double deadline = Now + 2;
        while (Now < deadline)
        {
            Pull(deadline);
            // Each reply piece is acknowledged even if out of order; current 1 restarts assembly,
            // unexpected pieces are skipped, and current == total ends it.
            for (; processed < inbox.Count; processed++)
            {
                var item = inbox[processed];
                var msg = HpGt06RxProtocol.Parse(item.Bytes, item.Length);
                if (msg == null || msg.IsAck) continue;
                var ack = HpGt06RxProtocol.Ack(item.Bytes, item.Length);
                if (ack != null) Write(ack);
                if (msg.Current == 1) { payload.Clear(); expected = 1; }
                if (msg.Current != expected) continue;
                payload.AddRange(msg.Data); expected++;
                if (msg.Current == msg.Total) return payload.Count < 64 ? payload.ToArray() : payload.Take(64).ToArray();
            }
        }
        Log($"分帧回包超时({wired[1]:X2} {wired[2]:X2})");
        if (optional) return null!;
        throw new TimeoutException("GT06 2.4G reply");
    }
    byte[] Read82(byte param, int size)
    {
        var response = Request(HpGt06Protocol.Pack(0x82, param, new byte[size])[0]);
        var reply = response == null ? null : HpGt06Protocol.Reply(response, response.Length, param);
        return reply ?? throw new InvalidDataException($"GT06 2.4G 82 {param:X2} reply");
    }
    byte[]? Read0E()
    {
        var response = Request(HpGt06Protocol.Pack(0x82, 0x0E, Array.Empty<byte>())[0]);
        return response == null ? null : HpGt06Protocol.ReadReply(response, response.Length, 0x82, 0x0E);
    }
    /// <summary>
    /// Fills a 107-entry table of bead slots per LED. IDs 1–104 go 10 per optional 0xA1 request as
    /// big-endian 16-bit values, the last batch being 101–104; any failed batch or a table failing
    /// BeadTableOK yields null.
    /// </summary>
    byte[][]? ReadBeads()
    {
        var table = new byte[107][]; for (int i = 0; i < table.Length; i++) table[i] = Array.Empty<byte>();
        for (int start = 1; start <= 104; start += 10)
        {
            var ids = Enumerable.Range(start, Math.Min(10, 105 - start)).ToArray();
            var response = Request(HpGt06Protocol.Pack(0xA1, 0, ids.SelectMany(id => new[] { (byte)(id >> 8), (byte)id }).ToArray())[0], true);
            var records = response == null ? null : HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(response, response.Length, 0xA1, 0), ids);
            if (records == null) return null!;
            foreach (var kv in records) table[kv.Key] = kv.Value;
        }
        var extras = HpGt06Protocol.ExtraSlots.Select(e => e.Id).ToArray();
        var extraResponse = Request(HpGt06Protocol.Pack(0xA1, 0, extras.SelectMany(id => new[] { (byte)(id >> 8), (byte)id }).ToArray())[0], true);
        var extraRecords = extraResponse == null ? null : HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(extraResponse, extraResponse.Length, 0xA1, 0), extras);
        // Extra slots are set only if their request succeeded; an id absent from the reply leaves
        // that slot empty.
        if (extraRecords != null) foreach (var e in HpGt06Protocol.ExtraSlots) table[e.Section] = extraRecords.TryGetValue(e.Id, out var v) ? v : Array.Empty<byte>();
        return HpGt06Protocol.BeadTableOK(table) ? table : null!;
    }
    void Stats()
    {
        double dt = Now - statsAt; if (dt < 10) return;
        Log($"{dt:F1}秒 writeFps={writes / dt:F1} packets={packets} maxPacketsPerFrame={maxPackets} maxWriteMs={maxMs:F1} errors={errors} fault={fault}");
        statsAt = Now; writes = packets = errors = maxPackets = 0; maxMs = 0;
    }
    /// <summary>
    /// Resets per-connection state, including the encoder Memory, so a reconnect starts fresh;
    /// fault and stats counters are kept.
    /// </summary>
    void Close()
    {
        try { transport?.Dispose(); } catch { }
        transport = null; previous = null; beads = null; memory = new HpGt06Protocol.Memory();
    }
    public void Release()
    {
        // Cancel runs before taking gate, so it can reach a transport that a Send holding gate is
        // using; lastSent -1 lets the next frame out at once.
        try { transport?.Cancel(); } catch { }
        lock (gate) { Close(); lastSent = -1; Log("已停发；等待固件回原灯效，未写配置恢复"); }
    }
}
