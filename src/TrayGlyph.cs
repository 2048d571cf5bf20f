using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery
{
    /// <summary>
    /// Tray glyph: the battery percentage in seven-segment digits above a
    /// keyboard-shaped meter whose lit keys show the level.
    /// </summary>
    internal static class TrayGlyph
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string title);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr h);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        /// <summary>
        /// Win32 metric index for the small icon width.
        /// </summary>
        private const int SM_CXSMICON = 49;

        /// <summary>
        /// Rounds halves up: R(4.5) = 5, where Math.Round's default banker's rounding gives 4.
        /// </summary>
        private static int R(double x) { return (int)Math.Floor(x + 0.5); }

        /// <summary>Square tray icon side: SM_CXSMICON for the taskbar's DPI, not the
        /// process's raw physical-pixel SmallIconSize.</summary>
        public static int IconSize()
        {
            // If user32 lacks these exports, either exception falls through to the SmallIconSize
            // fallback.
            try
            {
                var taskbar = FindWindow("Shell_TrayWnd", null);
                // No taskbar window, or a DPI of 0 for it, falls back to the system DPI.
                uint dpi = taskbar != IntPtr.Zero ? GetDpiForWindow(taskbar) : 0;
                if (dpi == 0) dpi = GetDpiForSystem();
                int px = GetSystemMetricsForDpi(SM_CXSMICON, dpi);
                // A metric under 16 is ignored, since 16 is the smallest layout Draw has.
                if (px >= 16) return px;
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            return Math.Max(16, SystemInformation.SmallIconSize.Width);
        }

        /// <summary>Light Windows system theme detection: HKCU
        /// SystemUsesLightTheme==1, evaluated at icon-creation time.</summary>
        public static bool LightTaskbar()
        {
            try
            {
                // A missing key, a missing value, or a value that is not an int all read as dark.
                return Registry.GetValue(
                    "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    "SystemUsesLightTheme", 0) is int v && v == 1;
            }
            catch { return false; }
        }

        /// <summary>Lit, outline, unlit and charging colors for the level and theme:
        /// the lit color turns red at ≤ 15% and amber at ≤ 30%.</summary>
        public static (Color lit, Color outline, Color unlit, Color charge) Palette(int pct, bool light)
        {
            // Thresholds are inclusive: 15% and below is red, and 16–30% is amber. Negative values
            // also count as red.
            Color lit = pct <= 15 ? (light ? Color.FromArgb(209, 52, 56) : Color.FromArgb(255, 90, 80))
                : pct <= 30 ? (light ? Color.FromArgb(200, 100, 0) : Color.FromArgb(255, 160, 40))
                : (light ? Color.FromArgb(27, 27, 27) : Color.White);
            // The unlit colour is translucent (alpha 56 or 71), so dim keys take on whatever lies
            // behind the icon.
            return (lit, light ? Color.FromArgb(27, 27, 27) : Color.White,
                    light ? Color.FromArgb(56, 0, 0, 0) : Color.FromArgb(71, 255, 255, 255),
                    light ? Color.FromArgb(16, 124, 16) : Color.FromArgb(91, 210, 91));
        }

        /// <summary>Keyboard meter: an outline box with a key grid centered inside.
        /// Keys whose centers lie within the filled share of the grid width are lit
        /// (charging green while charging), the rest stay dim. With at least two rows
        /// and five columns the bottom row becomes left key, spacebar and right key.</summary>
        public static void KbMeter(Action<int, int, int, int, Color> fill, int x, int y, int w, int h,
            int lw, int pad, int kw, int kh, int gap, int maxRows, int pct, bool charging, bool light)
        {
            var palette = Palette(pct, light);
            // Each edge stops one pixel short of the ends, so the four outer corner pixels stay
            // empty.
            fill(x + 1, y, w - 2, lw, palette.outline);
            fill(x + 1, y + h - lw, w - 2, lw, palette.outline);
            fill(x, y + 1, lw, h - 2, palette.outline);
            fill(x + w - lw, y + 1, lw, h - 2, palette.outline);
            if (lw > 1)
            {
                fill(x + 1, y + 1, 1, 1, palette.outline);
                fill(x + w - 2, y + 1, 1, 1, palette.outline);
                fill(x + 1, y + h - 2, 1, 1, palette.outline);
                fill(x + w - 2 - 0, y + h - 2, 1, 1, palette.outline);
            }

            int innerX = x + lw + pad, innerY = y + lw + pad;
            int innerW = w - 2 * (lw + pad), innerH = h - 2 * (lw + pad);
            // n keys need n * kh + (n - 1) * gap, hence the added gap. In the 16 layout, innerH =
            // 6 - 4 = 2 gives (2 + 1) / 3 = 1 row, and innerW = 12 gives 4 columns.
            int maxFit = Math.Min(maxRows, (innerH + gap) / (kh + gap));
            int used = (innerW + gap) / (kw + gap);
            // The outline is already drawn, so a box too small for keys still shows an empty
            // frame.
            if (maxFit <= 0 || used <= 0)
                return;

            int totalW = used * kw + (used - 1) * gap;
            int ox = innerX + (innerW - totalW) / 2;
            int oy = innerY + (innerH - (maxFit * kh + (maxFit - 1) * gap)) / 2;
            // Keys light by their centre. At 50% over the 11 px row of the 16 layout, fillX = ox +
            // 5.5, so keys centred at 1 and 4 light and those at 7 and 10 do not.
            double fillX = ox + totalW * Math.Clamp(pct, 0, 100) / 100.0;
            for (int r = 0; r < maxFit; r++)
            {
                int ky = oy + r * (kh + gap);
                void key(int kx, int kww)
                {
                    double mid = kx + kww / 2.0;
                    // The first key is lit whenever pct > 0.
                    bool lit = mid <= fillX || (pct > 0 && kx == ox);
                    fill(kx, ky, kww, kh, lit ? (charging ? palette.charge : palette.lit)
                                              : palette.unlit);
                }
                if (r == maxFit - 1 && maxFit >= 2 && used >= 5)
                {
                    // last row: left key then spacebar then right key.
                    int spaceX = ox + kw + gap;
                    // With 5 columns, kw 2 and gap 1, the spacebar starts at ox + 3 and is 8 wide.
                    // That leaves ox + 11 empty before the key at ox + 12.
                    int spaceW = (ox + (used - 1) * (kw + gap) - gap) - spaceX;
                    key(ox, kw);
                    key(spaceX, spaceW);
                    key(ox + (used - 1) * (kw + gap), kw);
                }
                else
                {
                    for (int c = 0; c < used; c++)
                        key(ox + c * (kw + gap), kw);
                }
            }
        }

        /// <summary>Draws an s×s glyph: the percentage in seven-segment digits
        /// above the keyboard meter, using the largest layout that fits s.
        /// pct>=100 shows "99".</summary>
        public static Bitmap Draw(int s, int pct, bool charging, bool light)
        {
            // Row-major ARGB pixels. Untouched entries stay 0, fully transparent.
            var px = new int[s * s];
            void acgs(int x, int y, int w, int h, Color c)
            {
                int argb = c.ToArgb();
                // Clipping lets negative offsets (s below 16) and oversized layouts draw without
                // going out of range.
                for (int yy = Math.Max(0, y); yy < Math.Min(s, y + h); yy++)
                    for (int xx = Math.Max(0, x); xx < Math.Min(s, x + w); xx++)
                        px[yy * s + xx] = argb;
            }
            void acgt(int x, int y)
            {
                if (x >= 0 && y >= 0 && x < s && y < s)
                    px[y * s + x] = 0;
            }

            // 7-segment digit glyphs: 'a' top, 'b' top-right, 'c' bottom-right,
            // 'd' bottom, 'e' bottom-left, 'f' top-left, 'g' middle.
            var seg = new[] { "abcdef", "1", "abged", "abgcd", "fgbc", "afgcd",
                "afgedc", "abc", "abcdefg", "abcdfg" };
            // n is the layout side. ints holds digit width, digit height, stroke thickness, digit
            // gap and top offset. ring holds the meter's x and y offsets, width and height, then
            // the remaining KbMeter arguments in order.
            var sizes = new (int n, int[] ints, int[] ring)[]
            {
                (16, new[] { 7, 9, 2, 1, 0 }, new[] { 0, 10, 16, 6, 1, 1, 2, 2, 1, 1 }),
                (20, new[] { 9, 11, 2, 1, 0 }, new[] { 0, 12, 20, 8, 1, 1, 2, 2, 1, 2 }),
                (24, new[] { 10, 13, 3, 2, 0 }, new[] { 0, 14, 24, 10, 1, 1, 2, 2, 1, 2 }),
                (32, new[] { 14, 17, 3, 2, 0 }, new[] { 0, 19, 32, 13, 2, 1, 3, 3, 1, 2 }),
            };
            // Because sizes is ascending, this keeps the largest layout no wider than s. s = 28
            // picks 24, centred with a 2 px margin.
            var pick = sizes[0];
            foreach (var b in sizes)
                if (b.n <= s)
                    pick = b;
            int ox = (s - pick.n) / 2, oyg = (s - pick.n) / 2;
            int[] L = pick.ints;
            Color lit = Palette(pct, light).lit;
            // Three digits would not fit: the 16 layout would need 3 * 7 + 2 * 1 = 23 px. Negative
            // values show 0.
            string num = (pct >= 100) ? "99" : Math.Max(0, pct).ToString();
            int[] ints = L;
            int pitch = ints[0], bw = ints[1], thick = ints[2], gap = ints[3];
            int total = num.Length * pitch + (num.Length - 1) * gap;
            // In the 16 layout, two digits take 15 px, so x = ox + R(0.5) = ox + 1. One digit
            // takes 7 px, so x = ox + R(4.5) = ox + 5.
            int x = ox + R(pick.n / 2.0 - total / 2.0);
            int y = oyg + ints[4];
            foreach (char c in num)
            {
                // num holds only digits, so d is always within 0..9.
                int d = c - '0';
                string g = seg[d];
                bool has(char ch) => g.Contains(ch);
                if (g == "1")
                {
                    // digit 1: a vertical stroke with a small serif.
                    int bx = (pitch - thick) / 2 + (thick + 1) / 2;
                    acgs(x + bx, y, thick, bw, lit);
                    acgs(x + bx - thick, y + (thick > 1 ? 1 : 0), thick, thick, lit);
                }
                else
                {
                    // f and b reach down to the bottom of the middle segment; e and c start at its
                    // top. With bw 9 and thick 2, mid is 3 and g covers rows 3–4.
                    int mid = (bw - thick) / 2;
                    foreach (char ch in g)
                    {
                        if (ch == 'a') acgs(x, y, pitch, thick, lit);
                        else if (ch == 'd') acgs(x, y + bw - thick, pitch, thick, lit);
                        else if (ch == 'g') acgs(x, y + mid, pitch, thick, lit);
                        else if (ch == 'f') acgs(x, y, thick, mid + thick, lit);
                        else if (ch == 'e') acgs(x, y + mid, thick, bw - mid, lit);
                        else if (ch == 'b') acgs(x + pitch - thick, y, thick, mid + thick, lit);
                        else if (ch == 'c') acgs(x + pitch - thick, y + mid, thick, bw - mid, lit);
                    }
                    // At thick>=2, clear the outer corner pixel where two
                    // segments meet.
                    if (thick >= 2)
                    {
                        if (has('a') && has('f')) acgt(x, y);
                        if (has('a') && has('b')) acgt(x + pitch - 1, y);
                        if (has('d') && has('e')) acgt(x, y + bw - 1);
                        if (has('d') && has('c')) acgt(x + pitch - 1, y + bw - 1);
                    }
                }
                x += pitch + gap;
            }

            // Keyboard meter below the digits.
            int[] M = pick.ring;
            // Passing acgs clips the meter to the bitmap like the digits.
            KbMeter(acgs, ox + M[0], oyg + M[1], M[2], M[3], M[4], M[5],
                M[6], M[7], M[8], M[9], pct, charging, light);
            // Format32bppArgb stores B, G, R, A bytes, matching a little-endian Color.ToArgb int,
            // so the ints copy over unchanged.
            var bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, s, s),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Stride can differ from s * 4, so each row is copied at its own offset.
                for (int r = 0; r < s; r++)
                    Marshal.Copy(px, r * s, bd.Scan0 + r * bd.Stride, s);
            }
            finally
            {
                bmp.UnlockBits(bd);
            }
            // The caller owns the returned Bitmap and must dispose it.
            return bmp;
        }
    }
}
