using System.Drawing;
using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>原厂键盘灯光链路</summary>
internal sealed class K98ProLink : IFrameLink, IMultiLEDFrameLink
{
    private readonly int[] ids;
    private readonly string tag;
    private readonly bool ipi;
    private readonly bool hero, a75, a75pro, h84, h99, h68xs;
    private readonly VgnV98v4.Model v4;
    private readonly bool eweadnX98, k98Space;
    public byte[] PreviewLEDFrame { get; private set; }
    public bool Connected => stream != null;

    //设置页原始摸底用：全键码 + 灯珠总数
    public bool RawAll;
    public int RawLeds;
    bool ipiFrame;
    bool a65cap;
    string airAmbientName;
    byte[] airLightReply;
    int airAmbientCount;
    byte[][] airAmbientPrev = [];
    DateTime airAmbientSent = DateTime.MinValue;
    bool k98SideReady;
    byte[] k98SidePrev;
    /// <summary>
    /// Negative infinity makes the first comparison always due.
    /// </summary>
    double k98SideSent = double.NegativeInfinity;
    HiveStripRender k98SideStrips;
    int[][] airColumns;
    HidStream stream;
    bool logged;
    ulong heroUid;
    int? spaceLeft, spaceRight;
    DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue, refusedAt = DateTime.MinValue;
    string refusedWhy = "";
    byte[] prev;
    byte rid = 9;
    public int FrameMs => tag == "hero68mini" ? 34 : 30;
    DateTime miniAt = DateTime.MinValue;

    public static readonly int[] K98SpaceBeads = [118, 119, 120, 121];
    static readonly int[] A75SpaceBeads = [117, 118, 119, 120];
    static readonly int[] HeroAirSpaceBeads = [117, 118];

    public K98ProLink(KeySlot[] keys, string tag = "k98pro", bool ipi = false,
        bool hero = false, bool a75 = false, bool hero84 = false, bool a75pro = false,
        VgnV98v4.Model v4 = null, bool hero99 = false, bool hero68xs = false,
        bool eweadnX98 = false)
    {
        this.eweadnX98 = eweadnX98;
        // True only for the plain K98 Pro tag with no other model flag set.
        k98Space = tag == "k98pro" && !ipi && !hero && !a75 && !hero84 && !a75pro && v4 == null
            && !hero99 && !hero68xs && !eweadnX98;
        this.tag = tag; this.ipi = ipi | hero | a75 | hero84 | hero99 | hero68xs | a75pro | (v4 != null) | eweadnX98; this.hero = hero | hero84 | hero99 | hero68xs; this.a75 = a75 | (v4 != null) | eweadnX98; this.h84 = hero84; this.h99 = hero99; this.h68xs = hero68xs; this.a75pro = a75pro; this.v4 = v4;
        // IDs are sent as one byte, so only slots 1..255 are kept, each once and in ascending
        // order.
        ids = keys.Select(k => k.Slot).Where(s => s > 0 && s < 256).Distinct().OrderBy(s => s).ToArray();
        if (k98Space) k98SideStrips = new HiveStripRender(K98Pro.SideZones, "lights.k98pro.");
        var sp = keys.FirstOrDefault(k => k.Code == 0x2C) ?? keys.FirstOrDefault(k => k.Name.Equals("space", StringComparison.OrdinalIgnoreCase));
        if (sp != null)
        {
            // Same row means the centre is within 0.45 of the space key height. Neighbours may
            // overlap the space key edge by up to 0.1 of its height.
            var row = keys.Where(k => k.Slot != sp.Slot && k.Rect.Width > 0 && Math.Abs(k.Cy - sp.Cy) < sp.Rect.Height * 0.45).ToArray();
            spaceLeft  = row.Where(k => k.Rect.Right <= sp.Rect.Left + sp.Rect.Height * 0.1).OrderByDescending(k => k.Rect.Right).Select(k => (int?)k.Slot).FirstOrDefault();
            spaceRight = row.Where(k => k.Rect.Left  >= sp.Rect.Right - sp.Rect.Height * 0.1).OrderBy(k => k.Rect.Left).Select(k => (int?)k.Slot).FirstOrDefault();
        }
        var main = keys.Where(k => k.Rect.Width > 0).ToArray();
        // Columns are indexed by the floor of each key centre X, and the count is the largest
        // index plus 1. With no sized keys this is one empty column.
        int cols = main.Length == 0 ? 1 : (int)main.Max(k => Math.Floor(k.Rect.X + k.Rect.Width / 2f)) + 1;
        airColumns = Enumerable.Range(0, cols)
            .Select(c => main.Where(k => (int)Math.Floor(k.Rect.X + k.Rect.Width / 2f) == c).Select(k => k.Slot).ToArray()).ToArray();
    }

    void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reopening is tried at most once per second. IPI boards also wait 30 s after a refusal.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        if (ipi && (DateTime.UtcNow - refusedAt).TotalSeconds < 30) return false;
        lastTry = DateTime.UtcNow;
        HidDevice dev = null;
        try
        {
            dev = eweadnX98 ? EweadnX98.Find() : v4 != null ? VgnV98v4.Find(v4)
                : a75pro ? Aurora75pro.Find() : a75 ? Aurora75pp.Find()
                : h84 ? Hero84.Find() : h99 ? Hero99.Find() : h68xs ? Hero68xs.Find() : tag == "hero68mini" ? Hero68Mini.Find()
                : tag == "dareu-cool68v2" ? DareuCool68v2.Find() : hero ? Hero68.Find()
                : ipi ? Aurora65.Find() : K98Pro.Find();
            stream = dev?.Open();
        }
        catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用有线连接,先关掉" + (tag == "dareu-cool68v2" ? "达尔优 UniHub 网页驱动" : hero ? "狼蛛官方驱动" : v4 != null ? " VGN V HUB 网页驱动 / 桌面驱动" : ipi ? "官方网页驱动" : " GS HUB 网页驱动") + ")"); }
            return false;
        }
        // A blocked write throws after 200 ms instead of stalling the frame loop, and Send then
        // drops the stream.
        stream.WriteTimeout = 200;
        // Per-connection caches are reset, so the first frame after a reconnect is always sent in
        // full.
        prev = null;
        airAmbientCount = 0;
        airAmbientPrev = [];
        airLightReply = null;
        k98SideReady = false;
        k98SidePrev = null;
        k98SideSent = double.NegativeInfinity;
        try { airAmbientName = dev.GetProductName(); } catch { airAmbientName = null; }
        // Ambient stays inactive until the probe has confirmed a bead count.
        Hero68AirAmbient.SetActive(this, false);
        if (ipi)
        {
            //report ID 必须从描述符读
            var r = Aurora65.Rid(dev);
            if (r == null) { Refuse("描述符里读不到唯一的 Output report ID,不发"); return false; }
            rid = r.Value;
            var why = Probe(dev);
            if (why != null) { Refuse(why); return false; }
        }
        if (k98Space)
        {
            // This path keeps the default report 9 and probes only if the descriptor confirms it.
            // A failed probe only leaves the side lights to the firmware; the main keys are still
            // driven.
            if (Aurora65.Rid(dev) == 9)
            {
                var why = Probe(dev);
                if (why != null) Log("侧灯保留原厂：" + why);
            }
            else Log("未确认唯一 report 9，侧灯保留原厂");
        }
        Hero68AirAmbient.SetActive(this, airAmbientCount > 0);
        logged = true;
        Log("灯光接口已连上" + (ipi ? $"(report {rid})" : ""));
        return true;
    }

    void Refuse(string why)
    {
        // Logs only when the reason changes, so a lasting refusal does not log every 30 s.
        if (why != refusedWhy) Log(why + ";30 秒后再试");
        refusedWhy = why; refusedAt = DateTime.UtcNow; Drop();
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null; airAmbientCount = 0; k98SideReady = false; k98SidePrev = null;
        k98SideSent = double.NegativeInfinity;
        Hero68AirAmbient.SetActive(this, false);
    }

    /// <summary>发一条查询,等回应:返回 (回包长度, 全部字节);发不出去 / 没等到返回 null<para/>
    /// inLen 要 ≥ 接口输入报告长度(传 0 = 64)</summary>
    (int, byte[])? Query(int inLen, byte cmd, byte param, byte[] data = null, bool retry = true)
    {
        // Cleared first so a failed 82 09 query does not leave an older reply behind.
        if (cmd == 0x82 && param == 0x09) airLightReply = null;
        var pkts = K98Pro.Packets(cmd, param, new List<byte>(data ?? []), rid);
        if (pkts.Count == 0) return null;
        //先把缓冲里的旧回包读掉
        try
        {
            // Drain up to 8 stale input reports with a 5 ms timeout, so an earlier reply is not
            // matched to this command. The timeout exception just ends the drain.
            var junk = new byte[Math.Max(inLen, 64)];
            for (int i = 0; i < 8; i++)
            {
                stream.ReadTimeout = 5;
                if (stream.Read(junk, 0, junk.Length) <= 0) break;
            }
        }
        catch { }
        try { stream.Write(pkts[0]); }
        catch (Exception e)
        {
            Log($"{cmd:X2} {param:X2} 写入失败:{e.GetType().Name} {e.Message}");
            return null;
        }
        var buf = new byte[Math.Max(inLen, 64)];
        var until = DateTime.UtcNow.AddMilliseconds(500);
        int stray = 0;
        string first = null;
        while (DateTime.UtcNow < until)
        {
            int n;
            try
            {
                // The read timeout shrinks to the time left in the 500 ms window, but never below
                // 10 ms.
                stream.ReadTimeout = Math.Max(10, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                n = stream.Read(buf, 0, buf.Length);
            }
            catch (TimeoutException) { break; }
            catch (Exception e)
            {
                Log($"{cmd:X2} {param:X2} 读取失败:{e.GetType().Name} {e.Message}");
                return null;
            }
            var r = K98Proto.Reply(buf, n, cmd, param, rid);
            // For the plain K98 Pro the reply must also pass the side protocol check.
            if (r != null && (!k98Space || K98ProSideProtocol.ValidReply(buf.Take(n).ToArray(), cmd, param, rid)))
            {
                if (tag == "hero68mini" && cmd == 0x82) Log("raw82 " + BitConverter.ToString(buf, 0, n));
                if (cmd == 0x82 && param == 0x09) airLightReply = buf.Take(n).ToArray();
                return r;
            }
            stray++;
            first ??= string.Join(" ", buf.Take(Math.Min(n, 12)).Select(b => b.ToString("x2")));
        }
        Log(stray == 0
            ? $"{cmd:X2} {param:X2} 500ms 内没有任何回包(接口已打开、写入成功;官方驱动 / 网页驱动占着?)"
            : $"{cmd:X2} {param:X2} 500ms 内收到 {stray} 包但都对不上(首包 {first})");
        if (retry)
        {
            Log($"{cmd:X2} {param:X2} 再发一次(固件可能晚一条回)");
            // Retries once with retry=false. A query sends at most twice and waits about 1 s in
            // all.
            return Query(inLen, cmd, param, data, false);
        }
        return null;
    }

    static string Hx((int, byte[])? r, int k = 24) =>
        r.HasValue ? $"len {r.Value.Item1} " + string.Join(" ", r.Value.Item2.Take(k).Select(b => b.ToString("x2"))) : "无回包";

    string Probe(HidDevice dev)
    {
        int inLen = 64;
        try { inLen = dev.GetMaxInputReportLength(); } catch { }
        var uid = K98Proto.Uuid(Query(inLen, 0x82, 0x01, new byte[6]));
        if (uid == null) return "82 01 读型号没回包(官方驱动开着?),不发颜色";
        if (k98Space)
        {
            var fwReply = Query(inLen, 0x82, 0x02, new byte[2]);
            var lightReply = Query(inLen, 0x82, 0x09);
            k98SideReady = K98ProSideProtocol.Ready(airAmbientName, uid.Value, K98Proto.Body(fwReply), K98Proto.Body(lightReply), rid);
            Log($"侧灯握手 name={airAmbientName ?? "nil"} nameOK={K98ProSideProtocol.NameOk(airAmbientName)} uid={uid.Value:X12} rid={rid} fw={{{Hx(fwReply)}}} light={{{Hx(lightReply)}}}");
            Log("原厂 0E/03 候选通道：" + (k98SideReady ? "身份/版本/能力校验通过；实体灯条输出尚未验证" : "身份、版本或灯光能力不符，不推侧灯"));
            return null;
        }
        if (a75pro && uid.Value != 0x110000000040)
            return $"uuid 0x{uid.Value:X12} 不是极光75 PRO(0x110000000040),这把 IPI 键盘还没适配,不发颜色";
        if (v4 != null && uid.Value != v4.Uuid)
            return $"uuid 0x{uid.Value:X12} 不是 VGN {v4.Name}(0x{v4.Uuid:X12};前行者 X98 8K 中颖版是 0x15000000000C),不发颜色";
        if (hero || a75 || a75pro) return HeroProbe(inLen, uid.Value);
        if (uid.Value != 0x110000000010)
            return $"uuid 0x{uid.Value:X12} 不是极光65(0x110000000010),这把 IPI 键盘还没适配,不发颜色";
        var fw = Query(inLen, 0x82, 0x02, new byte[2]);
        var cap = Query(inLen, 0x82, 0x0F);
        var light = Query(inLen, 0x82, 0x09);
        var body = K98Proto.Body(fw);
        // Little-endian: body bytes 17 01 give 0x0117.
        string ver = body == null || body.Length < 2 ? "?" : $"0x{body[1] << 8 | body[0]:X4}";
        Log($"uuid 0x110000000010(极光65)、固件 {ver};82 0F {Hx(cap, 16)};82 09 {Hx(light)}");
        a65cap = false;
        switch (K98Proto.Decide(cap, light, out var why))
        {
            case K98Proto.Rt.Cap:
                a65cap = true;
                Log("82 0F bit0 = 支持 08 01,帧改走分组 + 负载 ≤ 255 字节(组可跨包,不并色)");
                break;
            case K98Proto.Rt.Rhythm:
                Log("82 0F 没有 bit0,82 09 data[17] ≥ 1(官方律动开关),推 08 01(kb-test v75 实测能亮)");
                break;
            case K98Proto.Rt.CapEmpty:
                Log("82 0F 回包长度 0 且全 0,试推 08 01");
                break;
            default:
                return why + ",不发颜色";
        }
        return null;
    }

    string HeroProbe(int inLen, ulong uid)
    {
        heroUid = uid;
        var fw = Query(inLen, 0x82, 0x02, new byte[2]);
        var cap = Query(inLen, 0x82, 0x0F);
        var light = Query(inLen, 0x82, 0x09);
        var body = K98Proto.Body(fw);
        string ver = body != null && body.Length >= 2 ? $"0x{body[1] << 8 | body[0]:X4}" : "?";
        Log($"uuid 0x{uid:X12}、固件 {ver};82 0F {Hx(cap, 16)};82 09 {Hx(light)}");
        if (tag == "hero68he" && Hero68AirAmbient.NameOk(airAmbientName))
        {
            airAmbientCount = Hero68AirAmbient.Count(airAmbientName, uid, airLightReply, rid);
            Log("HERO68 Air 有线灯箱：" + (airAmbientCount > 0 ? $"已确认 {airAmbientCount} 颗，默认保留原厂，可在设置切换 Peldera" : "固件未返回完整且有效的独立灯箱能力，保留原厂"));
        }
        var rt = K98Proto.Decide(cap, light, out var why);
        string key = "lights." + tag + ".heroRtCache";
        string cached = Settings.String(key);
        // The cached result is used only when both 82 0F and 82 09 gave no reply and the cache
        // entry carries the same uid. The entry format is uid:Rt:count.
        if (tag != "hero68mini" && rt == K98Proto.Rt.No && cap == null && light == null && cached != null
            && cached.StartsWith($"{uid:X12}:"))
        {
            var parts = cached.Split(':');
            if (Enum.TryParse<K98Proto.Rt>(parts[1], out var last) && last != K98Proto.Rt.No)
            {
                rt = last;
                why = null;
                if (airAmbientCount == 0 && parts.Length > 2 && int.TryParse(parts[2], out var count) && count > 0)
                    airAmbientCount = count;
                Log($"82 0F / 82 09 都没回包,但这把键盘(uuid 0x{uid:X12})上次握手过({last}),按上次的判断推 08 01(只进内存;不亮就重新插一次线)");
            }
        }
        // && binds tighter than ||. Either branch alone enables the Aurora 65 framing.
        ipiFrame = a75pro && rt != K98Proto.Rt.Cap || tag == "hero68mini" && ver == "0x0117" && rt != K98Proto.Rt.Cap;
        if (tag == "hero68mini") Log("MINI 同族 RAM 编码候选，未实机；不发送模式/保存命令，灯箱保留原厂");
        if (ipiFrame) Log("固件没报 08 01 能力位,帧改用极光65 的写法(组不跨包、每帧 ≤ 4 包)");
        if (tag == "hero68mini")
        {
            if (rt == K98Proto.Rt.No) return why + ",不发颜色";
            return !ipiFrame && rt != K98Proto.Rt.Cap ? "MINI 非0117且未报告08 01能力，不发颜色" : null;
        }
        switch (rt)
        {
            case K98Proto.Rt.Cap:
                Log("82 0F bit0 = 支持 08 01");
                break;
            case K98Proto.Rt.Rhythm:
                Log("82 0F 没有 bit0,82 09 data[17] ≥ 1(官方律动开关),推 08 01(kb-test v106 实测能亮)");
                break;
            case K98Proto.Rt.CapEmpty:
                Log("82 0F 回包长度 0 且全 0,试推 08 01");
                break;
            default:
                return why + ",不发颜色";
        }
        // Written only when at least one capability reply arrived, so a cache fallback never
        // refreshes itself.
        if (cap != null || light != null) Settings.Set(key, $"{uid:X12}:{rt}:{airAmbientCount}");
        return null;
    }

    public static (byte[] rgb, int[] ids) K98SpaceFill(byte[] rgbIn, int[] idsIn)
    {
        // Frames shorter than 213 bytes pass through unchanged.
        if (rgbIn.Length < 213) return (rgbIn, idsIn);
        var rgb = new byte[Math.Max(rgbIn.Length, 366)];
        Array.Copy(rgbIn, rgb, rgbIn.Length);
        var fill = K98SpaceBeads.Where(b => !idsIn.Contains(b)).ToArray();
        // Each space bead not already mapped copies the colour at slot 70 (offset 210). That is
        // why at least 213 bytes are required. The output is padded to 366 = 122 * 3 so bead 121
        // fits.
        foreach (var b in fill) Array.Copy(rgb, 210, rgb, b * 3, 3);
        return (rgb, idsIn.Concat(fill).ToArray());
    }

    public static KeySlot[] WithCal(string boardId, KeySlot[] template)
    {
        var cal = Calibration.Load(boardId);
        if (cal == null) return template;
        // Added calibration slots are limited to 1..127 and have empty rects. This keeps them out
        // of the column map and the space row search.
        var extra = cal.Where(kv => kv.Value != 0).Select(kv => kv.Key).Concat(Calibration.Apply(boardId, template).Select(k => k.Slot))
            .Where(s => s > 0 && s < 128).Except(template.Select(k => k.Slot)).Distinct()
            .Select(s => new KeySlot(s, "", 0, RectangleF.Empty));
        return template.Concat(extra).ToArray();
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        if (tag == "hero68mini")
        {
            // Spaces MINI frames at least 1000 / 30 ≈ 33.3 ms apart.
            var left = 1000.0 / 30 - (DateTime.UtcNow - miniAt).TotalMilliseconds;
            if (left > 0) Delay.Ms(left);
            miniAt = DateTime.UtcNow;
        }
        try
        {
            // Raw mode on Hero boards sends slots 1..min(RawLeds, 128) - 1 instead of the layout
            // IDs.
            var rgbIds = RawAll && a75pro ? ids.Concat(A75SpaceBeads).Distinct().OrderBy(x => x).ToArray()
                : RawAll && hero && RawLeds > 1 ? Enumerable.Range(1, Math.Min(RawLeds, 128) - 1).ToArray()
                : ids;
            if (h68xs && !RawAll)
                rgbIds = rgbIds.Concat(new[] { 117, 118 }).Distinct().OrderBy(x => x).ToArray();
            if (k98Space && !RawAll)
            {
                var filled = K98SpaceFill(rgb, rgbIds);
                rgb = filled.rgb; rgbIds = filled.ids;
            }
            var activeSpace = a75pro ? A75SpaceBeads
                : hero && tag != "hero68mini" && heroUid == 0x12000000000A
                    ? HeroAirSpaceBeads : null;
            bool semanticSpace = activeSpace != null && !RawAll && rgb.Length >= 213;
            if (semanticSpace)
            {
                var fill = activeSpace.Where(b => !ids.Contains(b)).ToArray();
                // 363 = 121 * 3 bytes, which is enough room for bead 120, the highest bead in
                // either list.
                var filled = new byte[Math.Max(rgb.Length, 363)]; Array.Copy(rgb, filled, rgb.Length);
                foreach (var b in fill) Array.Copy(rgb, 210, filled, b * 3, 3);
                rgb = filled; rgbIds = rgbIds.Concat(fill).ToArray();
            }
            // The side strip is driven only after the handshake passed, outside raw mode, and
            // while the K98 Pro ambient setting is not left native.
            bool nativeSpace = k98Space && k98SideReady && !RawAll && !AmbientControl.Native("lights.k98pro.");
            if (nativeSpace)
            {
                var filled = new byte[Math.Max(rgb.Length, 570)];
                Array.Copy(rgb, filled, rgb.Length);
                rgb = filled;
                var bars = Hero68AirAmbient.Colors(rgb, airColumns, 62);
                // The 62 column bars go into slots 128 onward. The strip renderer then applies its
                // zones over them.
                for (int i = 0; i < bars.Length; i++) Array.Copy(bars[i], 0, rgb, (128 + i) * 3, 3);
                k98SideStrips.Apply(rgb, (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds, 1);
            }
            List<byte> data;
            // && binds tighter than ||. These two cases use the IPI packing without colour
            // grouping.
            if (tag == "hero68mini" && ipiFrame || ipi && !hero && !a75 && !a65cap && (!a75pro || ipiFrame))
                data = K98Proto.IpiData(rgbIds.Select(id => rgb.Length >= (id + 1) * 3
                        ? ((byte)id, rgb[id * 3], rgb[id * 3 + 1], rgb[id * 3 + 2])
                        : ((byte)id, (byte)0, (byte)0, (byte)0)).ToList());
            else
            {
                //同色的键合成一组：[R G B 数量 id...]；超过 255 字节就降低色深再试
                bool grouped = a75 || hero || a75pro || a65cap;
                data = null;
                // Non-grouped boards only try shift 3. Grouped boards drop one more bit per
                // channel each pass, down to 1 bit at shift 7, so more keys share a colour and the
                // payload shrinks.
                for (int shift = 3; shift <= (grouped ? 7 : 3); shift++)
                {
                    // Precedence makes this (1 << (8 - shift)) - 1, so shift 3 gives max 31. A
                    // channel of 200 becomes 200 >> 3 = 25, then 25 * 255 / 31 = 205, so dropped
                    // bits are rescaled to the full 0..255 range.
                    int max = (1 << 8 - shift) - 1;
                    var order = new List<int>();
                    var groups = new Dictionary<int, List<byte>>();
                    foreach (var id in rgbIds)
                    {
                        int color = 0;
                        if (rgb.Length >= (id + 1) * 3)
                            for (int ch = 0; ch < 3; ch++) color = color << 8 | (rgb[id * 3 + ch] >> shift) * 255 / max;
                        if (!groups.TryGetValue(color, out var members))
                        {
                            groups[color] = members = new List<byte>();
                            order.Add(color);
                        }
                        members.Add((byte)id);
                    }
                    data = new List<byte>(rgbIds.Length * 2 + 64);
                    foreach (var color in order)
                    {
                        var members = groups[color];
                        data.Add((byte)(color >> 16));
                        data.Add((byte)(color >> 8));
                        data.Add((byte)color);
                        data.Add((byte)members.Count);
                        data.AddRange(members);
                    }
                    if (data.Count <= 255) break;
                }
                // The frame is skipped but true is still returned, so an oversized frame does not
                // drop the connection.
                if (grouped && data.Count > 255) return true;
            }
            // In MINI IPI framing, a payload over 224 bytes is skipped without an error.
            if (tag == "hero68mini" && ipiFrame && data.Count > 224) return true;
            var frame = data.ToArray();
            // A changed frame goes out at once. An unchanged one is re-sent at most every 0.3 s.
            if (prev == null || !frame.AsSpan().SequenceEqual(prev) || (DateTime.UtcNow - lastSent).TotalSeconds >= 0.3)
            {
                foreach (var pkt in K98Pro.Packets(8, 1, data, rid)) stream.Write(pkt);
                prev = frame;
                lastSent = DateTime.UtcNow;
            }
            if (nativeSpace)
            {
                // Slots 128..189 hold the side strip: offset 128 * 3 = 384 and length 62 * 3 =
                // 186. This ends exactly at the 570 bytes padded above.
                var side = rgb.Skip(384).Take(186).ToArray();
                double nowB = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
                // Side frames follow the same rule on a monotonic clock, repeating unchanged data
                // every 0.1 s.
                if (k98SidePrev == null || !side.AsSpan().SequenceEqual(k98SidePrev) || nowB - k98SideSent >= 0.1)
                {
                    try
                    {
                        foreach (var pkt in K98ProSideProtocol.Packets(side, rid)) stream.Write(pkt);
                        if (double.IsNegativeInfinity(k98SideSent))
                            Log($"首帧侧灯 0E/03 已交给 HID：62 RGB565，56/56/12 字节，非零 RGB 分量 {side.Count(v => v != 0)}/186；这不是设备执行或实体点亮确认");
                        k98SidePrev = side; k98SideSent = nowB;
                    }
                    catch (Exception e)
                    {
                        // Only the side strip stops. k98SideReady becomes true again only through
                        // Probe, so it stays off until the next reconnect.
                        k98SideReady = false; k98SidePrev = null;
                        Log("侧灯发送失败，停发并交还原厂超时恢复；未发送配置或保存命令：" + e.Message);
                    }
                }
            }
            else { k98SidePrev = null; k98SideSent = double.NegativeInfinity; }
            if (k98Space) PreviewLEDFrame = RawAll ? null : rgb;
            if (airAmbientCount > 0 && !RawAll && !Hero68AirAmbient.Native)
            {
                var bars = Hero68AirAmbient.Colors(rgb, airColumns, airAmbientCount);
                bool repeat = bars.Length == airAmbientPrev.Length
                    && bars.Zip(airAmbientPrev).All(t => t.First.AsSpan().SequenceEqual(t.Second));
                if (!repeat || (DateTime.UtcNow - airAmbientSent).TotalSeconds >= 0.3)
                {
                    try { foreach (var pkt in Hero68AirAmbient.Packets(bars, rid)) stream.Write(pkt); }
                    catch (Exception e)
                    {
                        airAmbientCount = 0;
                        Hero68AirAmbient.SetActive(this, false);
                        Log("灯箱帧未被接口接受，已停灯箱跟随；主键继续，停止后重播可重试，未修改原厂配置：" + e.Message);
                    }
                    // Recorded even after a failed write. With the count now zero, the next frame
                    // takes the reset branch.
                    airAmbientPrev = bars; airAmbientSent = DateTime.UtcNow;
                }
            }
            else { airAmbientPrev = []; airAmbientSent = DateTime.MinValue; }
            return true;
        }
        catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
    }

    public void Release() => Drop();
}
