using System;
using HidSharp;

namespace DeviceBattery {
// MCHOSE 键盘的一条 HID 灯光链路:开接口、分包发帧、等固件应答,顺带发侧灯条。
internal sealed class K99Link : IFrameLink {
    private readonly int vid, pid;
    private readonly Func<bool> yieldTo;
    private bool yielding;
    private double typingStatAt; private bool typingSkipped;
    private readonly TypingLightGate typingGate = new TypingLightGate();
    private readonly string like; private readonly string[] unlike;
    private readonly K99Dither dither;
    private readonly Dk108FramePacer fullSpeedPacer = new Dk108FramePacer(null, ms => Delay.Ms(ms));
    public (SideSampler Sampler, Func<bool> Enabled)? Side;
    public bool Throttled => typingSkipped;
    public int FrameMs => vid == MCHOSE.Vid && pid == MCHOSE.Pid && like == null ? 30 : 25;
    public bool SelfPaced => vid == MCHOSE.Vid && pid == MCHOSE.Pid && like == null;
    private DateTime lastYieldCheck = DateTime.MinValue;

    public K99Link(int vid = MCHOSE.Vid, int pid = MCHOSE.Pid, Func<bool> yieldTo = null,
                   string like = null, string[] unlike = null, bool dither = false) {
        this.vid = vid; this.pid = pid; this.yieldTo = yieldTo; this.like = like; this.unlike = unlike;
        this.dither = dither ? new K99Dither() : null;
    }

    // 先按用途页找控制接口,找不到再按 65 字节报告长度找;给了名字条件就按名字筛。
    private HidDevice FindDev() {
        Func<HidDevice, bool> nf = (like == null && unlike == null) ? null : d => MCHOSE.NameOK(d, like, unlike);
        return HidFind.Find(vid, pid, MCHOSE.Usage, null, null, nf)
            ?? HidFind.Find(vid, pid, 0xFF000001u, null, null, nf)
            ?? HidFind.Find(vid, pid, null, 65, null, nf);
    }

    private HidStream stream;
    private byte[] prevFrame;
    private DateTime prevAt = DateTime.MinValue;
    private DateTime lastTry = DateTime.MinValue;
    public bool Connected => stream != null;

    // 开键盘的 HID 接口;失败后一秒内不再重试。
    private bool EnsureOpen() {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try {
            var dev = FindDev();
            if (vid == 0x3837 && pid == 0x3007 && dev != null) SideBar.Ace68GtSeen(dev);
            if (vid == MCHOSE.Vid && dev != null &&
                (pid == MCHOSE.WiredPid || pid == MCHOSE.Pid &&
                 dev.GetProductName()?.Trim().ToUpperInvariant() == "MCHOSE K99 V3 2.4G")) {
                SideBar.K99CapabilitySeen(dev);
            }
            stream = dev?.Open();
            if (stream != null) { stream.WriteTimeout = 200; stream.ReadTimeout = 20; }
        } catch { stream = null; }
        if (stream != null && IsK99Wired) K99SideCtl.Reconcile("键盘连上");
        return stream != null;
    }

    public void Drop() {
        try { stream?.Dispose(); } catch { }
        // Clearing prevFrame forces a full resend after reconnecting. Resetting the ack counters
        // makes the wait length be learned again.
        stream = null; prevFrame = null; gotAck = false; noAckPk = 0; shortAck = false;
    }
    public void Release() { }

    public void Reset() => Drop();

    private bool IsK99Wired => vid == MCHOSE.Vid && pid == MCHOSE.WiredPid;
    private bool streamOn;            // 侧灯渲染通道开/关的本地状态
    public void Stopped() {
        if (IsK99Wired && streamOn) { streamOn = false; K99SideCtl.Stream(false); }
    }
    private bool gotAck, shortAck; private int noAckPk;
    // 应答档: 从没收到过应答时,连着 16 包没等到就改成每包只等 3ms;收到过一次就恢复 20ms。
    private void NoteAck(bool ok) {
        if (ok) { gotAck = true; if (shortAck) { shortAck = false;
            SideBar.Log($"[{vid:X4}:{pid:X4}] 收到应答了,恢复每包等应答最多 20ms"); } }
        else if (!gotAck && !shortAck && ++noAckPk >= 16) { shortAck = true;
            SideBar.Log($"[{vid:X4}:{pid:X4}] 连上后 {noAckPk} 包都没等到 AA DD 应答(固件可能不回):改成每包只等 3ms,免得一帧拖到 160ms"); }
    }
    // 等固件应答: 第 2 字节 AA,第 3 字节 DC/DD/DF。
    private bool WaitAck() {
        // The read timeout is matched to the wait window, so a TimeoutException ends the wait
        // early instead of spinning.
        int ms = shortAck ? 3 : 20;
        try { if (stream.ReadTimeout != ms) stream.ReadTimeout = ms; } catch { }
        DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) {
            try {
                // A read must return more than 2 bytes before bytes 1 and 2 can be checked.
                if (stream.Read(ackBuf) > 2 && ackBuf[1] == 0xAA &&
                    (ackBuf[2] == 0xDC || ackBuf[2] == 0xDD || ackBuf[2] == 0xDF)) return true;
            } catch (TimeoutException) { return false; }
        }
        return false;
    }
    private readonly byte[] ackBuf = new byte[65];

    // 侧灯按整根灯条的灯号定址;62 灯的条按固件开关分成指示灯和灯环两段发。
    private bool sideLogged;
    public string SidePrefix;
    private void SendSide(SideSampler sm, byte[] main, bool wired, int chunk) {
        if (sm.Bar.RequiresAce68GtFirmware &&
            (vid != 0x3837 || pid != 0x3007 || sm.Bar.Cmd != 0xDF || sm.Bar.Start != 0 ||
             sm.Bar.Count != 27 ||
             stream == null || !SideBar.Ace68GtSeen(stream.Device))) return;
        byte[] rgb = sm.Colors(main);
        var b = sm.Bar;
        var segments = new System.Collections.Generic.List<(int start,int count)>();
        if (b.Cmd == 0xDD && b.Count == 62 && SidePrefix != null) {
            // The 62-LED bar is split into 6 indicator LEDs and 56 ring LEDs (6 + 56 = 62). A
            // segment is sent only when its firmware switch is on.
            if (SideBar.FwBar(SidePrefix, K99Side.Bar.Indicator)) segments.Add((0, 6));
            if (SideBar.FwBar(SidePrefix, K99Side.Bar.Ring)) segments.Add((6, 56));
        } else {
            segments.Add((0, rgb.Length / 3));
        }
        foreach (var (segStart, segCount) in segments)
        {
            byte[] seg = rgb[(segStart * 3)..((segStart + segCount) * 3)];
            SendSideSeg(seg, b.Start + segStart, b, wired, chunk); // 灯号整根定址
        }
    }
    private void SendSideSeg(byte[] rgb, int start, SideBar b, bool wired, int chunk) {
        for (int i = 0; i < rgb.Length; i += chunk) {
            int n = Math.Min(chunk, rgb.Length - i);
            // 有线时末包不足 chunk 就往回退,仍发满 chunk 字节。
            if (wired && n < chunk && rgb.Length >= chunk) { i = rgb.Length - chunk; n = chunk; }
            // The offset is in bytes: LED number start times 3. For example, LED 6 plus i = 54
            // gives offset 72.
            int off = start * 3 + i;
            var pay = new byte[4 + n];
            pay[0] = (byte)n; pay[1] = (byte)(off & 0xFF); pay[2] = (byte)((off >> 8) & 0xFF);
            Array.Copy(rgb, i, pay, 4, n);
            stream.Write(MCHOSE.Frame((byte)b.Cmd, pay));
            string how = wired ? (WaitAck() ? "收到应答" : "20ms 内没等到应答") : "不等应答(接收器)";
            if (!sideLogged) { sideLogged = true; SideBar.Log(
                $"[{vid:X4}:{pid:X4}] 侧灯条首帧:cmd {b.Cmd},{b.Count} 灯,灯号起点 {b.Start}(offset {off}),首包 {n} 字节,{how}"); }
        }
    }

    public bool Send(byte[] rgb) {
        typingSkipped = false;
        if (yieldTo != null && (DateTime.UtcNow - lastYieldCheck).TotalSeconds > 2) {
            lastYieldCheck = DateTime.UtcNow;
            bool claimed = false; try { claimed = yieldTo(); } catch { }
            // The keyboard is dropped only when the claim first appears. The claim is polled at
            // most every 2 s.
            if (claimed && !yielding) Drop();     // 鼠标要用了:断开键盘,把接收器让给鼠标
            yielding = claimed;
        }
        if (yielding) return false;
        if (vid == MCHOSE.Vid && pid == MCHOSE.Pid && like == null) {
            // K99 接收器按 30ms 一拍自己控速。
            fullSpeedPacer.Pace(30);
            double now = Environment.TickCount64 / 1000.0;
            double keyAgo = TypingLightInput.KeyAgoMs("k99") / 1000.0;
            bool typingGateOpen = typingGate.Allow(now, keyAgo, TypingLightInput.HasHeldKey("k99"), 0, TypingYield.Enabled, 0);
            if (now - typingStatAt >= 10) { typingStatAt = now; SideBar.Log(
                $"[k99] 打字让路开关{(TypingYield.Enabled?"开：空闲按链路能力推帧,按键让路200ms,按住2fps":"关：按链路能力推帧")};因按键让路 {typingGate.Yielded} 帧(累计)"); }
            if (!typingGateOpen) { typingSkipped = true; return false; }
        }
        if (!EnsureOpen()) return false;
        bool side = Side?.Enabled() ?? false;
        bool hostPipe = AmbientControl.Native(SidePrefix ?? "lights.");
        // The side render stream is turned off while the host drives the side lights itself.
        if (IsK99Wired && streamOn && hostPipe) { streamOn = false; K99SideCtl.Stream(false); }
        // 侧灯开着或主机接管侧灯时,主灯数据截到侧灯起点为止。
        var sm = Side?.Sampler; if (sm != null && sm.Bar.Cmd == 0xDD &&
            (side || (SidePrefix is not null && AmbientControl.Native(SidePrefix))) && rgb.Length > sm.Bar.Start * 3) rgb = rgb[..(sm.Bar.Start * 3)];
        if (sm != null && sm.Bar.Cmd == 0xDF && sm.Bar.Start > 0 && rgb.Length > sm.Bar.Start * 3) rgb = rgb[..(sm.Bar.Start * 3)];
        if (dither != null) rgb = dither.Apply(rgb);
        // 去重: 和上一帧相同且没超过刷新间隔就不重发主灯。
        if (prevFrame != null && rgb.AsSpan().SequenceEqual(prevFrame)
            && (DateTime.UtcNow - prevAt).TotalSeconds <
               (side && sm.Bar.Cmd == 0xDD ? Math.Min(.5, GameEco.Stretch(.3, .6)) : GameEco.Stretch(.3, .6))) {
            // An unchanged main frame still feeds an animated side bar, so the side light keeps
            // moving.
            if (side && LegacyStrip.Animated(SidePrefix ?? "lights."))
                try { bool wired = vid != MCHOSE.Vid || pid != MCHOSE.Pid; SendSide(sm, rgb, wired, wired ? 54 : 48); }
                catch { Drop(); return false; }
            return true;
        }
        try {
            // 每包 4 字节头 + 载荷,按头里的字节起点定址;有线时每包都等固件应答。
            bool wired = vid != MCHOSE.Vid || pid != MCHOSE.Pid;
            int chunk = wired ? 54 : 48;
            for (int i = 0; i < rgb.Length; i += chunk) {
                int n = Math.Min(chunk, rgb.Length - i);
                // 有线时末包不足 chunk 就往回退,仍发满 chunk 字节。
                if (wired && n < chunk && rgb.Length >= chunk) { i = rgb.Length - chunk; n = chunk; }
                var pay = new byte[4 + n];
                // Bytes 1–2 of the header hold the byte offset, low byte first, so a frame can
                // address at most 65535 bytes.
                pay[0] = (byte)n; pay[1] = (byte)(i & 0xFF); pay[2] = (byte)((i >> 8) & 0xFF);
                Array.Copy(rgb, i, pay, 4, n);
                stream.Write(MCHOSE.Frame(0xDD, pay));
                if (wired) NoteAck(WaitAck());
            }
            // The frame is stored only after every packet succeeds. It is the truncated and
            // dithered frame, so later frames compare like with like.
            prevFrame = (byte[])rgb.Clone(); prevAt = DateTime.UtcNow;
            if (side) SendSide(sm, rgb, wired, chunk);
            if (IsK99Wired && !streamOn && !hostPipe)
            {
                streamOn = true;
                K99SideCtl.Stream(true);
            }
            return true;
        } catch { Drop(); return false; }
    }
}
}
