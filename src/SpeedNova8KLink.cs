using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DeviceBattery;

internal sealed class SpeedNova8KLink : IFrameLink
{
    readonly Func<(IHpGt06Transport info, IHpGt06Transport color)?> open;
    readonly Func<bool> wired;
    readonly Func<double> now;
    readonly Action<string> log;
    readonly object gate = SpeedNova8K.Gate;
    readonly int[] slots;
    readonly IReadOnlyDictionary<int, int> ledOf;
    IHpGt06Transport? info, color;
    bool changed, originalMode, prepared;
    /// <summary>
    /// Starting far in the past makes the 5 s recheck due at once.
    /// </summary>
    double retryAt, identityAt = -100;
    string? failureNote;
    bool firstAcked, ackNoted;
    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    public bool TypingYieldUsesActivity => true;

    public SpeedNova8KLink() : this(SpeedNova8K.Open, SpeedNova8K.WiredPresent, () => Now, s => AsusKbLink.LogTo("asus-azoth96he-24g", s)) { }
    internal SpeedNova8KLink(Func<(IHpGt06Transport, IHpGt06Transport)?> open, Func<bool> wired, Func<double> now, Action<string> log)
    {
        this.open = open; this.wired = wired; this.now = now; this.log = log;
        slots = CMK87.Load("asus_azoth96he_map.json").Item1.Select(k => k.Slot).ToArray();
        ledOf = AsusKb.LoadLeds("asus_azoth96he_map.json");
        // The map must give exactly 97 distinct slots; the packet count and the self-test totals
        // rely on it.
        if (slots.Length != 97 || slots.Distinct().Count() != 97) throw new InvalidDataException("M901 canonical 97 LEDs required");
    }
    public bool Connected => prepared && info != null && color != null;
    /// <summary>
    /// Frame interval is 67 ms while typing yield is active, otherwise 34 ms.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active("asus-azoth96he-24g") ? 67 : 34;
    public string OfflineNote => failureNote ?? "夜魔 98 HE 2.4G 测试支持；请先退出 Armoury Crate 和 Gear Link。有线连接优先；停止播放后会尝试恢复原灯效。";

    byte[] Exchange(IHpGt06Transport io, byte rid, byte[] body, Func<byte[], bool> accept, double timeout = .30)
    {
        var fr = new byte[64];
        // Drain up to eight queued reports with a 1 ms wait before writing, so a leftover reply
        // from an earlier command is not taken as this command's answer.
        for (int i = 0; i < 8; i++) try { if (io.Read(fr, 1) <= 0) break; } catch (TimeoutException) { break; }
        var report = new byte[64]; report[0] = rid; body.CopyTo(report, 1);
        string desc = $"SpeedNova {(rid == 1 ? "FF02" : "FF00")} RID{rid} {body[0]:X2}/{body[1]:X2}"; try { io.Write(report); } catch (Exception e) { throw new IOException(desc + " write: " + e.Message, e); }
        double deadline = now() + timeout;
        for (int i = 0; i < 32 && now() < deadline; i++)
        {
            int n; try { n = io.Read(fr, Math.Max(1, (int)Math.Ceiling((deadline - now()) * 1000))); } catch (TimeoutException) { break; }
            if (n <= 0) throw new IOException(desc + " response: interface closed");
            // Only full 64-byte reports with the same report ID count. The payload passed to
            // accept drops the ID byte, leaving 63 bytes. Other reports are skipped, with at most
            // 32 reads before the deadline.
            if (n == 64 && fr[0] == rid) { var payload = fr.Skip(1).ToArray(); if (accept(payload)) return payload; }
        }
        throw new TimeoutException(desc + " response timed out");
    }
    bool Identity(double timeout = .30)
    {
        var id = Exchange(info!, 1, SpeedNova8KProtocol.Command(160), p => p[0] == 160 && p[1] == 0, timeout);
        bool ok = SpeedNova8KProtocol.Keyboard(id);
        SpeedNova8K.NoteIdentity(ok);
        if (!ok) SpeedNova8K.ProbeNote("A0身份不匹配，未接管；回应 " + Convert.ToHexString(id.AsSpan(0, Math.Min(24, id.Length))));
        return ok;
    }
    internal bool ProbeOnly()
    {
        // Sends only the identity query, with a 1 s timeout that covers a slow wake-up such as the
        // 450 ms case in the self-test. It always closes without restoring anything.
        lock (gate) try
        {
            var o = open(); if (o is null) return false; (info, color) = o.Value; 
            bool ok = Identity(1); if (ok) SpeedNova8K.ProbeNote("夜魔98 HE 1C12/2/4身份通过"); return ok;
        } catch (Exception e) { SpeedNova8K.ProbeNote("只读A0探测失败：" + e.Message); return false; } finally { Drop(false); }
    }
    bool GetOriginalMode()
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // Only timeouts are retried, after waits of 40, 80 and 120 ms. The fourth timeout is
            // rethrown, so no mode or colour command follows.
            if (attempt > 0) Delay.Ms(attempt * 40);
            log($"阶段 initial-27：只读查询 {attempt + 1}/4");
            try { bool on = GetMode(); log($"阶段 initial-27：读回 SW={(on ? 1 : 0)}"); return on; }
            catch (TimeoutException e) { log("阶段 initial-27：" + e.Message); if (attempt == 3) throw; }
        }
        // Not reached in practice; the loop rethrows on its fourth timeout.
        throw new TimeoutException("initial-27 exhausted; no 74/C081 sent");
    }
    bool GetMode()
    {
        bool on; SpeedNova8KProtocol.Mode(Exchange(color!, 2, SpeedNova8KProtocol.Command(0x27), p => SpeedNova8KProtocol.Mode(p, out _), .30), out on); return on;
    }
    void SetMode(bool on)
    {
        log($"阶段 74-send：仅发送一次，目标 SW={(on ? 1 : 0)}");
        bool ack = true;
        // The mode command goes out exactly once, with only a 60 ms acknowledgement window. A
        // missing ACK is not a failure, because the 27 readback below decides.
        try { Exchange(color!, 2, SpeedNova8KProtocol.Command(0x74, (byte)(on ? 1 : 0)), p => p[0] == 0x74 && p[1] == 0, .06); }
        catch (TimeoutException) { ack = false; }
        log("阶段 74-ack：" + (ack ? "已收到" : "未收到，转 27 真实读回确认"));
        bool? readback = null; Exception? tail = null;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (attempt > 0) Delay.Ms(attempt * 40);
            log($"阶段 confirm-27：只读查询 {attempt + 1}/4，目标 SW={(on ? 1 : 0)}");
            try { readback = GetMode(); log($"阶段 confirm-27：读回 SW={(readback.Value ? 1 : 0)}"); if (readback == on) { if (!ack) log($"74无确认包；27已读回 SW={(on ? 1 : 0)}，模式已确认"); return; } }
            catch (TimeoutException e) { tail = e; log("阶段 confirm-27：" + e.Message); }
        }
        throw new InvalidDataException($"SpeedNova SW mode did not change: expected {(on ? 1 : 0)}, 27 readback {(readback.HasValue ? (readback.Value ? "1" : "0") : "unavailable")}, 74 ACK {(ack ? "received" : "absent")}", tail);
    }
    void Drop(bool restore)
    {
        // Restore only a mode this link switched itself, only while both endpoints are open, and
        // never while wired. The identity is rechecked first, so the restore command reaches only
        // the same keyboard.
        if (restore && changed && info != null && color != null && !wired())
        {
            try { if (Identity(.30)) { log("阶段 restore：同一身份已复核，恢复原模式"); SetMode(originalMode); log("阶段 restore：原模式已读回确认 " + (originalMode ? 1 : 0)); } else log("阶段 restore：身份不匹配，未发送恢复命令"); }
            catch (Exception e) { log("阶段 restore：原模式恢复未确认：" + e.Message); }
        }
        try { info?.Dispose(); } catch { }
        // Both tuple members can be one object, as in the self-test, so it is disposed only once.
        try { if (!ReferenceEquals(info, color)) color?.Dispose(); } catch { }
        // retryAt is left alone so a failure backoff survives; Release clears it. ackNoted is kept
        // too, so the missing-ACK note appears once per link.
        info = color = null; prepared = changed = false; firstAcked = false; SpeedNova8K.Active = false;
    }
    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            // Frames shorter than 384 bytes are rejected without touching the device.
            if (rgb == null || rgb.Length < 384) return false;
            // A wired connection takes priority: the endpoints are closed without restoring the
            // mode, and nothing is sent.
            if (wired()) { Drop(false); return false; }
            if (now() < retryAt) return false;
            // Any failure below restores the original mode if this link changed it, sets the note
            // shown while offline, and blocks retries for 3 s.
            try
            {
                if (info == null)
                {
                    // When no receiver is found, opening is retried only after 2 s.
                    var o = open(); if (o is null) { retryAt = now() + 2; return false; }
                    (info, color) = o.Value; log("阶段 endpoint：FF02 RID1 / FF00 RID2 已按同一物理接收器配对");
                }
                // Identity is checked before setup and again once more than 5 s have passed. A
                // failed check throws into the restore path.
                if (!prepared || now() - identityAt > 5)
                {
                    if (!Identity(.30)) throw new InvalidDataException("SpeedNova peer is not raw 1C12 keyboard channel 2/4");
                    identityAt = now();
                }
                if (!prepared)
                {
                    originalMode = GetOriginalMode();
                    // The mode is already on, so changed stays false and stopping leaves the
                    // keyboard in software mode.
                    if (originalMode) { changed = false; log("27 读回 SW 模式已经是 1(上次没恢复或官方软件开过),不写 74 直接推,停止时不改它"); }
                    else { changed = true; SetMode(true); }
                    prepared = true; SpeedNova8K.Active = true;
                    log("M901 1C12/2/4 身份通过；FF02 RID1 / FF00 RID2；74后27读回确认；2.4G 实验，63B/14灯，每帧首包等待匹配颗数的C082，无保存命令");
                }
                // 97 LEDs at 14 per 63-byte packet give 7 packets: six of 14 and one of 13.
                // packets[0][2] is the first packet's LED count, which the C082 reply must echo.
                var packets = AsusKb.Packets(slots, rgb, 14, 63, ledOf, false);
                // Until one C082 arrives, every frame waits up to 0.30 s for it. After that, the
                // first packet is written without waiting, like the rest.
                if (!firstAcked)
                {
                    log("阶段 first-C081：发送首包并等 C082");
                    try { Exchange(color!, 2, packets[0], p => SpeedNova8KProtocol.ColorAck(p, packets[0][2]), .30); firstAcked = true; log("阶段 first-C082：匹配颗数确认成功"); }
                    catch (TimeoutException)
                    {
                        // A missing ACK does not stop streaming.
                        if (!ackNoted) { ackNoted = true; log("首包 C0 81 没收到 C0 82 确认,照样继续推(颜色只进内存);亮不亮以实机为准"); }
                    }
                }
                else
                {
                    var first = new byte[64]; first[0] = 2; packets[0].CopyTo(first, 1); color!.Write(first); Delay.Ms(1);
                }
                // Each packet gets report ID 2 in front to make a 64-byte report, with 1 ms
                // between writes.
                foreach (var pkt in packets.Skip(1)) { var report = new byte[64]; report[0] = 2; pkt.CopyTo(report, 1); color!.Write(report); Delay.Ms(1); }
                failureNote = null; return true;
            }
            catch (Exception e) { failureNote = "夜魔 98 HE 无线握手未完成：" + e.Message; log("无线发送停止：" + e.Message); Drop(true); retryAt = now() + 3; return false; }
        }
    }
    public static string SelfTest()
    {
        int checks = 0; bool wired = false; void ok(bool c, string x) { if (!c) throw new Exception("SpeedNova8K: " + x); checks++; }
        // Both endpoints share one mock, and the mock clock drives now(), so timeouts advance
        // simulated time instead of waiting.
        SpeedNova8KLink Link(Mock m) => new(() => (m, m), () => wired, () => m.Time, _ => { });
        var a = new byte[63]; a[0] = 160; a[2] = 1; a[4] = 18; a[5] = 28; a[6] = 2; a[7] = 4;
        ok(SpeedNova8KProtocol.Keyboard(a), "raw 1C12 keyboard decode");
        a[4] = 20; ok(!SpeedNova8KProtocol.Keyboard(a), "no old Omni minus2");
        a[4] = 18; a[6] = 3; ok(!SpeedNova8KProtocol.Keyboard(a), "mouse channel rejected");
        a[6] = 2; a[2] = 15; ok(!SpeedNova8KProtocol.Keyboard(a), "A0 count bounds");
        a[2] = 2; Array.Copy(a, 4, a, 8, 4); ok(!SpeedNova8KProtocol.Keyboard(a), "duplicate target rejected");
        a[8] = 16; ok(!SpeedNova8KProtocol.Keyboard(a), "other target on same keyboard channel rejected");
        var ackMsg = new byte[63]; ackMsg[0] = 0xC0; ackMsg[1] = 0x82; ackMsg[2] = 15; ok(!SpeedNova8KProtocol.ColorAck(ackMsg, 14), "stale ACK count rejected");
        ackMsg[2] = 14; ok(SpeedNova8KProtocol.ColorAck(ackMsg, 14), "matching ACK count accepted");
        var c1 = new SpeedNova8K.Candidate<int>(1, @"hid#vid_0b05&pid_1ad0&mi_00&col01#instance0000#guid", Guid.Parse("00000001-1111-2222-3333-444444444444"), true, false);
        var c2 = new SpeedNova8K.Candidate<int>(2, @"hid#vid_0b05&pid_1ad0&mi_02&col02#instance0001#guid", c1.Container, false, true);
        ok(SpeedNova8K.Select(new[] { c1, c2 }) is (1, 2), "same ContainerId across different MI and TLC-instance suffix");
        ok(SpeedNova8K.Select(new[] { c1, c2 with { Container = Guid.NewGuid() } }) is null, "different receiver rejected");
        ok(SpeedNova8K.Select(new[] { c1, c2, c2 with { Value = 3 } }) is null, "duplicate control TLC rejected");
        ok(SpeedNova8K.Select(new[] { c1, c2, c1 with { Container = Guid.NewGuid() } }) is null, "second incomplete receiver rejected");
        ok(SpeedNova8K.Select(new[] { c1, c2 with { Container = Guid.Empty } }) is null, "unknown container rejected");
        var rgb = new byte[384]; Array.Fill(rgb, (byte)0x7f); wired = false;
        var m = new Mock(); var l = Link(m);
        ok(l.Send(rgb) && m.Colors == 7 && m.Modes == 1 && m.ModeOn, "SW0 enter and 97 lights/7 chunks");
        var idCheck = new Mock { IdentityDelayMs = 450 };
        ok(Link(idCheck).ProbeOnly() && idCheck.Scans == 1 && idCheck.Modes == 0 && idCheck.Colors == 0, "450ms receiver wake-up A0 accepted without mode/color writes");
        var deadPeer = new Mock { IdentityDelayMs = 1500 };
        ok(!Link(deadPeer).ProbeOnly() && deadPeer.Time < 1.1 && deadPeer.Modes == 0 && deadPeer.Colors == 0, "A0 timeout remains bounded and read-only");
        var slots2 = CMK87.Load("asus_azoth96he_map.json").Item1.Select(k => k.Slot).ToArray();
        var ledOfFile = AsusKb.LoadLeds("asus_azoth96he_map.json");
        var frames = AsusKb.Packets(slots2, rgb, 14, 63, ledOfFile, false);
        ok(frames.All(x => x.Length == 63 && x[2] <= 14) && frames.Sum(x => x[2]) == 97, "14 LED MTU");
        l.Release(); ok(m.Modes == 2 && !m.ModeOn && m.Disposed, "identity recheck and SW0 restore");
        var already = new Mock { ModeOn = true }; var m11 = Link(already);
        ok(m11.Send(rgb) && already.Modes == 0 && already.Colors == 7 && already.ModeOn, "11-27 SW already 1: push without 74, leave mode");
        m11.Release(); ok(already.Modes == 0 && already.ModeOn, "SW1 not touched on release");
        var bad = new Mock { BadPeer = true }; ok(!Link(bad).Send(rgb) && bad.Modes == 0 && bad.Colors == 0, "wrong target zero writes");
        var mouse = new Mock { MouseRoute = true }; ok(!Link(mouse).Send(rgb) && mouse.Modes == 0 && mouse.Colors == 0, "mouse zero writes");
        var noAck = new Mock { LostAck = true }; var la = Link(noAck);
        ok(la.Send(rgb) && noAck.Colors == 7 && noAck.ModeOn, "11-27 first ACK missing: keep pushing (RAM only)");
        int scans = noAck.Scans; la.Send(rgb); ok(noAck.Scans == scans && noAck.Colors == 14, "no identity re-query within 5 s, frames keep flowing");
        var fail = new Mock { FailEnter = true }; ok(!Link(fail).Send(rgb) && fail.Colors == 0 && !fail.ModeOn && fail.Modes == 2, "failed enter attempts restore");
        var transientAtStart = new Mock { InitialTimeouts = 3 }; var transient = Link(transientAtStart);
        // Five queries: four initial reads, three of which time out, plus one confirm read.
        ok(transient.Send(rgb) && transientAtStart.Queries == 5 && transientAtStart.Modes == 1, "initial27: fourth read succeeds, single74");
        transient.Release();
        var initialStall = new Mock { InitialTimeouts = 9 };
        ok(!Link(initialStall).Send(rgb) && initialStall.Queries == 4 && initialStall.Modes == 0 && initialStall.Colors == 0, "initial27: four-query bound, zero74/color");
        var lostMode = new Mock { LostModeAck = true }; var lm = Link(lostMode);
        ok(lm.Send(rgb) && lostMode.Modes == 1 && lostMode.Queries == 2 && lostMode.Colors == 7, "74 ACK absent: single write, actual27 gate");
        lm.Release();
        var confirmStall = new Mock { ConfirmTimeouts = 9 };
        // Nine queries: one initial read, four confirm reads and four restore confirm reads. Two
        // mode writes: the enter attempt plus the restore.
        ok(!Link(confirmStall).Send(rgb) && confirmStall.Queries == 9 && confirmStall.Modes == 2 && confirmStall.Colors == 0, "confirm27 and restore27: four each, no color before SW1 confirmed");
        // Moving the clock 6 s ahead forces the 5 s identity recheck, which now fails.
        var m2 = new Mock(); var l2 = Link(m2); ok(l2.Send(rgb), "swapped setup"); int c3 = m2.Colors, m3 = m2.Modes; m2.BadPeer = true; m2.Time += 6; ok(!l2.Send(rgb) && m2.Colors == c3 && m2.Modes == m3, "lost identity (5 s recheck) zero further color or restore");
        wired = true; var m4 = new Mock(); ok(!Link(m4).Send(rgb) && m4.Scans == 0, "wired priority"); wired = false;
        return $"SpeedNova8K {checks} checks passed: exact A0/route, physical TLC pairing, SW ownership/readback/restore, 14 LED MTU, first ACK timeout/backoff, identity loss and wired priority";
    }
    public void Release() { lock (gate) { Drop(true); retryAt = 0; } }
    public void Reset() => Release();

    sealed class Mock : IHpGt06Transport
    {
        public double Time;
        double readyAt;
        public int Colors, Modes, Scans, Queries;
        public int IdentityDelayMs, InitialTimeouts, ConfirmTimeouts;
        public bool BadPeer, MouseRoute, LostAck, LostModeAck, ModeOn, FailEnter, Disposed;
        readonly Queue<byte[]> q = new();
        public void Write(byte[] p)
        {
            if (Disposed) throw new IOException("closed"); if (p.Length != 64) throw new Exception("wire length");
            var f = new byte[64]; f[0] = p[0];
            if (p[0] == 1 && p[1] == 160)
            {
                // Reply bytes sit one place after the report ID, matching the payload offsets used
                // in the decode checks.
                Scans++; f[1] = 160; f[3] = 1; f[5] = (byte)(BadPeer ? 16 : 18); f[6] = 28; f[7] = (byte)(MouseRoute ? 3 : 2); f[8] = (byte)(MouseRoute ? 5 : 4); q.Enqueue(f);
                readyAt = Time + IdentityDelayMs / 1000.0;
            }
            else if (p[0] == 2 && p[1] == 0x27)
            {
                Queries++;
                // Modes == 0 separates initial reads from confirm reads, so each has its own
                // timeout budget.
                if ((Modes == 0 && InitialTimeouts-- > 0) || (Modes > 0 && ConfirmTimeouts-- > 0)) return;
                f[1] = 0x27; f[5] = (byte)(ModeOn ? 1 : 0); q.Enqueue(f);
            }
            else if (p[0] == 2 && p[1] == 0x74) { Modes++; if (!FailEnter || p[5] == 0) ModeOn = p[5] == 1; f[1] = 0x74; if (!LostModeAck) q.Enqueue(f); }
            else if (p[0] == 2 && p[1] == 0xc0 && p[2] == 0x81) { Colors++; if (!LostAck) { f[1] = 0xc0; f[2] = 0x82; f[3] = p[3]; q.Enqueue(f); } }
            else throw new Exception("unexpected output command");
        }
        public int Read(byte[] b, int timeoutMs)
        {
            // A timeout advances the clock by the full wait. readyAt holds back the identity reply
            // to model a slow wake-up.
            if (q.Count == 0 || readyAt > Time + timeoutMs / 1000.0) { Time += timeoutMs / 1000.0; throw new TimeoutException(); }
            Time = Math.Max(Time, readyAt); Array.Copy(q.Dequeue(), b, 64); return 64;
        }
        public void Dispose() => Disposed = true;
        public string Name => "mock";
        public bool Ready => !Disposed;
        public void Cancel() => Dispose();
    }
}
