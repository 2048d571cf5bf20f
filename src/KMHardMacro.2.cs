/*
 * Maps a fixed grid of spare modifier-plus-F-key combos to numbered slots, each standing for a
 * macro kept in the keyboard. Combo and Slot convert between slot numbers and combos, Key builds
 * the keyboard key for a slot, and Assign picks a slot for a macro id. Lookup, when set, turns a
 * slot back into a macro id during import.
 */
namespace DeviceBattery;

using System.Collections.Generic;
using System.Linq;

// 键盘里的宏:按键记在键盘里了,Peldera 不认识(事件之间隔了多久、分成了几个包,都没有地方存)。
// 办法:找空着的组合键,让每一个都映射成键盘里的一个宏。设置写到键盘 flash,按的时候键盘自己回。
internal static class KMHardMacro
{
    // 两档修饰键组合
    public static readonly byte[] Tiers = [11, 14];
    // 每一条里放哪些键
    public static int[] FKeys => KMHardPeldera.FKeys;
    // 槽位 = 保险档 * F数 + F下标
    public static int Count => Tiers.Length * KMHardPeldera.FKeys.Length;
    // 取出一个槽位对应的组合键
    public static (int key, byte mods)? Combo(int slot) => slot >= 0 && slot < Count ? (FKeys[slot % FKeys.Length], Tiers[slot / FKeys.Length]) : null;
    // 按键的组合反推回槽位。不是空着的组合键就返回空
    public static int? Slot(int usage, byte mods)
    {
        var i = System.Array.IndexOf(FKeys, usage);
        // Modifiers go through KMHardPeldera.Norm before being matched against the tiers.
        var t = System.Array.IndexOf(Tiers, KMHardPeldera.Norm(mods));
        return i >= 0 && t >= 0 ? t * FKeys.Length + i : null;
    }
    // 从键盘里读回来的键反推槽位
    public static int? Slot(MKKey k) => k.Type == 0x10 && k.Code2 != 0 ? Slot(k.Code2, k.Code1) : null;
    public static MKKey? Key(int slot) => Combo(slot) is var c && c is { } v ? MKKey.Key(v.key, v.mods) : null;
    // 在键盘设置器里看到的样子
    public static string ComboName(int slot) => Combo(slot) is var c && c is { } v ? KMHardPeldera.ModsName(v.mods) + "F" + (v.key - 57) : "?";
    // 槽位给哪个宏用:尽量让同一个宏一直是同一个位置,省得键盘里的记录被反复整理;
    // 没有的话才用正好空着的,再不行才抢别人的(那一条的记录就重写了)
    public static int? Assign(string macroId, IReadOnlyDictionary<int, string> table, ISet<string> alive)
    {
        // The slot already held by this macro wins, lowest first; then any slot missing from the
        // table; then a slot whose owner is not in alive; null when every slot belongs to a live
        // macro.
        foreach (var (slot, id) in table.OrderBy(x => x.Key))
            if (id == macroId) return slot;
        for (var i = 0; i < Count; i++)
            if (!table.ContainsKey(i)) return i;
        for (var i = 0; i < Count; i++)
            if (!table.TryGetValue(i, out var id) || !alive.Contains(id)) return i;
        return null;
    }
    // 槽位 → 宏的 Id;取不到就返回 null
    public static System.Func<int, string?>? Lookup;
}
