using System.Runtime.CompilerServices;
namespace DeviceBattery;

internal static class KeyboardClock
{
    internal const string Name = "数字时钟";

    internal static readonly int[] MinuteChoices = { 0, 1, 2, 3, 5, 10, 15, 20, 30, 45, 60 };

    internal static int ValidMinutes(double minutes) {
        // Only integral values from MinuteChoices pass. 2.5 or 4 give 0, which Due treats as off.
        if (MinuteChoices.Contains((int)minutes) && minutes == (int)minutes)
            return (int)minutes;
        return 0;
    }
    internal static bool Due(int minutes, double secondsSinceKey, bool held) {
        return minutes > 0 && !held && secondsSinceKey >= minutes * 60;
    }

    internal static int? MainCode(KeySlot key) {
        if (key.Owner != null || key.Slot is < 0 or >= 128 || key.Rect.Width <= 0 || key.Rect.Height <= 0)
            return null;
        int h = key.Code;
        // A key with a known code keeps it. Only codes 0 or 255 fall back to the key name.
        if (h is >= 0xE0 and <= 0xE7 || h is >= 4 and <= 0x39 or 0x64 or 0x65)
            return h;
        if (h is 0 or 255) {
            // Names are compared upper-case with spaces, hyphens and underscores removed, so "Left
            // Ctrl" matches LEFTCTRL.
            var n = new string(key.Name.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c is not '-' and not '_').ToArray());
            if (n is "FN" or "FN1" or "FN2" or "FNLOCK") return 255;
            return n switch {
                "LCTRL" or "CTRLL" or "CTRL" or "CONTROL" or "LEFTCTRL" or "CTRLLEFT" or "LCONTROL" => 0xE0,
                "CTRLR" or "RCTRL" or "RCONTROL" or "RIGHTCTRL" or "CTRLRIGHT" => 0xE4,
                "SHIFT" or "LEFTSHIFT" or "LSHIFT" or "SHIFTL" => 0xE1,
                "SHIFTR" or "RSHIFT" or "RIGHTSHIFT" => 0xE5,
                "LALT" or "ALTL" or "LEFTALT" or "LOPTION" or "OPTION" or "ALT" => 0xE2,
                "RALT" or "ALTR" or "ROPTION" or "RIGHTALT" => 0xE6,
                "LWIN" or "WINL" or "LGUI" or "LCMD" or "WINDOWS" or "COMMAND" or "WIN" or "CMD" => 0xE3,
                "RWIN" or "WINR" or "RGUI" or "RCMD" => 0xE7,
                "MENU" or "APP" => 0x65,
                "SPACE" or "SPC" or "空格" => 0x2C,
                "TAB" => 0x2B, "CAPS" or "CAPSLOCK" => 0x39, "ENTER" or "RETURN" => 0x28,
                "BKSP" or "BACKSPACE" => 0x2A, "ESC" => 0x29,
                _ => null,
            };
        }
        return null;
    }

    internal readonly record struct Pixel(int Slot, int Row, int Column);
    internal sealed record Face(Pixel[] Pixels, int Height, int Columns);
    internal static readonly int[][] Digits = {
        new[] {0b111,0b101,0b101,0b101,0b111}, new[] {0b001,0b001,0b001,0b001,0b001}, new[] {0b111,0b001,0b111,0b100,0b111},
        new[] {0b111,0b001,0b111,0b001,0b111}, new[] {0b101,0b101,0b111,0b001,0b001}, new[] {0b111,0b100,0b111,0b001,0b111},
        new[] {0b100,0b100,0b111,0b101,0b111}, new[] {0b111,0b001,0b001,0b001,0b001}, new[] {0b111,0b101,0b111,0b101,0b111},
        new[] {0b111,0b101,0b111,0b001,0b001}
    };
    internal static readonly int[][] Digits4 = {
        new[] {0b111,0b101,0b101,0b111}, new[] {0b001,0b001,0b001,0b001}, new[] {0b111,0b001,0b110,0b111},
        new[] {0b111,0b011,0b001,0b111}, new[] {0b101,0b101,0b111,0b001}, new[] {0b111,0b110,0b001,0b111},
        new[] {0b100,0b111,0b101,0b111}, new[] {0b111,0b001,0b001,0b001}, new[] {0b111,0b111,0b101,0b111},
        new[] {0b111,0b101,0b011,0b001}

    };
    private static readonly ConditionalWeakTable<KeySlot[], Face> maps = new();
    internal static readonly double[] HourRGB = { 41, 224, 218 };
    internal static readonly double[] MinuteRGB = { 255, 184, 66 };
    internal static readonly double[] ColonRGB = { 12, 16, 20 };

    internal sealed class DigitKeys
    {
        public int[] Digit = Array.Empty<int>(), Pad = Array.Empty<int>();
        public int[] FKeys = Array.Empty<int>();
        public int[] Base = Array.Empty<int>();
        public int HKey = -1, MKey = -1;
    }
    private static readonly ConditionalWeakTable<KeySlot[], StrongBox<DigitKeys>> digitMaps = new();

    internal sealed class Settings
    {
        public int Style;
        public double Interval = 3, Base = 0.06;
        public bool Seconds = true;
    }
    internal static readonly double[] BaseRGB = { 200, 215, 235 }, SecRGB = { 230, 236, 245 };

    internal static DigitKeys? DigitKeysOf(KeySlot[] keys) {
        var own = keys.Where(k => k.Owner == null && k.Slot is >= 0 and < 128 && k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        // HID usages 30-39 are 1-9 then 0, so digit 0 maps to 39. Keypad 89-98 follow the same
        // order, and F1-F12 are 58-69.
        var d = new DigitKeys { Digit = Enumerable.Range(0, 10).Select(i => Pick(i == 0 ? 39 : 29 + i)).ToArray() };
        if (d.Digit.Contains(-1)) return null;
        var pad = Enumerable.Range(0, 10).Select(i => Pick(i == 0 ? 98 : 88 + i)).ToArray();
        d.Pad = pad.Contains(-1) ? Array.Empty<int>() : pad;
        int[] fs = Enumerable.Range(58, 12).Select(Pick).Where(s => s >= 0).ToArray();
        d.FKeys = fs.Length >= 6 ? fs : Array.Empty<int>();
        // HID usages 11 and 16 are H and M, lit as labels. They are -1 when absent, which Mix
        // ignores.
        d.HKey = Pick(11); d.MKey = Pick(16);
        d.Base = own.Select(k => k.Slot).ToArray();
        return d;

        int Pick(int code) => own.Where(k => k.Code == code)
            .OrderBy(k => k.Cy).ThenBy(k => k.Cx).Select(k => k.Slot).DefaultIfEmpty(-1).First();
    }

    internal static bool Available(KeySlot[] keys) => DigitKeysOf(keys) != null || Map(keys).Pixels.Length != 0;

    internal static Face Map(KeySlot[] keys) => Map(keys, false);
    internal static Face Map(KeySlot[] keys, bool compact)
    {
        var main = keys.Select(k => (k, c: MainCode(k))).Where(k => k.c.HasValue)
                       .Select(k => (k.k, c: k.c!.Value)).ToArray();
        double[] codes = main.Where(k => k.c is >= 4 and <= 39).Select(k => (double)k.k.Rect.Height).OrderBy(v => v).ToArray();
        if (codes.Length == 0) return new Face(Array.Empty<Pixel>(), 0, 0);
        // The median height of letter and digit keys is the unit h for every size and distance
        // test below.
        double h = codes[codes.Length / 2];

        KeySlot? Pick(int c) => main.Where(k => k.c == c).OrderBy(k => k.k.Cy).ThenBy(k => k.k.Cx)
                                    .Select(k => k.k).FirstOrDefault();
        // The HID usages for 1, Q, A and Z give the Y of the four main rows from the top. They
        // must lie in that order, at least 0.55h apart.
        KeySlot? f4 = Pick(30), f3 = Pick(20), f2 = Pick(4), f1 = Pick(29);
        if (f4 == null || f3 == null || f2 == null || f1 == null) return new Face(Array.Empty<Pixel>(), 0, 0);
        var ys = new[] { f4.Cy, f3.Cy, f2.Cy, f1.Cy };
        if (!ys.Zip(ys.Skip(1)).All(t => t.Second - t.First > h * 0.55)) return new Face(Array.Empty<Pixel>(), 0, 0);
        var row4 = main.Where(k => Math.Abs(k.k.Cy - ys[0]) < h * 0.4 && k.k.Rect.Height < h * 1.45).ToArray();
        if (row4.Length < 10) return new Face(Array.Empty<Pixel>(), 0, 0);
        var xs = row4.Where(k => k.k.Rect.Width < h * 1.45).OrderBy(k => k.k.Cx).Select(k => k.k.Cx).ToArray();
        double[] gaps = xs.Zip(xs.Skip(1), (p, n) => n - p).Where(g => g > h * 0.5 && g < h * 1.6).OrderBy(g => g).ToArray();
        double pitch = gaps.Length == 0 ? h : gaps[gaps.Length / 2];
        var backing = keys.Where(k => { int c = k.Code; return c is >= 58 and <= 69 && k.Owner == null
                                       && k.Rect.Width > 0 && k.Rect.Width < h * 1.45 && k.Cy < ys[0] - h * 0.55; }).ToArray();
        // F keys above the digit row count as a fifth row only when at least seven are found.
        double? fRow = backing.Length < 7 ? null : backing.Select(k => k.Cy).OrderBy(v => v).ElementAt(backing.Length / 2);
        double Grid(KeySlot k) => Math.Round(k.Cx / pitch * 1e6, MidpointRounding.AwayFromZero) / 1e6;

        var rows = new List<KeySlot[]>();
        foreach (double y in (fRow.HasValue ? new[] { fRow.Value } : Array.Empty<double>()).Concat(ys))
            rows.Add((fRow.HasValue && y == fRow.Value ? backing
                      : main.Where(e => e.c != 44 && Math.Abs(e.k.Cy - y) < h * 0.4
                                      && e.k.Rect.Height < h * 1.45
                                      && e.k.Rect.Width < h * 1.45).Select(e => e.k))
                     .OrderBy(k => k.Cx).ThenBy(k => k.Slot).ToArray());
        double center = (xs[0] / pitch + xs[^1] / pitch) / 2;
        KeySlot[][]? MatchRows(List<KeySlot[]> lines) {
            // Each row offers every run of seven neighbouring keys whose centres step 0.75 to 1.35
            // pitches apart. The steps next to column 3, which Render never lights, may reach 1.8,
            // so the spacer can sit over a wider gap.
            var candidates = lines.Select(row => Enumerable.Range(0, Math.Max(0, row.Length - 6))
                .Select(start => row.Skip(start).Take(7).ToArray())
                .Where(line => Enumerable.Range(1, 6).All(i => { double step = Grid(line[i]) - Grid(line[i - 1]); return step >= 0.75 && step <= (i is 3 or 4 ? 1.8 : 1.35); }))
                .ToArray())
                .ToArray();
            if (candidates.Any(c => c.Length == 0)) return null;
            KeySlot[][]? best = null;
            double bestScore = double.PositiveInfinity;
            // Depth-first search with pruning. A branch stops once its summed squared offset
            // reaches the best score, so a tie never replaces the first complete match.
            void Search(int r, List<KeySlot[]> selected, double score) {
                if (score >= bestScore) return;
                if (r == lines.Count) { best = selected.ToArray(); bestScore = score; return; }
                // Row start targets move 0.5 pitch left per row around a centred 7-wide window.
                // With four rows, r=0 aims at center-2.25 and r=3 at center-3.75.
                double target = center - 3 + (lines.Count - 1 - 2 * r) * 0.25;
                foreach (var candidate in candidates[r]) {
                    double first = Grid(candidate[0]); 
                    // Each row must start 0.05 to 1.8 pitches left of the row above, following the
                    // stagger of a standard layout.
                    if (selected.Count > 0) { double offset = Grid(selected[^1][0]) - first; if (offset is < 0.05 or > 1.8) continue; }
                    double d = first - target;
                    selected.Add(candidate); Search(r + 1, selected, score + d * d); selected.RemoveAt(selected.Count - 1);
                }
            }
            Search(0, new(), 0);
            return best;
        }
        var matched = MatchRows(rows);
        // An F-key row that spoils the match is dropped, so a four-row face can still be found.
        if (matched == null && fRow.HasValue) { rows.RemoveAt(0); matched = MatchRows(rows); }
        if (matched == null) return new Face(Array.Empty<Pixel>(), 0, 0);
        return new Face(matched.SelectMany((line, r) => line.Select((k, c) => new Pixel(k.Slot, r, c))).ToArray(),
                        matched.Length, 7);
    }

    internal static byte[] Render(Face face, int hour, int minute,
                                  bool colonOn = true, double blend = 0)
    {
        var frame = new byte[384];
        if (face.Height is not (4 or 5) || face.Columns is not (7 or 15)) return frame;
        var font = face.Height == 5 ? Digits : Digits4;
        bool Glyph(int digit, int x, int row) => (font[digit][row] & (1 << (2 - x))) != 0;
        int h = Math.Clamp(hour, 0, 23), m = Math.Clamp(minute, 0, 59);
        var hd = new[] { h / 10, h % 10 };
        var md = new[] { m / 10, m % 10 };
        double t = Math.Clamp(blend, 0, 1);
        foreach (var px in face.Pixels) {
            if (px.Slot is < 0 or >= 128 || px.Row >= face.Height) continue;
            double[] c = { 0, 0, 0 };
            if (face.Columns == 15) {
                int col = px.Column;
                // Columns 0-2 hold the tens digit, 3 is a spacer and 4-6 hold the units. Column 7
                // is the colon, and 8-14 hold the minute digits.
                if (col <= 6) { if (col % 4 != 3 && Glyph(hd[col / 4], col % 4, px.Row)) c = (double[])HourRGB.Clone(); }
                else if (col == 7) { if (colonOn && px.Row == face.Height / 2) c = (double[])ColonRGB.Clone(); }
                else { int cc = col - 8; if (cc % 4 != 3 && Glyph(md[cc / 4], cc % 4, px.Row)) c = (double[])MinuteRGB.Clone(); }
            } else {
                if (px.Column % 4 == 3) continue;
                int dx = px.Column % 4, d = px.Column / 4;
                // On a 7-column face, hours and minutes share the keys, crossfaded by t: the hour
                // weight is 1-t and the minute weight is t.
                double k1 = Glyph(hd[d], dx, px.Row) ? 1 - t : 0, k2 = Glyph(md[d], dx, px.Row) ? t : 0;
                c = new[] { HourRGB[0] * k1 + MinuteRGB[0] * k2, HourRGB[1] * k1 + MinuteRGB[1] * k2,
                            HourRGB[2] * k1 + MinuteRGB[2] * k2 };
            }
            for (int i = 0; i < 3; i++) frame[px.Slot * 3 + i] = (byte)Math.Min(255, Math.Max(0, Math.Round(c[i], MidpointRounding.AwayFromZero)));
        }
        return frame;
    }

    /// <summary>
    /// Returns the minute weight over a period of 2p: 0 for the first p and 1 for the second, with
    /// 0.5 s smoothstep crossings centred on p and 2p. With p=3, u=0 gives 0.5, u=1 gives 0, u=3
    /// gives 0.5 and u=4 gives 1.
    /// </summary>
    internal static double Blend(double t, double p = 3)
    {
        static double Ease(double v) { v = Math.Clamp(v, 0, 1); return v * v * (3 - 2 * v); }
        double u = t % (2 * p); if (u < 0) u += 2 * p;
        if (u < p - 0.25) return u < 0.25 ? 1 - Ease((u + 0.25) / 0.5) : 0;
        if (u < p + 0.25) return Ease((u - (p - 0.25)) / 0.5);
        if (u < 2 * p - 0.25) return 1;
        // This crossing wraps past 2p, and its second half is the u below 0.25 case above.
        return 1 - Ease((u - (2 * p - 0.25)) / 0.5);
    }

    internal static byte[] Render(DigitKeys k, int hour, int minute, double second, double t, Settings s)
    {
        double PosMod(double a, double r) { double u = a % r; return u < 0 ? u + r : u; }
        var buf = new double[384];
        double T;
        void Mix(int slot, double[] rgb, double w)
        { if (slot < 0 || slot >= 128 || w <= 0) return; w = Math.Min(1, w);
          for (int q = 0; q < 3; q++) buf[slot * 3 + q] = buf[slot * 3 + q] * (1 - w) + rgb[q] * w; }
        void Pair(int[] keys, int v, double[] rgb, double x, double env, int label)
        {
            int dH = v / 10, d2 = v % 10; Mix(label, rgb, 0.4 * env);
            // With Style 0, or with a repeated digit such as 11 that lands on one key, tens and
            // units flash one after the other in the two halves of T.
            if (s.Style == 0 || dH == d2) { Mix(keys[dH], rgb, env * Window(x, 0.04 * T, 0.46 * T));
                                            Mix(keys[d2], rgb, env * Window(x, 0.54 * T, 0.96 * T)); }
            else { Mix(keys[dH], rgb, env);
                   // The units key pulses between 0.3 and 1.0 of env with a 1.2 s period while
                   // tens stays lit.
                   double f = 0.5 + 0.5 * Math.Cos(Math.PI * 2 * x / 1.2);
                   Mix(keys[d2], rgb, env * (0.3 + 0.7 * f)); }
        }
        // The base glow overwrites instead of mixing, so it must run before every Mix. With Base
        // 0.06, BaseRGB rounds to 12, 13, 14.
        foreach (int b in k.Base) if (b < 128) for (int q = 0; q < 3; q++) buf[b * 3 + q] = BaseRGB[q] * s.Base;
        if (s.Seconds && k.FKeys.Length > 0) {
            // Fills the F keys left to right over the minute. With 12 keys at 30 s, ticks is 6, so
            // the first six glow at 0.45 and the rest stay dark.
            double ticks = Math.Max(0, Math.Min(59.999, second)) / 60d * k.FKeys.Length;
            for (int i = 0; i < k.FKeys.Length; i++) Mix(k.FKeys[i], SecRGB, Math.Max(0, Math.Min(1, ticks - i)) * 0.45);
        }
        int h = Math.Clamp(hour, 0, 23), m = Math.Clamp(minute, 0, 59);
        // Pair reads T, so T must be set before the first Pair call.
        T = s.Interval;
        if (s.Style == 1 && k.Pad.Length > 0) {
            double u = PosMod(t, T);
            Pair(k.Digit, h, HourRGB, u, 1, k.HKey); Pair(k.Pad, m, MinuteRGB, u, 1, k.MKey);
        } else {
            // Without a keypad, or in Style 0, hours show for the first T of each 2T and minutes
            // for the second, each fading over 0.12 s at its edges.
            double r = PosMod(t, 2 * T); bool hh = r < T;
            double v = hh ? r : r - T;
            Pair(k.Digit, hh ? h : m, hh ? HourRGB : MinuteRGB, v, Window(v, 0, T), hh ? k.HKey : k.MKey);
        }
        var outBytes = new byte[buf.Length];
        for (int i = 0; i < buf.Length; i++) outBytes[i] = (byte)Math.Min(255, Math.Max(0, Math.Round(buf[i], MidpointRounding.AwayFromZero)));
        return outBytes;
    }
    private static double Ease(double v) { v = Math.Clamp(v, 0, 1); return v * v * (3 - 2 * v); }
    /// <summary>
    /// Ramps up over 0.12 s after a and down over 0.12 s before b. It is 1 only between a+0.12 and
    /// b-0.12.
    /// </summary>
    private static double Window(double x, double a, double b)
        => Math.Min(Ease((x - a) / 0.12), Ease((b - x) / 0.12));

    internal static byte[] Frame(DateTime local, KeySlot[] keys) => Frame(local, keys, CurrentSettings());

    private static Settings CurrentSettings() => ReactiveEffect.ClockSettings();

    internal static byte[] Frame(DateTime local, KeySlot[] keys, Settings s)
    {
        double second = local.Second + local.Millisecond / 1000.0;
        // DateTime subtraction ignores Kind, so this counts wall-clock seconds of local since
        // 1970. It serves only as the animation phase.
        double sec0 = (local - new DateTime(1970, 1, 1, 0, 0, 0,
            local.Kind == DateTimeKind.Utc ? DateTimeKind.Utc : DateTimeKind.Local)).TotalSeconds;
        // The cache is keyed by array instance, not content. The StrongBox also caches a null
        // result, so a layout without digit keys is not rescanned every frame.
        var digits = digitMaps.GetValue(keys, k => new StrongBox<DigitKeys>(DigitKeysOf(k))).Value;
        // Style 2, or a layout without all ten digit keys, uses the glyph face.
        if (s.Style != 2 && digits != null)
            return Render(digits, local.Hour, local.Minute, second, sec0, s);
        return Render(maps.GetValue(keys, Map), local.Hour, local.Minute,
                      local.Millisecond < 500, Blend(sec0, s.Interval));
    }
}
