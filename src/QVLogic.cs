/*
 * Decides whether a keyboard backup is complete and matches the model well enough to allow edits.
 * It also builds the per-layer key grid for the interface and refuses cross-backup writes when the
 * layout or profile differs. Incomplete returns null to allow, or a reason string. UI fills slots
 * from matrix cells. Check throws instead of returning.
 */
using System.Linq;

namespace DeviceBattery;

/// 千韵(QMK/VIA)纯逻辑:要不要动 + 给界面看的键位,没有 USB —— 能脱硬件测
static class QVLogic
{
    /// 备份读不全/对不上 → 不让操作。null 是可以
    public static string? Incomplete(QVModel m, QVBackup b)
    {
        // Two bytes per key: 4 layers × 6 rows × 15 cols gives 720.
        var total = b.Layers * b.Rows * b.Cols * 2;
        if (b.Keymap == null || b.Keymap.Length != total)
            return $"键表长度 {b.Keymap?.Length},应为 {total}";
        if (m.Flavor == QVFlavor.Bityuan
            && (b.Defaults == null || b.Defaults.Length != total || b.Defaults.All(x => x == 0)))
            return "出厂默认表(1E)读不全";
        if (b.Encoders != null && b.Encoders.Length != b.Layers * b.EncoderIds * 4)
            return "旋钮读不全";
        if (b.Macros != null && (b.MacroCount == null || b.Macros.Length > 16384))
            return "宏读不全";
        if (m.Advanced > 0 && (b.Advanced?.Length != m.Advanced || !b.AdvancedOK))
            return "高级键表格式对不上,不开放(怕改坏 SOCD / RS 绑定)";

        var code = m.Slots.ToDictionary(s => s.Slot, s => s.Code);
        var bases = m.BaseLayers.Where(l => l < b.Layers).ToArray();
        // A slot counts only if its model code is nonzero, its cell lies inside the matrix, and
        // any in-range base layer holds an equal keycode.
        var match = b.Slots.Count(c => code.TryGetValue(c.Slot, out var k) && k > 0
            && c.Row < b.Rows && c.Col < b.Cols
            && bases.Any(l => QVMap.Same(k, b.Value(l, c.Row, c.Col))));
        var known = m.Slots.Count(s => s.Code > 0);
        // With 80 known keys, at least 68 must match; with no known keys the backup is always
        // refused.
        if (known == 0 || match < 0.85 * known)
            return $"默认层只有 {match} / {known} 颗键对得上 Peldera 键位表(要 ≥ 85%):矩阵 / 对位不对,或之前用 VIA 大改过默认层,先不开放";
        return null;
    }

    /// 界面用的键位 × 层:没焊的灰显,受保护的键和只读层里可写的键都灰显
    /// —— 只读键不能在界面里被当成一个键删掉
    public static MKKey[][] UI(QVModel m, QVBackup b, bool defaults = false)
    {
        // The width covers the highest slot from either the model or the backup, so slots with no
        // cell keep placeholder 255.
        var n = System.Math.Max(m.MaxSlot + 1, b.Slots.Length == 0 ? 0 : b.Slots.Max(c => c.Slot) + 1);
        var prot = b.ProtectedCells;
        // Read-only layers apply only when the names for this layer count equal the model's layer
        // names.
        var ro = m.Names(b.Layers).SequenceEqual(m.LayerNames) ? m.ReadOnlyLayers : System.Array.Empty<int>();
        return Enumerable.Range(0, b.Layers).Select(ly =>
        {
            var row = Enumerable.Repeat(QVKeycode.Special(255), n).ToArray();
            foreach (var c in b.Slots) if (c.Slot < n)
            {
                var v = b.Value(ly, c.Row, c.Col, defaults);
                var pro = prot.Contains(c.Row * b.Cols + c.Col);
                // Writable keys in protected cells show as 34, and those on read-only layers show
                // as 255.
                row[c.Slot] = (pro || ro.Contains(ly)) && QVKeycode.Writable(v)
                    ? QVKeycode.Special(pro ? (byte)34 : (byte)255)
                    : QVKeycode.ToMK(v, b.NewKeycodes);
            }
            return row;
        }).ToArray();
    }

    /// 跨辈子 / 跨档:矩阵 / 层数 / 当前档必须一致,否则拒
    public static void Check(QVBackup f, QVBackup b)
    {
        if (f.Layers != b.Layers || f.Rows != b.Rows || f.Cols != b.Cols)
            throw OnboardException.Refused($"键盘现在是 {b.Layers} 层 {b.Rows}×{b.Cols},备份是 {f.Layers} 层 {f.Rows}×{f.Cols},对不上(刷过固件?),不写");
        // This runs only when the backup recorded a profile; an unknown current profile displays
        // as 0.
        if (f.Profile is { } a && b.Profile != a)
            throw OnboardException.Refused($"键盘现在在板载档 {b.Profile.GetValueOrDefault(-1) + 1},备份是在档 {a + 1} 读的;先在键盘上切回档 {a + 1} 再操作");
    }
}
