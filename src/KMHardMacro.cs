using System.Linq;
using System.Text.Json;
namespace DeviceBattery;

/// <summary>固件支持的「修饰键组合」宏:每个 F 键配两档修饰键(ctrl+shift+cmd、shift+alt+cmd),
/// 槽位先排完第一档再排第二档。</summary>
internal static class KMHardMacro
{
    public static int[] FKeys => KMHardPeldera.FKeys;

    // ctrl+shift+cmd、shift+alt+cmd
    public static readonly byte[] Tiers = { 11, 14 };

    public static int Count => Tiers.Length * FKeys.Length;

    /// <summary>
    /// Slots run through every F key of the first tier, then through the second. With 12 F keys,
    /// slot 13 is FKeys[1] in tier 1. Anything outside 0..Count-1 gives null.
    /// </summary>
    public static (int usage, byte mods)? Combo(int slot)
        => slot >= 0 && slot < Count ? (FKeys[slot % FKeys.Length], Tiers[slot / FKeys.Length]) : null;

    /// <summary>软件里的绑定 ↔ 槽位,没有就是 null。</summary>
    public static int? Slot(int usage, byte mods)
    {
        var r = Array.IndexOf(FKeys, usage);
        // The modifier byte is compared after KMHardPeldera.Norm, so only its normalized form needs
        // to equal a tier value.
        var c = Array.IndexOf(Tiers, KMHardPeldera.Norm(mods));
        return r >= 0 && c >= 0 ? c * FKeys.Length + r : null;
    }

    /// <summary>宏绑定 ↔ 槽位:只认那两档 F 键格子,别的动作 null。</summary>
    public static int? Slot(MKKey k)
        => k.Type == 16 && k.Code2 != 0 ? Slot(k.Code2, k.Code1) : null;

    public static MKKey? Key(int slot) => Combo(slot) is { } c ? MKKey.Key(c.usage, c.mods) : null;

    /// <summary>槽位的说法:修饰键名 + F 键号,没有这个槽就是「?」。</summary>
    public static string ComboName(int slot)
        => Combo(slot) is { } c ? KMHardPeldera.ModsName(c.mods) + "F" + (c.usage - 57) : "?";

    /// <summary>槽 → 软件里的宏 id,没有就是 null。</summary>
    public static Func<int, string>? Lookup;

    /// <summary>给一个宏找槽位:它原来的先拿回来(省得白写一遍)→ 还空着的 → 没人用的。
    /// 都占满了就是 null。算法在这儿,好拿去测。</summary>
    public static int? Assign(string macroId, IReadOnlyDictionary<int, string> table, ISet<string> alive)
    {
        // Sorted by slot so that a macro holding several slots always gets the lowest one back.
        foreach (var (s, id) in table.OrderBy(static x => x.Key))
            if (id == macroId) return s;
        for (var s = 0; s < Count; s++)
            if (!table.ContainsKey(s)) return s;
        // This third pass takes slots owned by ids that are not in alive. Any free slot was
        // already returned by the second pass.
        for (var s = 0; s < Count; s++)
            if (!table.TryGetValue(s, out var id) || !alive.Contains(id)) return s;
        // Null only when every slot belongs to a live macro.
        return null;
    }
}

/// <summary>固件功能层的纯函数:固件里一个键(MKKey)能认成 Peldera 的什么动作,认不出的给个原因。</summary>
internal static class KMFnImport
{
    public static List<string> Mods(byte m)
    {
        var l = new List<string>();
        // Each mask covers the left and the right bit of the HID modifier byte. For example, 0x11
        // is left ctrl (bit 0) plus right ctrl (bit 4).
        if ((m & 0x11) != 0) l.Add("ctrl");
        if ((m & 0x22) != 0) l.Add("shift");
        if ((m & 0x44) != 0) l.Add("alt");
        if ((m & 0x88) != 0) l.Add("cmd");
        return l;
    }

    /// <summary>两个动作按序列化出来的 JSON 比是不是同一个。</summary>
    public static bool Same(KMAction? a, KMAction? b)
        => a != null
            ? b != null && JsonSerializer.Serialize(a, KMConfig.Json) == JsonSerializer.Serialize(b, KMConfig.Json)
            : b == null;

    public static (KMAction?, string?) ActionOf(MKKey k)
    {
        // Order matters here. A fixed Peldera action wins first, then a macro slot with a known macro
        // id. A slot combo with no id falls through and imports as a plain combo.
        if (KMHardPeldera.Action(k) is { } fixedM)
            return (new KMAction { Type = "peldera", Action = fixedM }, null);
        if (KMHardMacro.Slot(k) is { } s && KMHardMacro.Lookup?.Invoke(s) is { } mac)
            return (new KMAction { Type = "macro", MacroId = mac }, null);
        switch (k.Type)
        {
            case 16:
                if (k == MKKey.Disabled) return (new KMAction { Type = "disable" }, null);
                if (k.Code2 == 0)
                {
                    // Only a single modifier bit maps to a key: Code1 0x04 gives i = 2, which is
                    // usage 226.
                    var i = Enumerable.Range(0, 8).FirstOrDefault(i => k.Code1 == 1 << i, -1);
                    return i >= 0
                        ? (new KMAction { Type = "key", Usage = 224 + i }, null)
                        : (null, "几个修饰键一起,Peldera 不支持");
                }
                var mods = Mods(k.Code1);
                return mods.Count > 0
                    ? (new KMAction { Type = "combo", Usage = k.Code2, Mods = mods }, null)
                    : (new KMAction { Type = "key", Usage = k.Code2 }, null);
            case 48:
            {
                // Code1 is the low byte and Code2 the high byte, so 0xCD and 0x00 give 205, which
                // is playPause.
                var u = k.Code1 | k.Code2 << 8;
                return Media.TryGetValue(u, out var m) ? (new KMAction { Type = "media", Media = m }, null)
                    : (null, $"媒体键 0x{u:X3} Peldera 没有");
            }
            case 112:
                return (null, "键盘里的宏,Peldera 读不到内容");
            default:
                return (null, "固件内部功能(灯光 / 切配置 / 配对等)");
        }
    }

    /// <summary>固件 Fn 层里和基础层不一样的键,各自能认成什么动作;认不出或不该导入的带上原因。
    /// <c>title</c> 拿来说「软件改键里已经设置成什么」。</summary>
    public static List<Item> Plan(IEnumerable<(int slot, int usage, string from)> keys,
        MKKey[] fn, MKKey[] bas, Dictionary<string, KMAction>? soft, int layerKey,
        Func<int, bool> isModifier, Func<KMAction, string>? title = null)
    {
        var res = new List<Item>();
        foreach (var (slot, usage, from) in keys)
        {
            if (slot < 0 || slot >= fn.Length || usage == 0) continue;
            var f = fn[slot];
            // Empty Fn entries, and entries equal to the base layer, are not reported at all.
            if (f.Type == 0 || slot < bas.Length && bas[slot] == f) continue;
            var (a, reason) = ActionOf(f);
            if (a?.Type == "key" && a.Usage == usage) continue;            // 固件里就是这个键本身
            if (reason == null)
            {
                if (usage == layerKey) reason = "是 Peldera 的 Fn 层键";
                else if (isModifier(usage)) reason = "修饰键在 Peldera Fn 层里不能改";
                else if (soft != null && soft.TryGetValue(usage.ToString(), out var old))
                {
                    reason = Same(old, a) ? "已经一样" : "软件改键里已经设置成「" + (title ?? (x => x.Title))(old) + "」";
                }
                // ActionOf always returns either an action or a reason, and any reason found here
                // clears the action. So each Item has exactly one of Action and Skip.
                if (reason != null) a = null;
            }
            res.Add(new Item(slot, usage, from, a, reason));
        }
        return res;
    }

    // 媒体键的 Consumer usage → Peldera 的媒体动作名
    public static readonly Dictionary<int, string> Media = new()
    {
        [205] = "playPause", [181] = "next", [182] = "previous",
        [233] = "volumeUp", [234] = "volumeDown", [226] = "mute",
        [111] = "brightnessUp", [112] = "brightnessDown",
    };

    public sealed record Item(int Slot, int Usage, string From, KMAction? Action, string? Skip);
}
