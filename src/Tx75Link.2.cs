/*
 * Drives the lights of one 75-series keyboard over a HID stream as an IFrameLink. Send opens the
 * device on demand, builds packets from the frame through Tx75.Packets and writes them. Release
 * sends the exit-mode packet and closes the stream. A lock on io serialises Send, Release and the
 * watcher's stream check. Drop clears the stream, send cache and mode flag together, so the next
 * EnsureOpen re-enters software mode. Open attempts run at most once per second and are pushed
 * back 10 or 3 seconds after a failure.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

// 75 系键盘灯光通路:先发 74 01 进软件控灯模式再推色,释放时发 74 00 退出;
//  - 每包最多 15 颗灯,包与包之间隔 1 毫秒,不等回包
//  - 同一帧在 KeepAlive 内不重发;重连进软件控灯模式时清掉发送缓存
//  - 可选侦测 C0 82 回包:颗数 > 15 就是 Armoury Crate 在抢灯,第一次看到时提示
internal sealed class Tx75Link : IFrameLink
{
    // 抢灯提示只出一次
    static bool warnedGrab;
    private readonly string tag;
    private readonly string prefix;
    private readonly int[] lights;
    /// <summary>
    /// For each bar LED, the key slots and weights it mixes from, built by Tx75.SideSources.
    /// </summary>
    private readonly Dictionary<int, (int Slot, double W)[]> extra;
    private readonly Tx75Proto proto;
    private HidStream stream;
    private readonly object io = new();
    private readonly HiResWait wait = new();
    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastSend = DateTime.MinValue;
    /// <summary>
    /// Seconds within which an identical frame is not written again; after that it is resent.
    /// </summary>
    private const double KeepAlive = 0.3;
    private bool swOn;
    private bool logged;
    private DateTime retryAt = DateTime.MinValue;
    /// <summary>
    /// Concatenated bytes of the last successfully sent frame's packets, compared against each new
    /// frame.
    /// </summary>
    private byte[] prev;
    private int statN;
    /// <summary>
    /// Caps the 10-second rate log at three lines per connection.
    /// </summary>
    private int statLines;
    private DateTime statAt = DateTime.UtcNow;
    // RawAll:推 proto.All 的全部灯,不混旁侧灯也不叠彩虹
    public bool RawAll;

    public Tx75Link(string tag, int[] lights,
        (int Led, int Slot)[] extra, KeySlot[] keys, string prefix,
        Tx75Proto proto = null)
    {
        proto ??= Tx75Proto.Tx75Default;
        this.proto = proto;
        this.tag = tag;
        this.prefix = prefix;
        // 灯条的每颗灯取最近的几颗键按距离混色
        this.extra = Tx75.SideSources(extra, keys, proto.LedSet, proto.Top);
        // Main LEDs plus bar LEDs, keeping only those in proto.LedSet, without duplicates.
        var order = lights.Concat(extra.Select(e => e.Led)).Where(proto.LedSet.Contains).Distinct();
        var ls = order.OrderBy(s => s).ToArray();
        if (proto.Order != null)
        {
            var rank = proto.Order.Select((l, i) => (l, i)).ToDictionary(x => x.l, x => x.i);
            // LEDs in proto.Order come first in that order, and the rest follow ascending; with
            // Order {5, 2} and LEDs {1, 2, 5} the result is 5, 2, 1, since LED 1 ranks 1001.
            ls = ls.OrderBy(l => rank.TryGetValue(l, out var r) ? r : 1000 + l).ToArray();
        }
        this.lights = ls;
        if (proto.Top != null)
        {
            Log($"顶部灯条 {this.extra.Count} 颗,各取最近 3 颗键按距离混色:"
                + string.Join(" ", this.extra.Keys.OrderBy(k => k).Select(
                    l => $"{l}←" + string.Join("/", this.extra[l].Select(x => x.Slot)))));
        }
    }

    public bool Connected => stream != null;
    public int FrameMs => 33;
    void Log(string s) => AsusKbLink.LogTo(tag, s);

    static void Write(HidStream s, byte[] p)
    {
        // Prepends a zero report-id byte for HidSharp's Write, so a 16-byte packet goes out as 17
        // bytes.
        var buf = new byte[p.Length + 1];
        Array.Copy(p, 0, buf, 1, p.Length);
        s.Write(buf);
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        prev = null;
        swOn = false;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Two gates: at most one attempt per second, and none before the back-off set by a
        // failure.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        if (DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        try { stream = proto.Find()?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            // The not-found message is logged once, and logged is reset only by a successful open.
            if (!logged)
            {
                logged = true;
                Log("找不到 / 打不开灯光接口(FF00 / 1;先关 Gear Link 网页、退出 Armoury Crate)");
            }
            return false;
        }
        // 写超时 200 ms,写不动就抛异常走重连
        ((System.IO.Stream)stream).WriteTimeout = 200;
        // 先进软件控灯模式再推色
        try { Write(stream, Tx75.Mode(true)); }
        catch (Exception e)
        {
            Log("进软件控灯模式(74 01)发送失败:" + e.Message + ",10 秒后再试");
            Drop();
            retryAt = DateTime.UtcNow.AddSeconds(10);
            return false;
        }
        swOn = true;
        // Pause after the mode switch before any colour packet is written.
        Thread.Sleep(150);
        logged = false;
        prev = null;
        statN = 0;
        statLines = 0;
        statAt = DateTime.UtcNow;
        var n = RawAll ? proto.All.Length : lights.Length;
        // (n + 14) / 15 is the ceiling of n / 15; for example, 84 LEDs give 6 packets.
        Log($"灯光接口已连上({proto.PidText} FF00 / 1),已进软件控灯模式(74 01),"
            + $"推色 {proto.CmdText},每帧 {n} 颗灯、{(n + 15 - 1) / 15} 包,不等回包");
        // 回包侦测:C0 82 的颗数 > 15 就是 Armoury 在抢灯,第一次看到时提示
        if (proto.WatchC082)
        {
            StartWatch(stream);
        }
        return true;
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            var follow = SideBar.Follow(prefix);
            var now = Now.Seconds;
            var br = HiveStrip.GlobalBright(prefix);
            // 彩虹色按时间和全局亮度算;旁侧灯跟随开着(或 RawAll)时不叠
            Func<int, (byte R, byte G, byte B)> pick = l => proto.Rainbow(l, now, br);
            // RawAll sends every proto LED with no bar mixing, and the rainbow fill applies only
            // when neither RawAll nor side-bar follow is on.
            var e = Tx75.Packets(RawAll ? proto.All : lights, rgb, RawAll ? new() : extra,
                (RawAll || follow) ? null : pick, proto.Cmd81);
            var key = e.SelectMany(p => p).ToArray();
            // 发送缓存:同一帧在 KeepAlive 内不重发;进软件控灯模式时清掉缓存
            if (prev != null && key.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSend).TotalSeconds < KeepAlive)
                return true;
            try
            {
                for (var i = 0; i < e.Count; i++)
                {
                    // A rejected packet aborts the rest of the frame and leaves prev unchanged,
                    // even if earlier packets were already written.
                    if (!proto.Allowed(e[i]))
                    {
                        Log("白名单拦下一包,不发");
                        return false;
                    }
                    // 1 ms gap between packets, not before the first one.
                    if (i > 0) wait.Ms(1.0);
                    Write(stream, e[i]);
                }
            }
            catch (Exception ex)
            {
                Log("发送失败:" + ex.Message + ",停发 3 秒再重连");
                // Dropping also clears prev and swOn, so the reconnect after 3 seconds re-enters
                // software mode and resends.
                Drop();
                retryAt = DateTime.UtcNow.AddSeconds(3);
                return false;
            }
            // The cache and send time are updated only after every packet was written.
            prev = key;
            lastSend = DateTime.UtcNow;
            if (statLines < 3)
            {
                statN++;
                var el = (DateTime.UtcNow - statAt).TotalSeconds;
                // Every 10 seconds one rate line is logged; for example, 300 frames in 10.0 s logs
                // 30.0 frames per second.
                if (el >= 10)
                {
                    Log($"10 秒统计:发了 {statN} 帧({statN / el:F1} 帧/秒)");
                    statN = 0;
                    statAt = DateTime.UtcNow;
                    statLines++;
                }
            }
            return true;
        }
    }

    // 收 C0 82 回包:颗数 > 15(不是 Peldera 发的)就是 Armoury 在抢灯,只提示一次
    void StartWatch(HidStream s)
    {
        new Thread(() =>
        {
            var buf = new byte[65];
            // 读超时 500 ms,超时接着读;stream 换掉或释放后线程退出
            try { s.ReadTimeout = 500; } catch { }
            while (true)
            {
                lock (io)
                {
                    // Checked under io so the thread sees Drop or a reopen; it exits once the
                    // link's stream is no longer this one.
                    if (!ReferenceEquals(stream, s)) break;
                }
                int n;
                try { n = s.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch { break; }
                // A full 65-byte read includes the report id, so the payload starts at offset 1.
                var off = n >= 65 ? 1 : 0; // 读满 65 字节时第 0 字节是 report id
                if (n - off >= 4 && buf[off] == 0xC0 && buf[off + 1] == 0x82)
                {
                    // Little-endian count: for example, bytes 20 00 give 32.
                    var k = buf[off + 2] | (buf[off + 3] << 8);
                    // 颗数 > 15 = Armoury 在抢灯
                    if (k > 15 && !warnedGrab)
                    {
                        warnedGrab = true;
                        Log($"Armoury Crate 在抢灯:收到 C0 82 {buf[off + 2]:X2} {buf[off + 3]:X2}"
                            + $"(颗数 {k} > 15,不是 Peldera 发的),请彻底退出 Armoury Crate(含 LightingService)和 Gear Link 网页");
                    }
                }
            }
        })
        { IsBackground = true, Name = "fal75-watch" }.Start();
    }

    public void Release()
    {
        lock (io)
        {
            // The exit packet is sent only if software mode was entered on the current stream.
            if (stream != null && swOn)
            {
                try { Write(stream, Tx75.Mode(false)); Log("退出软件控灯模式(74 00)"); }
                catch (Exception e) { Log("退出软件控灯模式(74 00)发送失败:" + e.Message); }
            }
            Drop();
        }
    }
}
