/*
 * Reads a keyboard's own Fn layer and turns each entry into a software action, or into a reason
 * string saying why it is left alone. ActionOf converts one key in a fixed order: Peldera actions
 * first, then spare combos whose slot resolves to a known macro, then by key type (plain keys and
 * combos, media codes, everything else skipped). Plan walks the table positions, drops entries
 * that change nothing, and attaches a reason when a position clashes with the layer key, a
 * modifier or an existing software remap. Same compares two actions by their serialized JSON.
 */
namespace DeviceBattery;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// 把键盘里自己设的 Fn 层读出来,转成软件这边的动作。
// 完全说得通的导入,说不通的留着当默认、说出是哪里不对。
internal static class KMFnImport
{
    // 媒体键的 HID 用法码 → 软件里的媒体动作
    public static readonly Dictionary<int, string> Media = new()
    {
        [0xCD] = "playPause", [0xB5] = "next", [0xB6] = "previous",
        [0xE9] = "volumeUp", [0xEA] = "volumeDown", [0xE2] = "mute",
        [0x6F] = "brightnessUp", [0x70] = "brightnessDown",
    };
    // 软件里的修饰键:左右两边的修饰位都算
    public static List<string> Mods(byte m)
    {
        var l = new List<string>();
        // Each test accepts either the low-nibble bit or the matching high-nibble bit, so m = 0x12
        // yields ["ctrl", "shift"], and the list order is ctrl, shift, alt, cmd.
        if ((m & (1 | 0x10)) != 0) l.Add("ctrl");
        if ((m & (2 | 0x20)) != 0) l.Add("shift");
        if ((m & (4 | 0x40)) != 0) l.Add("alt");
        if ((m & (8 | 0x80)) != 0) l.Add("cmd");
        return l;
    }
    // 一个软件里的动作和另一个一样吗(介绍文字不算)
    public static bool Same(KMAction? a, KMAction? b) => a is null ? b is null
        : b is not null && JsonSerializer.Serialize(a, KMConfig.Json) == JsonSerializer.Serialize(b, KMConfig.Json);

    // 键盘里的动作转成软件的动作;Skip 不为空就是这一条放弃了
    public static (KMAction? act, string? skip) ActionOf(MKKey k)
    {
        // Order matters: Peldera actions come first, then a spare combo whose slot names a known
        // macro. Such combos import as macros, not combos.
        var l = KMHardPeldera.Action(k);
        if (l != null) return (new() { Type = "peldera", Action = l }, null);
        if (KMHardMacro.Slot(k) is { } ms && KMHardMacro.Lookup?.Invoke(ms) is { } id)
            return (new() { Type = "macro", MacroId = id }, null);
        switch (k.Type)
        {
            case 0x10:
                if (k == MKKey.Disabled) return (new() { Type = "disable" }, null);
                if (k.Code2 == 0)
                {
                    // With no key code, Code1 is the whole key; only a single set bit maps to a
                    // modifier key, usage 224 plus the bit index (0x01 → 224, 0x80 → 231), and
                    // several bits give -1 and a skip.
                    var i = Enumerable.Range(0, 8).FirstOrDefault(i => k.Code1 == 1 << i, -1);
                    return i >= 0 ? (new() { Type = "key", Usage = 224 + i }, null) : (null, "几个修饰键一起,Peldera 不支持");
                }
                // With a key code, any modifier bit makes it a combo; no bits make it a plain key.
                var ms2 = Mods(k.Code1);
                return ms2.Count > 0 ? (new() { Type = "combo", Usage = k.Code2, Mods = ms2 }, null)
                                     : (new() { Type = "key", Usage = k.Code2 }, null);
            case 0x30:
                // The media usage spans both bytes low byte first: Code1 0xE9 with Code2 0x00
                // gives 0x0E9, volumeUp.
                var code = k.Code1 | k.Code2 << 8;
                return Media.TryGetValue(code, out var m) ? (new() { Type = "media", Media = m }, null)
                                                          : (null, $"媒体键 0x{code:X3} Peldera 没有");
            case 0x70: return (null, "键盘里的宏,Peldera 读不到内容");
            default: return (null, "固件内部功能(灯光 / 切配置 / 配对等)");
        }
    }

    public sealed record Item(int Slot, int Usage, string From, KMAction? Action, string? Skip);
    // 表格里的每个位置,和键盘的 Fn 层一个一个比
    public static List<Item> Plan(IEnumerable<(int i, int usage, string name)> keys, MKKey[] fn, MKKey[] bas,
                                  Dictionary<string, KMAction> soft, int layerKey, System.Func<int, bool> isModifier,
                                  System.Func<KMAction, string>? title = null)
    {
        var items = new List<Item>();
        foreach (var (i, usage, name) in keys)
        {
            // Positions outside the Fn array, or without a usage, are not part of the comparison.
            if (i < 0 || i >= fn.Length || usage == 0) continue;
            var k = fn[i];
            if (k.Type == 0) continue;
            // An Fn entry equal to the base-layer entry is not an Fn-layer change, so there is
            // nothing to import.
            if (i < bas.Length && bas[i] == k) continue;
            var (act, skip) = ActionOf(k);
            // A plain key sending the position's own usage is an identity mapping and is dropped.
            if (act?.Type == "key" && act.Usage == usage) continue;
            // Only converted actions get conflict checks, in this order: layer key, modifier,
            // existing software remap.
            if (skip == null)
            {
                if (usage == layerKey) skip = "是 Peldera 的 Fn 层键";
                else if (isModifier(usage)) skip = "修饰键在 Peldera Fn 层里不能改";
                else if (soft != null && soft.TryGetValue(usage.ToString(), out var s))
                    skip = Same(s, act) ? "已经一样" : $"软件改键里已经设置成「{(title ?? (x => x.Title))(s)}」";
                // When any reason is set, the action is cleared so the item carries only the
                // reason.
                if (skip != null) act = null;
            }
            items.Add(new(i, usage, name, act, skip));
        }
        return items;
    }
}
