using HidSharp;
using System.Threading;
using Keyboards = DeviceBattery;

namespace DeviceBattery;

// 灯光接口协议(和 Tx75 同一套):
//   发色  C0 82 …;一包最多 15 颗,超过分包
//   模式  74 01 = 进软件控灯模式(每次打开、重连都要发);74 00 = 退出
// 写入不等回包;带回执的固件会在灯光接口上回 C0 82 <n lo> <n hi>,
// 用来发现别的程序(Armoury Crate)在抢灯光接口。

internal sealed class Tx75Link : IFrameLink
{
    private readonly string tag;
    private readonly string prefix;
    private readonly int[] lights;
    // 灯带编号 → 要混成它那段色的真实灯(含权重)
    private readonly Dictionary<int, (int Id, double W)[]> extra;
    private readonly Tx75Proto proto;
    private static bool warnedGrab;  // 「抢走灯光接口」那条警告整次会话最多一次
    private HidStream stream;
    private bool swOn;          // 已发 74 01(进过软件控灯模式)
    private volatile bool foreign;  // 有别的程序(Armoury Crate)在写灯光接口
    private int reclaims;           // 重新进模式被记过几次(日志限 5 行)
    private readonly object io = new();
    private long sentLeds;
    private long ackLeds;           // 灯光接口上听到的 C0 82 回执灯数(只在 WatchC082 的固件上有意义)
    private DateTime lastReclaim = DateTime.MinValue;
    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastSend = DateTime.MinValue;  // 上一次真的写到键盘的时刻
    private DateTime retryAt = DateTime.MinValue;
    private static int otherHeads;  // 灯光接口上收到的「非 C0 82 开头」输入报告最多记 8 行
    private bool logged;
    private byte[] prev;
    public bool RawAll;            // 整键盘、逐灯原样,不叠亮度 / 侧边灯
    private const double KeepAlive = 0.3;
    private readonly HiResWait wait = new();
    private int statN; private DateTime statAt = DateTime.UtcNow; private int statLines;
    private readonly HiveStripRender? strips;
    private byte[]? stripBuf;

    public Tx75Link(string tag, int[] lights, (int Id, int Strip)[] extra, KeySlot[] keys, string prefix,
                    Tx75Proto? proto = null, HiveZone[]? strips = null)
    {
        proto ??= Tx75Proto.Tx75Default;
        this.proto = proto;
        this.tag = tag; this.prefix = prefix;
        if (strips is { Length: > 0 }) { Tx75.MigrateStrips(prefix); this.strips = new HiveStripRender(strips, prefix); }
        this.extra = Tx75.SideSources(extra, keys, proto.LedSet, proto.Top);
        var all = lights.Concat(extra.Select(e => e.Id)).Where(proto.LedSet.Contains).Distinct().OrderBy(s => s).ToArray();
        // 带了 Order 就按它的顺序排,不在 Order 里的灯排到最后
        if (proto.Order is { } order)
        {
            var rank = order.Select((l, i) => (l, i)).ToDictionary(x => x.l, x => x.i);
            all = all.OrderBy(l => rank.TryGetValue(l, out var i) ? i : 1000 + l).ToArray();
        }
        this.lights = all;
        if (proto.Top != null)
            Log($"顶部灯条 {this.extra.Count} 颗,各取最近 3 颗键按距离混色:" +
                string.Join(" ", this.extra.Keys.OrderBy(k => k).Select(l => $"{l}←" + string.Join("/", this.extra[l].Select(x => x.Id)))));
    }

    public bool Connected => stream != null;
    public int FrameMs => 33;  // 30 fps
    /// <summary>
    /// Prepends a zero report-ID byte, so every write is one byte longer than the packet.
    /// </summary>
    static void Write(HidStream s, byte[] p) { var buf = new byte[p.Length + 1]; Array.Copy(p, 0, buf, 1, p.Length); s.Write(buf); }
    private void Log(string s) => AsusKbLink.LogTo(tag, s);
    /// <summary>
    /// Clearing prev and swOn forces the next open to resend 74 01 and a full frame, and stops
    /// Release sending 74 00 to a closed stream.
    /// </summary>
    void Drop() { try { stream?.Dispose(); } catch { } stream = null; prev = null; swOn = false; }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // Open attempts are throttled to one per second, and to none before retryAt (10 s after a
        // failed 74 01, 3 s after a failed send).
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        try { stream = proto.Find()?.Open(); } catch { stream = null; }
        if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(FF00 / 1;先关 Gear Link 网页、退出 Armoury Crate)"); } return false; }
        stream.WriteTimeout = 200;
        // 先进软件控灯模式
        try { Write(stream, Tx75.Mode(true)); } catch (Exception e)
        { Log($"进软件控灯模式(74 01)发送失败:{e.Message},10 秒后再试"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(10); return false; }
        // swOn is set only after 74 01 was written, so Release sends 74 00 only when the mode was
        // really entered.
        swOn = true; Thread.Sleep(150);  // 给模式一点时间切过去
        logged = false; prev = null; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
        int listed = RawAll ? proto.All.Length : lights.Length;
        // Packet count rounds up at 15 lights per packet, e.g. 84 lights → (84 + 14) / 15 = 6
        // packets.
        Log($"灯光接口已连上({proto.PidText} FF00 / 1),已进软件控灯模式(74 01),推色 {proto.CmdText},每帧 {listed} 颗灯、{(listed + 14) / 15} 包,不等回包");
        // One watch thread per opened stream; it exits on its own once stream no longer refers to
        // it.
        if (proto.WatchC082) StartWatch(stream);  // 读报告的后台线程只给带回执的固件用
        return true;
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            if (foreign)
            {
                // 抢回来:重发 74 01 并整帧重发;冷却 1 秒内只重发一次
                if ((DateTime.UtcNow - lastReclaim).TotalSeconds >= 1)
                {
                    // foreign is cleared before the rewrite so a later excess or oversized ack can
                    // flag it again; the 1 s cooldown limits 74 01 resends.
                    foreign = false; lastReclaim = DateTime.UtcNow;
                    // prev = null defeats the unchanged-frame skip, so the whole frame is
                    // rewritten after reclaiming.
                    try { Write(stream!, Tx75.Mode(true)); swOn = true; prev = null;
                          if (reclaims++ < 5) Log("Armoury Crate 刚写过灯光:重进软件控灯模式(74 01)并整帧重发,把灯条抢回来"); }
                    catch (Exception e) { Log("重进软件控灯模式失败:" + e.Message); }
                }
            }
            bool sideFollow = Keyboards.SideBar.Follow(prefix);
            double now = Now.Seconds;
            var rb = proto.Rainbow;
            double brNow = HiveStrip.GlobalBright(prefix);
            Func<int, (byte R, byte G, byte B)>? rainbow = RawAll || sideFollow ? null : l => rb(l, now, brNow);
            if (strips != null && !RawAll)
            {
                // At least 134 lights × 3 bytes, so strip indices up to 133 fit even when rgb is
                // shorter.
                int sbn = Math.Max(rgb.Length, 3 * 134);
                if (stripBuf == null || stripBuf.Length != sbn) stripBuf = new byte[sbn];
                Array.Clear(stripBuf); Array.Copy(rgb, stripBuf, rgb.Length);
                foreach (var (strip, srcs) in extra)  // 侧光源的色算好写进对应的位
                    if ((strip + 1) * 3 <= sbn)
                    {
                        double ar = 0, ag = 0, ab = 0;
                        foreach (var (id, w) in srcs)
                            if (rgb.Length >= (id + 1) * 3) { ar += rgb[id * 3] * w; ag += rgb[id * 3 + 1] * w; ab += rgb[id * 3 + 2] * w; }
                        // Weighted sum clamped to 255, e.g. weights 0.5/0.3/0.2 over red 200/100/0
                        // → 130.
                        stripBuf[strip * 3] = (byte)Math.Min(255, Math.Round(ar));
                        stripBuf[strip * 3 + 1] = (byte)Math.Min(255, Math.Round(ag));
                        stripBuf[strip * 3 + 2] = (byte)Math.Min(255, Math.Round(ab));
                    }
                strips.Apply(stripBuf, now); var sb = stripBuf;
                // Captures the local sb so the lambda keeps this frame's buffer.
                rainbow = l => (sb[l * 3], sb[l * 3 + 1], sb[l * 3 + 2]);
            }
            if (!RawAll && ReferenceEquals(proto, Tx75Proto.Falchion75))
            {
                // Sized by the highest bar index, not the bar count, because entries are indexed
                // by light id.
                byte[] top = new byte[(Fal75.Bar.Max() + 1) * 3];
                foreach (int l in Fal75.Bar) { var c = rainbow != null ? rainbow(l) : (rgb[l * 3], rgb[l * 3 + 1], rgb[l * 3 + 2]); top[l * 3] = c.Item1; top[l * 3 + 1] = c.Item2; top[l * 3 + 2] = c.Item3; }
                LegacyStrip.Apply(top, Fal75.Bar, prefix, now);
                rainbow = l => (top[l * 3], top[l * 3 + 1], top[l * 3 + 2]);
            }
            if (!RawAll)
            {
                // 顶部灯条关着:灯条灯一律黑
                if (proto.Top is { Count: > 0 } && !Keyboards.KmZones.BarOn(prefix))
                    rainbow = _ => (0, 0, 0);
                bool unlocked = Pro.Unlocked;
                var (keyBright, scroll) = HiveStrip.KeysLevel(prefix);
                if (ZoneFeedback.Busy(prefix) || !HiveStrip.KeysOn(prefix) || (unlocked && (keyBright < 0.999 || scroll < 0.999)))
                    // 灯条的源色取按键改动之前的颜色
                    { if (rainbow == null)
                      {
                          // Strip colours are mixed from the caller's rgb before ApplyKeys alters
                          // the key colours.
                          var src = rgb; var ex = extra;
                          rainbow = l =>
                          {
                              double cr = 0, cg = 0, cb = 0;
                              if (ex.TryGetValue(l, out var ws))
                                  foreach (var (id, w) in ws)
                                      if (src.Length >= (id + 1) * 3) { cr += src[id * 3] * w; cg += src[id * 3 + 1] * w; cb += src[id * 3 + 2] * w; }
                              return ((byte)Math.Min(255, Math.Round(cr)), (byte)Math.Min(255, Math.Round(cg)), (byte)Math.Min(255, Math.Round(cb)));
                          };
                      }
                      // Cloned so key brightness changes never touch the caller's buffer.
                      rgb = (byte[])rgb.Clone();
                      HiveStrip.ApplyKeys(rgb, prefix, Enumerable.Range(0, rgb.Length / 3), unlocked); }
            }
            var lightsOut = RawAll ? proto.All : lights;
            // With native ambient control, strip lights are left out of the packets entirely.
            if (!RawAll && Keyboards.AmbientControl.Native(prefix)) lightsOut = lightsOut.Where(id => !extra.ContainsKey(id)).ToArray();
            var packets = Tx75.Packets(lightsOut, rgb, RawAll ? new Dictionary<int, (int, double)[]>() : extra, rainbow, proto.Cmd81);
            var flat = packets.SelectMany(p => p).ToArray();
            // An identical frame is skipped, but rewritten once 0.3 s have passed since the last
            // write, as a keep-alive.
            if (prev != null && flat.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSend).TotalSeconds < KeepAlive) return true;
            try
            {
                for (int k = 0; k < packets.Count; k++)
                {
                    // 白名单最后把关
                    if (!proto.Allowed(packets[k])) { Log("白名单拦下一包,不发"); return false; }
                    // 1 ms gap between packets of one frame; none before the first.
                    if (k > 0) wait.Ms(1);
                    Write(stream!, packets[k]);
                    // Byte 2 of each packet is counted as its light count, to compare with the C0
                    // 82 acks.
                    if (proto.WatchC082) Interlocked.Add(ref sentLeds, packets[k][2]);  // 带 C0 82 回执的固件自己对账
                }
            }
            catch (Exception e) { Log("发送失败:" + e.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
            prev = flat; lastSend = DateTime.UtcNow;
            // 只打前 3 次 10 秒统计:用来确认确实驱动了、帧率多少
            if (statLines < 3) { statN++; var st = (DateTime.UtcNow - statAt).TotalSeconds; if (st >= 10) { Log($"10 秒统计:发了 {statN} 帧({statN / st:F1} 帧/秒)"); statN = 0; statAt = DateTime.UtcNow; statLines++; } }
            return true;
        }
    }

    // 灯光接口上的读:
    //  ① C0 82 <n lo> <n hi>:回执灯数,累计后每 2 秒和发出的灯数对账,多出一批(>100 颗)
    //     就是有别的程序在写;单包 n > 15 也不是 Peldera 发的
    //  ② 非 C0 82 开头的输入报告:只记头几种形态(每会话最多 8 种)
    private static readonly HashSet<string> seenHeads = [];

    private void StartWatch(HidStream s)
    {
        var t = new Thread(() =>
        {
            var buf = new byte[65];
            try { s.ReadTimeout = 500; } catch { }
            // Counters restart with each watch thread so acks from an earlier stream are not
            // compared.
            Interlocked.Exchange(ref sentLeds, 0);
            Interlocked.Exchange(ref ackLeds, 0);
            long prevExcess = 0;
            var win = DateTime.UtcNow;
            var warned = false;  // 本线程的「回执多出一批」警告只打一次
            while (true)
            {
                // Checked under io because Send, Release and Drop replace stream under the same
                // lock.
                lock (io) { if (stream != s) break; }  // 设备被拔/被释放/被重连取走:线程自己退出
                // Every 2 s the growth of acks over sent lights is checked, e.g. acks 3000, sent
                // 2800, previous excess 50 → growth 150 > 100 → foreign.
                if ((DateTime.UtcNow - win).TotalSeconds >= 2)
                {
                    long excess = Interlocked.Read(ref ackLeds) - Interlocked.Read(ref sentLeds);
                    if (excess - prevExcess > 100)
                    {
                        foreign = true;
                        if (!warned)
                        {
                            warned = true;
                            Log($"有别的程序在用小包写灯:2 秒里键盘回执比 Peldera 发出的多 {excess - prevExcess} 颗(多半是 Armoury Crate / LightingService 只写一部分灯,例如顶部灯条);Peldera 会自动抢回");
                        }
                    }
                    prevExcess = excess;
                    win = DateTime.UtcNow;
                }
                int n;
                try { n = s.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch { break; }     // 拔线 / 被放走:线程退出
                // A 65-byte read carries the report-ID byte first, so the payload starts at 1.
                int o = n >= 65 ? 1 : 0;
                // Light count is little-endian in bytes 2 and 3.
                if (n - o >= 4 && buf[o] == 0xC0 && buf[o + 1] == 0x82) Interlocked.Add(ref ackLeds, buf[o + 2] | (buf[o + 3] << 8));
                else if (n - o >= 4 && otherHeads < 8)
                {
                    var head = BitConverter.ToString(buf, o, Math.Min(8, n - o)).Replace('-', ' ');
                    // Shapes are keyed by the first five hex characters, i.e. the first two bytes.
                    bool firstHead; lock (seenHeads) firstHead = seenHeads.Add(head[..Math.Min(5, head.Length)]);
                    if (firstHead) { otherHeads++; Log("灯光接口收到非 C0 82 的输入报告:" + head + "(可能是 Armoury Crate 在发命令,或键盘自己的事件)"); }
                }
                // 单包回执超过 15 颗:不是 Peldera 发的
                if (n - o >= 4 && buf[o] == 0xC0 && buf[o + 1] == 0x82)
                {
                    int cnt = buf[o + 2] | (buf[o + 3] << 8);
                    // This class never puts more than 15 lights in one packet, so a larger count
                    // came from another writer.
                    if (cnt > 15) { foreign = true;
                        if (!warnedGrab) { warnedGrab = true;
                            Log($"Armoury Crate 在抢灯:收到 C0 82 {buf[o + 2]:X2} {buf[o + 3]:X2}(颗数 {cnt} > 15,不是 Peldera 发的);Peldera 会自动把灯光抢回来(重进软件控灯模式并整帧重发),不用退出 Armoury Crate"); }
                    }
                }
            }
        })
        { IsBackground = true, Name = "fal75-watch" };
        t.Start();
    }

    public void Release()
    {
        lock (io)
        {
            // 74 00 only when 74 01 was sent on this stream; a failure is logged and the stream is
            // dropped anyway.
            if (stream != null && swOn) { try { Write(stream, Tx75.Mode(false)); Log("退出软件控灯模式(74 00)"); } catch (Exception e) { Log("退出软件控灯模式(74 00)发送失败:" + e.Message); } }
            Drop();
        }
    }
}
