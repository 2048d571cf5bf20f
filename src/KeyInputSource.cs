/*
 * Decides which board a key-input device belongs to when several boards share one VID/PID. It
 * tries the input interface's product name first, then the one present candidate that has no name
 * matcher; for the 010C case it matches the physical container of the lighting interface instead.
 * An answer of "" or null means the device is not claimed. KeyInputSourceRetry schedules when an
 * unidentified device is tried again, and the Alt helpers map Alt codes to usages.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 按键来源认板:同一个 VID/PID 标记下有好几块板时,按输入接口的产品名、板子在不在挑出是哪一块。挑不出就是 ""(不认领)。
/// </summary>
internal static class KeyInputSource
{
    /// <summary>候选板:id、查在不在、按产品名认(没有就是不按产品名认)。</summary>
    public sealed record Candidate(string Id, Func<bool>? Present, Func<string?, bool>? InputProduct);

    /// <summary>只按产品名:恰好一块认这个名字就是它。</summary>
    public static string SelectByProduct(IEnumerable<Candidate> cands, string? product)
    {
        if (string.IsNullOrWhiteSpace(product)) return "";
        // Take(2) is enough to tell "exactly one" from "several"; two matches give "".
        var hit = cands.Where(c => c.InputProduct != null && c.InputProduct(product)).Take(2).ToList();
        return hit.Count == 1 ? hit[0].Id : "";
    }

    /// <summary>先按产品名;认不出再看不按产品名认的板里恰好一块插着的。</summary>
    public static string Select(IEnumerable<Candidate> cands, string? product)
    {
        var list = cands.ToList();
        var byName = SelectByProduct(list, product);
        if (byName != "") return byName;
        // Only candidates without a name matcher count here, and a Present that throws counts as
        // absent.
        var here = list.Where(c => c.InputProduct == null && Present(c)).Take(2).ToList();
        return here.Count == 1 ? here[0].Id : "";
    }

    static bool Present(Candidate c) { try { return c.Present?.Invoke() == true; } catch { return false; } }

    /// <summary>没名字或是通用名字(看不出型号)的输入接口。</summary>
    public static bool GenericKeyboard(string? product)
    {
        // The name is compared after HidName.Norm and upper-casing, so case does not matter.
        var n = HidName.Norm(product).ToUpperInvariant();
        return n is "" or "KEYBOARD" or "USB KEYBOARD" or "HID KEYBOARD" or "USB-HID KEYBOARD" or "GAMING KEYBOARD" or "WIRED KEYBOARD";
    }

    /// <summary>Alt 的扫描码 0x38:带 E0 是右 Alt。</summary>
    public static int AltUsage(bool e0) => e0 ? 230 : 226;

    /// <summary>扫描码是 0 或 0x38 时按虚拟键码认:164 左 Alt、165 右 Alt。</summary>
    public static int RawAlt(int make, bool e0, int vk) => vk switch
    {
        164 => 226,
        165 => 230,
        _ => make == 0x38 ? AltUsage(e0) : KMKeys.FromHook(vk, 0, e0),
    };

    /// <summary>两个容器号都读到了且相同:同一个物理设备。</summary>
    public static bool SameContainer(Guid a, Guid b) => a != Guid.Empty && a == b;

    /// <summary>
    /// 258A:010C 上 Hi75 和 K99 V2 同标记:和按键接口同一个物理设备(容器)的灯光接口读出的型号是哪块板,按键就归哪块。
    /// 认不出是 null。
    /// </summary>
    public static string? By010cPair(string sourcePath)
    {
        var container = SpeedNova8KContainer.Read(RawInputProduct.Normalize(sourcePath));
        // An unreadable container gives null at once, since an empty GUID never matches.
        if (container == Guid.Empty) return null;
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F87V1.Vid, F87V1.Pid))
            {
                // SameContainer rejects Guid.Empty, so interfaces with no readable container never
                // pair.
                if (!SameContainer(container, SpeedNova8KContainer.Read(d.DevicePath))) continue;
                var m = F87V1.Model(d);
                if (LeobogHi75.IsHi75(m)) return "leobog-hi75";
                if (K99V2.IsK99V2(m)) return "k99v2";
            }
        }
        catch { }
        return null;
    }
}

/// <summary>
/// 认不出的按键来源过一阵再认:第一次 2 秒后,之后 5、15、30 秒,再往后每分钟一次。
/// </summary>
internal sealed class KeyInputSourceRetry
{
    /// <summary>
    /// The index is capped at the last entry, so retries settle at one every 60 s.
    /// </summary>
    static readonly double[] Waits = { 2, 5, 15, 30, 60 };
    readonly Dictionary<nint, (int Tries, double Due)> due = new();

    /// <summary>记一次没认出来。</summary>
    public void Unconfirmed(nint dev, double now)
    {
        // The first miss stores Tries 0 and waits 2 s, the second waits 5 s, and from the fifth
        // miss on each waits 60 s.
        int n = due.TryGetValue(dev, out var d) ? d.Tries + 1 : 0;
        due[dev] = (n, now + Waits[Math.Min(n, Waits.Length - 1)]);
    }

    /// <summary>到时间了就是 true(这一下该再认一次)。</summary>
    public bool TakeDue(nint dev, double now) => due.TryGetValue(dev, out var d) && now >= d.Due;

    public void Forget(nint dev) => due.Remove(dev);

    /// <summary>板表变了:全部重新认。</summary>
    public void Clear() => due.Clear();
}
