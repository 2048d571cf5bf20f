using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Two 0C45 boards, each matched by VID, PID, usage and product name.
/// </summary>
static class Sweep1203D
{
    private static HidDevice? Ec75Find() => HidFind.Find(0x0C45, 0x80DC, 0xFF680061, null, null, d => HidName.Same(d.GetProductName(), "EC75"));
    private static HidDevice? X87OldFind() => HidFind.Find(X87.Vid, X87.Pid, 0xFF130001, null, null, d => HidName.Same(d.GetProductName(), "X87"));

    private static readonly (KeySlot[] Keys, int PerUnit, (int Lo, int Hi)[]? Rows) Ec75Map = UnitMap.Load("ec75_map.json");
    public static readonly Board Ec75 = new()
    {
        Id="ec75", Title="神屠 EC75 · 测试", P="lights.ec75.", DeviceTag="VID_0C45&PID_80DC",
        InputProduct=name => HidName.Same(name, "EC75"),
        Keys=Ec75Map.Keys, Leds=126,
        MakeLink=()=>new F87V2Link("ec75", Ec75Find, 9, true, 60, 0, Calibration.Load("ec75") == null ? Ec75Map.Rows : null),
        Present=()=>{ try { return Ec75Find()!=null; } catch { return false; } },
    };

    private static readonly KeySlot[] X87OldKeys = UnitMap.Load("x87old_map.json").Keys;
    public static readonly Board X87Old = new()
    {
        Id="x87old", Title="前行者 X87 · 老固件 · 测试", P="lights.x87old.", DeviceTag="VID_0C45&PID_8006",
        InputProduct=name => HidName.Same(name, "X87"),
        Keys=X87OldKeys, Leds=128,
        MakeLink=()=>new F98WiredLink(X87OldFind, X87OldKeys, "x87old", 8, true, true, true, false, 8, true, 0, 0, false, false, false, null),
        Present=()=>{ try { return X87OldFind()!=null; } catch { return false; } },
    };
}
