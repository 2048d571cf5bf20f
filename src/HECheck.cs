using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// 提交前看一眼写进去对不对.
internal static class HECheck {
    /// 单颗键的参数检查: 每个字段要在能力范围和行程上限内, 死区不能盖住触发点. 通过返回 null.
    public static string Key(HEKeyParams p, HECapabilities caps, int travel) {
        foreach (var f in caps.Fields) {
            var r = caps.Range(f);
            // The upper bound is travel capped at the field's Max, but never below Min. For
            // example, Min 10, Max 400, travel 350 gives 10~350; travel 5 gives 10~10.
            int v = p.Get(f), hi = System.Math.Min(r.Max, System.Math.Max(r.Min, travel));
            if (v < r.Min || v > hi) return $"{HEName.Raw(f)}={v} 超出 {r.Min}~{hi}";
        }
        // The top dead zone must stay strictly below the actuation point. Equal is rejected.
        if (caps.Fields.Contains(HEField.TopDz) && p.TopDz >= p.Apc) return $"上死区 {p.TopDz} ≥ 触发点 {p.Apc}";
        // Apc may sit exactly on the bottom dead-zone edge. Travel 400 and BottomDz 50 allow Apc
        // up to 350.
        if (caps.Fields.Contains(HEField.BottomDz) && p.Apc > travel - p.BottomDz)
            return $"触发点 {p.Apc} 落进下死区(行程 {travel} - {p.BottomDz})";
        return null;
    }

    /// 高级键检查: 组数、键数、键在这块键盘上且只用在一种功能里, codeOK 看绑定的键值能不能写.
    public static string Advanced(IReadOnlyList<HEAdvEntry> all, HECapabilities caps,
                                  ISet<HEKey> keys, System.Func<ushort, bool> codeOK) {
        // This map is shared across all kinds and entries, so a key appears in at most one
        // advanced entry overall.
        var seen = new Dictionary<HEKey, HEAdvKind>();
        foreach (var kind in HEName.AllKinds) {
            var mine = all.Where(e => e.Kind == kind).ToList();
            if (mine.Count == 0) continue;
            var raw = HEName.Raw(kind);
            var cap = caps.Adv(kind);
            // An unsupported kind is only an error when entries of that kind exist.
            if (cap == null) return raw + " 这块键盘不支持";
            if (mine.Count > cap.MaxEntries) return $"{raw} 最多 {cap.MaxEntries} 组,现在 {mine.Count} 组";
            foreach (var e in mine) {
                if (e.Keys.Length != cap.KeysPerEntry) return $"{raw} 每组要 {cap.KeysPerEntry} 个键";
                if (e.Keys.Distinct().Count() != e.Keys.Length) return $"{raw} 两个键不能是同一个";
                foreach (var k in e.Keys) {
                    if (!keys.Contains(k)) return raw + " 键 " + k.Id + " 不在这块键盘上";
                    if (seen.TryGetValue(k, out var used))
                        return $"键 {k.Id} 已经用在 {HEName.Raw(used)} 里,一个键只能设一种高级功能";
                    seen[k] = kind;
                }
                if (e.Codes.Length != cap.CodesPerEntry)
                    return $"{raw} 要 {cap.CodesPerEntry} 个绑定键";
                foreach (var c in e.Codes)
                    if (!codeOK(c)) return $"{raw} 键值 0x{c:X4} 不许写";
                // An empty Modes list accepts any mode.
                if (cap.Modes.Length != 0 && !cap.Modes.Contains(e.Mode))
                    return $"{raw} 模式 {e.Mode} 不认识";
                var tr = cap.TimeRange;
                // The time is only checked when the range has exactly two bounds. Both bounds are
                // inclusive.
                if (tr is { Length: 2 } && (e.TimeMs < tr[0] || e.TimeMs > tr[1]))
                    return $"{raw} 时间 {e.TimeMs}ms 超出 {tr[0]}~{tr[1]}";
                if (kind == HEAdvKind.Dks) {
                    // There are four 10-bit masks, one per bound code, paired by index.
                    if (e.Masks.Length != 4 || e.Masks.Any(m => m > 1023))
                        return "dks 行程表不对";
                    // A nonzero mask needs a nonzero code at the same index. A zero code with a
                    // zero mask is allowed.
                    for (int i = 0; i < 4; i++)
                        if (e.Masks[i] != 0 && e.Codes[i] == 0) return $"dks 第 {i + 1} 个绑定没选键却有动作";
                    if (e.Masks.All(m => m == 0)) return "dks 至少要有一个动作";
                }
            }
        }
        return null;
    }
}
