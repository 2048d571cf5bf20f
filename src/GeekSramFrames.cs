/*
 * Identifies four keyboard families over HID and publishes a Board description for each. Crush 80,
 * N75 PRO and V75X all enumerate under VID 0x320F / PID 0x5055, so each is told apart only by the
 * name Vgn98.Name reports. Their Find caches the matched DevicePath in a static field and reuses
 * it while that path is still enumerated. Z87 has its own VID and two PIDs and filters wired units
 * by name instead. Each Board ties together the key map loaded from JSON, the LED value and a
 * factory for the Vgn98Link that drives it.
 */
using System.Text.RegularExpressions;
using HidSharp;

namespace DeviceBattery;

/// <summary>Wobkey Geeklite Crush 80.</summary>
internal static class Crush80
{
    static string path;
    /// <summary>描述符列表里的名字带 RDR···。</summary>
    public static bool IsCrush80(HidDevice d) => Regex.IsMatch(Regex.Replace(Vgn98.Name(d), "^(RDR|TELINK)+", ""), @"CRUSH-?80");
    public static HidDevice Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        // A cached path is trusted without rechecking the name as long as the same path still
        // appears in the enumeration.
        if (path != null) { var h = all.FirstOrDefault(d => d.DevicePath == path); if (h != null) return h; }
        // A name match alone is not enough: HidFind.Find is asked with the same filter and usage
        // 0xFF1C0092, and the candidate is accepted and cached only when that lookup returns the
        // same DevicePath.
        foreach (var d in all) if (IsCrush80(d)) { var h = HidFind.Find(0x320F, 0x5055, 0xFF1C0092, filter: IsCrush80); if (h != null && h.DevicePath == d.DevicePath) { path = d.DevicePath; return d; } }
        return null;
    }
    /// <summary>
    /// Any exception during enumeration is reported as not present.
    /// </summary>
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    /// <summary>
    /// Loaded once at type initialization; Keys feeds the Board.
    /// </summary>
    public static readonly (KeySlot[] Keys, int L, (int l, int r)[] Pairs) Map = UnitMap.Load("crush80_map.json");
    /// <summary>EvModes 里按 Id 找这条板。</summary>
    public static Board Board = new()
    {
        Id = "wobkey-crush80", Title = "Crush 80", P = "lights.wobkey-crush80.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Keys, Leds = EvStream.Crush80.Leds,
        MakeLink = () => new Vgn98Link(EvModes.Crush80),
        Present = Present,
    };
}

/// <summary>VGN N75 PRO · 测试。</summary>
internal static class VgnN75Pro
{
    static string path;
    /// <summary>描述符列表里的名字带 RDR···。</summary>
    public static bool IsN75Pro(HidDevice d) => Regex.Replace(Vgn98.Name(d), "^(RDR|TELINK)+", "").Contains("N75PRO");
    public static HidDevice Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path != null) { var h = all.FirstOrDefault(d => d.DevicePath == path); if (h != null) return h; }
        foreach (var d in all) if (IsN75Pro(d)) { var h = HidFind.Find(0x320F, 0x5055, 0xFF1C0092, filter: IsN75Pro); if (h != null && h.DevicePath == d.DevicePath) { path = d.DevicePath; return d; } }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    /// <summary>
    /// Unlike the other two 0x5055 boards, the N75 PRO link is built from its stream, Id string and
    /// Find directly, and EvModes.Of returns null for its Id.
    /// </summary>
    public static readonly (KeySlot[] Keys, int L, (int l, int r)[] Pairs) Map = UnitMap.Load("vgn_n75pro_map.json");
    /// <summary>EvModes 里按 Id 找这条板。</summary>
    public static Board Board = new()
    {
        Id = "vgn-n75pro", Title = "VGN N75 PRO · 测试", P = "lights.vgn-n75pro.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Keys, Leds = EvStream.N75Pro.Leds,
        MakeLink = () => new Vgn98Link(EvStream.N75Pro, "vgn-n75pro", Find),
        Present = Present,
    };
}

/// <summary>ATK V75X。和 V98Pro 同一只 VID 被占着,描述符列表里的名字认型号。</summary>
internal static class AtkV75x
{
    static string path;
    /// <summary>
    /// Unlike the other two, no prefix is stripped; V75X may appear anywhere in the name.
    /// </summary>
    public static bool IsV75x(HidDevice d) => Vgn98.Name(d).Contains("V75X");
    public static HidDevice Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path != null) { var h = all.FirstOrDefault(d => d.DevicePath == path); if (h != null) return h; }
        foreach (var d in all) if (IsV75x(d)) { var h = HidFind.Find(0x320F, 0x5055, 0xFF1C0092, filter: IsV75x); if (h != null && h.DevicePath == d.DevicePath) { path = d.DevicePath; return d; } }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int L, (int l, int r)[] Pairs) Map = UnitMap.Load("atk_v75x_map.json");
    /// <summary>EvModes 里按 Id 找这条板。</summary>
    public static Board Board = new()
    {
        Id = "atk-v75x", Title = "V75X", P = "lights.atk-v75x.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Keys, Leds = EvStream.V75x.Leds,
        MakeLink = () => new Vgn98Link(EvModes.V75x),
        Present = Present,
    };
}

/// <summary>ATK Z87(有线)。V2 的 PID 不同(4114)。</summary>
internal static class AtkZ87
{
    public const int Vid = 0x373B, Pid = 0x1013, PidV2 = 0x1012;
    /// <summary>
    /// A name passes only if it contains Z87, contains neither DONGLE nor 2.4G, and contains V2
    /// exactly when v2 is true.
    /// </summary>
    public static bool IsWired(HidDevice d, bool v2) { var n = Vgn98.Name(d); return n.Contains("Z87") && !n.Contains("DONGLE") && !n.Contains("2.4G") && n.Contains("V2") == v2; }
    public static HidDevice Find(bool v2)
    {
        // Lookup exceptions become null, so callers see a missing keyboard rather than an error.
        try { return HidFind.Find(Vid, v2 ? PidV2 : Pid, 0xFF1C0092, filter: d => IsWired(d, v2)); }
        catch { return null; }
    }
    /// <summary>
    /// The VID/PID presence check runs first, and the name-filtered Find only when it passes.
    /// </summary>
    public static bool Present(bool v2) { try { return HidFind.Present(Vid, v2 ? PidV2 : Pid) && Find(v2) != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int L, (int l, int r)[] Pairs) Map = UnitMap.Load("atk_z87_map.json");
    /// <summary>
    /// Both Z87 boards share the key map, LED value and settings prefix P; they differ in Id,
    /// DeviceTag, soft mode and the v2 flag passed to Present.
    /// </summary>
    public static Board Board = new()
    {
        Id = "atk-z87", Title = "ATK Z87", P = "lights.atk-z87.", DeviceTag = "VID_373B&PID_1013",
        Keys = Map.Keys, Leds = Map.L, MakeLink = () => new Vgn98Link(EvModes.Z87), Present = () => Present(false),
    };
    /// <summary>Z87Pro V2:描述符列表里的名字认 V2。</summary>
    public static Board BoardV2 = new()
    {
        Id = "atk-z87v2", Title = "ATK Z87", P = "lights.atk-z87.", DeviceTag = "VID_373B&PID_1012",
        Keys = Map.Keys, Leds = Map.L, MakeLink = () => new Vgn98Link(EvModes.Z87V2), Present = () => Present(true),
    };
}
