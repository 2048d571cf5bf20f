using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;
namespace DeviceBattery;
sealed class X98NativeLink : IFrameLink, IFrameGapLink
{
    readonly Func<IHpGt06Transport> open;
    readonly Func<double> now;
    readonly Action<string> log;
    readonly Func<bool> wired;
    readonly HpGt06Clock clock;
    readonly object gate = new();
    byte[][] beadTable;
    IHpGt06Transport io;
    bool fault, prepared, battery;
    volatile bool releasing;
    int sync = 0;
    double lastSent = -1, retryAt = 0, batAt = -1;
    byte[] previous;
    HpGt06Protocol.Memory memory = new();
    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    public X98NativeLink()
    {
        battery = true;
        var timer = new HiResWait();
        now = () => Now;
        clock = new HpGt06Clock(now, s => timer.Ms(s * 1000), 12);
        wired = X98Rx.WiredPresent;
        open = () => X98Rx.Find(true) is { } d ? new HpGt06Transport(d, "eweadn-x98pro-24g") : null;
        log = s => { try { string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(p); File.AppendAllText(Path.Combine(p, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{"eweadn-x98pro-24g"}] {s}\n"); } catch { } };
    }
    internal X98NativeLink(Func<IHpGt06Transport> open, Func<double> now, Action<double> wait, Func<bool> wired, Action<string> log)
    { this.open = open; this.now = now; clock = new HpGt06Clock(now, wait, 12); this.wired = wired; this.log = log; }
    public bool Connected => io != null && !fault;
    public bool SelfPaced => true;
    public int FrameMs => TypingYieldWindow.Active("eweadn-x98pro-24g") ? 84 : 34;
    public double MaxFrameGap => 1;
    public bool TypingYieldUsesActivity => true;
    public string OfflineNote => "X98 Pro 2.4G：拨至接收器档并按键唤醒。CAL 灯需接收器返回完整灯珠表。";
    public bool BeforeRender(System.Threading.WaitHandle wake)
    { lock (gate) { clock.Step = TypingYieldWindow.Active("eweadn-x98pro-24g") ? 1.0 / 12 : 1.0 / 30; clock.Wait(); prepared = true; return true; } }
    byte[] Exchange(List<byte[]> frames, bool response)
    {
        var assembly = new X98RxProtocol.ReplyAssembly();
        byte[] reply = null;
        var b = new byte[20];
        foreach (var f in frames)
        {
            bool ack = false;
            int key = X98RxProtocol.Key(f);
            for (int attempt = 0; attempt < 2 && !ack; attempt++)
            {
                // Checked before every write so Release stops a long exchange between fragments;
                // Send turns the exception into Close and false.
                if (releasing) throw new OperationCanceledException();
                io.Write(f);
                // Each fragment gets at most 2 writes with a 0.15 s ACK window each, so one
                // unacknowledged fragment blocks about 0.3 s before the TimeoutException.
                double deadline = now() + .15;
                while (!ack && now() < deadline)
                {
                    int n;
                    // Each read waits for the rest of the window, rounded up and never below 1 ms;
                    // 0.4 ms left becomes a 1 ms read.
                    try { n = io.Read(b, Math.Max(1, (int)Math.Ceiling((deadline - now()) * 1000))); }
                    catch (TimeoutException) { break; }
                    var p = X98RxProtocol.Parse(b, n);
                    if (p == null) continue;
                    // Only an ACK whose key matches the fragment just written counts; an ACK with
                    // a different sync is ignored and the wait continues.
                    if (p.IsAck) { ack = HpGt06RxProtocol.Key(p.Total, p.Current, p.Sync) == key; continue; }
                    // Non-ACK packets that arrive while waiting are acknowledged and fed to the
                    // assembly, so a reply may complete before the last fragment is acked.
                    var pending = X98RxProtocol.Ack(b, n);
                    if (pending != null) io.Write(pending);
                    reply = assembly.Add(p) ?? reply;
                }
            }
            if (!ack) throw new TimeoutException("X98 fragment ACK timeout");
        }
        if (!response) return null;
        // After all fragments are acked, the reply gets up to one more second to finish
        // assembling.
        var final = now() + 1;
        while (reply == null && now() < final)
        {
            int n;
            try { n = io.Read(b, Math.Max(1, (int)Math.Ceiling((final - now()) * 1000))); }
            catch (TimeoutException) { break; }
            var p = X98RxProtocol.Parse(b, n);
            if (p == null || p.IsAck) continue;
            var pending = X98RxProtocol.Ack(b, n);
            if (pending != null) io.Write(pending);
            reply = assembly.Add(p) ?? reply;
        }
        return reply ?? throw new TimeoutException("X98 business reply timeout");
    }
    byte[][] ReadBeads()
    {
        try
        {
            return X98RxProtocol.ReadCompleteBeads(ids =>
            { var r = Exchange(X98RxProtocol.QueryBeads(ids, ref sync), true); return HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(r, r.Length, 161, 0), ids); });
        }
        catch (TimeoutException) when (!releasing) { return null; }
    }
    void Close()
    { try { io?.Dispose(); } catch { } io = null; beadTable = null; previous = null; memory = new HpGt06Protocol.Memory(); batAt = -1; if (battery) BatteryTap.Shared.LinkClosed("eweadn-x98pro-24g"); }
    void BatteryTick()
    {
        if (!BatteryGate.ReadsWhileStreaming || !battery || io == null) return;
        double t = now();
        // The first tick only schedules: at t = 100 it sets batAt = 45, so the first read happens
        // at t = 105 and then every 60 s.
        if (batAt < 0) { batAt = t - 55; return; }
        if (t - batAt < 60) return;
        batAt = t;
        var q = BytechBatteryProto.Tunnel(ref sync);
        if (!BytechBatteryProto.IsTunnelQuery(q)) return;
        try
        {
            if (BytechBatteryProto.Any(Exchange(q, true)) is { } r) BatteryTap.Shared.Note("eweadn-x98pro-24g", BatteryFamily.Bytech87, r, "");
            else BatterySources.Say("eweadn-x98pro-24g", "推流中顺带读 0x87 回包对不上");
        }
        catch (TimeoutException) { BatterySources.Say("eweadn-x98pro-24g", "推流中顺带读 0x87 没回包"); }
    }
    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            if (fault || rgb == null || rgb.Length < 318) return false;
            // The cable takes priority: the session is closed and no reopen is tried for 1 s.
            if (wired()) { Close(); retryAt = now() + 1; return false; }
            if (io == null && now() < retryAt) return false;
            try
            {
                clock.Step = TypingYieldWindow.Active("eweadn-x98pro-24g") ? 1.0 / 12 : 1.0 / 30;
                // If BeforeRender already waited, this Send skips the wait; clearing the flag
                // makes the next Send wait unless BeforeRender runs again.
                if (!prepared) clock.Wait();
                prepared = false;
                if (io == null)
                {
                    // Set before opening so a failed open or handshake also waits 5 s before the
                    // next attempt.
                    retryAt = now() + 5;
                    if (battery && !BatteryTap.Shared.LinkOpening("eweadn-x98pro-24g")) return false;
                    io = open();
                    if (io == null)
                    {
                        if (battery) BatteryTap.Shared.LinkClosed("eweadn-x98pro-24g");
                        return false;
                    }
                    // Each new session restarts the sync counter before the first query.
                    sync = 0;
                    var rep = Exchange(X98RxProtocol.Query(1, ref sync), true);
                    // fault is never cleared by Close or Release, so after a wrong identity this
                    // instance refuses every later Send.
                    if (!X98RxProtocol.Identity(HpGt06Protocol.Reply(rep, rep.Length, 1), true))
                    { fault = true; throw new InvalidDataException("receiver UUID is not X98 140000000003"); }
                    // A null table selects the Colors path below, and the log records that CAL is
                    // not covered.
                    beadTable = ReadBeads();
                    log(beadTable == null ? "X98：UUID 已核验，08 01 控制 100 个主键。CAL 灯珠表不完整。" : $"X98：UUID 已核验，08 04 全表 {beadTable.Sum(a => a.Length)} 颗灯，含 CAL。");
                }
                // An identical frame within 0.25 s is reported sent without traffic; after 0.25 s
                // it is resent.
                if (previous != null && rgb.AsSpan().SequenceEqual(previous) && now() - lastSent < .25) return true;
                var frames = beadTable == null ? X98RxProtocol.Colors(rgb, memory, ref sync) : X98RxProtocol.BeadColors(rgb, beadTable, memory, ref sync);
                double started = now();
                Exchange(frames, false);
                lastSent = now(); previous = (byte[])rgb.Clone();
                if (lastSent - started > .2) log($"无线ACK较慢 {(lastSent - started) * 1000:F0}ms/{frames.Count}片");
                BatteryTick();
                return true;
            }
            catch (Exception) when (releasing) { Close(); return false; }
            catch (Exception e) { Close(); retryAt = now() + 5; log("无线发送中止，5秒后只读重新握手：" + e.Message); return false; }
        }
    }
    public static string SelfTest()
    {
        var transport = new ProbeTransport();
        bool cable = false;
        int opens = 0;
        var link = new X98NativeLink(() => { opens++; return transport; }, () => transport.Time, s => transport.Time += s, () => cable, _ => { });
        var rgb = new byte[384];
        if (!link.Send(rgb) || !link.Connected || transport.Colors != 2) throw new Exception("X98 native mock handshake/colors with wrong-sync ACK preceding valid ACK");
        int writes = transport.Writes; link.Send(rgb); if (transport.Writes != writes) throw new Exception("X98 unchanged frame not cached");
        cable = true; if (link.Send(rgb) || link.Connected || !transport.Disposed) throw new Exception("X98 wired priority");
        var lost = new ProbeTransport { DropAcks = true };
        int lostOpens = 0;
        var lostLink = new X98NativeLink(() => { lostOpens++; return lost; }, () => lost.Time, s => lost.Time += s, () => false, _ => { });
        // Two writes and two timed-out reads of 0.15 s each give at least 0.29 s of mock time.
        if (lostLink.Send(rgb) || lost.Reads != 2 || lost.Writes != 2 || lost.Time < .29 || !lost.Disposed) throw new Exception("X98 lost ACK bounded retries/timeout");
        writes = lost.Writes; lostLink.Send(rgb); if (lost.Writes != writes || lostOpens != 1) throw new Exception("X98 backoff busy retry");
        var wrong = new ProbeTransport { WrongUuid = true };
        var wrongLink = new X98NativeLink(() => wrong, () => wrong.Time, s => wrong.Time += s, () => false, _ => { });
        if (wrongLink.Send(rgb) || wrong.Colors != 0 || wrong.ReadIds.Count != 0 || wrong.BeadPackets.Count != 0) throw new Exception("X98 wrong UUID sent colors");
        if (!transport.ReadIds.Single().SequenceEqual(new[] { 3584 }) || transport.BeadPackets.Count != 0) throw new Exception("X98 missing CAL should use ordinary 08 01 only");
        var mapped = new ProbeTransport { Beads = true };
        var beadLink = new X98NativeLink(() => mapped, () => mapped.Time, s => mapped.Time += s, () => false, _ => { });
        rgb[315] = 255; if (!beadLink.Send(rgb) || mapped.ReadIds.Count != 11 || !mapped.ReadIds[0].SequenceEqual(new[] { 3584 }) || !mapped.ReadIds.Skip(1).SelectMany(x => x).SequenceEqual(X98RxProtocol.KeyIds) || mapped.Colors != 0) throw new Exception("X98 full bead table CAL-first capture");
        var flat = mapped.BeadPackets.OrderBy(packet => packet[5]).SelectMany(packet => packet.Skip(7).Take(packet[6])).ToArray();
        var beads = new Dictionary<byte, int>();
        int packets = 0;
        // Each group is a big-endian colour, a count, then that many bead indices.
        for (int i = 0; i < flat.Length;) { int color = flat[i++] << 8 | flat[i++]; int count = flat[i++]; packets++; for (int j = 0; j < count; j++) beads.Add(flat[i++], color); }
        // 31 << 11 is full red in RGB565's top five bits.
        if (packets != 2 || beads.Count != 101 || beads[240] != (31 << 11) || beads[97] != 0 || beads[100] != 0 || beads.Any(p => p.Key != 240 && p.Value != 0)) throw new Exception("X98 101-bead RGB565 including CAL, Pause and Home");
        writes = mapped.Writes; beadLink.Release(); if (mapped.Writes != writes) throw new Exception("X98 release wrote to receiver");
        var duplicate = new ProbeTransport { Beads = true, Duplicate = true };
        var dupLink = new X98NativeLink(() => duplicate, () => duplicate.Time, s => duplicate.Time += s, () => false, _ => { });
        if (!dupLink.Send(rgb) || duplicate.BeadPackets.Count != 0 || duplicate.Colors == 0) throw new Exception("X98 duplicate readback must stay on 08 01");
        dupLink.Release();
        link.Release(); lostLink.Release(); wrongLink.Release();
        return "X98 native session: mock UUID handshake, wrong-sync/late ACK rejection, lost-ACK bounded blocking reads/backoff, cache, wired priority, CAL-first timeout fallback, complete 101-bead colors, duplicate fallback and release without writes passed";
    }
    /// <summary>
    /// The flag and Cancel run outside the lock so a Send blocked in Read while holding the lock is
    /// woken; the reset then waits for that Send to leave.
    /// </summary>
    public void Release()
    {
        releasing = true;
        try { io?.Cancel(); } catch { }
        lock (gate) { Close(); prepared = false; lastSent = -1; retryAt = 0; releasing = false; }
    }
    sealed class ProbeTransport : IHpGt06Transport
    {
        public bool Beads, Duplicate;
        public double Time;
        public readonly List<int[]> ReadIds = new();
        public readonly List<byte[]> BeadPackets = new();
        readonly Queue<byte[]> incoming = new();
        readonly X98RxProtocol.ReplyAssembly assembly = new();
        public bool DropAcks;
        public bool WrongUuid;
        public bool Disposed;
        public int Writes, Reads, Colors;
        int replySync = 0;
        public void Write(byte[] p)
        {
            Writes++;
            var frame = X98RxProtocol.Parse(p, p.Length);
            if (frame == null) throw new Exception("bad native output");
            if (!frame.IsAck)
            {
                if (!DropAcks)
                {
                    var ack = X98RxProtocol.Ack(p, p.Length);
                    var wrongSync = (byte[])ack.Clone();
                    // Flips one sync bit and recomputes the checksum so the frame still parses but
                    // must be rejected by key.
                    wrongSync[2] ^= 0x80;
                    wrongSync[5] = (byte)(wrongSync.Skip(1).Take(4).Sum(x => x) & 0xff);
                    incoming.Enqueue(wrongSync);
                    incoming.Enqueue(ack);
                }
                var completed = assembly.Add(frame);
                if (completed == null) return;
                if (completed[1] == 130 && completed[2] == 1) Reply(130, 1, WrongUuid ? new byte[] { 21, 0, 0, 0, 0, 5 } : new byte[] { 20, 0, 0, 0, 0, 3 });
                else if (completed[1] == 161 && completed[2] == 0)
                {
                    var ids = Enumerable.Range(0, completed[6] / 2).Select(i => (completed[7 + i * 2] << 8) + completed[8 + i * 2]).ToArray();
                    ReadIds.Add(ids);
                    if (!Beads) return;
                    var body = new List<byte>();
                    // CAL id 3584, and id 5 when Duplicate is set, both report bead 240 so two ids
                    // share one bead.
                    foreach (var id in ids) { body.Add((byte)(id >> 8)); body.Add((byte)id); body.Add(1); body.Add((byte)((id == 3584 || (id == 5 && Duplicate)) ? 240 : id)); }
                    Reply(161, 0, body.ToArray());
                }
                else if (completed[1] == 8 && completed[2] == 1) Colors++;
                else if (completed[1] == 8 && completed[2] == 4) BeadPackets.Add(completed);
            }
        }
        void Reply(byte command, byte param, byte[] body)
        {
            var payload = HpGt06Protocol.EncodeValidatedPacket(command, param, body)[0].Skip(1).ToArray();
            for (int i = 0; i < 5; i++)
            {
                replySync = (replySync + 1) & 7;
                var part = payload.Skip(i * 14).Take(14).ToArray();
                // The three reply-sync bits sit in the top bits of bytes 2–4; replySync = 5 gives
                // f[2] = 0x85, f[3] = i+1, f[4] = length|0x80.
                var f = new byte[20]; f[0] = 9; f[1] = 0x66; f[2] = (byte)(5 | ((replySync & 4) << 5)); f[3] = (byte)((i + 1) | ((replySync & 2) << 6)); f[4] = (byte)(part.Length | ((replySync & 1) << 7));
                Array.Copy(part, 0, f, 5, part.Length); f[5 + part.Length] = (byte)(f.Skip(1).Take(4 + part.Length).Sum(x => x) & 0xff);
                incoming.Enqueue(f);
            }
        }
        public int Read(byte[] b, int ms)
        {
            Reads++;
            // An empty queue advances mock time by the whole timeout, which lets the test measure
            // the 0.15 s windows.
            if (incoming.Count == 0) { Time += ms / 1000d; throw new TimeoutException(); }
            var f = incoming.Dequeue(); Array.Copy(f, b, f.Length); Time += .001; return f.Length;
        }
        public void Cancel() { Disposed = true; }
        public void Dispose() { Disposed = true; }
        public string Name => "probe";
        public bool Ready => !Disposed;
    }
}
