using HidSharp;

namespace DeviceBattery;

// F87V2Link 同族(Sonix 0C45 / 38A6 有线)的型号:按 USB 身份 + 产品名 + 厂商用途 FF68:0061 找灯光接口。
// 产品名和键位图名取自 WelnoraHfd 的型号表。

/// <summary>灯光接口:VID/PID 对、产品名过得了 name、带 FF68:0061。</summary>
internal static class SonixFind
{
    public const uint Usage = 0xFF680061;
    public static HidDevice? Find(int vid, int pid, Func<string, bool> name) =>
        HidFind.Find(vid, pid, Usage, where: d => { try { return name(d.GetProductName() ?? ""); } catch { return false; } });
    public static bool Present(Func<HidDevice?> find) { try { return find() != null; } catch { return false; } }
    /// <summary>去空格、转大写后整名相等。</summary>
    public static Func<string, bool> Named(params string[] names) =>
        n => names.Any(x => x.Replace(" ", "").ToUpperInvariant() == n.Replace(" ", "").ToUpperInvariant());
}

/// <summary>维咖 NUT75(和 NUT87 同一 USB id,按产品名分),带底灯条。</summary>
internal static class NUT75
{
    public const int Vid = 0x0C45, Pid = 0x880C;
    public static readonly (KeySlot[] cells, int leds, (int Start, int Count)[] extra) Map = UnitMap.Load("nut75_map.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("nut75_extra.json").zones;
    public static readonly string[] StripNotes =
    [
        "跟随灯效：灯带取离它最近的按键颜色。其他模式由 Peldera 实时生成，只走灯效流、不改键盘里存的设置，停止播放后回到键盘自己的灯效。",
    ];
    public static HidDevice? Find() => SonixFind.Find(Vid, Pid, SonixFind.Named("NUT75"));
    public static bool Present() => SonixFind.Present(Find);
}

/// <summary>首席玩家 NEO108:8006 / 8007(ISO)/ 80C2(V2)。</summary>
internal static class Neo108
{
    public const int Vid = 0x0C45;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("neo108_map.json");
    public static readonly (KeySlot[], int, (int, int)[]) IsoMap = UnitMap.Load("neo108iso_map.json");
    public static HidDevice? Find(int pid) => SonixFind.Find(Vid, pid, SonixFind.Named(pid == 0x80C2 ? "NEO108-V2" : "NE0108 Gaming Keyboard"));
    public static bool Present(int pid) => SonixFind.Present(() => Find(pid));
}

/// <summary>狼途 T87 / T87 Ultra:三个 PID,产品名 LANGTU T87 / T87 ULTRA / NEWMINE T87。</summary>
internal static class LangtuT87
{
    public const int Vid = 0x0C45;
    public static readonly int[] Pids = [0x8006, 0x8008, 0x80A1];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("f87v2_map.json");
    /// <summary>产品名(去空格、转大写、去掉结尾的 USB)是不是狼途 T87。</summary>
    public static bool NameOk(string? n) =>
        System.Text.RegularExpressions.Regex.IsMatch((n ?? "").Replace(" ", "").ToUpperInvariant(), "^(LANGTUT87|T87U[LI]TRA|NEWMINET87)(USB)?$");
    public static HidDevice? Find(int pid) => SonixFind.Find(Vid, pid, n => NameOk(n));
    public static bool Present(int pid) => SonixFind.Present(() => Find(pid));
    /// <summary>输入接口的产品名是通用名时,改用同一 PID 上狼途灯光接口的产品名。</summary>
    public static string? InputSiblingProduct(string sourcePath, int pid)
    {
        var d = Find(pid);
        return d == null ? null : d.GetProductName();
    }
}

/// <summary>狼蛛 MINI 60 HE:0C45 的 80A1/80A2/80B1/80B2,产品名含 MINI。</summary>
internal static class WelnoraMini60
{
    public const int Vid = 0x0C45;
    public static readonly int[] Pids = [0x80B2, 0x80A2, 0x80A1, 0x80B1];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("welnora_mini60_map.json");
    public static HidDevice? Find() =>
        Pids.Select(p => SonixFind.Find(Vid, p, n => n.Replace(" ", "").ToUpperInvariant().Contains("MINI"))).FirstOrDefault(d => d != null);
    public static bool Present() => SonixFind.Present(Find);
}

/// <summary>键设宇宙 AL98 PRO 有线 38A6:273D。</summary>
internal static class AL98Pro
{
    public const int Vid = 0x38A6, Pid = 0x273D;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("yunzii_al98pro_map.json");
    public static HidDevice? Find() => SonixFind.Find(Vid, Pid, n => n.ToUpperInvariant().Contains("AL98"));
    public static bool Present() => SonixFind.Present(Find);
}

/// <summary>维咖 VEGA108 有线 0C45:8802。</summary>
internal static class Vega108
{
    public const int Vid = 0x0C45, Pid = 0x8802;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("vega108_map.json");
    public static HidDevice? Find() => SonixFind.Find(Vid, Pid, SonixFind.Named("VEGA108"));
    public static bool Present() => SonixFind.Present(Find);
}

/// <summary>联想 极光 GK10 RT60 有线 38A6:2759。</summary>
internal static class LenovoRt60
{
    public const int Vid = 0x38A6, Pid = 0x2759;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("lenovo_gk10_rt60_map.json");
    public static HidDevice? Find() => SonixFind.Find(Vid, Pid, n => n.Replace(" ", "").ToUpperInvariant().Contains("RT60"));
    public static bool Present() => SonixFind.Present(Find);
}

/// <summary>前行者 X75 Pro 有线 0C45:8006(和 X87、NEO108、T87 同一 USB id,按产品名分)。</summary>
internal static class X75Pro
{
    public const int Vid = 0x0C45, Pid = 0x8006;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("x75pro_map.json");
    public static HidDevice? Find() => SonixFind.Find(Vid, Pid, SonixFind.Named("X75 Pro"));
    public static bool Present() => SonixFind.Present(Find);
}

/// <summary>莱奥伯格 AMG65 有线 0C45:800A(和狼蛛 F99 MAX 同一 USB id,按产品名分)。</summary>
internal static class LeobogAmg65
{
    public const int Vid = 0x0C45, Pid = 0x800A;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("leobog_amg65_map.json");
    public static HidDevice? Find() => SonixFind.Find(Vid, Pid, n => n.Replace(" ", "").ToUpperInvariant().Contains("AMG65"));
    public static bool Present() => SonixFind.Present(Find);
}
