// Stand-ins (stubs/core): keyboards whose driver, key layout or protocol is not in the first commit.
// Each keeps only the members the board registry and its callers use. Its board is listed but never
// found (Present is false, no device tag matches) and its link sends nothing.
using HidSharp;

namespace DeviceBattery;

/// <summary>Stand-in board and link for a keyboard whose driver is not in the first commit.</summary>
internal static class AbsentDevice
{
    public const string Note = "这款键盘的驱动不在这一版里";

    public static Board Board(string id, string title) => new()
    {
        Id = id, Title = title, P = "lights." + id + ".", DeviceTag = "", Pids = [],
        Keys = KeyMap.K99, Present = () => false, MakeLink = () => new Link(),
    };

    sealed class Link : IFrameLink
    {
        public bool Connected => false;
        public bool Send(byte[] rgb) => false;
        public void Release() { }
        public string? OfflineNote => Note;
    }
}

internal static class KzziI75 { public static readonly Board Board = AbsentDevice.Board("kzzi-i75", "珂芝 i75 · 测试"); }
internal static class Mars68Peldera { public static readonly Board Board = AbsentDevice.Board("mars68-peldera", "MARS68 · Peldera 固件"); }
internal static class Beat75V2Peldera { public static readonly Board Board = AbsentDevice.Board("beat75v2-peldera", "BEAT75 V2 · Peldera 固件"); }
internal static class Nova98Rx { public static readonly Board Board = AbsentDevice.Board("welnora-nova98-rx", "狼蛛 NOVA98 2.4G · 测试"); }
internal static class MachenikeKT84 { public static readonly Board Board = AbsentDevice.Board("machenike-kt84", "机械师 KT84 · 测试"); }
internal static class Gmk104Peldera { public static readonly Board Board = AbsentDevice.Board("gmk104-peldera", "GMK104 · Peldera 固件"); }
internal static class LenovoLegion7 { public static readonly Board Board = AbsentDevice.Board("lenovo-legion7-2021", "联想 Legion 7 (2021)"); }
internal static class EweadnM98 { public static readonly Board[] Boards = []; }
internal static class LenovoC197 { public static readonly Board[] Boards = []; }
internal static class TunerSrgbQmk { public static readonly Board[] Boards = []; }
internal static class TunerNzxt { public static readonly Board[] Boards = []; }

internal static class LegionSpectrum
{
    public static readonly Board Board = AbsentDevice.Board("legion-spectrum", "联想 Legion Spectrum");
    public static HidDevice? Find() => null;
}

internal static class LenovoLegionOld
{
    public static readonly (string Id, string Title)[] Models = [];
    public static readonly Board[] Boards = [];
    public static string? HintFor(string id) => null;
}

internal static class KeyverseSt63
{
    public static readonly Board[] Boards = [];
    public static St63Model? Model(string id) => null;
}

/// <summary>Titan Ultra63X space-bar lamps: the lamp list is not in the first commit.</summary>
internal static class Ultra63XCore
{
    public static readonly HashSet<int> SpaceLeds = [];
}

/// <summary>
/// Weikav 2.4G receiver models (NUT75, VEGA108) for Nut75RxLink. The receiver's gate reply, packet
/// whitelist and frame packets are not in the first commit: no receiver is found and the whitelist
/// lets no packet through.
/// </summary>
internal sealed class WeikavRx
{
    public static readonly WeikavRx Nut75 = new("weikav-nut75-rx", NUT75.Map.cells);
    public static readonly WeikavRx Vega108 = new("weikav-vega108-rx", DeviceBattery.Vega108.Map.Item1);

    public readonly string BoardId;
    public readonly KeySlot[] Keys;
    public readonly int[] Order = [];
    public string Hint => "2.4G 接收器(测试):" + AbsentDevice.Note;
    public string? Issue { get; set; }

    WeikavRx(string id, KeySlot[] keys) { BoardId = id; Keys = keys; }

    public HidDevice? Find() => null;
    public bool Present() => false;
    public bool Allowed(byte[] p) => false;
    public byte[] Info() => new byte[64];
    public bool IsInfoReply(byte[] buf, int n) => false;
    public bool MatchesInfo(byte[] buf, int n) => false;
    public byte[][] Frame(byte[] rgb) => [];
    /// <summary>Back-off after failed gates: 3 / 6 / 12 / 20 seconds.</summary>
    public double GateDelay(int streak) => streak switch { <= 1 => 3, 2 => 6, 3 => 12, _ => 20 };
}
