using System.Linq;

namespace DeviceBattery;

internal static class KzziK75
{
    public const int Vid = 9610;

    public const int MinGapMs = 40;

    public const double KeepAlive = 1d;

    public const string Hint = "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 KZZI HUB（托盘图标也要退出）；灯位或颜色不对请用校准；拔线前先点「停止」，避免键盘卡住";

    /// <summary>
    /// Pid 390 has a fixed id. Any other pid gets four lowercase hex digits, so 329 gives
    /// "kzzi-k75-0149".
    /// </summary>
    public static string Id(int pid) => pid switch
    {
        390 => "kzzi-k68pro",
        _ => $"kzzi-k75-{pid:x4}",
    };

    public static HidSharp.HidDevice? Find(int pid)
    {
        var d = DevGate.FindFeat(Vid, pid, 520);
        // Pid 390 must also report feature id 6 and exactly the K68Identity bytes. Every other pid
        // takes whichever interface FindFeat returns.
        if (pid != 390 || d == null) return d;
        if (B75.Rid(d) != 6) return null;
        var psd = B75.ReadPsd(d, Vid, pid);
        return psd != null && psd.SequenceEqual(K68Identity) ? d : null;
    }

    public static readonly int[] Order = { 1, 0, 2 };

    public static readonly (int Pid, string Name, string Map, bool IsD0)[]
        Models = { (390, "珂芝 K68Pro · 有线测试", "kzzi_k68pro_0186_map.json", false),
                (329, "珂芝 K75 Pro · 测试", "kzzi_k75pro_map.json", false),
                (426, "珂芝 K75 Pro · 测试", "kzzi_k75pro_map.json", false),
                (432, "珂芝 K75 Lite · 测试", "kzzi_k75v2_map.json", false),
                (595, "珂芝 K75 V2 · 测试", "kzzi_k75v2_map.json", false),
                (207, "珂芝 K75 RGB · 测试", "kzzi_k75_00cf_map.json", true),
                (274, "珂芝 K75 RGB · 测试", "kzzi_k75pro_map.json", true),
        };

    static readonly byte[] K68Identity = { 0x03, 0x00, 0x00, 0x00, 0x00, 0xFC };
}
