/*
 * Declares three FlAlpha boards under VID 19F5. The K75 V2 GLW wired board and its 2.4G receiver
 * both use the K75 key map loaded from JSON, and the K98 V2 GLW wired board uses its own map. Each
 * board counts as present when FlAlpha.Find locates its PID. LooksLikeK75 decides whether a table
 * read back through the receiver matches the K75 layout.
 */
namespace DeviceBattery;

/// <summary>珂芝 K75 V2 GLW 有线(19F5:A02D):FlAlpha 协议,键表从键盘 07 表读,走 FlAlphaLink.K75Glw。</summary>
internal static class KzziK75V2Glw
{
    public const int Vid = 0x19F5, Pid = 0xA02D;
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map = UnitMap.Load("kzzi_k75v2_glw_map.json");
    public static HidSharp.HidDevice? Find() => FlAlpha.Find(Pid, Vid);
    public static readonly Board Board = new Board
    {
        Id = "kzzi-k75v2-glw", Title = "珂芝 K75 V2 GLW · 测试", P = "lights.kzzi-k75v2-glw.", DeviceTag = "VID_19F5&PID_A02D",
        Keys = Map.Keys, Leds = 128, MakeLink = FlAlphaLink.K75Glw, Present = () => Find() != null,
    };
}

/// <summary>K75 V2 GLW 的 2.4G 接收器(19F5:8F0A):接收器后面挂的是什么读 07 表才知道,和 K75 V2 的键表对上才推。</summary>
internal static class KzziK75V2GlwRx
{
    public const int Pid = 0x8F0A;
    public static HidSharp.HidDevice? Find() => FlAlpha.Find(Pid, KzziK75V2Glw.Vid);

    /// <summary>读回的 07 表(键码 → 插口)里,K75 V2 GLW 键表的 (插口, 键码) 至少九成对得上。</summary>
    public static bool LooksLikeK75(Dictionary<int, List<int>>? t)
    {
        if (t == null) return false;
        var k = MiscFlAlpha.KK75Glw;
        int pairs = 0, hit = 0;
        // KK75Glw is read as alternating slot and key-code entries. Pairs whose key code is 0xFF
        // are neither counted nor checked.
        for (int i = 0; i + 1 < k.Length; i += 2)
        {
            if (k[i + 1] == 0xFF) continue;     // Fn has no key code
            pairs++;
            if (t.TryGetValue(k[i + 1], out var slots) && slots.Contains(k[i])) hit++;
        }
        // An integer test for 90%: 20 pairs need 18 hits, since 18×10 ≥ 20×9. A null table or no
        // countable pairs gives false.
        return pairs > 0 && hit * 10 >= pairs * 9;
    }

    public static readonly Board Board = new Board
    {
        Id = "kzzi-k75v2-glw-24g", Title = "珂芝 K75 V2 GLW · 2.4G · 测试", P = "lights.kzzi-k75v2-glw.", DeviceTag = "VID_19F5&PID_8F0A",
        Keys = KzziK75V2Glw.Map.Keys, Leds = 128, MakeLink = FlAlphaLink.K75GlwRx, Present = () => Find() != null,
    };
}

/// <summary>珂芝 K98 V2 GLW 有线(19F5:A01B):FlAlpha 协议,走 FlAlphaLink.Kzzi。</summary>
internal static class KzziK98V2Glw
{
    public const int Pid = 0xA01B;
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map = UnitMap.Load("kzzi_k98v2_glw_map.json");
    public static HidSharp.HidDevice? Find() => FlAlpha.Find(Pid, KzziK75V2Glw.Vid);
    public static readonly Board Board = new Board
    {
        Id = "kzzi-k98v2-glw", Title = "珂芝 K98 V2 GLW · 测试", P = "lights.kzzi-k98v2-glw.", DeviceTag = "VID_19F5&PID_A01B",
        Keys = Map.Keys, Leds = 128, MakeLink = FlAlphaLink.Kzzi, Present = () => Find() != null,
    };
}
