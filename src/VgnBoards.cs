using System.Collections.Concurrent;

namespace DeviceBattery;

/// <summary>
/// VGN V98Pro,v1 和 v2 都在 320F:5055 上,按产品名区分:v2 的产品名含 "V98PROV2"。
/// 同一 VID:PID 下还有 VGN S99 和别的键盘,都靠产品名分开。
/// </summary>
static class Vgn98
{
    public const int Vid = 0x320F, Pid = 0x5055, Rx = 20616;

    /// <summary>V98Pro v1 的键位和灯数。</summary>
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("vgn98v1_map.json");

    /// <summary>V98Pro V2 的键位。</summary>
    public static readonly (KeySlot[], int, (int, int)[]) MapV2 = UnitMap.Load("vgn98v2_map.json");

    /// <summary>
    /// Present(false) skips V2 devices, so v1 and V2 are never both reported for one keyboard.
    /// </summary>
    public static Board Board = new Board {
        Id = "vgn98", Title = "V98Pro", P = "lights.vgn98.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Item1, Leds = Map.Item2,
        MakeLink = () => new Vgn98Link(EvModes.V98),
        Present = () => Present(false),
    };

    /// <summary>
    /// VGN S99,和 V98Pro 共用 320F:5055,产品名 "VGN S99"。
    /// </summary>
    public static Board S99Board = new Board {
        Id = "vgn-s99", Title = "VGN S99 · 有线测试", P = "lights.vgn-s99.", DeviceTag = "VID_320F&PID_5055",
        Keys = UnitMap.Load("tuner_vgn_s99_map.json").Item1,
        Leds = 112,
        Present = () => Vgn98.S99Port() != null,
        MakeLink = () => new Vgn98Link(EvModes.S99),
        InputProduct = name => string.Equals(name?.Trim(), "VGN S99", StringComparison.OrdinalIgnoreCase),
    };

    public static Board BoardV2 = new Board {
        Id = "vgn98v2", Title = "V98Pro V2", P = "lights.vgn98v2.", DeviceTag = "VID_320F&PID_5055",
        Keys = MapV2.Item1, Leds = 128,
        MakeLink = () => new Vgn98Link(true),
        Present = () => Present(true),
    };

    static Vgn98() {
        // Static field initializers run before this body, so Map is already loaded here.
        KeyFit.HeartAs(Map.Item1, new Dictionary<int, int> { [84] = 230 });
    }

    /// <summary>
    /// 成对的灯:FillTwins 把第二颗的颜色抄给第一颗。
    /// </summary>
    static readonly (int a, int cs)[] Twins = { (78, 13), (79, 14), (81, 29) };

    public static void FillTwins(byte[] rgb) {
        foreach (var (a, cs) in Twins) {
            // Both colour triples must fit in the buffer. For example, (81, 29) needs hi = 82, so
            // rgb.Length must be at least 246. Otherwise the pair is skipped.
            int hi = Math.Max(a, cs) + 1;
            if (hi * 3 <= rgb.Length)
                for (int i = 0; i < 3; i++) rgb[a * 3 + i] = rgb[cs * 3 + i];
        }
    }

    // 同一个 VID:PID(320F:5055) 下有好几种键盘,要按产品名分开
    static readonly ConcurrentDictionary<string, string> names = new();
    static readonly ConcurrentDictionary<string, bool> loggedUnknown = new();
    public static string Name(HidSharp.HidDevice d) {
        if (names.TryGetValue(d.DevicePath, out var n)) return n;
        // Names are stored without spaces and in upper case, so "VGN S99" becomes "VGNS99", which
        // is what IsS99 compares against.
        try { n = (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant(); }
        catch { return ""; }
        return names[d.DevicePath] = n;
    }

    /// <summary>
    /// V2 的产品名含 "V98PROV2"。IsV98 认含 "V98PRO" 的产品名,排除 RECCAZR、R102
    /// 以及共用这个 VID:PID 的其他键盘。
    /// </summary>
    static bool IsV2(HidSharp.HidDevice d) => Name(d).Contains("V98PROV2");
    static bool IsV98(HidSharp.HidDevice d) {
        var n = Name(d);
        // Names that also match another model sharing this VID:PID are refused here, so such a
        // device is never taken as a V98Pro.
        return n.Contains("V98PRO") && !n.Contains("RECCAZR") && !n.Contains("R102") && !Lio87.IsLio87(d)
            && !Rainy75.IsRainy75(d) && !Crush80.IsCrush80(d) && !AtkV75x.IsV75x(d) && !VgnN75Pro.IsN75Pro(d);
    }
    public static HidSharp.HidDevice? Find(bool v2) {
        foreach (var d in HidSharp.DeviceList.Local.GetHidDevices(Vid, Pid)) {
            if (IsV98(d)) {
                if (IsV2(d) != v2) continue;
                // Only the device that HidFind picks with the 0xFF1C0092 filter counts. Other
                // entries of the same keyboard are skipped.
                if (HidFind.Find(Vid, Pid, 0xFF1C0092, null, null, IsV98) is var d0 && d0 != null
                    && d0.DevicePath == d.DevicePath) return d;
            } else if (!IsS99(d)) {
                // 同 VID:PID 下谁都不认的设备,每个产品名只记一次。Name 空就别记。
                var n = Name(d);
                // TryAdd logs each unknown name once for the life of the process. Empty names are
                // never logged.
                if (n != "" && !Lio87.IsLio87(d) && !Rainy75.IsRainy75(d) && !Crush80.IsCrush80(d)
                    && !AtkV75x.IsV75x(d) && !VgnN75Pro.IsN75Pro(d) && !AjazzAk966.IsAk966(d) && loggedUnknown.TryAdd(n, true))
                    SideBar.Log($"[vgn98] 320F:5055 产品名 \"{n}\" 不是 VGN V98Pro(也不是 Lio87 / 雨75 / Crush 80 / V75X),不接、不切模式不写记录");
            }
        }
        return null;
    }
    /// <summary>
    /// Any exception during enumeration counts as not present.
    /// </summary>
    public static bool Present(bool v2) { try { return Find(v2) != null; } catch { return false; } }

    // VGN S99(5055 下的另一个产品名)。
    public static bool IsS99(HidSharp.HidDevice d) => Name(d) == "VGNS99";

    /// <summary>
    /// S99 的接口 4。
    /// </summary>
    public static HidSharp.HidDevice? S99Port()
        => HidFind.Find(Vid, Pid, 0xFF1C0092, null, 4, IsS99);
}

/// <summary>
/// Lio87(geek/geek elite)。VID:PID 同 VGN V98Pro(320F:5055),靠产品名区分。
/// </summary>
static class Lio87
{
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("lio87_map.json");

    public static Board Board = new Board {
        Id = "geekelite-lio87", Title = "Lio87", P = "lights.geekelite-lio87.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Item1, Leds = EvStream.Lio87.Leds,
        MakeLink = () => new Vgn98Link(EvModes.Lio87),
        Present = Present,
    };

    /// <summary>产品名(去空格、大写后)含 "GEEK"、"LIO87" 或 "LEO87"。</summary>
    public static bool IsLio87(HidSharp.HidDevice d) {
        var n = Vgn98.Name(d);
        // For example, "Geek Elite" normalizes to "GEEKELITE" and matches. IsV98 checks this
        // first, so such a name never counts as a V98Pro.
        return n.Contains("GEEK") || n.Contains("LIO87") || n.Contains("LEO87");
    }

    /// <summary>Lio87 在 V98Pro 同一 VID:PID(320F:5055) 上,按产品名识别;找到过的路径记下来优先用。</summary>
    static string? path;
    public static HidSharp.HidDevice? Find() {
        var ds = HidSharp.DeviceList.Local.GetHidDevices(Vgn98.Vid, Vgn98.Pid).ToArray();
        // The remembered path is reused without re-checking the name, as long as it is still
        // listed.
        if (path is not null && ds.FirstOrDefault(d => d.DevicePath == path) is { } d0) return d0;
        foreach (var d in ds) {
            if (!IsLio87(d)) continue;
            if (HidFind.Find(Vgn98.Vid, Vgn98.Pid, 0xFF1C0092, null, null, IsLio87) is var r && r != null && r.DevicePath == d.DevicePath) {
                // A path is remembered only once HidFind picks the same device.
                path = d.DevicePath;
                return d;
            }
        }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
}
