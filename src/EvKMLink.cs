using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Onboard link for evision keyboards over the USB HID configuration interface.
///
/// Q sends only read commands (EvKM.ReadCmds). ReadLayer/ReadLed/ReadMacros are built on it.
/// Writes go through WriteLayer with the packets from EvKM.LayerWritePackets.
///
/// Q/Read return the reply once EvKM.IsReply matches it to the request. A reply with an error
/// status throws OnboardException; no reply within the tries throws OnboardException.Timeout.
///
/// A layer write is not undoable. If a packet fails midway, Aborted is thrown and no commit is
/// sent; the layer should be read back from the device before anything else is done.
/// </summary>
sealed class EvKMLink : IDisposable {
    readonly EvKM.Board b;
    public string Product { get; private set; } = "";
    public string Serial { get; private set; } = "";
    HidStream? s;
    byte[] rbuf = null!;
    public Action<string> Log = _ => { };
    public EvKMLink(EvKM.Board board) => b = board;

    public static HidDevice? Find(EvKM.Board b)
        => OnboardHid.Find(b.Vid, b.Pid, 0xFF1C0092u, where: d => b.Match(EvKM.Norm(OnboardHid.Name(d))));

    /// <summary>Opens the board's configuration interface and reads its product name and serial.</summary>
    public void Open() {
        var dev = Find(b) ?? throw OnboardException.NoDevice(b.Title + "(写进键盘只支持 USB 有线)");
        try { s = dev.Open(); }
        catch { throw new OnboardException("打不开键盘的设置接口(先退出官方驱动 / ATK HUB / V HUB)"); }
        s.ReadTimeout = 50; s.WriteTimeout = 500;
        rbuf = new byte[Math.Max(64, dev.GetMaxInputReportLength())];
        Product = OnboardHid.Name(dev);
        try { Serial = dev.GetSerialNumber() ?? ""; } catch { }
        Log($"[改键·evision] 打开 {b.Title}(\"{Product}\")");
    }

    public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

    byte[] Send(byte[] p, string what, int tries) {
        if (s is null) throw OnboardException.NoDevice(b.Title);
        if (!EvKM.Allowed(p)) throw OnboardException.Refused(what + ":不在白名单");
        for (int n = 0; n < tries; n++) {
            // Drains stale input reports (1 ms timeout, at most 64) so replies left from an
            // earlier request are cleared before this one is written; the timeout that ends the
            // drain is swallowed.
            try { s.ReadTimeout = 1; for (int i = 0; i < 64 && s.Read(rbuf) > 0; i++) { } } catch { }
            s.ReadTimeout = 50;
            // A failed write throws at once and is not retried, even when more tries remain.
            try { s.Write(p); } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
            // Each try waits up to one second for a matching reply; reports that don't match the
            // request are skipped.
            var dl = DateTime.UtcNow.AddMilliseconds(1000);
            while (DateTime.UtcNow < dl) {
                int m;
                try { m = s.Read(rbuf); }
                catch (TimeoutException) { continue; }
                catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
                // The status is at byte 7 and data starts at byte 8, so shorter reports can't be a
                // usable reply.
                if (m < 8) continue;
                var r = rbuf.Take(m).ToArray();
                // A 63-byte read gets a leading byte 4 so offsets line up with the 64-byte layout
                // that IsReply and Ok index into.
                if (r.Length == 63) r = new byte[] { 4 }.Concat(r).ToArray();
                if (EvKM.IsReply(r, p)) {
                    if (!EvKM.Ok(r)) throw new OnboardException($"读不全:{what}:键盘回错误状态 {r[7]:X2}");
                    return r;
                }
            }
        }
        throw OnboardException.Timeout(what);
    }

    /// <summary>Read-only control path: only commands listed in EvKM.ReadCmds, up to 3 tries.</summary>
    public byte[] Q(byte[] p, string what) {
        // Byte 3 is the command checked against ReadCmds.
        if (p is null || !EvKM.ReadCmds.Contains(p[3]))
            throw OnboardException.Refused(what + ":只读通道不发写命令");
        return Send(p, what, 3);
    }

    byte[] ReadSpans(byte cmd, (int n, int ofs)[] spans, string what) {
        var data = new List<byte>();
        foreach (var (n, ofs) in spans) {
            var v = Q(EvKM.Pkt(cmd, n, ofs, null), $"{what} @{ofs}");
            // Data starts at byte 8, so the reply needs at least 8 + n bytes.
            if (v.Length < 8 + n) throw new OnboardException($"读不全:{what} @{ofs} 回包太短");
            data.AddRange(v.AsSpan(8, n).ToArray());
        }
        return data.ToArray();
    }

    /// <summary>Reads the spans of a command; families that need it are wrapped in start (1) / end (2).</summary>
    public byte[] Read(byte cmd, (int n, int ofs)[] spans, string what) {
        if (!EvKM.Wraps(b.Family)) return ReadSpans(cmd, spans, what);
        Q(EvKM.Pkt(1, 0, 0), "开始");
        // The end packet is sent in finally, so start and end stay paired even when a span fails.
        // An error on end is swallowed so it doesn't replace the read's result or exception.
        try { return ReadSpans(cmd, spans, what); }
        finally { try { Q(EvKM.Pkt(2, 0, 0), "结束"); } catch (OnboardException) { } }
    }

    public byte[] ReadLayer(byte cmd) => Read(cmd, EvKM.LayerSpans(b.Family),
        cmd == 8 ? "读主层" : cmd == 38 ? "读 Fn 层" : "读出厂表");

    /// <summary>
    /// 56 + 56 + 16 gives a 128-byte matrix.
    /// </summary>
    public byte[] ReadLed() => Read(27, new (int, int)[] { (56, 0), (56, 56), (16, 112) }, "读灯位矩阵");

    /// <summary>Active profile from cmd 5; Atk reads the full record and takes its first byte.</summary>
    public int Profile() => b.Family == EvKM.Family.Atk
        ? ReadSpans(5, new (int, int)[] { (56, 0) }, "读配置记录")[0]
        : ReadSpans(5, new (int, int)[] { (1, 0) }, "读配置号")[0];

    public byte[] Record() => ReadSpans(5, new (int, int)[] { (56, 0) }, "读配置记录");

    /// <summary>Cmd 20 macro area: the 56-byte head, plus the rest up to the end given in the head
    /// when the head carries the 0xAA 0x55 magic. Null when the area can't be read.</summary>
    public byte[]? ReadMacros() {
        try {
            var head = ReadSpans(20, new (int, int)[] { (56, 0) }, "读宏区头");
            if (head[0] != 0xAA || head[1] != 0x55) return head;
            // Little-endian end offset, e.g. bytes 2 and 3 of 0x00 and 0x02 give 512.
            int end = head[2] | (head[3] << 8);
            // Without the magic, or with an end outside 57..8192, only the head is returned.
            if (end <= 56 || end > 8192) return head;
            // Splits the rest into spans of up to 56 bytes. For end 200 the rest is 144 bytes,
            // read as (56 @56), (56 @112), (32 @168).
            var pos = Enumerable.Range(0, (end - 56 + 55) / 56)
                .Select(i => (Math.Min(56, end - 56 - i * 56), 56 + i * 56)).ToArray();
            return head.Concat(ReadSpans(20, pos, "读宏区")).ToArray();
        } catch (OnboardException) { return null; }
    }

    public sealed class Aborted : Exception {
        public Aborted(string m) : base(m) { }
    }

    /// <summary>Writes a whole layer. cmd 9 main, otherwise Fn.</summary>
    public void WriteLayer(byte cmd, byte[] layer) {
        var pk = EvKM.LayerWritePackets(cmd, layer, b.Family)
            ?? throw OnboardException.Refused("整层写组包失败");
        var w = cmd == 9 ? "写主层" : "写 Fn 层";
        Log($"[改键·evision] {w} {layer.Length} 字节({pk.Count} 包)");
        if (EvKM.Wraps(b.Family)) Q(EvKM.Pkt(1, 0, 0), "开始");      // Start of Keyboard Configuration
        // Data packets get one try each, with no retry. They still pass the Allowed check in Send
        // but skip Q's read-only check. A failure throws Aborted before any commit is sent.
        for (int i = 0; i < pk.Count; i++) try { Send(pk[i], $"{w} 第 {i + 1} 包", 1); }
            catch (OnboardException e) { throw new Aborted($"写到一半停了({w} 第 {i + 1} / {pk.Count} 包:{e.Message}):这一层没发提交包,请拔插键盘后重新读取再核对"); }
        if (EvKM.Wraps(b.Family)) {
            // Short pause after the last data packet before the commit.
            Thread.Sleep(10);
            Q(EvKM.Pkt(2, 0, 0), "提交");                            // End of Keyboard Configuration
        }
    }
}
