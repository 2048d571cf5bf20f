using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceBattery {

// ==========================================================================
// A 9×14 lit matrix, made expressive. Pure: this class owns the layout
// (which cells exist), the lit-glyph library and the elements.
// ==========================================================================
internal static class Box63Art {
    // Row r spans [Span[r].Item1, Span[r].Item2].
    public static readonly (int,int)[] Span = new (int,int)[] {
        (3,5),(2,6),(1,7),(1,7), (0,8),(0,8),(0,8),(0,8),(0,8),
        (0,8), (0,8),(0,8), (2,6),(3,5),
    };

    /// <summary>
    /// Slots counts the full rectangle with unlit cells included; only 102 cells are lit.
    /// </summary>
    public const int Cols = 9, Rows = 14, Slots = 126;
    /// <summary>
    /// Row 6 × 9 + column 4.
    /// </summary>
    public const int TextSlot = 58;   // (6,4) — a lit cell
    public static bool IsLit(int r, int c)
        => r >= 0 && r < Rows && c >= Span[r].Item1 && c <= Span[r].Item2;

    public static readonly (double, double, double) Black = (0, 0, 0);

    // C `round`: away from zero at .5
    static double Rd(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>126-slot RGB bytes; unlit slots stay black.</summary>
    public static byte[] Bytes(Canvas c, double bright) {
        var fo = new byte[126 * 3];
        double bb = Math.Max(0, Math.Min(1, bright));
        // Brightness scales before rounding, so 0.5 at bright 1 gives 127.5, which rounds to 128.
        byte Q(double v) => (byte)Math.Max(0, Math.Min(255, Rd(v * bb * 255.0)));
        for (int r = 0; r < Rows; r++)
        for (int x = 0; x < Cols; x++)
            if (IsLit(r, x)) {
                // The slot index is row-major over the full 9-wide grid, so unlit corners still
                // own slots and bytes.
                int s = r * Cols + x;
                var p = c.Px[s];
                fo[s*3] = Q(p.Item1); fo[s*3+1] = Q(p.Item2); fo[s*3+2] = Q(p.Item3);
            }
        return fo;
    }

    public static (double,double,double) Mix((double,double,double) a, (double,double,double) b, double k)
        => (a.Item1+(b.Item1-a.Item1)*k, a.Item2+(b.Item2-a.Item2)*k, a.Item3+(b.Item3-a.Item3)*k);
    public static (double,double,double) Scale((double,double,double) a, double k)
        => (a.Item1*k, a.Item2*k, a.Item3*k);
    public static (double,double,double) Hsv(double h, double s, double v) {
        double hh = (h - Math.Floor(h)) * 6, f = hh - Math.Floor(hh);
        // The % 6 keeps i in range when rounding makes hh exactly 6, as a tiny negative h can.
        int i = (int)hh % 6;
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch {
            0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t),
            3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q),
        };
    }
    static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

    // ----- preview paint -------------------------------------------------
    /// <summary>126 slot colors → 126 display colors: each lit slot keeps
    /// its own hue, brightness-normalized; dim slots take the average hue.</summary>
    public static (double,double,double)[] Paint(byte[] frame) {
        var base0 = Enumerable.Repeat((1.0,1.0,1.0), 126).ToArray();
        // A null or short frame gives all white.
        if (frame == null || frame.Length < 126*3) return base0;
        double sr=0,sg=0,sb=0; int n=0;
        var chroma = new (double,double,double)?[Slots];
        for (int i=0;i<Slots;i++) {
            double r = frame[i*3]/255.0, g = frame[i*3+1]/255.0, b = frame[i*3+2]/255.0;
            double mx = Math.Max(r, Math.Max(g,b));
            // Slots whose strongest channel is under 0.12 count as dim and take the average hue.
            // This includes every unlit slot, which Bytes leaves at zero.
            if (mx < 0.12) continue;
            // Normalised so the strongest channel is 1: (255,128,0) becomes (1, 0.502, 0).
            var c = (r/mx, g/mx, b/mx);
            chroma[i]=c; sr+=c.Item1; sg+=c.Item2; sb+=c.Item3; n++;
        }
        var global = (1.0,1.0,1.0);
        if (n > 0) {
            double ar=sr/n, ag=sg/n, ab=sb/n;
            // The averaged hue is renormalised so its strongest channel is 1; the 0.001 floor
            // keeps the divisor above zero.
            double m = Math.Max(Math.Max(ar,ag),Math.Max(ab,0.001));
            global = (ar/m, ag/m, ab/m);
        }
        for (int i=0;i<Slots;i++) base0[i] = chroma[i] ?? global;
        return base0;
    }

    public static (double,double,double)[] TextPaint(byte[] frame, bool follow)
        => Enumerable.Repeat(follow ? Paint(frame)[TextSlot] : (1.0,1.0,1.0), 126).ToArray();

    // ----- the lit-font library
    public static readonly Dictionary<char,string[]> Glyphs = new() {
        ['0']=new[]{"XXX","X.X","X.X","X.X","XXX"}, ['1']=new[]{".X.","XX.",".X.",".X.","XXX"},
        ['2']=new[]{"XXX","..X","XXX","X..","XXX"}, ['3']=new[]{"XXX","..X",".XX","..X","XXX"},
        ['4']=new[]{"X.X","X.X","XXX","..X","..X"}, ['5']=new[]{"XXX","X..","XXX","..X","XXX"},
        ['6']=new[]{"XXX","X..","XXX","X.X","XXX"}, ['7']=new[]{"XXX","..X",".X.",".X.",".X."},
        ['8']=new[]{"XXX","X.X","XXX","X.X","XXX"}, ['9']=new[]{"XXX","X.X","XXX","..X","XXX"},
        ['A']=new[]{".X.","X.X","XXX","X.X","X.X"}, ['B']=new[]{"XX.","X.X","XX.","X.X","XX."},
        ['C']=new[]{".XX","X..","X..","X..",".XX"}, ['D']=new[]{"XX.","X.X","X.X","X.X","XX."},
        ['E']=new[]{"XXX","X..","XX.","X..","XXX"}, ['F']=new[]{"XXX","X..","XX.","X..","X.."},
        ['G']=new[]{".XX","X..","X.X","X.X",".XX"}, ['H']=new[]{"X.X","X.X","XXX","X.X","X.X"},
        ['I']=new[]{"XXX",".X.",".X.",".X.","XXX"}, ['J']=new[]{"..X","..X","..X","X.X",".X."},
        ['K']=new[]{"X.X","X.X","XX.","X.X","X.X"}, ['L']=new[]{"X..","X..","X..","X..","XXX"},
        ['M']=new[]{"X...X","XX.XX","X.X.X","X...X","X...X"},
        ['N']=new[]{"X..X","XX.X","X.XX","X..X","X..X"}, ['O']=new[]{".X.","X.X","X.X","X.X",".X."},
        ['P']=new[]{"XX.","X.X","XX.","X..","X.."}, ['Q']=new[]{".XX.","X..X","X..X","X.X.",".X.X"},
        ['R']=new[]{"XX.","X.X","XX.","X.X","X.X"}, ['S']=new[]{".XX","X..",".X.","..X","XX."},
        ['T']=new[]{"XXX",".X.",".X.",".X.",".X."}, ['U']=new[]{"X.X","X.X","X.X","X.X","XXX"},
        ['V']=new[]{"X.X","X.X","X.X","X.X",".X."},
        ['W']=new[]{"X...X","X...X","X.X.X","XX.XX","X...X"}, ['X']=new[]{"X.X","X.X",".X.","X.X","X.X"},
        ['Y']=new[]{"X.X","X.X",".X.",".X.",".X."}, ['Z']=new[]{"XXX","..X",".X.","X..","XXX"},
        [' ']=new[]{"..","..","..","..",".."}, ['.']=new[]{".",".",".",".","X"},
        [',']=new[]{".",".",".","X","X"}, [':']=new[]{".","X",".","X","."},
        [';']=new[]{".","X",".","X","X"}, ['!']=new[]{"X","X","X",".","X"},
        ['?']=new[]{"XXX","..X",".X.","...",".X."}, ['\'']=new[]{"X","X",".",".","."},
        ['"']=new[]{"X.X","X.X","...","...","..."}, ['-']=new[]{"...","...","XXX","...","..."},
        ['+']=new[]{"...",".X.","XXX",".X.","..."}, ['=']=new[]{"...","XXX","...","XXX","..."},
        ['_']=new[]{"...","...","...","...","XXX"}, ['/']=new[]{"..X","..X",".X.","X..","X.."},
        ['\\']=new[]{"X..","X..",".X.","..X","..X"}, ['(']=new[]{".X","X.","X.","X.",".X"},
        [')']=new[]{"X.",".X",".X",".X","X."}, ['[']=new[]{"XX","X.","X.","X.","XX"},
        [']']=new[]{"XX",".X",".X",".X","XX"}, ['<']=new[]{"..X",".X.","X..",".X.","..X"},
        ['>']=new[]{"X..",".X.","..X",".X.","X.."}, ['*']=new[]{"...","X.X",".X.","X.X","..."},
        ['#']=new[]{".X.X.","XXXXX",".X.X.","XXXXX",".X.X."}, ['%']=new[]{"X.X","..X",".X.","X..","X.X"},
        ['&']=new[]{".X..","X.X.",".X..","X.X.",".X.X"}, ['@']=new[]{".XX.","X..X","X.XX","X...",".XXX"},
        ['$']=new[]{".XX","XX.",".X.",".XX","XX."}, ['^']=new[]{".X.","X.X","...","...","..."},
        ['|']=new[]{"X","X","X","X","X"}, ['~']=new[]{"....",".X.X","X.X.","....","...."},
        ['`']=new[]{"X.",".X","..","..",".."}, ['{']=new[]{".XX",".X.","XX.",".X.",".XX"},
        ['}']=new[]{"XX.",".X.",".XX",".X.","XX."}, ['·']=new[]{".",".","X",".","."},
        ['♪']=new[]{"..XX","..X.","..X.","XXX.","XX.."},
    };
    public static string Clean(string s, int max = 64) {
        var sb = new System.Text.StringBuilder(); bool ell = false;
        string up = (s ?? "").ToUpperInvariant();
        foreach (char ch in up) {
            // Newline and tab become one space unless a space is already last; literal spaces are
            // kept as they come.
            if (ch == '\n' || ch == '\t') { if (sb.Length==0 || sb[sb.Length-1]!=' ') sb.Append(' '); continue; }
            // Low surrogates are dropped, so a surrogate pair yields a single '·' from its high
            // half.
            if (char.IsLowSurrogate(ch)) continue;                // pairs belong with their high half
            if (Glyphs.ContainsKey(ch) && ch != '·') {            // the font's own fallback dot is not “unknown”
                sb.Append(ch); ell = false;
            } else {
                // A run of undrawable characters collapses to one '·'.
                if (!ell) { sb.Append('·'); ell = true; }
            }
            // Checked after each append, so the result never exceeds max characters.
            if (sb.Length >= max) break;
        }
        return sb.ToString();
    }
    /// <summary>Is there anything the screen could draw? (no fonts past ASCII)</summary>
    public static bool HasDrawable(string s)
        => (s ?? "").ToUpperInvariant().Any(ch => char.IsLetterOrDigit(ch) && Glyphs.ContainsKey(ch));

    public static List<bool[]> Columns(string s) {
        var cols = new List<bool[]>(); int count = 0;
        foreach (char ch in s ?? "") {
            // The index counts every character, drawable or not, so the gap is left out only for a
            // glyph at string position 0.
            int idx = count++;
            if (!Glyphs.TryGetValue(ch, out var g)) continue;
            if (idx > 0) cols.Add(new bool[5]);                           // 1-col gap between glyphs
            // Width is the longest row. Glyphs are 1 to 5 columns wide and always 5 rows tall.
            int h = g.Max(r => r.Length);
            for (int x = 0; x < h; x++) cols.Add(g.Select(r => x < r.Length && r[x] == 'X').ToArray());
        }
        return cols;
    }

    public static void DrawGlyph(Canvas c, char ch, int top, int left, Func<int,int,(double,double,double)> col, double a = 1) {
        if (!Glyphs.TryGetValue(ch, out var g)) return;
        for (int r = 0; r < g.Length; r++)
        for (int x = 0; x < g[r].Length; x++)
            if (g[r][x]=='X') c.Set(top + r, left + x, col(top + r, left + x), a);
    }

    public static Canvas Clock(int hour, int minute, double second, (double,double,double)[] paint) {
        var c = new Canvas();
        string hh = Math.Max(0,Math.Min(23,hour)).ToString("00");
        string mm = Math.Max(0,Math.Min(59,minute)).ToString("00");
        for (int i=0;i<hh.Length;i++) DrawGlyph(c, hh[i], 1, 1+i*4, (r,x)=>paint[r * Cols + x]);
        // Minutes go on rows 7–11, dimmed to 72% to set them apart from the hours on rows 1–5.
        for (int i=0;i<mm.Length;i++) DrawGlyph(c, mm[i], 7, 1+i*4, (r,x)=>Scale(paint[r * Cols + x],0.72));
        // The colon sits on row 6, between the two digit rows, and shows for the first half of
        // each second.
        if (second - Math.Floor(second) < 0.5) { c.Set(6,3,paint[6 * Cols + 3],0.8); c.Set(6,5,paint[6 * Cols + 5],0.8); }
        return c;
    }

    /// <summary>Columns slide across the 9-col window: centered when
    /// they fit, otherwise scrolled in continuously from the right.</summary>
    public static Canvas Scroll(string s, double t, (double,double,double)[] paint,
                                double speed = 8, int top = 4) {
        var c = new Canvas();
        var cols = Columns(s); if (cols.Count == 0) return c;
        int offset;
        if (cols.Count <= 9) {
            offset = (9 - cols.Count) / 2;                       // held statically
        } else {
            // One loop: the text enters at column 9, is fully gone after cols.Count + 9 steps,
            // then 3 blank steps follow. For example, 12 columns at speed 8 give a period of 24,
            // repeating every 3 s.
            int period = cols.Count + 9 + 3;
            int shift = (int)Math.Floor(Math.Max(0,t) * speed) % period;
            offset = 9 - shift;                                   // glide in from the right
        }
        for (int i = 0; i < cols.Count; i++) {
            int x = offset + i;
            if (x < 0 || x >= 9) continue;
            for (int r = 0; r < cols[i].Length; r++)
                if (cols[i][r]) c.Set(top + r, x, paint[(top + r) * Cols + x]);
        }
        return c;
    }

    public static Canvas NowPlaying(string title, double t, (double,double,double)[] paint) {
        if (title != null && HasDrawable(title))
            return Scroll("♪ " + Clean(title, 64), t, paint, speed: 7);
        // no title: the note, gently bobbing, in the given paint.
        var c = new Canvas();
        // The sine period is 2π/2.2, about 2.9 s. An amplitude of 1.2 rounds to at most one row.
        int bob = (int)Rd(Math.Sin(t * 2.2) * 1.2);               // −1..1 rows
        DrawGlyph(c, '♪', 4 + bob, 2, (r,x)=>paint[Math.Max(0,Math.Min(Rows-1,r)) * Cols + x]);
        return c;
    }

    public static Canvas SysInfo(double cpu, double t, (double,double,double)[] paint) {
        var c = new Canvas();
        double q = Math.Max(0, Math.Min(1, cpu));
        // Only two digits fit, so anything rounding to 100 (from 99.5%) shows as 99.
        string pct = Math.Min(99, (int)Rd(q * 100)).ToString("00");
        for (int i = 0; i < pct.Length; i++)
            DrawGlyph(c, pct[i], 1, 1 + i * 4, (r,x)=>paint[r * Cols + x]);
        double fill = q * 9.0;                                       // meter grows rightward
        for (int x = 0; x < 9; x++) {
            // The edge column gets partial coverage: cpu 0.5 gives fill 4.5, so columns 0–3 are
            // full and column 4 is at half.
            double cov = Math.Max(0, Math.Min(1, fill - x));
            // Hue runs from 0.33 (green) at the left to 0 (red) at column 8.
            var g = Hsv(0.33 * (1 - x / 8.0), 1, 1);
            // The dim background is laid first so the bar colour blends over it by coverage.
            for (int r = 8; r <= 9; r++) c.Set(r, x, Scale(g,0.12));   // background under the bar
            for (int r = 8; r <= 9; r++) c.Set(r, x, g, cov);
        }
        // Alpha starts at 0.9 on each whole second and falls to 0.2 after a third of a second.
        c.Set(11, 4, (1.0,1.0,1.0), 0.2 + 0.7 * Math.Max(0, 1 - (Math.Max(0,t) % 1.0) * 3)); // pulse once a second
        return c;
    }

    // ---------- scenes ---------------------------------------------------
    public static readonly (double,double,double) DangoBody = (1, 0.82, 0.6);
    public static readonly (double,double,double) DangoRim = (1, 0.6, 0.38);
    public static readonly (double,double,double) DangoShine = (1, 0.97, 0.9);
    public static readonly (double,double,double) DangoBlush = (1, 0.22, 0.36);
    public static readonly (double,double,double) DangoMouth = (0.4, 0.06, 0.04);

    public static Canvas Dango(double t) {
        var c = new Canvas();
        // A 3 s breathing cycle between 0.90 and 1.00 brightness.
        double squishV = 0.95 + 0.05 * Math.Sin(t * 2 * Math.PI / 3);
        for (int r = 0; r < Rows; r++)
        for (int x = 0; x < Cols; x++)
            if (IsLit(r,x)) {
                // Cells with any unlit or off-grid neighbour form the rim.
                bool rim = !IsLit(r-1,x)||!IsLit(r+1,x)||!IsLit(r,x-1)||!IsLit(r,x+1);
                c.Set(r, x, Scale(rim ? DangoRim : DangoBody, squishV));
            }
        c.Set(2,2,DangoShine,1); c.Set(2,3,DangoShine,0.5); c.Set(3,2,DangoShine,0.5);
        // Eating fills the last 0.8 s of each 11 s. A blink fills the last 0.16 s of each 3.2 s,
        // but never while eating.
        bool eating = t % 11 > 10.2, blink = !eating && t % 3.2 > 3.04;
        // The eyes glance left during 4.6–5.6 s and right during 5.8–6.6 s of a 7 s cycle, never
        // while blinking or eating.
        double ph = t % 7; int shift = (eating || blink) ? 0 : (ph>4.6&&ph<5.6)?-1:(ph>5.8&&ph<6.6)?1:0;
        foreach (int e in new[]{1,6}) {
            int x = e + shift;
            if (eating) {
                c.Set(5,x,Black,1); c.Set(5,x+1,Black,1); c.Set(6,x-1,Black,1); c.Set(6,x+2,Black,1);   // ^ ^
            } else if (blink) {
                c.Set(6,x,Black,1); c.Set(6,x+1,Black,1);     // –  –
            } else { for (int r=5;r<=6;r++){ c.Set(r,x,Black,1); c.Set(r,x+1,Black,1); } }
        }
        double bl = eating ? 1 : 0.8;
        foreach (var (r,x) in new[]{(8,0),(8,1),(8,7),(8,8)}) c.Set(r, x, DangoBlush, bl);
        if (eating) {
            c.Set(8,3,DangoMouth,1); c.Set(8,4,DangoMouth,1); c.Set(8,5,DangoMouth,1); c.Set(9,4,DangoBlush,1);
        } else {
            c.Set(8,3,DangoMouth,1); c.Set(8,5,DangoMouth,1); c.Set(9,4,DangoMouth,1);
        }
        return c;
    }

    public static readonly string[] HeartBig = {
        ".XX...XX.","XXXX.XXXX","XXXXXXXXX","XXXXXXXXX",
        ".XXXXXXX.","..XXXXX..","...XXX...","....X....",
    };
    public static readonly string[] HeartSmall = {
        ".XX.XX.","XXXXXXX","XXXXXXX",".XXXXX.","..XXX..","...X...",
    };

    public static Canvas Heart(double t) {
        var c = new Canvas();
        // 5/6 s per cycle, which is 72 beats a minute.
        double half = 0.8333333333333334, ph = (Math.Max(0,t) % half) / half;
        // Double beat: the big heart shows during 0–10% and 20–30% of each cycle.
        bool bigBeat = ph < 0.1 || (ph > 0.2 && ph < 0.3);
        // Brightness holds through the beats, then falls and reaches its 0.55 floor at 67.5% of
        // the cycle.
        double decay = ph < 0.3 ? 1 : Math.Max(0.55, 1 - (ph-0.3)*1.2);
        var heart = (1.0, 0.1, 0.22);
        var shine = (1.0, 0.7, 0.78);
        if (ph < 0.45) {                              // faint ring expanding on each beat
            // The ring radius grows from 2.5 to 8 cells over the first 45% of the cycle, while its
            // strength fades from 0.35 to 0.
            double ringr = 2.5 + ph/0.45*5.5, ringa = 0.35*(1-ph/0.45);
            for (int r = 0; r < Rows; r++)
            for (int x = 0; x < Cols; x++)
                if (IsLit(r,x)) {
                    // Vertical distance is squeezed by 0.85, centred on row 6.5 and column 4.
                    double d = Hypot(x-4, (r-6.5)*0.85);
                    c.Add(r, x, (1.0,0.35,0.55), ringa * Math.Max(0, 1-Math.Abs(d-ringr)));
                }
        }
        var a = bigBeat ? HeartBig : HeartSmall;
        int top = bigBeat ? 3 : 4, left = bigBeat ? 0 : 1;
        for (int r = 0; r < a.Length; r++)
        for (int x = 0; x < a[r].Length; x++)
            if (a[r][x] == 'X') c.Set(top + r, left + x, Scale(heart, decay));
        c.Set(top + 1, left + 1, Scale(shine, decay));
        return c;
    }

    public static Canvas Flame(double t) {
        var c = new Canvas();
        for (int r = 1; r < Rows; r++)
        for (int x = 0; x < Cols; x++)
            if (IsLit(r, x)) {
                // u is 0 on row 13 and 1 on row 2. Row 1 gives about 1.09, where the width term is
                // 0 and only the 0.35 base remains.
                double u = (Rows - 1 - r) / 11.0;                       // 0 at the bottom
                // Sway grows with height, so the base stays centred on column 4.
                double center = 4.0 + Math.Sin(t*1.7 + u*2.2) * 0.9 * u;
                double hw = 4.3 * Math.Pow(Math.Max(0,1-u), 0.6) + 0.35;
                double gauss = Math.Max(0, Math.Min(1, 1 - Math.Abs(x - center) / hw));
                if (gauss <= 0) continue;
                double f = Noise(x*0.9, r*0.7 + t*5.5);
                double h = gauss * (1.05 - u*0.8) * (0.62 + 0.45*f);
                c.Set(r, x, Fire(h));
            }
        // One ember every 1.3 s, shown for 0.8 s while it rises from row 3 to row 1 and fades.
        double te = Math.Floor(t/1.3), lt = t - te*1.3;                 // embers
        if (lt < 0.8) {
            // Hash lies in [0,1), so the ember column is 3, 4 or 5.
            int ex = 3 + (int)(Hash(te*7.1)*3), ey = 3 - (int)(lt/0.8*3);
            c.Add(ey, ex, (1.0,0.75,0.3), 1 - lt/0.8);
        }
        return c;
    }
    /// <summary>
    /// Red saturates first (at h ≈ 0.45), green starts above h 0.34, and blue only above 0.8. For
    /// example, h 0.5 gives (1, 0.30, 0).
    /// </summary>
    public static (double,double,double) Fire(double h) {
        double hh = Math.Max(0, Math.Min(1,h));
        return (Math.Min(1, hh*2.2),
                Math.Max(0, Math.Min(1, hh*2.2 - 0.75)) * 0.85,
                Math.Max(0, Math.Min(1, hh*3 - 2.4)) * 0.5);
    }

    public static readonly string[] Cloud = {
        "...XX....","..XXXXX..",".XXXXXXX.","XXXXXXXXX",".XXXXXXX.",
    };
    public static Canvas Rain(double t) {
        var c = new Canvas();
        // Lightning flashes for the last 0.25 s of every 9 s.
        bool bolt = Math.Max(0,t) % 9.0 > 8.75;
        var cloudTop = bolt ? (1.0,1.0,0.92) : (0.72,0.78,0.9);
        var cloudLow = bolt ? (0.9,0.9,0.85) : (0.42,0.47,0.6);
        for (int r = 0; r < Cloud.Length; r++)
        for (int x = 0; x < Cloud[r].Length; x++)
            if (Cloud[r][x] == 'X') c.Set(1 + r, x, r >= 4 ? cloudLow : cloudTop);
        if (bolt) foreach (var (r,x) in new[]{(6,5),(7,4),(8,4),(9,3)}) c.Set(r, x, (1.0,0.9,0.3));
        var drop = (0.25,0.55,1.0);
        var cols = new[]{1,4,7,2,5,3,6};
        for (int i = 0; i < cols.Length; i++) {
            int col = cols[i];
            // Speeds cycle through 7.5, 8.8 and 10.1 rows per second; fall lengths alternate
            // between 7 and 9 rows.
            double speed = 7.5 + i % 3 * 1.3, period = 7 + i % 2 * 2;
            // Each drop loop is its fall plus 3 rows' worth of pause, and i × 2.9 staggers the
            // drops.
            double local = (Math.Max(0,t) * speed + i * 2.9) % (period + 3);
            if (local < period) {
                int y = 6 + (int)local;
                c.Set(y, col, drop); c.Set(y - 1, col, Scale(drop, 0.35));
            } else if (local < period + 0.8) {             // splash
                int y = 6 + (int)period;
                c.Add(y, col - 1, drop, 0.5); c.Add(y, col + 1, drop, 0.5);
            }
        }
        return c;
    }

    // hash/noise — procedural helpers
    public static double Hash(double x) {
        // Fractional part of a large scaled sine, so the result lies in [0,1) and the same input
        // gives the same value.
        double v = Math.Sin(x * 127.1 + 311.7) * 43758.5453;
        return v - Math.Floor(v);
    }
    public static double Hash2(double x, double y) {
        double v = Math.Sin(x * 127.1 + y * 311.7) * 43758.5453;
        return v - Math.Floor(v);
    }
    public static double Noise(double x, double y) {
        double ix = Math.Floor(x), iy = Math.Floor(y), fx = x - ix, fy = y - iy;
        // Smoothstep weights make the blend flat at lattice points.
        double sx = fx*fx*(3 - 2*fx), sy = fy*fy*(3 - 2*fy);
        double a=Hash2(ix,iy), b=Hash2(ix+1,iy), c=Hash2(ix,iy+1), d=Hash2(ix+1,iy+1);
        // Bilinear blend of the four corner hashes in expanded form, so the result stays within
        // [0,1).
        return a + (b-a)*sx + (c-a)*sy + (a-b-c+d)*sx*sy;
    }

    /// <summary>A 126-slot working canvas.</summary>
    public sealed class Canvas {
        public readonly (double,double,double)[] Px = new (double,double,double)[126];
        public void Set(int r, int c, (double,double,double) col, double a = 1) {
            // Writes to unlit or off-grid cells are dropped, so drawing code may run past the
            // panel edge. !(a > 0) also rejects NaN alpha, and alpha above 1 is clamped, so a = 1
            // replaces the colour outright.
            if (!IsLit(r,c) || !(a > 0)) return;
            int ab = r * 9 + c; var p = Px[ab]; double k = Math.Min(1, a);
            Px[ab] = (p.Item1+(col.Item1-p.Item1)*k, p.Item2+(col.Item2-p.Item2)*k, p.Item3+(col.Item3-p.Item3)*k);
        }
        public void Add(int r, int c, (double,double,double) col, double a) {
            if (!IsLit(r,c) || !(a > 0)) return;
            int ab = r * 9 + c; var p = Px[ab];
            // Additive light with each channel capped at 1, for glows that brighten whatever is
            // already drawn.
            Px[ab] = (Math.Min(1,p.Item1+col.Item1*a), Math.Min(1,p.Item2+col.Item2*a), Math.Min(1,p.Item3+col.Item3*a));
        }
        public (double,double,double) At(int r, int c) => IsLit(r,c) ? Px[r * 9 + c] : Black;
    }
}

}
