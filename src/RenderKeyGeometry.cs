using System.Drawing;

namespace DeviceBattery;

/// <summary>Pure key-geometry helpers (PHASE-98 / #611) — testable without a GDI surface.</summary>
internal static class RenderKeyGeometry {
    /// <summary>slot ↔ 物理键中心 Cx/Cy：同一输入槽的所有键 → 该组平均中心。</summary>
    public static Dictionary<int, (double Cx, double Cy)> InputCentres(KeySlot[] keys) {
        // Only keys with an Owner are included. The centre is the plain mean of their Cx and Cy.
        return keys.Where(k => k.Owner.HasValue)
            .GroupBy(k => k.InputSlot)
            .ToDictionary(g => g.Key,
                g => (g.Average(k => (double)k.Cx), g.Average(k => (double)k.Cy)));
    }

    /// <summary>虚拟键拆分：把一个宽键等分到多个槽。Pure geometry helper。</summary>
    public static KeySlot[] Split(KeySlot[] keys, int ownerCode, int[] slots) {
        var wide = keys.FirstOrDefault(k => k.Code == ownerCode);
        if (wide == null || slots.Length < 2
            || slots.Distinct().Count() != slots.Length
            || keys.Any(k => k != wide && slots.Contains(k.Slot)))   // 冲突 / 重复 / 目标槽已有键 → 忽略
            return keys;
        // Example: a width of 90 over 3 slots gives pieces 30 wide at X, X+30 and X+60.
        float w = wide.Rect.Width / slots.Length;
        // With 3 slots, only index 1 keeps the original code; with 4 slots, index 2 does. All
        // other pieces get code 0.
        var split = slots.Select((s, i) => new KeySlot(
            Slot: s, Name: wide.Name,
            Code: i == slots.Length / 2 ? wide.Code : 0,   // 中段保留原 code
            Rect: new RectangleF(wide.Rect.X + i * w, wide.Rect.Y, w, wide.Rect.Height),
            Owner: wide.Slot));
        // The split pieces replace the wide key and are appended at the end of the array.
        return keys.Where(k => k != wide).Concat(split).ToArray();
    }
}

/// <summary>IMultiLEDFrameLink 扩展点（PHASE-78 / #617）。PreviewLEDOrder 默认 null。</summary>
internal interface IMultiLEDFrameLink {
    byte[] PreviewLEDFrame { get; }

    int[]? PreviewLEDOrder => null;
}
