using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// One keyboard variant: how to find its interface, how to confirm its identity, and the layout and
/// timing handed to the link.
/// </summary>
internal sealed class G5Spec
{
    public int Vid;
    public int Pid;
    public int Model;
    public string Tag = null!;
    public byte[]? Psd;
    public int[] Order = null!;
    public bool AnyPsd;
    public double FailPauseS;
    public double TickS;
    public (KeySlot[] Keys, (int Start, int End)[] Quad) Map;
    public int MinGapMs = 40;
    public double KeepAlive = 1d;

    public HidDevice? Find() => B75.Find(Vid, Pid);

    public bool Present()
    {
        var d = Find();
        if (d == null) return false;
        // An owner tag containing Tag means this spec already has the device open. ReadPsd returns
        // null while any owner holds the path, so this check has to come first.
        if (DevGate.Owner(d.DevicePath) is string o && o.Contains(Tag)) return true;
        var psd = B75.ReadPsd(d, Vid, Pid);
        if (psd == null) return false;
        // AnyPsd accepts any successful identity read. With no Psd, only bytes 4 and 5 are
        // compared, big-endian, so bytes 00 12 match Model 18.
        if (AnyPsd) return true;
        if (Psd == null) return (psd[4] << 8 | psd[5]) == Model;
        return psd.SequenceEqual(Psd);
    }

    /// <summary>
    /// DeviceTag uses the same VID_XXXX&amp;PID_XXXX form that DevGate.Busy(vid, pid) searches for.
    /// </summary>
    public Board MakeBoard(string title) => new Board
    {
        Id = Tag, Title = title, P = "lights." + Tag + ".", DeviceTag = $"VID_{Vid:X4}&PID_{Pid:X4}",
        Keys = Map.Keys, Leds = 126,
        MakeLink = () => new F87V1Link(Find, Map.Keys, Tag, B75.Head, MinGapMs, KeepAlive, null, B75.Rid, Order,
            false, FailPauseS, TickS, false, false, 0, 0, 0),
        Present = Present,
    };
}

internal static class B75
{
    public const int Vid = 9610, Pid = 487, Model = 18;
    public const string Tag = "ilovbee-b75";

    /// <summary>
    /// Order defaults to 0,1,2 and vid defaults to Vid. MinGapMs, KeepAlive, FailPauseS and TickS
    /// keep the G5Spec defaults.
    /// </summary>
    static G5Spec Mk(int pid, int model, string tag, byte[]? psd, (KeySlot[] Keys, (int Start, int End)[] Quad) map, int[]? order = null, int vid = Vid)
        => new G5Spec
        { Vid = vid, Pid = pid, Model = model, Tag = tag, Order = order ?? new[] { 0, 1, 2 },
          Psd = psd, Map = map };

    public static readonly G5Spec Spec = Mk(Pid, Model, Tag, null, CMK87.Load("b75_map.json"), new[] { 1, 0, 2 });

    /// <summary>
    /// Shares Pid 413 with GravastarK98. The identity bytes differ only in the last byte, 66
    /// against 179, and that is what tells them apart.
    /// </summary>
    public static readonly G5Spec LingbaoK98Pro = new G5Spec
    {
        Vid = Vid, Pid = 413, Model = 66, Tag = "lingbao-k98pro", Psd = new byte[]{ 6, 0, 0, 0, 0, 66 },
        Order = new[] { 0, 1, 2 }, Map = CMK87.Load("lingbao_k98pro_map.json"), MinGapMs = 50,
    };
    /// <summary>
    /// Pid 441 also serves MchoseG98Pro and MchoseZ75S, which are told apart by the last identity
    /// byte.
    /// </summary>
    public static readonly G5Spec MchoseZ75 = Mk(441, 1, "mchose-z75", new byte[]{ 10, 0, 0, 0, 0, 1 }, CMK87.Load("z75_map.json"));
    public static readonly G5Spec RkT75 = Mk(500, 21, "rk-t75", new byte[]{ 10, 0, 0, 0, 0, 21 }, CMK87.Load("rk_t75_map.json"), new[] { 1, 0, 2 });
    public static readonly G5Spec VgnV98v3 = Mk(590, 44, "vgn-v98pro-v3", new byte[]{ 10, 0, 0, 0, 0, 44 }, CMK87.Load("vgn98v3_map.json"));
    public static readonly G5Spec VgnV98v3b = Mk(638, 44, "vgn-v98pro-v3b", new byte[]{ 10, 0, 0, 0, 0, 44 }, CMK87.Load("vgn98v3_map.json"));

    public static readonly G5Spec VgnV108 = Mk(8198, 48, "vgn-v108", new byte[]{ 10, 0, 0, 0, 0, 48 }, CMK87.Load("vgnv108_map.json"), new[] { 0, 1, 2 }, 14621);
    public static readonly G5Spec VgnV108b = Mk(8197, 48, "vgn-v108-2005", new byte[]{ 10, 0, 0, 0, 0, 48 }, CMK87.Load("vgnv108_map.json"), new[] { 0, 1, 2 }, 14621);
    /// <summary>
    /// Static fields initialise in textual order, so a Board must be declared after the spec it is
    /// built from.
    /// </summary>
    public static readonly Board VgnV108Board = VgnV108.MakeBoard("VGN V108 · 测试");
    public static readonly Board VgnV108bBoard = VgnV108b.MakeBoard("VGN V108 · 测试");

    public static readonly G5Spec VgnV87v2 = new G5Spec
    {
        Vid = Vid, Pid = 618, Model = -1, Tag = "vgn-v87-v2", AnyPsd = true,
        Order = new[] { 0, 1, 2 }, Map = CMK87.Load("vgnv87v2_map.json"),
    };
    public static readonly Board VgnV87v2Board = VgnV87v2.MakeBoard("VGN V87 V2 · 测试");

    public static readonly G5Spec GravastarK98 = new G5Spec
    {
        Vid = Vid, Pid = 413, Model = 179, Tag = "gravastar-k98", Psd = new byte[]{ 6, 0, 0, 0, 0, 179 },
        Order = new[] { 0, 1, 2 }, Map = CMK87.Load("gravastar_k98_map.json"),
        KeepAlive = 1d,
        FailPauseS = B75.G98V2FailPauseS, TickS = 6,
    };
    public const string GravastarK98Hint = "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先关掉重力星球网页驱动（support.gravastar.com/1khub）；屏幕和旋钮 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
    public const string VgnV87v2Hint = "只支持插线，2.4G 接收器不支持；先关掉 VGN V HUB 网页 / 桌面驱动；颜色顺序或灯位不对的话请用校准；装饰灯 / Logo 灯 Peldera 控制不了";

    public static readonly G5Spec MchoseG98Pro = Mk(441, 3, "mchose-g98pro", new byte[]{ 10, 0, 0, 0, 0, 3 }, CMK87.Load("g98pro_map.json"));
    /// <summary>
    /// G98V2KeepAlive and G98V2FailPauseS are const, so they can be used here and in GravastarK98
    /// even though they are declared below.
    /// </summary>
    public static readonly G5Spec MchoseG98V2 = new G5Spec
    {
        Vid = 16868, Pid = 8707, Model = 24, Tag = "mchose-g98v2", Psd = new byte[]{ 10, 0, 0, 0, 0, 24 },
        Order = new[] { 0, 1, 2 },
        Map = G98V2LedMap(CMK87.Load("g98v2_map.json")),
        KeepAlive = B75.G98V2KeepAlive,
        FailPauseS = B75.G98V2FailPauseS,
    };

    public const double G98V2KeepAlive = 0.4;

    public const double G98V2FailPauseS = 0.2;

    public static readonly G5Spec RkR87ProRF = Mk(459, 4, "rk-r87pro-rf", new byte[]{ 10, 0, 0, 0, 0, 4 }, CMK87.Load("rk_r87pro_rf_map.json"), new[] { 1, 0, 2 });
    /// <summary>
    /// Reads MchoseZ75.Map, so this must stay below MchoseZ75 or it would see an unset map.
    /// </summary>
    public static readonly G5Spec MchoseZ75S = Mk(441, 9, "mchose-z75s", new byte[]{ 10, 0, 0, 0, 0, 9 }, MchoseZ75.Map);
    public static readonly G5Spec KzziK75v2Pro = Mk(589, 45, "kzzi-k75v2pro", new byte[]{ 10, 0, 0, 0, 0, 45 }, CMK87.Load("kzzi_k75v2pro_map.json"));

    public static readonly byte[] Head = { 9, 8, 0, 0, 1, 0, 0x7A, 1 };

    /// <summary>
    /// The position is the LED slot and the value is the key code, so code 41 lands in slot 0 and
    /// code 58 in slot 1. Each access builds a new array.
    /// </summary>
    public static int[] G98V2Led => new[]
    {
        41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 76, 74, 77, 75, 78, 86, 85, 84, 83, 42, 46, 45,
        39, 38, 37, 36, 35, 34, 33, 32, 31, 53, 30, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49,
        95, 96, 97, 87, 94, 93, 92, 40, 52, 51, 15, 14, 13, 11, 10, 9, 7, 22, 4, 57, 225, 29, 27, 6, 25,
        5, 17, 16, 54, 55, 56, 229, 82, 89, 90, 91, 88, 99, 98, 79, 81, 80, 228, 230, 44, 226, 227, 224,
    };

    /// <summary>
    /// Keys with Code 0 or less get G98V2FnLed. Listed codes get their position in G98V2Led. Any
    /// other key keeps the slot from the map file. The second tuple item passes through unchanged.
    /// </summary>
    public static System.ValueTuple<KeySlot[], (int S, int E)[]> G98V2LedMap(System.ValueTuple<KeySlot[], (int Start, int End)[]> m)
    {
        var led = new Dictionary<int, int>();
        foreach (var (i, code) in G98V2Led.Select((v, i) => (i, v)))
            led[code] = i;
        return (m.Item1.Select(k => k.Code <= 0 ? k with { Slot = G98V2FnLed }
            : led.TryGetValue(k.Code, out var s) ? k with { Slot = s } : k).ToArray(), m.Item2);
    }


    public const int G98V2FnLed = 113;


    static string ModelName(int m) => m switch
    {
        18 => "(ilovbee B75)", 44 => "(VGN V98Pro V3)", 16 => "(ilovbee B98,还没开)", 66 => "(凌豹 K98 Pro)", 179 => "(重力星球 K98)",
        1 => "(迈从 Z75)", 9 => "(迈从 Z75S)", 21 => "(RK T75)", 3 => "(迈从 G98 Pro)", 24 => "(迈从 G98 V2)",
        43 => "(迈从 UT98,还没开)", 4 => "(RK R87 Pro RF)", 45 => "(珂芝 K75 V2 Pro)", _ => "(不认得,不接)",
    };

    /// <summary>
    /// Usages on the vendor-defined pages that the lighting interface must expose.
    /// </summary>
    static readonly uint[] Usages = { 0xFF000001, 0xFF020001, 0xFF020002 };

    /// <summary>
    /// Zero means "not a lighting interface". That covers a wrong maximum feature length, no
    /// matching usage, no non-zero report id of 519 or 520 bytes, or any exception.
    /// </summary>
    public static byte Rid(HidDevice d)
    {
        try
        {
            if (d.GetMaxFeatureReportLength() != 520) return 0;
            var desc = d.GetReportDescriptor();
            if (!desc.DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => Usages.Contains(u)))) return 0;
            var r = desc.FeatureReports
                .FirstOrDefault(x => x.ReportID != 0 && x.Length is 520 or 519);
            return r?.ReportID ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// A path that already has an owner wins, so a second sender opens the same interface and
    /// shares its Io lock.
    /// </summary>
    public static HidDevice? Find(int vid, int pid)
    {
        try
        {
            var all = DeviceList.Local.GetHidDevices(vid, pid).ToList();
            return all.FirstOrDefault(d => DevGate.Busy(d.DevicePath))
                   ?? all.FirstOrDefault(d => Rid(d) != 0);
        }
        catch { return null; }
    }

    public static System.Nullable<int> ReadModel(HidDevice d, int vid = Vid, int pid = Pid)
    {
        var p = ReadPsd(d, vid, pid);
        return p is { Length: >= 6 } ? p[4] << 8 | p[5] : null;
    }

    static readonly Dictionary<string, byte[]> modelCache = new();
    static readonly Dictionary<string, (int Tries, System.DateTime At)> modelTries = new();
    static readonly object modelLock = new();

    /// <summary>
    /// Hands out a copy so callers cannot alter the cache. The empty give-up marker reads as null.
    /// </summary>
    public static byte[]? CachedPsd(string path)
    {
        lock (modelLock)
            return modelCache.TryGetValue(path ?? "", out var v) && v.Length > 0 ? (byte[])v.Clone() : null;
    }

    /// <summary>
    /// The reply may or may not start with the report id. After it come 0x82, 1, 0, 1, 0, a
    /// little-endian length of at least 6, and then six identity bytes, so at least 13 bytes are
    /// needed past the offset. why names the failed check and is empty on success.
    /// </summary>
    public static byte[]? ParsePsd(byte[] r, byte rid, out string why)
    {
        int o = r.Length > 0 && r[0] == rid ? 1 : 0;
        why = "short-response";
        if (r.Length < o + 13) return null;
        why = "not-82-response";
        if (r[o] != 0x82) return null;
        why = "invalid-82-header";
        if (r[o + 1] != 1 || r[o + 2] != 0 || r[o + 3] != 1 || r[o + 4] != 0 || (r[o + 5] | r[o + 6] << 8) < 6) return null;
        why = "";
        return r.Skip(o + 7).Take(6).ToArray();
    }

    public static byte[]? ReadPsd(HidDevice d, int vid, int pid)
    {
        var path = d.DevicePath ?? "";
        lock (modelLock)
        {
            // An empty cached array marks a path that has been given up on. It then returns null
            // with no device I/O.
            if (modelCache.TryGetValue(path, out var hit)) return hit.Length > 0 ? hit : null;
            // After a failure, further reads of the same path return null for 10 seconds.
            if (modelTries.TryGetValue(path, out var t) && (System.DateTime.UtcNow - t.At).TotalSeconds < 10) return null;
            if (DevGate.Owner(path) != null) return null;
            try
            {
                var rid = Rid(d);
                if (rid == 0) throw new System.Exception("没有 520 字节的 Feature");
                using var dev = new F87V1.Dev(d, null, "读型号");
                byte[]? psd = null;
                var why = "no-response";
                // Lock order here is modelLock, then the path's Io lock. modelLock is held through
                // the whole query and its sleeps, so CachedPsd and other reads wait too.
                lock (DevGate.Io(path))
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        try
                        {
                            // Asks for six identity bytes and waits 120 ms before reading the
                            // reply. Three attempts cost at least 360 ms.
                            dev.Set(new byte[] { rid, 0x82, 1, 0, 1, 0, 6, 0 }); System.Threading.Thread.Sleep(120);
                            var r = dev.Get(rid);
                            psd = ParsePsd(r, rid, out why);
                            Log(vid, pid, $"82 attempt {i}/3 raw({r.Length})={System.Convert.ToHexString(r)} reason={(psd == null ? why : "ok")}");
                            if (psd != null) break;
                        }
                        catch (System.Exception ex) { why = ex.Message; Log(vid, pid, $"82 attempt {i}/3 raw=unavailable reason={why}"); }
                    }
                }
                // A finished query with no valid reply caches the give-up marker at once. The
                // throw only routes it through the failure count and log below.
                if (psd == null) { modelCache[path] = System.Array.Empty<byte>(); throw new System.Exception("identity-query-failed/colorTested=false: " + why); }
                modelCache[path] = psd;
                int m = psd[4] << 8 | psd[5];
                Log(vid, pid, $"psd {string.Concat(psd.Select(b => b.ToString("x2")))},型号 0x{m:X4}" + ModelName(m));
                return psd;
            }
            catch (System.Exception e)
            {
                // Exceptions raised before the query, such as no report id or a failed open, leave
                // no marker until the third failure. They are therefore retried at most three
                // times, 10 s apart.
                int n = (modelTries.TryGetValue(path, out var prev) ? prev.Tries : 0) + 1;
                modelTries[path] = (n, System.DateTime.UtcNow);
                if (n >= 3) modelCache[path] = System.Array.Empty<byte>();   // 读不出来别无上限地反复试
                Log(vid, pid, $"读型号失败({e.Message}),第 {n} 次" + (n >= 3 ? ",不再读,这次连接不认" : ""));
                return null;
            }
        }
    }

    /// <summary>
    /// Logging failures are ignored so they never affect a read. Appends to the same lights.log as
    /// DevGate.
    /// </summary>
    static void Log(int vid, int pid, string s)
    {
        try
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"),
                $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [{vid:X4}:{pid:X4} G5] {s}\n");
        }
        catch { }
    }
}
