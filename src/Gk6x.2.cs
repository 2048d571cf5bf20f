/*
 * Finds the keyboard's vendor-defined control interface by VID, PID, usage and a 65-byte report
 * length, and tells the two models apart with a firmware model query. ProbedModel sends the 1B 08
 * query, caches the answer per device path, and waits 10 seconds before probing again after a
 * failure. Gk6xLink feeds its own identification result in through Remember. Probes share IoLock
 * with the lighting link and give up at once, rather than wait, while the link holds it. IsPresent
 * combines Find and ProbedModel to decide which Board claims the plugged-in device.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// GK6x 灯光驱动 —— 小呆虫 GK104 PRO / GK87 RGB。两把指令一样,共用 VID+PID(1EA7:0907)和控制接口,
/// 用固件型号查询(1B 08 回的 ModelID)区分。
///
/// 推灯顺序:
///   1. 0C 00 → 0B 05 接管 → 0C 00 进驱动层;
///   2. 每帧最多 30 次 / 秒:变了的包逐包 1A 01,最后 1A 02 提交;每 2 秒发 0C 保活;
///   3. 退出或睡眠前发 0B 01 归还板载灯效。
/// </summary>
internal static class Gk6x
{
    public const int Vid = 0x1EA7, Pid = 0x0907;
    public const uint Usage = 0xFF000050;           // 控制接口的 HID usage page(0xFF00, usage 0x50)
    /// <summary>两把共用一块板,tag 沿用最早的(用户配置 / 校准文件按 tag 存在这里)。</summary>
    public const string Tag = "gk104pro";
    public const string Hint = "只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；"
        + "停止或退出 Peldera 后键盘回到原来的灯效";

    public const string Gk87Hint = "测试版，还没在真机上推过颜色；只支持插线（三模版拨到有线档）；"
        + "先完全退出 GK6X 驱动（托盘图标也退掉）；只开放 GK87 RGB（FWID 0x84222510）；灯位不对请用校准；"
        + "停止或退出 Peldera 后键盘回到原来的灯效";

    /// <summary>键位表 / 灯数 / 一帧分包,沿用 GK104 PRO 的。</summary>
    public static (KeySlot[] slot, int full, (int ai, int li)[] lateral) Map => Gk104.Map;
    /// <summary>
    /// Leds, SendChunks, FullFrames and Issue all forward to the Gk104 model, so changes made there
    /// show up through these static members.
    /// </summary>
    public static int[] Leds => Gk104.Leds;
    public static int[] SendChunks => Gk104.SendChunks;
    /// <summary>是否每帧整帧全发。</summary>
    public static bool FullFrames => Gk104.FullFrames;

    /// <summary>测试版的诊断口径：一句给人看的话，插着、驱动还没确认灯效时由设置界面显示。</summary>
    public static string? Issue
    {
        get => Gk104.Issue;
        set => Gk104.Issue = value;
    }

    /// <summary>
    /// vid/pid 都匹配的设备里挑能开的控制接口(usage 0xFF00 / 0x50 + 报告长度 65)。
    /// </summary>
    public static HidDevice? Find()
    {
        // Any exception from the search becomes null, so callers treat a lookup failure the same
        // as no device being plugged in.
        try { return HidFind.Find(Vid, Pid, Usage, 65); } catch { return null; }
    }

    /// <summary>
    /// Static fields are initialised in textual order, so Gk104 and Gk87 must stay above models,
    /// Board and Gk87Board, which read them during their own initialisation.
    /// </summary>
    public static readonly Gk6xModel Gk104 = new(
        tag: "gk104pro", name: "小呆虫 GK104 PRO", title: "小呆虫 GK104 PRO · 测试",
        okModel: 656802051u, okFw: 0x84223310, allowFw: 656802056u,
        mapFile: "xiaodaichong_gk104pro_map.json");
    public static readonly Gk6xModel Gk87 = new(
        tag: "gk6x-gk87", name: "小呆虫 GK87 RGB", title: "小呆虫 GK87 RGB · 测试",
        okModel: 656802057u, okFw: 0x84222510,          // ModelID 656802057
        mapFile: "gk6x_gk87_map.json");
    private static readonly Gk6xModel[] models = { Gk104, Gk87 };

    private static readonly Dictionary<string, uint> modelCache = new();      // 设备路径 → 查到的型号
    private static readonly Dictionary<string, DateTime> probeFailedAt = new();  // 查过查不到 → 10 秒内不重试
    public static readonly object IoLock = new();                            // 后台型号探测和推灯线程开设备 / 收发包要错开

    /// <summary>
    /// Devices whose path is null or throws all map to the empty key, so they share one cache
    /// entry.
    /// </summary>
    private static string Key(HidDevice d) { try { return d.DevicePath ?? ""; } catch { return ""; } }

    /// <summary>Gk6xLink 读到型号后直接写入缓存,免得后台再查一次。</summary>
    public static void Remember(HidDevice d, uint model)
    {
        if (d == null) return;
        lock (modelCache) modelCache[Key(d)] = model;
    }

    /// <summary>发一次型号查询(1B 08)拿固件型号,结果按设备缓存;查不到时 10 秒内不再查。
    /// 推灯线程正占着 IoLock 时不等,直接返回 null。</summary>
    public static uint? ProbedModel(HidDevice d)
    {
        string key = Key(d);
        lock (modelCache)
        {
            if (modelCache.TryGetValue(key, out uint got)) return got;
            if (probeFailedAt.TryGetValue(key, out var t) && (DateTime.UtcNow - t).TotalSeconds < 10) return null;
        }
        if (!Monitor.TryEnter(IoLock)) return null;   // 推灯线程正在收发包,不排队
        try
        {
            var pkt = Gk6xProto.Pkt(1, 0x08);
            // A whitelist refusal returns null without recording a failure, so the next call tries
            // again straight away.
            if (!Gk6xProto.Allowed(pkt)) return null;
            uint? found = null;
            try
            {
                using var s = d.Open();
                s.WriteTimeout = 200;
                var io = new byte[65];
                System.Array.Copy(pkt, 0, io, 1, 64);                 // io[0] = report id 0
                var buf = new byte[System.Math.Max(65, d.GetMaxInputReportLength())];
                s.Write(io);
                var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                while (found == null)
                {
                    double remain = 300 - Compat.Elapsed(t0).TotalMilliseconds;   // 查询最多等 300ms
                    if (remain <= 0) break;
                    // Each read waits only for what is left of the 300 ms window. A reply that is
                    // not the answer loops back with less time.
                    s.ReadTimeout = (int)System.Math.Max(1, System.Math.Ceiling(remain));
                    int n;
                    try { n = s.Read(buf, 0, buf.Length); } catch (System.TimeoutException) { break; }
                    // A 65-byte read starts with the report id, so the payload begins at index 1;
                    // a 64-byte read starts at index 0. The reply needs at least 12 payload bytes
                    // and command byte 1 before the 32-bit model is read from payload offset 8.
                    int roff = n >= 65 ? 1 : 0;
                    if (n - roff >= 12 && buf[roff] == 1)
                        found = Gk6xProto.U32(buf, roff, 8);
                }
            }
            catch { found = null; /* 下次再查 */ }
            lock (modelCache)
            {
                if (found is uint m) modelCache[key] = m; else probeFailedAt[key] = DateTime.UtcNow;
            }
            return found;
        }
        finally { Monitor.Exit(IoLock); }
    }

    /// <summary>插着的键盘是不是这一把:GK104 PRO 在型号未知或不属于其它已知型号时算在;其它型号要查到的型号完全一致。</summary>
    public static bool IsPresent(Gk6xModel m)
    {
        var d = Find();
        if (d == null) return false;
        uint? id = ProbedModel(d);
        // Gk104 is the fallback. It claims the device when the probe returned nothing (including
        // when IoLock was busy) or returned a model no other entry owns. If the probe returns
        // Gk87's OkModel, Gk104 gives false and Gk87 gives true; if it returns null, Gk104 gives
        // true and Gk87 gives false.
        if (m == Gk104) return id is null || !models.Any(x => x != Gk104 && x.OkModel == id);
        return id == m.OkModel;
    }

    /// <summary>
    /// Both boards share DeviceTag and LED count, so only their Present callbacks decide which one
    /// is shown.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = "gk104pro",
        Title = Gk104.Title,
        P = "lights.gk104pro.",
        DeviceTag = "VID_1EA7&PID_0907",
        Keys = Gk104.Map.Item1,
        Leds = 132,
        MakeLink = () => new Gk6xLink(Gk104),
        Present = () => IsPresent(Gk104),
    };

    /// <summary>第二块板:和 GK104 PRO 同一套指令,键位表不同。</summary>
    public static readonly Board Gk87Board = new()
    {
        Id = Gk87.Tag,
        Title = Gk87.Title,
        P = "lights." + Gk87.Tag + ".",
        DeviceTag = "VID_1EA7&PID_0907",
        Keys = Gk87.Map.Item1,
        Leds = 132,
        MakeLink = () => new Gk6xLink(Gk87),
        Present = () => IsPresent(Gk87),
    };
}
