using System.Text.Json;
using System.Text.RegularExpressions;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// Rainy 75 board entry, plus tracking of the Caps, Num and Scroll Lock states that combines the
/// system toggle state with raw key presses so they can be shown on the keys.
/// </summary>
internal static class Rainy75
{
    public const int CapsSlot = 45;
    static volatile bool capsOn;
    static System.Windows.Forms.Timer? capsTimer;
    static bool lastC, lastN, lastS;   // 锁定灯上次物理状态
    static int capsLogN;

    static long capsPend;              // ms timestamp, 0 = none
    static long numPend;
    static long scrollPend;
    static bool lastE1;
    static volatile bool numOn, scrollOn;

    /// <summary>
    /// A substring match, unlike the exact-name checks used by several other boards that share this
    /// VID/PID.
    /// </summary>
    public static bool IsRainy75(HidDevice d) => Vgn98.Name(d).Contains("RAINY");

    // 查锁定键状态：VK_CAPITAL / VK_NUMLOCK / VK_SCROLL
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetKeyState(int vk);
    /// <summary>
    /// Calling this again is a no-op once the timer exists. The Windows Forms timer ticks on the
    /// thread that owns the message loop.
    /// </summary>
    public static void StartCapsMonitor()
    {
        if (capsTimer is not null) return;
        // The low bit of GetKeyState is the toggle state of the key.
        lastC = (GetKeyState(20)  & 1) != 0;   // VK_CAPITAL
        lastN = (GetKeyState(144) & 1) != 0;   // VK_NUMLOCK
        lastS = (GetKeyState(145) & 1) != 0;   // VK_SCROLL
        // Seeding lastC/lastN/lastS from the system means the first poll sees no change and leaves
        // the states as read.
        capsOn = lastC; numOn = lastN; scrollOn = lastS; PollLockKeys();
        capsTimer = new() { Interval = 50 };
        capsTimer.Tick += (_, _) => PollLockKeys();
        capsTimer.Start();
    }

    public static bool CapsOn() => capsOn;

    // 原始按键：make/flags。
    public static void RawKey(ushort make, ushort flags)
    {
        // Flags bits: 1 is key up, 2 is E0 prefix, 4 is E1 prefix.
        bool up = (flags & 1) != 0;
        bool e0 = (flags & 2) != 0;
        bool e1 = (flags & 4) != 0;
        bool wasE1 = lastE1;
        lastE1 = e1;
        // 只收 CapsLock(58) / NumLock(69) / ScrollLock(70)，跳过 E0/E1 前缀键。
        if (e0 || e1 || wasE1 || (make != 58 && make != 69 && make != 70)) return;
        long now = Environment.TickCount64;
        // rawDown and rawLast are only touched inside this lock.
        lock (rawDown)
        {
            if (up) { rawDown.Remove(make); return; }
            // A press counts once. It is new if the key was not already held, or if more than 1100
            // ms have passed since the last down event for that code. Held-key auto-repeat keeps
            // refreshing rawLast, so it never passes that check; a press after a lost key-up does
            // once 1100 ms have gone by.
            bool novel = rawDown.Add(make)
                      || !rawLast.TryGetValue(make, out var t) || now - t > 1100;
            rawLast[make] = now;
            if (!novel) return;
        }
        // Only the press time is stored here. PollLockKeys decides whether it turns into a toggle.
        if (make == 58)      capsPend = now;
        else if (make == 70) scrollPend = now;
        else                 numPend = now;
    }
    public static bool NumOn()  => numOn;
    public static bool ScrollOn() => scrollOn;
    static readonly HashSet<int> rawDown = new();
    static readonly Dictionary<int, long> rawLast = new();

    public static HidDevice? Find()
    {
        // Several boards share VID 0x320F / PID 0x5055, so the product name is what tells them
        // apart.
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        // The cached path is reused whenever it is still enumerated, without checking the name
        // again.
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            if (d is not null) return d;
        }
        foreach (var d in all)
        {
            if (!IsRainy75(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092, where: IsRainy75);
            // A device is accepted only when HidFind's pick for the same ids, usage and name test
            // is this very path. The path is cached only on success, so a failed search tries
            // again next time.
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }

    public static bool Present()
    {
        // Any exception during enumeration counts as not present.
        try { return Find() is not null; } catch { return false; }
    }

    /// <summary>
    /// Static field initializers run in textual order, so Map has to stay above Board. Otherwise
    /// Board reads Map.Slots before it is loaded.
    /// </summary>
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("wobkey_rainy75_map.json");

    static string? path;

    public static Board Board = new()
    {
        Id = "wobkey-rainy75", Title = "雨75", P = "lights.wobkey-rainy75.",
        Keys = Map.Slots, Leds = 128,
        DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Vgn98Link(Find, "rainy75", true),
        Present = Present,
    };

    /// <summary>
    /// For each lock key, a change in the system toggle state wins and clears any pending press.
    /// Otherwise a press still pending after 150 ms with no system change flips the shown state.
    /// With the 50 ms timer, that lands about 150–200 ms after the press. Any exception is
    /// swallowed, so a failed poll leaves the states unchanged.
    /// </summary>
    internal static void PollLockKeys()
    {
        try
        {
            bool c = (GetKeyState(20)  & 1) != 0;
            bool n = (GetKeyState(144) & 1) != 0;
            bool s = (GetKeyState(145) & 1) != 0;
            if (s != lastS) { lastS = s; scrollOn = s; scrollPend = 0; }
            else if (scrollPend != 0 && Environment.TickCount64 - scrollPend > 150)
            { scrollOn = !scrollOn; scrollPend = 0; }
            long now = Environment.TickCount64;
            var before = capsOn;
            if (c != lastC) { lastC = c; capsOn = c; capsPend = 0; }
            else if (capsPend != 0 && now - capsPend > 150)
            { capsOn = !capsOn; capsPend = 0; }
            // Logging stops after 40 caps changes so a long session does not flood the log.
            if (capsOn != before && capsLogN < 40)
            { capsLogN++; KMLog.Write($"大写 {(capsOn ? "开" : "关")}(系统 {(c ? "开" : "关")},{(c != before ? "系统状态" : "按键记录")})", "[锁定灯]"); }
            if (n != lastN) { lastN = n; numOn = n; numPend = 0; }
            else if (numPend != 0 && now - numPend > 150)
            { numOn = !numOn; numPend = 0; }
        }
        catch { }
    }
}

// WOBKEY Crush 80 Reboot Pro RGB
internal static class Crush80
{
    static string? path;
    /// <summary>
    /// Any run of leading RDR/TELINK prefixes is stripped before matching. For example,
    /// "TELINKCRUSH-80" becomes "CRUSH-80", which matches CRUSH-?80.
    /// </summary>
    public static bool IsCrush80(HidDevice d)
        => System.Text.RegularExpressions.Regex.IsMatch(
            System.Text.RegularExpressions.Regex.Replace(Vgn98.Name(d), "^(RDR|TELINK)+", ""),
            @"CRUSH-?80");
    public static HidDevice? Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            if (d is not null) return d;
        }
        foreach (var d in all)
        {
            if (!IsCrush80(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092, where: IsCrush80);
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }

    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("crush80_map.json");

    public static Board Board = new()
    {
        Id = "wobkey-crush80-pkrg", Title = "WOBKEY Crush 80 Reboot Pro RGB · PKRG v2 测试", P = "lights.wobkey-crush80-pkrg.",
        Keys = Crush80Pkrg.Map.Item1, Leds = 92, DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Crush80PkrgLink(),
        Present = Crush80Pkrg.Present,
        InputProduct = Crush80Pkrg.Named,
        FeedbackDevice = Crush80Pkrg.Find,
    };
}

internal static class VgnN75Pro
{
    static string? path;
    public static bool IsN75Pro(HidDevice d) => System.Text.RegularExpressions.Regex
        .Replace(Vgn98.Name(d), "^(RDR|TELINK)+", "").Contains("N75PRO");
    public static HidDevice? Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            if (d is not null) return d;
        }
        foreach (var d in all)
        {
            if (!IsN75Pro(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092,
                where: IsN75Pro);
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }
    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("vgn_n75pro_map.json");
    public static Board Board = new()
    {
        Id = "vgn-n75pro", Title = "VGN N75 PRO · 测试", P = "lights.vgn-n75pro.",
        Keys = Map.Slots, Leds = EvStream.N75Pro.Leds, DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Vgn98Link(EvStream.N75Pro, "vgn-n75pro", Find),
        Present = Present,
    };
}

// VGN N75 RGB:同样是 VID=0x320F/PID=0x5055 同产品族
internal static class VgnN75Rgb
{
    static string? path;
    public static bool IsN75Rgb(HidDevice d) => Vgn98.Name(d) == "VGNN75RGB";
    // 只认同时有 ReportID 4、64 字节输入和输出报告的接口
    static bool Reports(HidDevice d)
    {
        // If the report descriptor cannot be read, the interface is treated as not matching.
        try
        {
            var rd = d.GetReportDescriptor();
            return rd.InputReports.Any(r => r.ReportID == 4 && r.Length == 64)
                && rd.OutputReports.Any(r => r.ReportID == 4 && r.Length == 64);
        }
        catch { return false; }
    }
    public static HidDevice? Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            // Unlike the boards that only check the path, the cached path must still pass the name
            // and report checks before it is reused.
            if (d is not null && IsN75Rgb(d) && Reports(d)) return d;
        }
        foreach (var d in all)
        {
            if (!IsN75Rgb(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092,
                where: x => IsN75Rgb(x) && Reports(x));
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }
    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("vgn_n75rgb_map.json");
    public static Board Board = new()
    {
        Id = "vgn-n75rgb", Title = "VGN N75 RGB · 测试", P = "lights.vgn-n75rgb.",
        Keys = Map.Slots, Leds = EvStream.N75Rgb.Leds, DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Vgn98Link(EvStream.N75Rgb, "vgn-n75rgb", Find),
        Present = Present,
    };
}

// VXE V87:同样 VID=0x320F/PID=0x5055 同产品族
internal static class VxeV87
{
    static string? path;
    public static bool IsVxeV87(HidDevice d) => Vgn98.Name(d) == "VXEV87";
    // 同 VgnN75Rgb：只认 ReportID 4、64 字节输入和输出报告的接口
    static bool Reports(HidDevice d)
    {
        try
        {
            var rd = d.GetReportDescriptor();
            return rd.InputReports.Any(r => r.ReportID == 4 && r.Length == 64)
                && rd.OutputReports.Any(r => r.ReportID == 4 && r.Length == 64);
        }
        catch { return false; }
    }
    public static HidDevice? Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            if (d is not null && IsVxeV87(d) && Reports(d)) return d;
        }
        foreach (var d in all)
        {
            if (!IsVxeV87(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092,
                where: x => IsVxeV87(x) && Reports(x));
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }
    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("vxe_v87_map.json");
    public static Board Board = new()
    {
        Id = "vxe-v87", Title = "VXE V87 · 测试", P = "lights.vxe-v87.",
        Keys = Map.Slots, Leds = EvStream.VxeV87.Leds, DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Vgn98Link(EvStream.VxeV87, "vxe-v87", Find),
        Present = Present,
    };
}

// 艾石头 FE104 RGB
internal static class IrokFe104
{
    /// <summary>
    /// This board has its own PID 0x505E, so no product-name test is applied.
    /// </summary>
    public static HidDevice? Find() =>
        HidFind.Find(0x320F, 0x505E, 0xFF1C0092);
    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("irok_fe104rgb_map.json");
    public static readonly Board Board = new()
    {
        Id = "irok-fe104-rgb", Title = "艾石头 FE104 RGB · 测试", P = "lights.irok-fe104-rgb.",
        Keys = Map.Slots, Leds = 108, DeviceTag = "VID_320F&PID_505E",
        MakeLink = () => new Vgn98Link(EvStream.Fe104, "irok-fe104-rgb", Find),
        Present = Present,
    };
}

// 黑爵 AK966 —— PID 是 0x5055，靠产品名分派。
internal static class AjazzAk966
{
    static string? path;
    public static bool IsAk966(HidDevice d) => Vgn98.Name(d) == "AJAZZAK966";
    public static HidDevice? Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            if (d is not null) return d;
        }
        foreach (var d in all)
        {
            if (!IsAk966(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092,
                where: IsAk966);
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }
    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("ajazz_ak966_map.json");
    public static Board Board = new()
    {
        Id = "ajazz-ak966", Title = "黑爵 AK966 · 测试", P = "lights.ajazz-ak966.",
        Keys = Map.Slots, Leds = EvStream.Ak966.Leds, DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Vgn98Link(EvModes.Ak966),
        Present = Present,
    };
}

internal static class AtkV75x
{
    static string? path;

    public static bool IsV75x(HidDevice d) => Vgn98.Name(d).Contains("V75X");
    public static HidDevice? Find()
    {
        var all = DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
        if (path is not null)
        {
            var d = all.FirstOrDefault(d => d.DevicePath == path);
            if (d is not null) return d;
        }
        foreach (var d in all)
        {
            if (!IsV75x(d)) continue;
            var f = HidFind.Find(0x320F, 0x5055, 0xFF1C0092,
                where: IsV75x);
            if (f?.DevicePath == d.DevicePath) { path = d.DevicePath; return d; }
        }
        return null;
    }
    public static bool Present()
    {
        try { return Find() is not null; } catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("atk_v75x_map.json");
    public static Board Board = new()
    {
        Id = "atk-v75x", Title = "V75X", P = "lights.atk-v75x.",
        Keys = Map.Slots, Leds = EvStream.V75x.Leds, DeviceTag = "VID_320F&PID_5055",
        MakeLink = () => new Vgn98Link(EvModes.V75x),
        Present = Present,
    };
}

internal static class AtkZ87
{
    public const int Vid = 0x373B;
    public const int Pid = 0x1013;
    public const int PidV2 = 0x1012;
    public static bool IsWired(HidDevice d, bool v2)
    {
        string p = Vgn98.Name(d);
        // Names containing DONGLE or 2.4G are rejected. The V2 variant is told apart only by "V2"
        // appearing in the name, which must agree with the v2 argument.
        return p.Contains("Z87") && !p.Contains("DONGLE") && !p.Contains("2.4G")
            && p.Contains("V2") == v2;
    }
    public static HidDevice? Find(bool v2)
    {
        try
        {
            return HidFind.Find(Vid, v2 ? PidV2 : Pid, 0xFF1C0092,
                where: d => IsWired(d, v2));
        }
        catch { return null; }
    }
    public static bool Present(bool v2)
    {
        // Both the bare VID/PID check and the full interface search must succeed.
        try { return HidFind.Present(Vid, v2 ? PidV2 : Pid) && Find(v2) is not null; }
        catch { return false; }
    }
    public static readonly (KeySlot[] Slots, int Total, (int, int)[] Custom) Map = UnitMap.Load("atk_z87_map.json");
    public static Board Board = new()
    {
        Id = "atk-z87", Title = "ATK Z87", P = "lights.atk-z87.",
        Keys = Map.Slots, Leds = Map.Total, DeviceTag = "VID_373B&PID_1013",
        MakeLink = () => new Vgn98Link(EvModes.Z87),
        Present = () => Present(false),
    };
    /// <summary>
    /// BoardV2 reuses the same key map and the same "lights.atk-z87." settings prefix as Board, so
    /// both variants share saved lighting settings.
    /// </summary>
    public static Board BoardV2 = new()
    {
        Id = "atk-z87v2", Title = "ATK Z87", P = "lights.atk-z87.",
        Keys = Map.Slots, Leds = Map.Total, DeviceTag = "VID_373B&PID_1012",
        MakeLink = () => new Vgn98Link(EvModes.Z87V2),
        Present = () => Present(true),
    };
}
