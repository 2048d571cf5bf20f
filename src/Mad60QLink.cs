using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// Frames go out in acknowledged 56-byte chunks, and Send and Release are serialized on lk.
/// </summary>
sealed class Mad60QLink : IFrameLink, IDualLedLink, IMultiLEDFrameLink
{
    HidSharp.HidStream? stream;
    readonly Fgg2Model m;
    readonly string tag;
    readonly object lk = new();
    const int AckMs = 60;
    bool stripCap;
    bool hasPrev;
    int[] previewOrder = [];
    public byte[]? AltFrame { get; set; }
    public (double, double)? DualDy => m.Lower.Length > 0 ? (-0.25, 0.25) : null;
    Mad60QLed[] ledMapAlt = [];
    public byte[]? PreviewLEDFrame { get; private set; }
    public int[] PreviewLEDOrder => previewOrder;
    bool loggedFail;
    DateTime lastTry = DateTime.MinValue;
    DateTime failUntil = DateTime.MinValue;
    DateTime lastSent = DateTime.MinValue;
    public bool Connected => stream != null;
    public int FrameMs => 10;

    bool started, stale;
    int leds;
    Mad60QLed[] ledMap = [];
    byte[] prev = [];
    byte[] acked = [];
    bool[] ackOK = [];
    byte[] frame = [];
    DateTime lastFull = DateTime.MinValue;
    readonly byte[] pb = new byte[64];
    byte[] rb = new byte[65];
    readonly HiResWait wait = new();
    public bool SelfPaced => true;
    double PaceMs => m.PaceMs;
    public Mad60QLink() : this(Fgg2Model.Quattro) { }
    public Mad60QLink(Fgg2Model model) { m = model; tag = model.Tag; }

    void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    int Q(byte cmd, int addr, int len, ReadOnlySpan<byte> data, int waitMs = 200)
    {
        Mad60Q.Pkt(pb, cmd, addr, len, data, m.Pid == 0x3257 && (cmd != 0x2E || stripCap));
        // Late replies to an earlier timed-out request are drained first (at most 16, with a 1 ms
        // timeout) so they aren't mistaken for this request's ack.
        if (stale)
        {
            stale = false;
            stream!.ReadTimeout = 1;
            for (int i = 0; i < 16; i++)
            {
                try { if (stream!.Read(rb) <= 0) break; }
                catch (TimeoutException) { break; }
            }
        }
        long t0 = Stopwatch.GetTimestamp();
        stream!.Write(pb);
        double left;
        while ((left = waitMs - Compat.Elapsed(t0).TotalMilliseconds) > 0)
        {
            stream.ReadTimeout = Math.Max(1, (int)Math.Ceiling(left));
            int read;
            try { read = stream.Read(rb); }
            catch (TimeoutException) { break; }
            // A reply may begin with report ID 6, and at skips past it.
            int at = read > 0 && rb[0] == 6 ? 1 : 0;
            // Only a reply that echoes the command and both address bytes counts as the ack. Any
            // other report is discarded and reading continues until waitMs runs out.
            if (read - at > 6 && rb[at] == cmd && rb[at + 1] == pb[2] && rb[at + 2] == pb[3])
            {
                double ms = Compat.Elapsed(t0).TotalMilliseconds;
                stAcks++; stRtt += ms; if (ms > stRttMax) stRttMax = ms;
                return at;
            }
        }
        stale = true;
        return -1;
    }

    /// <summary>
    /// Any chunk that is missing, lacks status 0x55 or is too short makes the whole read return
    /// null.
    /// </summary>
    byte[]? Rd(byte cmd, int total)
    {
        var o = new List<byte>();
        for (int a = 0; a < total; a += 56)
        {
            int n = Math.Min(56, total - a);
            int at = Q(cmd, a, n, ReadOnlySpan<byte>.Empty, 300);
            if (at < 0 || rb[at + 6] != 0x55 || rb.Length < at + 7 + n) return null;
            o.AddRange(rb.Skip(at + 7).Take(n));
        }
        return [.. o];
    }

    // 断开后等重连，不占帧率
    void Drop()
    {
        // Clearing this state makes the next open re-read the table and the next frame get sent in
        // full.
        stripCap = false;
        prevStrip = [];
        try { stream?.Dispose(); } catch { }
        stream = null; started = false; hasPrev = false;
        acked = []; ackOK = [];
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reopen attempts happen at most once a second, and not for 10 s after a failed table
        // read.
        if (DateTime.UtcNow < failUntil) return false;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidSharp.HidDevice? d = null;
        try
        {
            d = Mad60Q.Find(m.Pid);
            stream = d?.Open();
        }
        catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
        if (stream == null)
        {
            // This is logged once per run of failures and reset on a successful open.
            if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(要用 USB 线连接,先关掉 FGG 驱动网页)"); }
            return false;
        }
        stream.WriteTimeout = 200;
        prev = null!; started = false; stale = false;
        // The reply buffer is sized to the device's largest input report, and is never below 65
        // bytes.
        try { rb = new byte[Math.Max(65, d!.GetMaxInputReportLength())]; }
        catch { rb = new byte[65]; }
        try
        {
            if (!ReadTable(d!)) { Drop(); failUntil = DateTime.UtcNow.AddSeconds(10); return false; }
        }
        catch (Exception ex)
        {
            Log("读设备信息出错:" + ex.Message); Drop();
            failUntil = DateTime.UtcNow.AddSeconds(10); return false;
        }
        loggedFail = false;
        return true;
    }

    bool ReadTable(HidSharp.HidDevice d)
    {
        var info = Rd(0x12, 64);
        if (info == null) { Log("0x12 读设备信息没回包,不开始(FGG 驱动网页还开着?)"); return false; }
        int type = info[9];
        int legacyLen = info[4] * 3;
        int count = info[49] | info[50] << 8;
        // Types 4 and 5 take the count from bytes 49–50, little-endian. The table is 3 bytes per
        // unit, capped at 2048, so a count of 100 gives 300 bytes.
        int tableLen = Math.Min(2048, type is 4 or 5 ? count * 3 : legacyLen);
        string name;
        try { name = d.GetProductName(); }
        catch { name = "?"; }
        Log($"打开灯光接口 {0x28E9:X4}:{m.Pid:X4} 「{name}」 设备 PID {info[3]:X2}{info[2]:X2} 类型 {type} 固件 {info[11]:X}.{info[10]:X2} four {count},灯位表 {tableLen} 字节");
        var table = tableLen > 0 ? Rd(0x21, tableLen) : null;
        if (table == null) { Log($"0x21 读灯位表失败(长度 {tableLen}),不开始"); return false; }
        var idx = new List<int>();
        // Entries are little-endian 16-bit LED indices, and only the first LayoutN are kept, in
        // layout order.
        for (int o = 0; o + 1 < table.Length && idx.Count < m.LayoutN; o += 2) idx.Add(table[o] | table[o + 1] << 8);
        if (m.Pid == 0x3257)
        {
            // The strip is probed only when the PID bytes, firmware 1.06 and the index table all
            // match, and otherwise stripCap stays false.
            if (info[2] == 0x57 && info[3] == 0x32 && info[10] == 6 && info[11] == 1 && idx.SequenceEqual(Mad60Q.TitanDualIndices))
            {
                var cap = Rd(0x2C, 16);
                stripCap = cap != null && Mad60Q.TitanStripCapability(cap);
            }
            Log(stripCap ? "已确认 LT68S106 RAM 灯条接口" : $"原厂固件 {info[11]:X}.{info[10]:X2}:仅主键双灯,灯条需 Peldera 固件");
        }
        var map = new List<Mad60QLed>();
        var alt = new List<Mad60QLed>();
        for (int q = 0; q < idx.Count; q++)
        {
            // Indices of 1024 or above, and positions with no blend entry, are dropped.
            if (idx[q] >= 1024 || q >= m.Blend.Length) continue;
            if (Mad60QBlend.Make(idx[q], m.Blend[q]) is not { } led) continue;
            map.Add(led);
            if (q < m.Lower.Length && m.Lower[q]) alt.Add(led);
        }
        if (map.Count == 0) { Log("灯位表里没有可用的序号,不开始"); return false; }
        // With the strip present, the preview appends LEDs 144–163 after the key LEDs.
        previewOrder = stripCap ? idx.Concat(Enumerable.Range(144, 20)).ToArray() : idx.ToArray();
        ledMap = map.ToArray();
        ledMapAlt = alt.ToArray();
        // The frame spans up to the highest index, so unused lower indices are sent as zero.
        leds = map.Max(x => x.Led) + 1;
        frame = new byte[leds * 3];
        prev = new byte[leds * 3];
        hasPrev = false;
        Log($"灯位表前 {idx.Count} 条可用 {map.Count} 条,灯数 {leds},一帧 {(leds * 3 + 55) / 56} 包;前 8 条 {string.Join(",", idx.Take(8))}");
        return true;
    }

    public void Release()
    {
        lock (lk)
        {
            // 0x1E is sent only once a frame has gone out.
            if (stream != null && started)
            {
                try { Log(Rd(0x1E, 64) != null ? "已关同步(1E),回板载灯效" : "1E 没回包"); }
                catch (Exception ex) { Log("1E 失败:" + ex.Message); }
            }
            Drop();
        }
    }

    long callAt;
    byte[] prevStrip = [];
    long frameAt;
    int stFrames, stRetry, stLost, stNak, stMiss, stAcks, stPk, stSkip;
    double stMax, stSum, stGap, stRtt, stRttMax;
    long stAt = Stopwatch.GetTimestamp();

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (callAt != 0)
            {
                double w = Compat.Elapsed(callAt).TotalMilliseconds;
                // Calls are spaced at least PaceMs apart, measured from the start of the previous
                // call, including calls that fail to open.
                if (w < PaceMs) wait.Ms(PaceMs - w);
            }
            callAt = Stopwatch.GetTimestamp();
            if (!EnsureOpen()) return false;
            try
            {
                // LEDs not in the map are sent black.
                var f = frame; Array.Clear(f);
                Mad60QBlend.Apply(rgb, ledMap, m.Tuned && Mad60Q.BlendOn, f, m.Tuned && !Mad60Q.Linear);
                if (m.Spread) Mad60QBlend.Spread(rgb, ledMap, f);
                // The lower LEDs overwrite the main result with colours from AltFrame.
                if (AltFrame != null && ledMapAlt.Length != 0)
                    Mad60QBlend.Apply(AltFrame, ledMapAlt, m.Tuned && Mad60Q.BlendOn, f, m.Tuned && !Mad60Q.Linear);
                byte[] strip = stripCap ? new byte[AckMs] : [];
                // Strip colours come from rgb bytes 204–263, and shorter input leaves the strip
                // black.
                if (stripCap && rgb.Length >= 264) Array.Copy(rgb, 204, strip, 0, AckMs);
                PreviewLEDFrame = stripCap ? f.Concat(strip).ToArray() : (byte[])f.Clone();
                // An unchanged frame is skipped until KeepAlive seconds have passed since the last
                // send.
                if (hasPrev && f.AsSpan().SequenceEqual(prev) && strip.AsSpan().SequenceEqual(prevStrip))
                    { if ((DateTime.UtcNow - lastSent).TotalSeconds < m.KeepAlive) return true; }
                if (frameAt != 0) { double g = Compat.Elapsed(frameAt).TotalMilliseconds; if (g > stGap) stGap = g; }
                frameAt = Stopwatch.GetTimestamp();
                int nPk = (f.Length + 55) / 56;
                // A change in frame size invalidates every cached ack.
                if (acked.Length != f.Length || ackOK.Length != nPk) { acked = new byte[f.Length]; ackOK = new bool[nPk]; }
                DateTime now = DateTime.UtcNow;
                // A full frame is forced every second and after any pause longer than 250 ms.
                bool full = m.FullFrames || Mad60Q.FullFrames || (now - lastFull).TotalSeconds >= 1 || (now - lastSent).TotalSeconds > 0.25;
                int ok = 0, bad = 0;
                for (int i = 0, at = 0; at < f.Length; i++, at += 56)
                {
                    int n = Math.Min(56, f.Length - at);
                    var chunk = f.AsSpan(at, n);
                    // A chunk is skipped only if its last copy was acked, and the final chunk is
                    // always sent.
                    if (!full && i < nPk - 1 && ackOK[i] && chunk.SequenceEqual(acked.AsSpan(at, n)))
                        { stSkip++; continue; }
                    stPk++;
                    int ap = Q(0x1D, at, n, chunk, AckMs);
                    // Each chunk gets one retry.
                    if (ap < 0 || rb[ap + 6] != 0x55)
                    {
                        if (ap >= 0) { stNak++; if (stNak <= 10) Log($"第 {i + 1} 包回包状态 {rb[ap + 6]:X2},重发"); }
                        else stMiss++;
                        stRetry++; stPk++;
                        ap = Q(0x1D, at, n, chunk, AckMs);
                        if (ap < 0) stMiss++;
                    }
                    if (ap >= 0 && rb[ap + 6] == 0x55)
                        { ok++; chunk.CopyTo(acked.AsSpan(at)); ackOK[i] = true; }
                    else { bad++; stLost++; ackOK[i] = false; }
                }
                // On this PID any lost chunk ends sync and reconnects.
                if (m.Pid == 0x3257 && bad > 0) { Rd(0x1E, 64); Drop(); return false; }
                if (stripCap)
                {
                    // The strip is written as two 30-byte halves, and a failed retry ends sync and
                    // reconnects.
                    for (int i = 0; i <= 1; i++)
                    {
                        int o = i == 0 ? 0 : 30;
                        int ap = Q(0x2E, o, 30, strip.AsSpan(o, 30), AckMs);
                        if (ap < 0 || rb[ap + 6] != 0x55) ap = Q(0x2E, o, 30, strip.AsSpan(o, 30), AckMs);
                        if (ap < 0 || rb[ap + 6] != 0x55) { Rd(0x1E, 64); Drop(); return false; }
                    }
                    prevStrip = strip;
                }
                started = true;
                if (ok == 0) { Log($"一整帧 {bad} 包都没确认,断开重连"); Drop(); return false; }
                if (full && bad == 0) lastFull = now;
                // prev advances only on a fully acked frame, so a partly lost frame is never
                // treated as unchanged.
                if (bad == 0) { f.CopyTo(prev, 0); hasPrev = true; } else hasPrev = false;
                lastSent = DateTime.UtcNow;
                double ms = Compat.Elapsed(frameAt).TotalMilliseconds;
                stFrames++; stSum += ms; stMax = Math.Max(stMax, ms);
                double el = Compat.Elapsed(stAt).TotalSeconds;
                // Statistics are logged and reset every 10 s.
                if (el >= 10)
                {
                    Log($"{el:0} 秒 {stFrames} 帧({stFrames / el:0.0} 帧/秒),一帧平均 {(stFrames > 0 ? stSum / stFrames : 0):0.0} ms 最慢 {stMax:0} ms,发包 {stPk} 跳过 {stSkip},回包超时 {stMiss},0F {stNak},重发 {stRetry},丢包 {stLost},往返平均 {(stAcks > 0 ? stRtt / stAcks : 0):0.00} ms 最慢 {stRttMax:0.0} ms,最长帧间隔 {stGap:0} ms(画面不变时 {m.KeepAlive:0.#} 秒才补一帧)" + GameEco.Tail);
                    stFrames = stRetry = stLost = stNak = stMiss = stAcks = stPk = stSkip = 0; stMax = stSum = stGap = stRtt = stRttMax = 0; stAt = Stopwatch.GetTimestamp();
                }
                return true;
            }
            catch (Exception ex) { Log("发送失败:" + ex.Message + ",断开重连"); Drop(); return false; }
        }
    }
}
