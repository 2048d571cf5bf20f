namespace DeviceBattery;

using System.Diagnostics;
using HidSharp;
using Microsoft.Win32;

// 达尔优 EK87 Pro / EK87 Pro 8K 的实时逐键 RGB:走 260D 命令口 Feature 64。
internal static class DareuEk87
{
    /// <summary>
    /// The map is loaded once and shared by both models. Slot numbers index the model's LED array.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Width, (int A, int B)[] Links) Map = UnitMap.Load("dareu_ek87_map.json");

    public static readonly DareuModel Pro = new()
    {
        Tag = "dareu-ek87pro", Name = "EK87 Pro", Pid = 0x0060, Rows = 6, Cols = 17, Probe = true
    };

    public static readonly DareuModel Pro8K = new()
    {
        Tag = "dareu-ek87pro-8k", Name = "EK87 Pro 8K", Pid = 0x0091, Rows = 6, Cols = 17, Probe = true
    };

    public const string Tag = "dareu-ek87pro";
    public const string Tag8K = "dareu-ek87pro-8k";
    public static bool Is(string id) => id == Tag || id == Tag8K;

    public static readonly Board[] Boards = [Make(Pro, "达尔优 EK87 Pro · 测试"), Make(Pro8K, "达尔优 EK87 Pro 8K · 测试")];

    static Board Make(DareuModel m, string title) => new()
    {
        Id = m.Tag, Title = title, P = "lights." + m.Tag + ".", DeviceTag = $"VID_260D&PID_{m.Pid:X4}",
        Keys = Map.Keys, Leds = m.Leds, MakeLink = () => new DareuLink(m), Present = () => Dareu.Find(m.Pid) is not null,
    };

    public const string Hint = "测试版，只支持 USB 线连接（三模版拨到有线档；2.4G 接收器、蓝牙不支持）；先关掉达尔优网页驱动（driver.dareu.com）并退出 DareuAutoService；官方没给这把开逐键灯光，键盘回答不支持时 Peldera 只读不发颜色；停止 / 闲置暂停 / 退出 Peldera 时会把原来的灯效原样写回一次；灯位是借同款 87 键的排布推出来的、没实测，不对请用校准";

    public static string SelfTest()
    {
        var rgb = Rgb(Pro.Leds);
        var pkts = DareuProto.Frame(rgb, 1, 6, 17);
        // The matching 18-column call below shows the whitelist limits the column header to the
        // matrix width.
        var wire = DareuProto.Pkt(3, 4, 9, 0, [1, 1, 0, 17, 17]);  // 17 列矩阵里越界的头,18 列才合法
        var syn = DareuProto.Pkt(3, 4, 9, 0, [1, 1, 6, 0, 0]);
        byte[][] other = [DareuProto.Pkt(0, 8, 1, 0, [1]), DareuProto.Pkt(0, 0xA0, 7, 0, []), DareuProto.Pkt(9, 0, 1, 0, []),
            DareuProto.Pkt(10, 0x40, 1, 0, []), DareuProto.Pkt(12, 0x80, 1, 0, []), DareuProto.Pkt(3, 8, 1, 0, []),
            DareuProto.Pkt(3, 5, 1, 0, []), DareuProto.Pkt(3, 7, 1, 0, []), DareuProto.Pkt(3, 2, 5, 1, [1, 5, 0, 3, 0]), DareuProto.Pkt(1, 3, 1, 0, [])];
        // The map must place 87 keys on distinct slots inside the 102-LED range. For 6 × 17 the
        // frame is 6 rows × ceil(17/16) = 12 packets. Every packet except the last carries 1 at
        // byte 7, and the last carries 0x81.
        bool ok = Map.Keys.Length == 87 && Map.Width == 102
            && Map.Keys.All(k => k.Slot >= 0 && k.Slot < Pro.Leds)
            && Map.Keys.Select(k => k.Slot).Distinct().Count() == 87
            && Slot(0x29) == 0 && Slot(0x48) == 16 && Slot(0x4C) == 48 && Slot(0x52) == 84 && Slot(0x2C) == 91 && Slot(0x4F) == 101
            && Map.Keys.FirstOrDefault(k => k.Name == "Fn")?.Slot == 96 && pkts.Count == 12
            && pkts.All(p => DareuProto.Allowed(p, 1, null, 6, 17)) && pkts[^1][7] == 0x81
            && pkts.Take(11).All(p => p[7] == 1) && pkts[1][9] == 16 && pkts[1][10] == 16 && pkts[1][1] == 9
            && pkts[1][11] == rgb[48] && pkts[2][11] == rgb[51]
            && !DareuProto.Allowed(wire, 1, null, 6, 17) && DareuProto.Allowed(wire, 1, null, 6, 18) && !DareuProto.Allowed(syn, 1, null, 6, 17)
            && !pkts.Any(p => DareuProto.Allowed(p, 4, null, 6, 17))
            && !other.Any(p => DareuProto.Allowed(p, 1, null, 6, 17))
            && Boards.Length == 2 && Boards.All(b => Is(b.Id) && b.Leds == 102 && b.Title.EndsWith("· 测试"));
        if (!ok) throw new InvalidOperationException("达尔优 EK87 Pro 自检失败");
        return "达尔优 EK87 Pro 自检通过:87 键 / 6 × 17 一帧 12 包";
    }

    static int Slot(int code) => Map.Keys.FirstOrDefault(k => k.Code == code)?.Slot ?? -1;
    static byte[] Rgb(int n)
    { var v = new byte[n * 3]; for (int i = 0; i < v.Length; i++) v[i] = (byte)(i * 7 + 1); return v; }
}

internal sealed class DareuLink : IFrameLink
{
    readonly DareuModel m;
    HidStream? stream;

    public bool Connected => stream is not null;
    public int FrameMs => 10;
    public bool SelfPaced => true;
    public bool TypingYieldUsesActivity => true;
    bool loggedFail, sentAny;
    long callAt;
    /// <summary>
    /// This gives 50 ms between frames while the typing-yield window is active, and otherwise
    /// 1000/33 ≈ 30.3 ms, about 33 frames per second.
    /// </summary>
    double PaceMs => TypingYieldWindow.Active(m.Tag) ? 50 : 1000.0 / 33;
    byte region, rid;
    byte prof = 1;
    byte[]? restore;                  // 打开时读到的原灯效写回包
    readonly byte[] wb = new byte[65], rb = new byte[65];
    readonly object lk = new();
    readonly HiResWait wait = new();
    DateTime lastTry = DateTime.MinValue, failUntil = DateTime.MinValue;
    long stAt = Stopwatch.GetTimestamp();
    int stFrames, stLines;
    double stMax;

    public DareuLink() : this(DareuModel.Cool98) { }
    /// <summary>
    /// Each link is registered weakly so the suspend handler can reach live links without keeping
    /// them alive. Dead entries are pruned on every construction.
    /// </summary>
    public DareuLink(DareuModel model) { m = model; lock (live) { live.RemoveAll(w => !w.TryGetTarget(out _)); live.Add(new(this)); } AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Release(); } catch { } }; }

    static readonly List<WeakReference<DareuLink>> live = [];
    /// <summary>
    /// This subscribes once per process. On suspend, every live link releases so the original
    /// effect can be written back before sleep. Errors are swallowed so that no type-initialization
    /// failure can occur.
    /// </summary>
    static DareuLink()
    {
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Suspend) return;
                DareuLink[] links; lock (live) links = live.Select(w => w.TryGetTarget(out var l) ? l : null).Where(l => l is not null).ToArray()!;
                foreach (var l in links) { try { l.Release(); } catch { } }
            };
        }
        catch { }
    }

    void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Tag}] {s}\n");
        }
        catch { }
    }

    bool Put(byte[] p)
    {
        // Every outgoing packet passes the whitelist for the current zone, restore packet and
        // matrix. A rejected packet is logged and never reaches the device.
        if (!DareuProto.Allowed(p, region, restore, m.Rows, m.Cols)) { Log("白名单拦下 " + DareuProto.Hex(p, 12) + ",不发"); return false; }
        // Byte 0 is the report ID and the 64-byte payload follows it in the 65-byte buffer.
        wb[0] = rid; Array.Copy(p, 0, wb, 1, 64); stream!.SetFeature(wb);
        return true;
    }

    byte[]? Q(byte cls, byte cmd, byte size, byte prof = 0, params byte[] data)
    {
        if (!Put(DareuProto.Pkt(cls, cmd, size, prof, data))) return null;
        // This polls up to 20 times, 10 ms apart. It accepts only a reply whose low nibble is 2
        // and which echoes the class and command. Otherwise it returns null.
        for (int i = 0; i < 20; i++)
        {
            try
            {
                Array.Clear(rb); rb[0] = rid; stream!.GetFeature(rb);
                var r = DareuProto.Strip(rb[1..]);
                if (r.Length >= 8 && (r[0] & 0x0F) == 0x02 && r[2] == cls && r[3] == cmd) return r;
            }
            catch (TimeoutException) { }
            Delay.Ms(10);
        }
        return null;
    }
    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        // Clearing restore and sentAny stops a later Release from writing a stale packet to a
        // reopened device.
        stream = null; restore = null; sentAny = false;
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            // callAt is taken before EnsureOpen, so calls that fail to open are paced as well.
            if (callAt != 0) { double el = Compat.Elapsed(callAt).TotalMilliseconds; if (el < PaceMs) wait.Ms(PaceMs - el); }
            callAt = Stopwatch.GetTimestamp();
            if (!EnsureOpen()) return false;
            long t0 = Stopwatch.GetTimestamp();
            // Any blocked or failed packet drops the stream and blocks reopening for 3 seconds.
            try { foreach (var pkt in DareuProto.Frame(rgb, region, m.Rows, m.Cols)) if (!Put(pkt)) { Drop(); failUntil = DateTime.UtcNow.AddSeconds(3); return false; } }
            catch (Exception e) { Log("发送失败:" + e.Message + ",3 秒后重连"); Drop(); failUntil = DateTime.UtcNow.AddSeconds(3); return false; }
            sentAny = true;
            // Throughput is logged for at most three 10-second windows per open.
            if (stLines < 3)
            {
                stFrames++; stMax = Math.Max(stMax, Compat.Elapsed(t0).TotalMilliseconds);
                double w = Compat.Elapsed(stAt).TotalSeconds;
                if (w >= 10) { Log($"10 秒统计:发了 {stFrames} 帧({stFrames / w:F1} 帧/秒),一帧最慢 {stMax:F1} ms"); stFrames = 0; stMax = 0; stAt = Stopwatch.GetTimestamp(); stLines++; }
            }
            return true;
        }
    }

    bool EnsureOpen()
    {
        if (stream is not null) return true;
        // Opening is attempted at most once per second, and never during a backoff.
        if (DateTime.UtcNow < failUntil || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        Dareu.Port? t = null;
        try { t = Dareu.FindPort(m.Pid); rid = t?.Rid ?? 0; stream = t?.Dev.Open(); }
        catch (Exception e) { Log($"打开命令口失败(报告号 {rid}):{e.GetType().Name} {e.Message}(安全软件拦了 HID?先关达尔优网页驱动 / DareuAutoService)"); stream = null; }
        if (stream is null) { if (!loggedFail) { loggedFail = true; Log($"找不到 / 打不开命令口(260D:{m.Pid:X4} 0x0C / 0x01 Feature 64;只支持 USB 线,先关达尔优网页驱动、退出 DareuAutoService)"); } return false; }
        stream.WriteTimeout = 200; stream.ReadTimeout = 200;
        // Per-open state is reset so nothing from a previous connection carries over.
        region = 0; restore = null; sentAny = false;
        try
        {
            var info = Q(0, 0x80, 3);
            var count = Q(3, 0x80, 1);
            // The zone count is capped at 48, so the request size n + 2 is at most 50.
            int n = count is not null ? Math.Min((int)count[6], 48) : 0;
            var zones = n > 0 ? Q(3, 0x80, (byte)(n + 2), 0, (byte)n, 0) : null;
            if (zones is { Length: > 8 }) region = zones[8];
            var prop = region != 0 ? Q(3, 0x81, 1, 0, region) : null;
            var cur = Q(5, 0x83, 1);
            prof = cur is not null ? cur[4] : (byte)1;
            var eff = region != 0 ? Q(3, 0x82, 1, prof, region) : null;
            string fw = info is not null ? $"{info[6]:x2}{info[7]:x2}{info[8]:x2}" : "没回包";
            Log($"打开命令口 260D:{m.Pid:X4}({m.Name},报告号 {rid}):固件 {fw},灯区 {DareuProto.Hex(zones, 12)} 用区 {region},属性 {DareuProto.Hex(prop, 16)},档 {DareuProto.Hex(cur, 8)},灯效 {DareuProto.Hex(eff, 16)}");
            // Streaming needs a zone, a property reply whose matrix matches the model, and, when
            // Probe is set, a nonzero FPS byte. Anything else backs off for 10 seconds.
            if (region == 0 || prop is null || prop.Length <= 10 || prop[9] != m.Rows || prop[10] != m.Cols || m.Probe && prop[8] == 0)
            {
                Log(region == 0 ? "03 80 灯区列表没回包,不推颜色(达尔优网页驱动 / DareuAutoService 还开着?),10 秒后再试"
                    : prop is null ? "03 81 区属性没回包,不推颜色,10 秒后再试"
                    : m.Probe && prop[8] == 0 ? $"03 81 回 FPS 0(矩阵 {prop[9]} × {prop[10]}):这把键盘大概率不支持实时逐键灯光,不推颜色(10 秒后再查)"
                    : $"03 81 矩阵是 {prop[9]} × {prop[10]},不是 {m.Name} 预期的 {m.Rows} × {m.Cols},不推颜色(10 秒后再查;把这行日志发给作者)");
                Drop(); failUntil = DateTime.UtcNow.AddSeconds(10); return false;
            }
            // A null restore packet means nothing is written back on stop.
            restore = DareuProto.RestorePacket(eff, region, prof);
            if (restore is null) Log("03 82 没读到像样的原灯效:停发时不写回(键盘可能停在全黑,按 Fn 切一下灯效或拔插 USB 恢复)");
            loggedFail = false; stFrames = stLines = 0; stMax = 0; stAt = Stopwatch.GetTimestamp();
            // Packets per frame are Rows × ceil(Cols/16), for example 6 × 2 = 12.
            Log($"开始推实时灯效:区 {region},固件报 {prop[8]} 帧/秒;一帧 {m.Rows * ((m.Cols + 15) / 16)} 包 03 04 连发、不等回包,固定 20 帧/秒(画面没变也发)"
                + (restore is not null ? ";停发时写回 " + DareuProto.Hex(restore, 11 + 3 * restore[10]) : ""));
            return true;
        }
        catch (Exception e) { Log("读设备信息出错:" + e.Message); Drop(); failUntil = DateTime.UtcNow.AddSeconds(10); return false; }
    }

    // 停:原灯效没被改过时写回,然后断开。
    public void Release()
    {
        lock (lk)
        {
            // Write-back happens only after frames were sent. The effect is re-read after 100 ms
            // and written only if it is unchanged, so an effect the user changed is kept.
            if (stream is not null && sentAny && restore is not null)
                try { Delay.Ms(100); var r = DareuProto.RestorePacket(Q(3, 0x82, 1, prof, region), region, prof); if (r is not null && r.AsSpan().SequenceEqual(restore)) Log(Put(restore) ? "已写回原灯效(03 02 原值)" : "写回原灯效被拦(按 Fn 切一下灯效或拔插 USB 恢复)"); else Log("停发前再读 03 82 " + (r is null ? "没回包" : "和打开时不一样(按 Fn 切过灯效?)") + ",不写回"); }
                catch (Exception e) { Log("写回原灯效失败:" + e.Message); }
            Drop();
        }
    }
}
