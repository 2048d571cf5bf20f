/*
 * Coordinates battery reading with the light links and collects what those links read while
 * streaming, along with byte parsers and in-stream readers for several protocols.
 * BatteryTap.Shared holds, under one lock, the ids with an open link, the ids being polled and the
 * newest reading per id. LinkOpening and PollBegin each refuse while the other side holds the same
 * id, so a device is never opened by both at once. The readers query an already open device and
 * pass the result to Note, and Readings hands recent readings to the poller.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>一次电量读数:百分比 0-100,是否在充电。</summary>
internal readonly record struct BatteryValue(int Percent, bool Charging);

/// <summary>
/// 推流链路和读电量的汇合处。链路开接口前 LinkOpening、关掉后 LinkClosed;
/// 链路开着时轮询读电量不再去开那条接口(Streaming),改用链路推流中顺带读到、用 Note 记下的读数(Readings)。
/// 轮询正读着某台(PollBegin … PollEnd)时,那台的链路这一次不开,下一次再试。
/// </summary>
internal sealed class BatteryTap
{
    public static readonly BatteryTap Shared = new();
    /// <summary>诊断日志出口,托盘启动时接到 lights.log。</summary>
    public static Action<string>? Logger;

    /// <summary>链路记下的一条读数。</summary>
    public sealed record Noted(string Id, BatteryFamily Family, BatteryValue Value, string Name, DateTime At);

    /// <summary>
    /// lk guards open, polling and notes together, so each check in LinkOpening and PollBegin and
    /// the add that follows it happen as one step. PollBegin also fails when HashSet.Add finds the
    /// id already polled, so a second concurrent poll of one device is refused.
    /// </summary>
    readonly object lk = new();
    readonly HashSet<string> open = new(), polling = new();
    readonly Dictionary<string, Noted> notes = new();

    /// <summary>
    /// Logging failures are swallowed, so a broken logger cannot break a link or a poll.
    /// </summary>
    static void Log(string s) { try { Logger?.Invoke("[电量] " + s); } catch { } }

    /// <summary>链路要开接口了:这台正被轮询读着就返回 false(这次别开),否则记为推流中。</summary>
    public bool LinkOpening(string id)
    {
        lock (lk)
        {
            // Refusing here keeps the poll's handle the only open one while it reads; the link
            // tries again on its next attempt.
            if (polling.Contains(id)) { Log(id + " 正在读电量,链路这次先不开"); return false; }
            open.Add(id);
            return true;
        }
    }

    public void LinkClosed(string id) { lock (lk) open.Remove(id); }

    /// <summary>链路开着(推流中)。</summary>
    public bool Streaming(string id) { lock (lk) return open.Contains(id); }

    /// <summary>轮询要读这台:链路开着就返回 false(用 Readings 里的读数),否则占住直到 PollEnd。</summary>
    public bool PollBegin(string id) { lock (lk) return !open.Contains(id) && polling.Add(id); }

    public void PollEnd(string id) { lock (lk) polling.Remove(id); }

    /// <summary>记下链路推流中读到的电量;同一台只留最新一条。</summary>
    public void Note(string id, BatteryFamily family, BatteryValue value, string name = "")
    {
        lock (lk)
        {
            notes.TryGetValue(id, out var old);
            // An empty name falls back to the spec's name, and then to the id itself.
            notes[id] = new Noted(id, family, value, name.Length > 0 ? name : BatterySpec.Spec(id)?.Name ?? id, DateTime.Now);
            // Only the first reading and later changes are logged, not every repeat.
            if (old is null || old.Value != value) Log($"{id} 推流中读到 {value.Percent}%{(value.Charging ? " 充电中" : "")}");
        }
    }

    /// <summary>不超过 maxAge 的读数。</summary>
    public List<Noted> Readings(TimeSpan maxAge)
    {
        // Age is measured against local time at the moment of the call; older readings stay stored
        // but are filtered out.
        lock (lk) return notes.Values.Where(n => DateTime.Now - n.At <= maxAge).ToList();
    }
}

/// <summary>推流中顺带读电量的总开关(设置 peldera.batteryWhileStreaming,默认开)。</summary>
internal static class BatteryGate
{
    public static bool ReadsWhileStreaming => Settings.Bool("peldera.batteryWhileStreaming", true);
}

/// <summary>
/// 各家回包里的电量字段。电量字节的低 7 位是百分比、最高位是充电(0xD5 = 85% 充电中);
/// 超过 100 的不算读数。
/// </summary>
internal static class BatteryParse
{
    static BatteryValue? Level(byte b)
    {
        // The low seven bits can reach 127: 0xE5 gives 101 and is rejected, even though its
        // charging bit is set.
        int pct = b & 0x7F;
        return pct > 100 ? null : new BatteryValue(pct, (b & 0x80) != 0);
    }

    /// <summary>AA 10 键盘信息回包(不含 Report ID):[0] AA [1] 10,电量字节在 [40]。</summary>
    public static BatteryValue? HfdAA10(byte[] p)
        => p.Length > 40 && p[0] == 0xAA && p[1] == 0x10 ? Level(p[40]) : null;

    /// <summary>BE BB 电量上报(不含 Report ID):[0] BE [1] BB [2] 05 [3] 电量字节。</summary>
    public static BatteryValue? RainyBB(byte[] p)
        => p.Length >= 4 && p[0] == 0xBE && p[1] == 0xBB && p[2] == 0x05 ? Level(p[3]) : null;

    /// <summary>F7 状态包:[2] 电量字节;电量 0 又没在充电当作没读到。</summary>
    public static BatteryValue? RyF7(byte[] f7)
        => f7.Length > 2 && Level(f7[2]) is { } v && (v.Percent > 0 || v.Charging) ? v : null;
}

/// <summary>读得到电量的设备(id → 名字、读法),和认得但读不了电量的设备(Unsupported:id → 名字)。</summary>
internal sealed record BatterySpec(string Id, string Name, BatteryFamily Family)
{
    static readonly BatterySpec[] All =
    {
        new("eweadn-x98pro-24g", "X98 Pro", BatteryFamily.Bytech87),
        new("logi-g515", "G515", BatteryFamily.G515Link),
        new("asus-omni", "ROG Omni", BatteryFamily.AsusOmni),
        new("steelseries-apexpro-mini-w1624", "Apex Pro Mini", BatteryFamily.Steel),
        new("steelseries-apexpro-tkl-gen3w1646", "Apex Pro TKL Gen 3", BatteryFamily.Steel),
        new("razer-bw-v3mini-hs", "BlackWidow V3 Mini HyperSpeed", BatteryFamily.Razer),
        new("razer-dsv2pro-tkl-hs", "DeathStalker V2 Pro TKL", BatteryFamily.Razer),
    };

    public static BatterySpec? Spec(string id) => All.FirstOrDefault(s => s.Id == id);

    public static readonly Dictionary<string, string> Unsupported = new();
}

/// <summary>雷蛇无线键盘推流中读电量:固定 tid 0x9F 问 07 80(电量 0-255)和 07 84(充电)。</summary>
internal static class RazerBattery
{
    /// <summary>
    /// This is the XOR of bytes 2..87 of the array passed in; Ask passes the packet shifted by one,
    /// so the XOR covers p[3..88].
    /// </summary>
    static byte Crc(byte[] p) { byte x = 0; for (int i = 2; i < 88; i++) x ^= p[i]; return x; }

    static byte[]? Ask(F87V1.Dev dev, byte cmd)
    {
        var p = new byte[91];
        // A fixed 0x9F goes at p[2], 2 at p[6], and the command pair 07 and cmd at p[7..8]; every
        // other byte stays zero.
        p[2] = 0x9F; p[6] = 2; p[7] = 0x07; p[8] = cmd;
        p[89] = Crc(p.Skip(1).ToArray());
        dev.Set(p);
        // Reads the reply up to ten times, waiting 1 ms before the first try and 5 ms before each
        // later one, about 46 ms in all. Only a reply starting with 02 that repeats 07 and the
        // same cmd is accepted.
        for (int t = 0; t < 10; t++)
        {
            Thread.Sleep(t == 0 ? 1 : 5);
            var r = dev.Get(0).Skip(1).Take(90).ToArray();
            if (r.Length >= 90 && r[0] == 0x02 && r[6] == 0x07 && r[7] == cmd) return r;
        }
        return null;
    }

    public static void Read(F87V1.Dev dev, string id)
    {
        try
        {
            var lv = Ask(dev, 0x80);
            if (lv is null) { Log(id, "雷蛇 07 80 没回包"); return; }
            var ch = Ask(dev, 0x84);
            // The level byte is 0..255 and is scaled to a percentage, so 128 gives 50%. A missing
            // charge reply counts as not charging instead of failing the whole reading.
            BatteryTap.Shared.Note(id, BatteryFamily.Razer, new BatteryValue((int)Math.Round(lv[9] * 100 / 255.0), ch is not null && ch[9] == 1));
        }
        catch (Exception e) { Log(id, "雷蛇读电量出错:" + e.Message); }
    }

    internal static void Log(string id, string s) { try { BatteryTap.Logger?.Invoke($"[电量] {id} {s}"); } catch { } }
}

/// <summary>赛睿无线键盘推流中读电量:输出报告 [0] 00 [1] D2 问电量,输入回包 [0] D2 [1] 电量字节。</summary>
internal static class SteelBattery
{
    public static void Read(HidStream dev, int outLen, string id, int timeoutMs)
    {
        if (outLen < 2) return;
        // The stream's earlier read timeout is restored in finally, because the caller keeps using
        // this stream.
        int was = dev.ReadTimeout;
        try
        {
            var q = new byte[outLen]; q[1] = 0xD2;
            dev.Write(q);
            dev.ReadTimeout = timeoutMs;
            var r = new byte[Math.Max(64, dev.Device.GetMaxInputReportLength())];
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                int n;
                try { n = dev.Read(r); } catch (TimeoutException) { break; }
                int o = n > 2 && r[0] == 0 ? 1 : 0;   // 有的接口回包前面带 Report ID 0
                if (n > o + 1 && r[o] == 0xD2)
                {
                    // Unlike BatteryParse, values over 100 are clamped rather than rejected: 0xFF
                    // gives 100% and charging.
                    int pct = Math.Clamp(r[o + 1] & 0x7F, 0, 100);
                    BatteryTap.Shared.Note(id, BatteryFamily.Steel, new BatteryValue(pct, (r[o + 1] & 0x80) != 0));
                    return;
                }
            }
            // Reached when the deadline passes or a read times out without a D2 reply; other
            // reports that arrive are skipped.
            RazerBattery.Log(id, "赛睿 D2 没回包");
        }
        catch (Exception e) { RazerBattery.Log(id, "赛睿读电量出错:" + e.Message); }
        finally { try { dev.ReadTimeout = was; } catch { } }
    }
}
