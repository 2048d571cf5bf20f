using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DeviceBattery
{
    /// <summary>GK102 在 DK68 屏上的显示方式。</summary>
    internal static class GK102Display
    {
        const string Key = "lights.gk102.dk68Display";
        public static bool Enabled => Settings.Bool(Key);

        public static void Set(bool on) => Settings.Set(Key, on);

        // 图层按 16.25U x 5U 划分；Esc 到 Right 是 1U 规整网格。
        static readonly Cell[] Cells = new[]
        {
            new Cell(41, "Esc", 0, 0, 1, 1), new Cell(30, "1", 1, 0, 1, 1),
            new Cell(31, "2", 2, 0, 1, 1), new Cell(32, "3", 3, 0, 1, 1),
            new Cell(33, "4", 4, 0, 1, 1), new Cell(34, "5", 5, 0, 1, 1),
            new Cell(35, "6", 6, 0, 1, 1), new Cell(36, "7", 7, 0, 1, 1),
            new Cell(37, "8", 8, 0, 1, 1), new Cell(38, "9", 9, 0, 1, 1),
            new Cell(39, "0", 10, 0, 1, 1), new Cell(45, "-", 11, 0, 1, 1),
            new Cell(46, "=", 12, 0, 1, 1), new Cell(42, "Backspace", 13, 0, 2, 1),
            new Cell(53, "`", 15.25f, 0, 1, 1),

            new Cell(43, "Tab", 0, 1, 1.5f, 1), new Cell(20, "Q", 1.5f, 1, 1, 1),
            new Cell(26, "W", 2.5f, 1, 1, 1), new Cell(8, "E", 3.5f, 1, 1, 1),
            new Cell(21, "R", 4.5f, 1, 1, 1), new Cell(23, "T", 5.5f, 1, 1, 1),
            new Cell(28, "Y", 6.5f, 1, 1, 1), new Cell(24, "U", 7.5f, 1, 1, 1),
            new Cell(12, "I", 8.5f, 1, 1, 1), new Cell(18, "O", 9.5f, 1, 1, 1),
            new Cell(19, "P", 10.5f, 1, 1, 1), new Cell(47, "[", 11.5f, 1, 1, 1),
            new Cell(48, "]", 12.5f, 1, 1, 1), new Cell(49, "\\", 13.5f, 1, 1.5f, 1),
            new Cell(76, "Delete", 15.25f, 1, 1, 1),

            new Cell(57, "CapsLock", 0, 2, 1.75f, 1), new Cell(4, "A", 1.75f, 2, 1, 1),
            new Cell(22, "S", 2.75f, 2, 1, 1), new Cell(7, "D", 3.75f, 2, 1, 1),
            new Cell(9, "F", 4.75f, 2, 1, 1), new Cell(10, "G", 5.75f, 2, 1, 1),
            new Cell(11, "H", 6.75f, 2, 1, 1), new Cell(13, "J", 7.75f, 2, 1, 1),
            new Cell(14, "K", 8.75f, 2, 1, 1), new Cell(15, "L", 9.75f, 2, 1, 1),
            new Cell(51, ";", 10.75f, 2, 1, 1), new Cell(52, "'", 11.75f, 2, 1, 1),
            new Cell(40, "Enter", 12.75f, 2, 2.25f, 1),
            new Cell(75, "PgUp", 15.25f, 2, 1, 1),

            new Cell(225, "LShift", 0, 3, 2.25f, 1), new Cell(29, "Z", 2.25f, 3, 1, 1),
            new Cell(27, "X", 3.25f, 3, 1, 1), new Cell(6, "C", 4.25f, 3, 1, 1),
            new Cell(25, "V", 5.25f, 3, 1, 1), new Cell(5, "B", 6.25f, 3, 1, 1),
            new Cell(17, "N", 7.25f, 3, 1, 1), new Cell(16, "M", 8.25f, 3, 1, 1),
            new Cell(54, ",", 9.25f, 3, 1, 1), new Cell(55, ".", 10.25f, 3, 1, 1),
            new Cell(56, "/", 11.25f, 3, 1, 1),
            new Cell(229, "RShift", 12.25f, 3, 1.75f, 1),
            new Cell(82, "Up", 14.25f, 3, 1, 1),
            new Cell(78, "PgDn", 15.25f, 3, 1, 1),

            new Cell(224, "LCtrl", 0, 4, 1.25f, 1), new Cell(227, "LWin", 1.25f, 4, 1.25f, 1),
            new Cell(226, "LAlt", 2.5f, 4, 1.25f, 1), new Cell(44, "Space", 3.75f, 4, 6.25f, 1),
            new Cell(230, "RAlt", 10, 4, 1, 1), new Cell(0, "Fn", 11, 4, 1, 1),
            new Cell(228, "RCtrl", 12, 4, 1, 1), new Cell(80, "Left", 13.25f, 4, 1, 1),
            new Cell(81, "Down", 14.25f, 4, 1, 1), new Cell(79, "Right", 15.25f, 4, 1, 1)
        };

        /// <summary>
        /// Position and size are in key units (U). Code is compared with KeySlot.Code.
        /// </summary>
        record Cell(int Code, string Name, float X, float Y, float W, float H);

        /// <summary>关闭时原样返回；打开时按 USB 槽位返回 DK68 图层坐标。</summary>
        public static KeySlot[] Project(string id, KeySlot[] source, bool enabled)
        {
            // Disabled mode, other boards and an empty list pass through untouched. The empty
            // check also keeps Aggregate from throwing when there are no rectangles.
            if (id != "gk102" || !enabled || source.Length == 0) return source;

            var mapped = new List<KeySlot>();
            // The 16.25U x 5U grid is stretched over the union of all source keys. For example, a
            // 650-wide union gives 40 per U, so the ` cell starts 15.29U x 40 = 611.6 right of the
            // union's left edge.
            var rect = source.Select(k => k.Rect).Aggregate(RectangleF.Union);
            foreach (var cell in Cells)
            {
                // Match by name first, then fall back to code when the name is absent or repeated.
                // Code 0 only matches a slot named Fn.
                var matches = source.Where(k => k.Name.Equals(cell.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length != 1)
                    matches = source.Where(k => k.Code == cell.Code &&
                        (cell.Code != 0 || k.Name.Equals("Fn", StringComparison.OrdinalIgnoreCase))).ToArray();
                // This is all or nothing: one unmatched or ambiguous cell returns the original
                // layout.
                if (matches.Length != 1) return source;
                var slot = matches[0];
                // A 0.04U inset on each side leaves a 0.08U gap between neighbouring keys.
                var r = new RectangleF(rect.X + (cell.X + 0.04f) * rect.Width / 16.25f,
                    rect.Y + (cell.Y + 0.04f) * rect.Height / 5f,
                    (cell.W - 0.08f) * rect.Width / 16.25f,
                    (cell.H - 0.08f) * rect.Height / 5f);
                // Only Rect changes. Source keys not listed in Cells are dropped, and the output
                // order follows Cells.
                mapped.Add(slot with { Rect = r });
            }
            return mapped.ToArray();
        }
    }
}
