/*
 * Shared toolkit plus the utility and game effects: colour and noise helpers, a seeded generator,
 * the Geo layout model and the Fx base class. Geo is built once from raw key rectangles and
 * derives rows, virtual rows, the main block and special key groups, which effects read through g.
 * An effect comes from a factory in All; Init stores the Geo, seeds rnd and runs Setup. After
 * that, Step advances t and runs Update, Press or HumanPress delivers input, and Frame writes one
 * colour per key. Frame samples Field five times per key for field effects, calls Color otherwise,
 * and clamps every channel to 0..1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

internal static partial class Fx3
{
    public const double TAU = Math.PI * 2;
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>
    /// Smoothstep from a to b; with a &gt; b it runs downward, e.g. Sm(1, 0, 0.25) = 0.84.
    /// </summary>
    public static double Sm(double a, double b, double x) { double t = Clamp((x - a) / (b - a)); return t*t*(3-2*t); }
    /// <summary>
    /// Linear blend; t is not clamped, so values outside 0..1 extrapolate.
    /// </summary>
    public static RGB Mix(RGB a, RGB b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    public static RGB Sc(RGB a, double k) => new(a.R * k, a.G * k, a.B * k);
    /// <summary>
    /// Adds b scaled by k without clamping; Frame clamps at the end.
    /// </summary>
    public static RGB Add(RGB a, RGB b, double k = 1) => new(a.R + b.R * k, a.G + b.G * k, a.B + b.B * k);
    public static double Fract(double x) { return x - Math.Floor(x); }
    /// <summary>
    /// Result lies in [0, m) for positive m, e.g. Mod(-1, 30) = 29, where % alone would give -1.
    /// </summary>
    public static double Mod(double x, double m) { return ((x % m) + m) % m; }
    static double Sq(double x) { return x * x; }
    static double Hyp(double a, double b) { return Math.Sqrt(a * a + b * b); }
    /// <summary>
    /// Sine-based hash: the fractional part of a large scaled sine, in [0, 1) and repeatable for
    /// the same inputs.
    /// </summary>
    public static double Hash(double a, double b = 0) { double h = Math.Sin(a * 127.1 + b * 311.7) * 43758.5453; return h - Math.Floor(h); }
    /// <summary>
    /// Piecewise-linear gradient over equally spaced stops and needs at least two. With three
    /// stops, x = 0.75 blends stops 1 and 2 halfway, and x = 1 lands exactly on the last stop.
    /// </summary>
    public static RGB Ramp(RGB[] st, double x) { x = Clamp(x, 0, 1) * (st.Length - 1); int i = Math.Min(st.Length - 2, (int)Math.Floor(x)); return Mix(st[i], st[i + 1], x - i); }
    public static RGB Hsv(double h, double s, double v)
    {
        // Standard HSV to RGB conversion: h wraps into 0..1 and is split into six sectors i, with
        // fraction f inside the sector.
        h = Mod(h, 1) * 6; int i = (int)Math.Floor(h); double f = h - i, p = v * (1-s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return (i % 6) switch { 0 => new(v,t,p), 1 => new(q,v,p), 2 => new(p,v,t), 3 => new(p,q,v), 4 => new(t,p,v), _ => new(v,p,q) };
    }
    /// <summary>
    /// 2-D value noise in [0, 1): hashed values at the four lattice corners around (x, y), blended
    /// with smoothstep weights so the result is continuous.
    /// </summary>
    public static double Vn(double x, double y)
    {
        static double H(double a, double b) => Hash(a * 1.37 + 0.11, b * 0.91 + 0.53);
        double i = Math.Floor(x), j = Math.Floor(y); double fx = x - i, fy = y - j; fx = fx*fx*(3-2*fx); fy = fy*fy*(3-2*fy);
        double a = H(i,j), b = H(i+1,j), c = H(i,j+1), d = H(i+1,j+1);
        return a + (b-a)*fx + (c-a)*fy + (a-b-c+d)*fx*fy;
    }
    /// <summary>
    /// Sums oct octaves of Vn, each at twice the frequency and half the amplitude of the last, with
    /// fixed per-octave offsets, then divides by the total amplitude so the result stays in Vn's
    /// range.
    /// </summary>
    public static double Fbm(double x, double y, int oct = 3) { double v=0,amp=.5,s=0,fr=1; for(int i=0;i<oct;i++){ v+=amp*Vn(x*fr+i*7.3,y*fr+i*3.1); s+=amp; amp*=.5; fr*=2;} return v/s; }
    /// <summary>
    /// sRGB transfer functions between gamma-encoded and linear values.
    /// </summary>
    static double S2l(double c) { return c <= .04045 ? c/12.92 : Math.Pow((c + .055)/1.055, 2.4); }
    static double L2s(double c) { return c <= .0031308 ? 12.92*c : 1.055*Math.Pow(Math.Max(0,c), 1/2.4) - .055; }
    /// <summary>
    /// Linear RGB to the Oklab perceptual space; L, a and b are carried in the R, G and B fields.
    /// </summary>
    public static RGB ToLab(RGB c)
    {
        double r=S2l(c.R), g=S2l(c.G), b=S2l(c.B);
        double l=Math.Cbrt(.4122214708*r+.5363325363*g+.0514459929*b), m=Math.Cbrt(.2119034982*r+.6806995451*g+.1073969566*b), s=Math.Cbrt(.0883024619*r+.2817188376*g+.6299787005*b);
        return new(.2104542553*l+.7936177850*m-.0040720468*s, 1.9779984951*l-2.4285922050*m+.4505937099*s, .0259040371*l+.7827717662*m-.8086757660*s);
    }
    /// <summary>
    /// Inverse of ToLab, with each channel re-encoded and clamped to 0..1.
    /// </summary>
    public static RGB FromLab(RGB L)
    {
        double l=Math.Pow(L.R+.3963377774*L.G+.2158037573*L.B,3), m=Math.Pow(L.R-.1055613458*L.G-.0638541728*L.B,3), s=Math.Pow(L.R-.0894841775*L.G-1.2914855480*L.B,3);
        return new(Clamp(L2s(4.0767416621*l-3.3077115913*m+.2309699292*s)), Clamp(L2s(-1.2684380046*l+2.6097574011*m-.3413193965*s)), Clamp(L2s(-.0041960863*l-.7034186147*m+1.7076147010*s)));
    }
    /// <summary>
    /// Blends two colours in the perceptual space, which keeps lightness and hue more even than
    /// Mix.
    /// </summary>
    public static RGB LabLerp(RGB a, RGB b, double t) => FromLab(Mix(ToLab(a), ToLab(b), t));
    /// <summary>
    /// Distance from (px, py) to segment a-b: project onto the segment, clamp the parameter to 0..1
    /// and measure to that point; a zero-length segment acts as a point.
    /// </summary>
    public static double SegD(double px,double py,double ax,double ay,double bx,double by)
    { double dx=bx-ax,dy=by-ay,l2=dx*dx+dy*dy; if(l2==0)l2=1e-9; double t=Clamp(((px-ax)*dx+(py-ay)*dy)/l2); double ex=ax+dx*t-px,ey=ay+dy*t-py; return Math.Sqrt(ex*ex+ey*ey); }
    static RGB C(double r,double g,double b)=>new(r,g,b);

    /// <summary>
    /// Small deterministic generator independent of System.Random. An integer state is stepped by a
    /// constant and mixed with shifts and multiplies; the result is divided by 2^32 as a uint, so
    /// values lie in [0, 1). The same seed gives the same sequence, which Circuit, Vine and Trails
    /// rely on for repeatable layouts.
    /// </summary>
    public sealed class Rng { int seed; public Rng(int s){seed=s;} public double Next(){seed = unchecked(seed + 1831565813); int t=(seed ^ (seed>>>15)) * (1|seed); t = unchecked(t + ((t ^ (t>>>7))*(61|t)) ^ t); return ((uint)(t ^ (t>>>14)))/4294967296.0;} }

    public sealed class Key { public int I=0,Code,Row,VRow,Fi=-1,Ni=-1,Qi=-1; public string Name = null!; public double X,Y,W,H,U,V; public bool Main,Lab; }
    public readonly record struct KeyIn(int Code,string Name,double X,double Y,double W,double H);

    public sealed class Geo
    {
        public readonly Key[] Keys;
        /// <summary>
        /// Key-area bounds, size and centre, the radius R used to normalise Rad, and scale units SW
        /// and SH derived from the width and height.
        /// </summary>
        public readonly double X0,X1,Y0,Y1,W,H,Cx,Cy,R,SW,SH;
        public readonly int NR;
        /// <summary>
        /// RowC holds the centre heights of physical rows; RC holds the same for virtual rows 0..5,
        /// with gaps filled.
        /// </summary>
        public readonly double[] RowC, RC = new double[6];
        /// <summary>
        /// Twelve keys for the top-strip displays, possibly with nulls; a key's Fi is its index
        /// here.
        /// </summary>
        public readonly Key[] F = new Key[12];
        public readonly bool HasF;
        public readonly Key[] NumRow, QRow, Letters, Digits, Alnum;
        public readonly Key? Esc;
        /// <summary>
        /// First key seen for each nonzero code.
        /// </summary>
        readonly Dictionary<int, Key> byCode = new();
        /// <summary>
        /// Main-block keys of each virtual row, sorted left to right.
        /// </summary>
        readonly Key[][] vrowMain = new Key[6][];
        public Key? ByCode(int c) => byCode.TryGetValue(c, out var k) ? k : null;
        /// <summary>
        /// Linear scan returning the first key with that name.
        /// </summary>
        public Key? ByName(string n) { foreach (var k in Keys) if (k.Name == n) return k; return null; }
        /// <summary>
        /// Distance from the layout centre with the vertical part stretched by 1.1; effects divide
        /// it by R for a rough 0..1 radius.
        /// </summary>
        public double Rad(double u, double v) => Hyp(u - Cx, (v - Cy) * 1.1);
        public Key[] VRowMain(int vr) => vr < 0 || vr >= 6 ? Array.Empty<Key>() : vrowMain[vr];
        /// <summary>
        /// Main-block key on virtual row vr whose centre is horizontally closest to u; ties keep
        /// the leftmost, and an empty or invalid row gives null.
        /// </summary>
        public Key? Nearest(int vr, double u) { Key? b = null; foreach (var k in VRowMain(vr)) if (b == null || Math.Abs(k.U - u) < Math.Abs(b.U - u)) b = k; return b; }
        /// <summary>
        /// Case-insensitive map from a character to a key code: a..z to 4..29, 1..9 to 30..38 and 0
        /// to 39; any other character returns null.
        /// </summary>
        public Key? ForChar(char ch)
        {
            ch = char.ToLowerInvariant(ch);
            if (ch >= 'a' && ch <= 'z') return ByCode(4 + (ch - 'a'));
            if (ch >= '1' && ch <= '9') return ByCode(30 + (ch - '1'));
            if (ch == '0') return ByCode(39);
            return null;
        }
        public Geo(IList<KeyIn> ks)
        {
            int n = ks.Count; Keys = new Key[n];
            for (int i = 0; i < n; i++)
            {
                var t = ks[i];
                // U and V are the rectangle centre; a null name becomes empty.
                var k = new Key { I = i, Code = t.Code, Name = t.Name ?? "", X = t.X, Y = t.Y, W = t.W, H = t.H, U = t.X + t.W / 2, V = t.Y + t.H / 2 };
                // A key named Space with no code is given code 44, so code lookups find it and the
                // Lab test below excludes it.
                if (k.Code == 0 && k.Name == "Space") k.Code = 44;
                // Lab is false for the light strips, for space and for unnamed keys, and true for
                // everything else.
                k.Lab = k.Name is "Light1" or "Light2" or "Light3" or "Space" or "" ? false : k.Code != 44;
                Keys[i] = k;
                // With duplicate codes the first key keeps the code; later ones are reachable only
                // through Keys.
                if (k.Code != 0 && !byCode.ContainsKey(k.Code)) byCode[k.Code] = k;
            }
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = x0, y1 = x1;
            foreach (var k in Keys) { x0 = Math.Min(x0, k.X); x1 = Math.Max(x1, k.X + k.W); y0 = Math.Min(y0, k.Y); y1 = Math.Max(y1, k.Y + k.H); }
            // An empty layout falls back to a unit box, so the divisions below stay finite.
            if (n == 0) { x0 = y0 = 0; x1 = y1 = 1; }
            // W and H are at least 1.
            X0 = x0; X1 = x1; Y0 = y0; Y1 = y1; W = Math.Max(1, x1 - x0); H = Math.Max(1, y1 - y0); Cx = (x0 + x1) / 2; Cy = (y0 + y1) / 2; R = Hyp(W / 2, H * 0.55);
            SW = W / 18.83; SH = H / 6.29;
            var byY = Keys.OrderBy(k => k.Y).ToArray();
            int r = -1; double last = double.NegativeInfinity;
            // Rows are formed in Y order, starting a new row when a key's top is more than 0.5
            // below the previous key's. Because the comparison is with the previous key, gradual
            // offsets chain into one row: tops 0, 0.3, 0.7, 1.5 give rows 0, 0, 0, 1.
            foreach (var k in byY) { if (k.Y - last > 0.5) r++; k.Row = r; last = k.Y; }
            NR = Math.Max(1, r + 1); RowC = new double[NR];
            var hs = Keys.Select(k => k.H).OrderBy(h => h).ToArray(); double median = hs.Length>0?hs[hs.Length/2]:1;
            // Row centre: the mean top of the row plus half the median key height.
            for (int i = 0; i < NR; i++) { var ks2 = Keys.Where(k => k.Row == i).ToArray(); RowC[i] = ks2.Length>0?ks2.Average(k=>k.Y)+median/2:i; }
            // VRow
            int bi = -1, bc = 0;
            // The row with the most digit codes (30..39) is taken as the number row; ties keep the
            // row with the smaller Y.
            for (int i = 0; i < NR; i++) { int c = Keys.Count(k => k.Row == i && k.Code >= 30 && k.Code <= 39); if (c > bc) { bc = c; bi = i; } }
            // Shift that puts the number row at VRow 1: a number row at Row 2 gives a shift of -1.
            // Without digits, the last row is placed at VRow 5.
            int shiftV = bi >= 0 ? (1 - bi) : 5 - (NR - 1);
            foreach (var k in Keys) k.VRow = k.Row + shiftV;
            // Virtual rows without a physical row get NaN and are filled next.
            for (int v = 0; v < 6; v++) { int ri = v - shiftV; RC[v] = ri >= 0 && ri < NR ? RowC[ri] : double.NaN; }
            for (int v = 0; v < 6; v++)
            {
                if (!double.IsNaN(RC[v])) continue;
                int lo=-1, hi=-1; double pr=0,pv=0;
                // Neighbours come only from virtual rows backed by a real row, never from rows
                // filled earlier in this loop.
                for (int a = v-1;a>=0;a--) if (!double.IsNaN(RC[a]) && (a-shiftV)>=0 && (a-shiftV)<NR) { lo=a; pr=RC[a]; break; }
                for (int b = v+1;b<6;b++) if (!double.IsNaN(RC[b]) && (b-shiftV)>=0 && (b-shiftV)<NR) { hi=b; pv=RC[b]; break; }
                // Interpolates between two real neighbours, else extrapolates one unit per row
                // from the single neighbour, else uses Y0 + 0.49 + v; RC[1] = 2 with no real row
                // above gives RC[0] = 1.
                RC[v] = lo >= 0 && hi >= 0 ? pr + (pv - pr) * (v - lo) / (hi - lo) : lo >= 0 ? pr + (v - lo) : hi >= 0 ? pv - (hi - v) : Y0 + 0.49 + v;
            }
            double cut = double.NegativeInfinity;
            // The right edge of the keys with codes 42, 49 and 40 ends the main block; if none of
            // them exist, every key counts as main.
            foreach (int c in new[] { 42, 49, 40 }) { var b = ByCode(c); if (b != null) cut = Math.Max(cut, b.X + b.W); }
            if (double.IsNegativeInfinity(cut)) cut = double.PositiveInfinity;
            foreach (var k in Keys) k.Main = k.X < cut - 0.1;
            for (int v = 0; v < 6; v++) { int vv = v; vrowMain[v] = Keys.Where(k => k.VRow == vv && k.Main).OrderBy(k => k.X).ToArray(); }
            NumRow = VRowMain(1); QRow = VRowMain(2);
            // Ni and Qi give each key's left-to-right position in virtual rows 1 and 2.
            for (int i = 0; i < NumRow.Length; i++) NumRow[i].Ni = i;
            for (int i = 0; i < QRow.Length; i++) QRow[i].Qi = i;
            // HasF needs all twelve codes 58..69. F uses those codes whenever at least one is
            // present, leaving nulls for missing ones, and falls back to the digit codes plus 45
            // and 46 only when none exist.
            int nf = 0; for (int i = 0; i < 12; i++) if (ByCode(58 + i) != null) nf++; HasF = nf >= 12;
            int[] fd = { 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46 };
            for (int i = 0; i < 12; i++) F[i] = nf > 0 ? ByCode(58 + i) : ByCode(fd[i]);
            // A key that appears in F twice keeps its first index.
            for (int i = 0; i < 12; i++) if (F[i] != null && F[i].Fi < 0) F[i].Fi = i;
            // Letter and digit groups by code range, matching ForChar.
            Letters = Keys.Where(k => k.Code >= 4 && k.Code <= 29).ToArray();
            Digits = Keys.Where(k => k.Code >= 30 && k.Code <= 39).ToArray();
            Alnum = Letters.Concat(Digits).ToArray();
            // Esc is the key with code 41, else the key with the smallest U + 2V, or null for an
            // empty layout.
            Esc = ByCode(41) ?? (n > 0 ? Keys.OrderBy(k => k.U + k.V * 2).First() : null);
        }
    }

    /// <summary>
    /// Base class for every effect; effect time t advances only through Step.
    /// </summary>
    public abstract class Fx
    {
        /// <summary>
        /// Layout shared by the effect, set by Init before Setup.
        /// </summary>
        public Geo g = null!;
        public double t;
        /// <summary>
        /// humanT is the effect time of the last human press, starting far in the past so that Idle
        /// holds from the start; Wall is passed as the timestamp of autopilot presses.
        /// </summary>
        public double humanT = -99, Wall;
        protected Random rnd = null!;
        /// <summary>
        /// Count of NaN channels that Frame has replaced with 0.
        /// </summary>
        public int NaNs;
        public virtual bool IsField => false;
        /// <summary>
        /// Order matters: Setup implementations read g and draw from rnd.
        /// </summary>
        public void Init(Geo geo, int seed) { g = geo; rnd = new Random(seed); Setup(); }
        protected virtual void Setup() { }
        protected virtual void Update(double dt) { }
        public virtual void Press(Key k, bool human, double at) { }
        public virtual RGB Color(Key k) => default;
        public virtual RGB Field(double u, double v, Key k) => default;
        public virtual bool Interactive => false;
        /// <summary>
        /// t advances before Update, so Update sees the time of the frame being prepared.
        /// </summary>
        public void Step(double dt) { t += dt; Update(dt); }
        /// <summary>
        /// A human press sets humanT, which suspends the autopilot in effects that check Idle.
        /// </summary>
        public void HumanPress(Key k, double at) { humanT = t; Press(k, true, at); }
        /// <summary>
        /// True when the last human press is more than s seconds old; with humanT = 10 and s = 5 it
        /// stays false until t passes 15.
        /// </summary>
        protected bool Idle(double s = 6) => t - humanT > s;
        protected double Rnd() => rnd.NextDouble();
        /// <summary>
        /// Uniform random element, or null for an empty list; Math.Min guards the top index.
        /// </summary>
        protected T? Pick<T>(IList<T> a) where T : class => a.Count > 0 ? a[Math.Min(a.Count - 1, (int)(Rnd() * a.Count))] : null;

        /// <summary>
        /// Five sample offsets: the centre and four points at ±0.27 of the key's width and height.
        /// </summary>
        static readonly double[] SX = { 0, -0.27, 0.27, -0.27, 0.27 }, SY = { 0, -0.27, -0.27, 0.27, 0.27 };
        public void Frame(RGB[] o)
        {
            var ks = g.Keys;
            // Writes one colour per key index, stopping at the shorter of Keys and o.
            for (int b = 0; b < ks.Length && b < o.Length; b++)
            {
                var k = ks[b]; RGB c;
                if (IsField)
                {
                    double rr = 0, rg = 0, rb = 0;
                    // Field effects are averaged over the five samples, which softens detail
                    // smaller than a key.
                    for (int s = 0; s < 5; s++) { var x = Field(k.U + SX[s] * k.W, k.V + SY[s] * k.H, k); rr += x.R; rg += x.G; rb += x.B; }
                    c = new RGB(rr / 5, rg / 5, rb / 5);
                }
                else c = Color(k);
                o[b] = new RGB(Cl(c.R), Cl(c.G), Cl(c.B));
            }
        }
        /// <summary>
        /// NaN becomes 0 and is counted; every other value is clamped to 0..1.
        /// </summary>
        double Cl(double x) { if (double.IsNaN(x)) { NaNs++; return 0; } return Clamp(x); }
    }

    /* ---- IV. texts ---- */
    sealed class Typer { public int ti, pos; public double next = .5; }
    /// <summary>
    /// Texts the autopilot types in order, wrapping back to the first.
    /// </summary>
    static readonly string[] TEXTS = { "hello peldera", "light follows every key", "the night is quiet", "type and the stars connect", "1024 lines today" };
    static readonly RGB WH = new(1, 1, 1);
    /// <summary>
    /// Types at most one character per call, once the due time is reached. After each text it waits
    /// 1.8 s and moves to the next; a space waits 0.34 s. Any other character presses its key, if
    /// ForChar finds one, and waits 0.13 to 0.30 s.
    /// </summary>
    static void TypeStep(Fx fx, Typer ty, Random rnd)
    {
        if (fx.t < ty.next) return;
        var s = TEXTS[ty.ti];
        if (ty.pos >= s.Length) { ty.ti = (ty.ti + 1) % TEXTS.Length; ty.pos = 0; ty.next = fx.t + 1.8; return; }
        char ch = s[ty.pos++];
        if (ch == ' ') { ty.next = fx.t + .34; return; }
        var k = fx.g.ForChar(ch); if (k != null) fx.Press(k, false, fx.Wall);
        ty.next = fx.t + .13 + rnd.NextDouble() * .17;
    }

    /// <summary>
    /// Effect registry: each entry holds a display name, a short id, a group tag (util, game, vis
    /// or key) and a factory that makes a fresh instance.
    /// </summary>
    public static readonly (string, string, string, Func<Fx>)[] All =
    {
        ("番茄钟", "pomo", "util", () => new Pomo()),
        ("时间进度", "dayprog", "util", () => new DayProg()),
        ("会议提醒", "meet", "util", () => new Meet()),
        ("电脑负载", "load", "util", () => new Load()),
        ("天色同步", "sky", "util", () => new Sky()),
        ("呼吸引导", "breath", "util", () => new Breath()),
        ("打地鼠", "mole", "game", () => new Mole()),
        ("节奏下落", "rhythm", "game", () => new Rhythm()),
        ("记忆跟随", "memory", "game", () => new Memory()),
        ("反应测试", "react", "game", () => new React()),
        ("藤蔓生长", "vine", "vis", () => new Vine()),
        ("霓虹招牌", "neon", "vis", () => new Neon()),
        ("水母", "jelly", "vis", () => new Jelly()),
        ("星轨", "trails", "vis", () => new Trails()),
        ("打字星座", "constel", "key", () => new Constel()),
        ("电路脉冲", "circuit", "key", () => new Circuit()),
        ("墨滴", "ink", "key", () => new Ink()),
        ("字母联觉", "synes", "key", () => new Synes()),
        ("磁吸", "magnet", "key", () => new Magnet()),
    };

    /* ---- V. utilities ---- */
    public sealed class Pomo : Fx
    {
        /// <summary>
        /// Cycle lengths in seconds: 25 minutes of focus, a 3.5 s alert and a 300 s break.
        /// </summary>
        public const double FOC = 25 * 60, AL = 3.5, BR = 300;
        static readonly RGB TOM = C(1,.26,.12), WARM = C(1,.7,.42), LEAF = C(.22,.95,.5);
        /// <summary>
        /// Elapsed drives the cycle instead of t and is set from outside.
        /// </summary>
        public double Elapsed;
        public override RGB Color(Key k)
        {
            // ci is the key's F index, or -1 for keys outside F.
            const double cyc = FOC + AL + BR; double x = Mod(Elapsed, cyc), ci = k.Fi;
            if (x < FOC)
            {
                // h counts down from 12 to 0 over the focus span, and F key ci shows what is left
                // of its twelfth. x = 900 gives h = 4.8: keys 0..3 are full, key 4 is at 0.8 and
                // pulsing, and the rest are dim.
                double h = (1 - x / FOC) * 12;
                // The Sm factor staggers the first fill left to right by 0.04 s per key.
                if (ci >= 0) { double f = Clamp(h - ci, 0, 1) * Sm(0, .5, x - ci * .04); if (ci == (int)Math.Floor(h)) f *= .72 + .28 * Math.Cos(t * TAU / 2.2); return Mix(Sc(TOM,.05), TOM, f); }
                return default;
            }
            if (x < FOC + AL)
            {
                // Alert: breathing with a 1.75 s period, warmer and brighter toward the centre.
                double p = x - FOC, breath = .5 - .5 * Math.Cos(TAU * p / 1.75), rr = g.Rad(k.U, k.V) / g.R;
                return Sc(Mix(WARM, TOM, rr * .7), (.06 + .9 * breath) * (1 - .35 * rr));
            }
            // Break: the same countdown over BR seconds, in green.
            double d = x - FOC - AL, h2 = (1 - d / BR) * 12;
            if (ci >= 0) { double f = Clamp(h2 - ci, 0, 1) * Sm(0, .5, d - ci * .04); return Mix(Sc(LEAF,.04), LEAF, f); }
            return default;
        }
    }

    /// <summary>
    /// Shows progress through the working hours on the number row and through the current hour on F
    /// or QRow.
    /// </summary>
    public sealed class DayProg : Fx
    {
        static readonly RGB IND = C(.28,.3,1), CY = C(.2,.85,1), GOLD = C(1,.7,.22), ORG = C(1,.45,.15);
        /// <summary>
        /// Hour of day, set from outside; its fractional part is progress through the hour.
        /// </summary>
        public double Hours = 12;
        RGB Bar(int i, int n, double cells, RGB c0, RGB c1)
        {
            // Cell i of n is full once cells reaches i + 1 and partly lit between i and i + 1.
            double f = Clamp(cells - i, 0, 1);
            double bri = .8 + .2 * Math.Cos(TAU * ((double)i / n * 1.5 - t * .4));
            // The partly filled cell is at least 0.25 bright and pulses with a 1.8 s period.
            if (f > 0 && f < 1) f = Math.Max(f, .25) * (.75 + .25 * Math.Cos(t * TAU / 1.8));
            return Mix(Sc(c0, .04), Sc(Mix(c0, c1, (double)i / Math.Max(1, n - 1)), bri), f);
        }
        public override RGB Color(Key k)
        {
            double h = Hours;
            // The number row shows progress from hour 9 to 18; Hours = 13.5 fills half the row.
            if (k.Ni >= 0) { int n = g.NumRow.Length; return Bar(k.Ni, n, Clamp((h - 9) / 9) * n, IND, CY); }
            // Progress through the current hour goes on F when the layout has all twelve F keys,
            // else on QRow; Hours = 13.5 fills 6 of 12 cells.
            if (g.HasF) { if (k.Fi >= 0) return Bar(k.Fi, 12, Fract(h) * 12, ORG, GOLD); }
            else if (k.Qi >= 0) { int n = g.QRow.Length; return Bar(k.Qi, n, Fract(h) * n, ORG, GOLD); }
            return default;
        }
    }

    /// <summary>
    /// Counts down to an event on Esc, with a flash spreading across the board as it nears.
    /// </summary>
    public sealed class Meet : Fx
    {
        static readonly RGB OR = C(1,.42,.06), PE = C(1,.74,.45), BASE = C(.5,.55,.7);
        /// <summary>
        /// Until is the time left before the event, NaN when unknown; NoData shows only a faint
        /// Esc.
        /// </summary>
        public bool NoData; public double Until = double.NaN;
        public override RGB Color(Key k)
        {
            // Distance from Esc with the vertical part stretched by 1.2; 99 when there is no Esc.
            Key? e = g.Esc; double d = e == null ? 99 : Hyp(k.U - e.U, (k.V - e.V) * 1.2);
            double u = Until;
            if (NoData) return k != e ? default : Sc(BASE, .14);
            // Beyond 300 or below -2.5 only a dim Esc remains. From 300 down to 60 Esc ramps up
            // with a slow pulse, as dwell reaches 10 at 60. From 60 to 0 Esc is full, and a flash
            // sweeps out from Esc during the first 3.6 units, delayed 0.07 per unit of distance.
            // After 0 it fades over 2.5.
            double dim; double flash = 0;
            if (double.IsNaN(u) || u > 300 || u < -2.5) dim = .06;
            else if (u > 60) { double dwell = (300 - u) / 24; dim = .06 + .8 * Sm(0, 10, dwell) * (.85 + .15 * Math.Cos(TAU * t / 2.6)); }
            else if (u > 0) { dim = 1; double fp = 60 - u - d * .07; flash = fp > 0 && fp < 3.6 ? Sq(Math.Sin(Math.PI * fp / 3.6)) : 0; }
            else dim = 1 - Sm(0, 2.5, -u);
            // The flash colour shifts from orange near Esc to peach over 16 SW.
            var fc = Sc(Mix(OR, PE, Clamp(d / (16 * g.SW))), .75 * flash);
            // Esc blends toward solid orange by dim; other keys show only the flash.
            return k == e ? Mix(fc, OR, dim) : fc;
        }
    }

    /// <summary>
    /// Bar meters: CPU on the number row and memory on QRow, with a red alert pulse elsewhere at
    /// high CPU.
    /// </summary>
    public sealed class Load : Fx
    {
        static readonly RGB GRN = C(.18,.9,.5), AMB = C(1,.66,.12), RED = C(1,.1,.08);
        static readonly RGB[] RMP = { GRN, GRN, AMB, RED };
        /// <summary>
        /// Targets are set from outside; cpu and mem ease toward them.
        /// </summary>
        public double CpuTarget = .3, MemTarget = .5; public double cpu = .3, mem = .5;
        /// <summary>
        /// Exponential easing at rates 5 and 3 per second, with each step capped at the full
        /// distance for long frames.
        /// </summary>
        protected override void Update(double dt) { cpu += (Clamp(CpuTarget) - cpu) * Math.Min(1, dt * 5); mem += (Clamp(MemTarget) - mem) * Math.Min(1, dt * 3); }
        /// <summary>
        /// Cell i lights once val·n exceeds i. The colour runs green to amber to red along the row,
        /// and every cell turns red as val goes from 0.86 to 0.96.
        /// </summary>
        static RGB Bar(int i, int n, double val) { double f = Clamp(val * n - i); double w = Sm(.86, .96, val); return Mix(Sc(GRN, .03), Mix(Ramp(RMP, (double)i / Math.Max(1, n - 1)), RED, w), f); }
        public override RGB Color(Key k)
        {
            if (k.Ni >= 0) return Bar(k.Ni, g.NumRow.Length, cpu);
            if (k.Qi >= 0) return Bar(k.Qi, g.QRow.Length, mem);
            // Other keys pulse red only at high cpu.
            double p = Sm(.86, .96, cpu) * (.6 + .4 * Math.Cos(t * TAU / 1.4));
            return Sc(RED, .09 * p);
        }
    }

    /// <summary>
    /// Sky colour for the hour of day: a vertical gradient with the sun, the moon and twinkling
    /// stars.
    /// </summary>
    public sealed class Sky : Fx
    {
        /// <summary>
        /// Keyframes of hour, sky-top colour and horizon colour; the entry at 24 repeats the one at
        /// 0, so the day wraps smoothly.
        /// </summary>
        static readonly (double t, RGB top, RGB hor)[] KF = {
            (0, C(.01,.02,.1), C(.03,.05,.2)),
            (4.5, C(.02,.03,.14), C(.08,.07,.26)),
            (6.0, C(.32,.34,.7), C(1,.62,.32)),
            (7.5, C(.42,.58,.92), C(1,.84,.5)),
            (10, C(.28,.58,1), C(.62,.86,1)),
            (14, C(.24,.56,1), C(.66,.88,1)),
            (16.8, C(.3,.48,.9), C(1,.78,.5)),
            (18.2, C(.4,.16,.6), C(1,.4,.12)),
            (19.6, C(.1,.04,.3), C(.42,.1,.3)),
            (21, C(.02,.03,.13), C(.05,.06,.22)),
            (24, C(.01,.02,.1), C(.03,.05,.2)),
        };
        public double Hours = 12;
        double h, day; RGB top, hor;
        protected override void Setup() => Update(0);
        protected override void Update(double dt)
        {
            h = Mod(Hours, 24);
            // Finds the keyframe segment holding h; i stops at Length-2 so that i+1 stays valid. h
            // = 12 lies in 10..14 with f = Sm(0, 1, 0.5) = 0.5.
            int i = 0; while (i < KF.Length - 2 && KF[i + 1].t <= h) i++;
            double f = Sm(0, 1, (h - KF[i].t) / (KF[i + 1].t - KF[i].t));
            // Colours are interpolated in the perceptual space.
            top = LabLerp(KF[i].top, KF[i + 1].top, f); hor = LabLerp(KF[i].hor, KF[i + 1].hor, f);
            // day is 1 in full daylight, ramping up over hours 5.6..7 and down over 17.8..19.4.
            day = Sm(5.6, 7, h) * (1 - Sm(17.8, 19.4, h));
        }
        public override RGB Color(Key k)
        {
            // Gradient from the top colour at VRow 0 to the horizon colour at VRow 5.
            double vr = Clamp(k.VRow / 5d);
            var bg = Mix(top, hor, Math.Pow(vr, 1.4));
            // sun path 6 -> 18
            if (h > 5.5 && h < 18.8)
            {
                // The sun crosses left to right between hours 6 and 18, highest at hour 12, and
                // fades in and out at the ends.
                double p = Clamp((h - 6) / 12);
                double sx = g.X0 + .6 + (g.W - 1.2) * p, sy = g.Y0 + (5.6 - 5 * Math.Sin(Math.PI * p)) * g.SH;
                var warm = Mix(C(1,.5,.16), C(1,.96,.82), Math.Sin(Math.PI * p));
                double dd = Sq(k.U - sx) + Sq((k.V - sy) * 1.3);
                bg = Add(bg, warm, Math.Exp(-dd / 2.6) * Sm(5.5, 6.4, h) * (1 - Sm(18.0, 18.8, h)));
            }
            // moon 18.5 -> 29.5
            double mp = Mod(h - 18.5 + 24, 24) / 11;
            // mp is the moon's progress over 11 hours from hour 18.5, across midnight; h = 2 gives
            // 7.5/11 ≈ 0.68.
            if (mp < 1)
            {
                double mx = g.X0 + .6 + (g.W - 1.2) * mp, my = g.Y0 + (5.4 - 4.6 * Math.Sin(Math.PI * mp)) * g.SH;
                double dd = Sq(k.U - mx) + Sq((k.V - my) * 1.3);
                bg = Add(bg, C(.72,.8,1), .7 * Math.Exp(-dd / .9) * Sm(0, .08, mp) * (1 - Sm(.92, 1, mp)));
            }
            // stars
            double s = Hash(k.I * 3.7, 1.3);
            // Stars twinkle on upper-row keys whose fixed hash exceeds 0.9, hidden in daylight.
            if (s > .9 && k.VRow <= 3) bg = Add(bg, C(.85,.9,1), (1 - day) * .55 * (.45 + .55 * Math.Sin(t * 2.2 + s * 40)));
            // The bottom row is dimmed.
            if (k.Row == g.NR - 1) bg = Sc(bg, .35);
            return bg;
        }
    }

    /// <summary>
    /// Paced breathing guide: the board brightens and dims with the breath while F counts down the
    /// seconds left in each phase.
    /// </summary>
    public sealed class Breath : Fx
    {
        static readonly RGB CY = C(.22,.85,1), LAV = C(.6,.48,1), DEEP = C(.16,.26,1);
        int p; double rem, lvl;
        RGB col;
        /// <summary>
        /// 0 is inhale, 1 is hold, 2 is exhale.
        /// </summary>
        public int Phase => p;
        protected override void Setup() => Update(0);
        protected override void Update(double dt)
        {
            // 19 s cycle: 4 s inhale, 7 s hold, 8 s exhale; rem is the number of seconds left in
            // the current phase.
            double m = Mod(t, 19);
            if (m < 4) { p = 0; rem = 4 - m; double u = Sm(0, 4, m); lvl = .06 + .94 * u; col = LabLerp(DEEP, CY, u); }
            else if (m < 11) { p = 1; rem = 11 - m; lvl = .97 + .03 * Math.Cos(t * 1.4); col = LabLerp(CY, LAV, Sm(4, 11, m)); }
            else { p = 2; rem = 19 - m; double u = Sm(11, 19, m); lvl = .06 + .94 * (1 - u); col = LabLerp(LAV, DEEP, u); }
        }
        public override RGB Color(Key k)
        {
            int ci = k.Fi;
            // F keys count down the phase: key ci is lit while ci < ceil(rem), so rem = 3.2 lights
            // keys 0..3.
            if (ci >= 0) return ci < Math.Ceiling(rem - 1e-6) ? Mix(col, WH, .35) : Sc(col, .05);
            double rr = g.Rad(k.U, k.V) / g.R;
            // Other keys follow lvl and are dimmer toward the edge.
            return Sc(col, Clamp(lvl * 1.25 - .32 * rr) * .92);
        }
    }

    /* ---- VI. games ---- */
    public sealed class Mole : Fx
    {
        static readonly RGB GOLD = C(1,.66,.08), LIME = C(.45,1,.3), RED = C(1,.12,.08);
        static readonly RGB[] SCORE = { GOLD, LIME };
        /// <summary>
        /// state is 0 while up, 1 when hit and 2 when missed or cleared; end is when it left state
        /// 0; aiAt and aiSkip plan the autopilot's press.
        /// </summary>
        public sealed class M { public Key k = null!; public double born, life, aiAt, end; public int state; public bool aiSkip; }
        class Blip { public Key k = null!; public double t; }
        public readonly List<M> moles = new();
        readonly List<Blip> blips = new();
        public int score, best, miss;
        /// <summary>
        /// over is the effect time when the game-over pause ends, and 0 during play; next is the
        /// earliest time of the next spawn.
        /// </summary>
        public double next = .8, over;
        Key[] pool = null!;
        readonly List<Key> tmp = new();
        public override bool Interactive => true;
        protected override void Setup()
        {
            // Moles use letters and digits in virtual rows 1..4. Keys with an F index are excluded
            // unless the layout has the full F set, because F shows the score.
            pool = g.Alnum.Where(k => k.VRow >= 1 && k.VRow <= 4 && (g.HasF || k.Fi < 0)).ToArray();
            if (pool.Length < 3) pool = g.Keys.Where(k => k.Lab && k.Fi < 0).ToArray();
            if (pool.Length < 3) pool = g.Keys;
        }
        protected override void Update(double dt)
        {
            if (over > 0)
            {
                // After the pause, score and misses reset.
                if (t > over) { over = 0; score = 0; miss = 0; next = t + .6; }
            }
            else
            {
                int active = moles.Count(m => m.state == 0);
                // A new mole appears only while fewer than two are up.
                if (t >= next && active < 2)
                {
                    // Lifetime shortens by 0.045 s per point, down to 0.7 s from score 25 on.
                    double life = Math.Max(.7, 1.8 - score * .045);
                    // Keys still holding a mole in any state are not reused.
                    tmp.Clear(); foreach (var k in pool) if (!moles.Any(m => m.k == k)) tmp.Add(k);
                    var c = Pick(tmp);
                    // The autopilot aims at 25% to 87% of the lifetime and skips 10% of moles.
                    if (c != null) moles.Add(new M { k = c, born = t, life = life, state = 0, aiAt = t + life * (.25 + Rnd() * .62), aiSkip = Rnd() < .1 });
                    next = t + life * (.5 + Rnd() * .5);
                }
                foreach (var m in moles)
                {
                    if (m.state != 0) continue;
                    if (t > m.born + m.life)
                    {
                        m.state = 2; m.end = t;
                        // The third miss ends the round: a 1.6 s pause begins and every mole still
                        // up is cleared.
                        if (++miss >= 3) { over = t + 1.6; foreach (var o in moles) if (o.state == 0) { o.state = 2; o.end = t; } }
                    }
                    else if (Idle(5) && !m.aiSkip && t >= m.aiAt) Press(m.k, false, Wall);
                }
            }
            // Finished moles stay 0.7 s for their hit or miss animation.
            for (int i = moles.Count - 1; i >= 0; i--) if (moles[i].state != 0 && t - moles[i].end >= .7) moles.RemoveAt(i);
            for (int i = blips.Count - 1; i >= 0; i--) if (t - blips[i].t >= .5) blips.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            if (over > 0) return;
            // The first matching mole that is up is hit; a press on no mole leaves a red blip.
            foreach (var m in moles) if (m.state == 0 && m.k == k) { m.state = 1; m.end = t; score++; best = Math.Max(best, score); return; }
            blips.Add(new Blip { k = k, t = t });
        }
        public override RGB Color(Key k)
        {
            RGB c = default;
            // F keys show score / 2: score 5 fills keys 0 and 1 and lights key 2 faintly.
            if (k.Fi >= 0) { double filled = score / 2.0; c = k.Fi < Math.Floor(filled) ? Sc(Ramp(SCORE, k.Fi / 11.0), .85) : k.Fi < filled ? Sc(GOLD, .3) : Sc(GOLD, .04); }
            // Esc reddens with each miss.
            if (k == g.Esc) c = Add(c, RED, .25 * miss);
            foreach (var m in moles)
            {
                double age = t - (m.state == 0 ? m.born : m.end);
                if (m.state == 0 && m.k == k) c = Add(c, GOLD, Sm(0, .12, age) * (.3 + .7 * (1 - age / m.life)));
                // A hit flashes the key and sends a ring outward at 6 units per second, reaching
                // keys within 2.6.
                if (m.state == 1)
                {
                    if (m.k == k) c = Add(c, Mix(LIME, WH, .4), Math.Exp(-age / .2));
                    else { double dd = Hyp(k.U - m.k.U, k.V - m.k.V); if (dd < 2.6) c = Add(c, LIME, .55 * Math.Exp(-Sq(dd - age * 6) / .35) * Math.Exp(-age / .25)); }
                }
                if (m.state == 2 && m.k == k) c = Add(c, RED, .5 * Math.Exp(-age / .3));
            }
            foreach (var b in blips) if (b.k == k) c = Add(c, RED, .3 * Math.Exp(-(t - b.t) / .15));
            // The game-over pause pulses everything red once.
            if (over > 0) { double dd = 1.6 - (over - t); c = Add(c, RED, .32 * Math.Sin(Math.PI * Clamp(dd / 1.6))); }
            return c;
        }
    }

    /// <summary>
    /// Falling-note rhythm game on four lane columns, judged on virtual row 3.
    /// </summary>
    public sealed class Rhythm : Fx
    {
        /// <summary>
        /// A note falls every BEAT seconds and becomes visible TRAVEL seconds before its time.
        /// </summary>
        const double BEAT = .6, TRAVEL = 1.6;
        /// <summary>
        /// Lane key codes; ForChar maps them to d, f, j and k.
        /// </summary>
        static readonly int[] LANES = { 7, 9, 13, 14 };
        /// <summary>
        /// 24-step pattern listing the lanes for each beat; new int[1] holds a single 0, meaning
        /// lane 0, and new int[0] is a rest.
        /// </summary>
        static readonly int[][] PAT = { new int[1], new[]{1}, new[]{2}, new[]{3}, new[]{3}, new[]{2}, new[]{1}, new int[1], new[]{0,3}, new int[0], new[]{1,2}, new int[0],
            new int[1], new[]{2}, new[]{1}, new[]{3}, new[]{0,2}, new int[0], new[]{1,3}, new int[0], new int[1], new[]{1}, new[]{2,3}, new int[0] };
        static readonly RGB CY = C(.2,.85,1), MG = C(1,.24,.7), PUR = C(.32,.12,.7);
        static readonly RGB[] LC = { CY, MG, MG, CY };
        public sealed class Note { public int L; public double time, ai; public bool hit, miss, skip; }
        class Flash { public int L; public double t; public bool good, soft; }
        /// <summary>
        /// Lane keys, null where the layout lacks the code.
        /// </summary>
        public Key[] lanes = new Key[4];
        public readonly List<Note> notes = new();
        readonly List<Flash> flashes = new();
        /// <summary>
        /// colL[k.I] is the lane whose column contains the key, or -1; colR is its virtual row
        /// 0..3, and row 3 is where notes are judged.
        /// </summary>
        int[] colL = null!, colR = null!;
        /// <summary>
        /// Index of the next beat to schedule.
        /// </summary>
        int n;
        public int combo, hits, misses;
        public override bool Interactive => true;
        protected override void Setup()
        {
            colL = new int[g.Keys.Length]; colR = new int[g.Keys.Length];
            Array.Fill(colL, -1);
            for (int s = 0; s < 4; s++)
            {
                var k = g.ByCode(LANES[s]);
                lanes[s] = k;
                if (k == null) continue;
                // A lane column is the main key on each virtual row 0..3 that is nearest to the
                // lane key's U.
                for (int v = 0; v < 4; v++) { var b = g.Nearest(v, k.U); if (b != null) { colL[b.I] = s; colR[b.I] = v; } }
            }
        }
        protected override void Update(double dt)
        {
            // Schedules every beat whose time falls before t + TRAVEL; at t = 0 that is only the
            // beat at 1.5.
            while (1.5 + n * BEAT < t + TRAVEL)
            {
                double time = 1.5 + n * BEAT;
                // Each note gets autopilot timing jitter of ±0.03 s and a 6% chance of being
                // skipped.
                foreach (int l in PAT[n % PAT.Length]) notes.Add(new Note { L = l, time = time, ai = (Rnd() - .5) * .06, skip = Rnd() < .06 });
                n++;
            }
            for (int i = 0; i < notes.Count; i++)
            {
                var nt = notes[i];
                if (nt.hit || nt.miss) continue;
                // A note not hit within 0.17 s after its time is missed, which breaks the combo.
                if (t > nt.time + .17) { nt.miss = true; combo = 0; misses++; flashes.Add(new Flash { L = nt.L, t = t, good = false }); }
                else if (Idle(5) && !nt.skip && t >= nt.time + nt.ai && lanes[nt.L] != null) Press(lanes[nt.L], false, Wall);
            }
            // Notes and flashes are discarded one BEAT after their time.
            for (int i = notes.Count - 1; i >= 0; i--) if (t - notes[i].time >= BEAT) notes.RemoveAt(i);
            for (int i = flashes.Count - 1; i >= 0; i--) if (t - flashes[i].t >= BEAT) flashes.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            // Presses on keys that are not lane keys are ignored.
            int l = Array.IndexOf(lanes, k); if (l < 0 || k == null) return;
            Note? best = null;
            foreach (var nt in notes)
            {
                // The hit window is ±0.17 s, and the closest eligible note in the lane wins.
                if (nt.L != l || nt.hit || nt.miss || Math.Abs(nt.time - t) >= .17) continue;
                if (best == null || Math.Abs(nt.time - t) < Math.Abs(best.time - t)) best = nt;
            }
            // A press with no note in range leaves a soft red flash.
            if (best != null) { best.hit = true; combo++; hits++; flashes.Add(new Flash { L = l, t = t, good = true }); }
            else flashes.Add(new Flash { L = l, t = t, good = false, soft = true });
        }
        public override RGB Color(Key k)
        {
            // bp is the beat phase, 0..1; virtual rows 4 and up flash faintly on each beat.
            double bp = Fract((t - 1.5) / BEAT);
            RGB c = k.VRow < 4 ? default : Sc(PUR, .05 * Math.Exp(-bp / .14));
            int L = colL[k.I];
            if (L >= 0)
            {
                double y0 = g.RC[0], y1 = g.RC[3];
                foreach (var nt in notes)
                {
                    if (nt.L != L || nt.hit) continue;
                    // Note height moves from RC[0] when the note appears to RC[3] at its time; 0.8
                    // s early puts it halfway.
                    double y = y0 + (y1 - y0) * (1 - (nt.time - t) / TRAVEL);
                    double dy = k.V - y;
                    // Gaussian head plus a faint tail above it, the tail shown only once the head
                    // is near or below RC[0].
                    double sh = Math.Exp(-Sq(dy / .42)); if (dy < 0) sh += .3 * Math.Exp(dy / .7) * (y > y0 - .3 ? 1 : 0);
                    if (nt.miss) sh *= .3;
                    c = Add(c, LC[L], sh);
                }
                // The judgement row keeps a faint lane marker and shows hit flashes in white and
                // misses in red.
                if (colR[k.I] == 3)
                {
                    c = Add(c, LC[L], .16);
                    foreach (var f in flashes) if (f.L == L) { double age = t - f.t; c = f.good ? Add(c, WH, Math.Exp(-age / .15)) : Add(c, C(1, .1, .1), (f.soft ? .25 : .55) * Math.Exp(-age / .22)); }
                }
            }
            return c;
        }
    }

    /// <summary>
    /// Sequence memory game: watch a growing sequence of keys, then repeat it.
    /// </summary>
    public sealed class Memory : Fx
    {
        static readonly RGB VIO = C(.62,.4,1), GRN = C(.3,1,.58), RED = C(1,.1,.1);
        /// <summary>
        /// Show plays the sequence, Input waits for it, and Ok and Fail are short result phases.
        /// </summary>
        public enum Ph { Show, Input, Ok, Fail }
        /// <summary>
        /// pt is when the current phase began; idx is the next position to enter.
        /// </summary>
        public Ph phase; public double pt, aiNext; public int idx;
        public readonly List<Key> seq = new();
        readonly List<(Key k, double t)> flashes = new();
        Key[] pool = null!;
        /// <summary>
        /// Longest completed sequence, starting at 3.
        /// </summary>
        public int best = 3;
        const double STEP = .62;
        public override bool Interactive => true;
        protected override void Setup()
        {
            // Sequence keys are letters, or Lab keys when there are fewer than three letters.
            pool = g.Letters.Length >= 3 ? g.Letters : g.Keys.Where(k => k.Lab).ToArray();
            if (pool.Length < 2) pool = g.Keys;
            NewSeq(3);
        }
        void NewSeq(int n)
        {
            seq.Clear(); if (pool.Length == 0) return;
            int g2 = 0;
            // Builds n keys with no immediate repeats when the pool has at least two; the 1000-try
            // bound ends the loop otherwise.
            while (seq.Count < n && g2++ < 1000) { var c = Pick(pool)!; if (pool.Length < 2 || seq.Count == 0 || c != seq[^1]) seq.Add(c); }
        }
        protected override void Update(double dt)
        {
            double dur = t - pt;
            // Show lasts a 0.5 s lead-in, one STEP per key and 0.1 s more; 4 keys take 3.08 s.
            if (phase == Ph.Show && dur > .5 + seq.Count * STEP + .1) { phase = Ph.Input; pt = t; idx = 0; aiNext = t + .7; }
            else if (phase == Ph.Input && Idle() && t >= aiNext && seq.Count > 0)
            {
                // After six idle seconds the autopilot enters keys and errs with probability 0.02
                // + 0.018 per key, swapping in a different key.
                bool ok = Rnd() > .02 + seq.Count * .018;
                var want = seq[idx]; var k = want;
                if (!ok && pool.Length > 1) { int gc = 0; while (k == want && gc++ < 100) k = Pick(pool)!; }
                Press(k, false, Wall); aiNext = t + .32 + Rnd() * .3;
            }
            else if (phase == Ph.Ok && dur > 1.3)
            {
                Key c; int gc = 0;
                // 1.3 s after a success, a key different from the last is appended and the longer
                // sequence is shown; 1.5 s after a failure the game restarts with three keys.
                do { c = Pick(pool)!; if (pool.Length <= 1 || c != seq[^1]) break; } while (gc++ < 100);
                seq.Add(c); phase = Ph.Show; pt = t;
            }
            else if (phase == Ph.Fail && dur > 1.5) { NewSeq(3); phase = Ph.Show; pt = t; }
            for (int i = flashes.Count - 1; i >= 0; i--) if (t - flashes[i].t >= .6) flashes.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            if (phase != Ph.Input || seq.Count == 0) return;
            flashes.Add((k, t));
            // A correct key advances idx, and completing the sequence switches to Ok; a wrong key
            // switches to Fail.
            if (k == seq[idx]) { if (++idx == seq.Count) { phase = Ph.Ok; pt = t; best = Math.Max(best, seq.Count); } }
            else { phase = Ph.Fail; pt = t; }
        }
        public override RGB Color(Key k)
        {
            double dur = t - pt; RGB c = default;
            if (phase == Ph.Show)
            {
                // ix is the step being shown; each key lights for about 0.5 s of its 0.62 s slot.
                double ix = Math.Floor((dur - .5) / STEP), p = dur - .5 - ix * STEP;
                if (ix >= 0 && ix < seq.Count && seq[(int)ix] == k) c = Add(c, VIO, Sm(0, .06, p) * (1 - Sm(.4, .55, p)));
            }
            // Keys already entered stay faintly lit.
            if (phase == Ph.Input) for (int i = 0; i < idx; i++) if (seq[i] == k) c = Add(c, VIO, .22);
            foreach (var f in flashes) if (f.k == k) c = Add(c, Mix(VIO, WH, .5), Math.Exp(-(t - f.t) / .22));
            // A success wave spreads outward from the centre, delayed 0.05 s per unit of Rad.
            if (phase == Ph.Ok) { double p = dur - g.Rad(k.U, k.V) * .05; c = Add(c, GRN, .6 * Math.Sin(Math.PI * Clamp(p / 1))); }
            // A failure blinks red twice over 1.2 s.
            if (phase == Ph.Fail && dur < 1.2) c = Add(c, RED, .7 * Sq(Math.Sin(Math.PI * Fract(dur / .6))));
            return c;
        }
    }

    /// <summary>
    /// Reaction-time test: after a random wait a target key lights, and the time to press it is
    /// shown as a colour.
    /// </summary>
    public sealed class React : Fx
    {
        static readonly RGB GRN = C(.15,1,.35), YEL = C(1,.82,.12), RED = C(1,.14,.08);
        static readonly RGB[] RMP = { GRN, YEL, RED };
        public enum Ph { Wait, Go, Result, Early }
        /// <summary>
        /// rt is the last reaction time in ms, 3000 on timeout; bestRt of 0 means none yet; goWall
        /// is Wall when Go began; dur is the Wait length.
        /// </summary>
        public Ph phase; public double pt, rt, bestRt, goWall, aiRT, dur = 2;
        public Key? target; public bool byAI, timeout;
        Key[] pool = null!;
        readonly List<(Key k, double t)> blips = new();
        public override bool Interactive => true;
        protected override void Setup() => pool = g.Letters.Length > 0 ? g.Letters : g.Keys;
        protected override void Update(double dt)
        {
            double d = t - pt;
            // After the wait a random target lights, and the autopilot plans an answer after 0.22
            // to 0.52 s.
            if (phase == Ph.Wait && d > dur) { phase = Ph.Go; pt = t; target = Pick(pool)!; goWall = Wall; aiRT = .22 + Rnd() * .3; byAI = false; }
            else if (phase == Ph.Go)
            {
                // An idle autopilot presses at its planned time; otherwise 3 s without the right
                // key counts as a timeout.
                if (Idle(5) && d >= aiRT) { byAI = true; Press(target!, false, Wall); }
                else if (d > 3) { phase = Ph.Result; pt = t; rt = 3000; timeout = true; }
            }
            else if (phase == Ph.Result || phase == Ph.Early) { if (d > 2.3) { phase = Ph.Wait; pt = t; dur = 1.4 + Rnd() * 2.4; timeout = false; } }
            for (int i = blips.Count - 1; i >= 0; i--) if (t - blips[i].t >= .5) blips.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            // Any press during Wait is a false start.
            if (phase == Ph.Wait) { phase = Ph.Early; pt = t; return; }
            if (phase != Ph.Go) return;
            // Wrong keys during Go only blip red.
            if (k != target) { blips.Add((k, t)); return; }
            // A human's time is the press timestamp minus goWall: 0.31 gives 310 ms.
            rt = byAI ? aiRT * 1000 : Math.Max(0, (at - goWall) * 1000);
            // bestRt keeps the minimum once it has a value.
            bestRt = bestRt > 0 ? Math.Min(bestRt, rt) : rt;
            phase = Ph.Result; pt = t; timeout = false;
        }
        public override RGB Color(Key k)
        {
            double d = t - pt; RGB c = default;
            // During Go only the target is lit.
            if (phase == Ph.Go) { c = Sc(c, .6); if (k == target) c = GRN; }
            if (phase == Ph.Result && target != null)
            {
                // Result colour runs from green at 200 ms through yellow at 400 ms to red at 600
                // ms and above.
                var col = Ramp(RMP, Clamp((rt - 200) / 400));
                double dd = Hyp(k.U - target.U, k.V - target.V);
                // A ring expands from the target at 14 units per second and fades out by 2.3 s.
                double ring = Sm(d * 14 + .5, d * 14 - .5, dd);
                c = Add(Sc(c, .4), col, ring * .6 * (1 - Sm(1.5, 2.3, d)));
                if (k == target) c = col;
            }
            if (phase == Ph.Early) c = Add(c, C(1, .58, .1), .55 * Math.Exp(-d / .5));
            foreach (var b in blips) if (b.k == k) c = Add(c, RED, .35 * Math.Exp(-(t - b.t) / .15));
            return c;
        }
    }
}
