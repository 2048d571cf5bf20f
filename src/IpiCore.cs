using System;
using System.Linq;

namespace DeviceBattery
{
    // 灯效算法核心：swp 横扫、pty 庆典波前、prism 频段彩虹屏、starry 星闪、aurora 涟漪。
    // 楔形距离 pts = max(|nx|, |ny|·Hy)（矩形键位壳的 L∞ 范数），波前随时间向外推。
    internal static class IpiCore
    {
        // 键位坐标（归一化）与纵向高度比 Hy。
        public sealed record Pts(double[] X, double[] Y, double Hy);

        // -------- 确定性扰动 --------
        static double Hash(int a, int b)
        {
            unchecked
            {
                // Wraparound is intended. The result is deterministic in [0, 1] and can be exactly
                // 1.0, which is why the palette indexes below clamp with Math.Min.
                int h = (a * 374761393) + (b * 668265263);
                h = (h ^ ((int)((uint)h >> 13))) * 1274126177;
                return (uint)(h ^ ((int)((uint)h >> 16))) / 4294967295.0;
            }
        }
        static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));
        static double Smooth(double a, double b, double v)
        {
            // a and b must differ, or the division yields Infinity or NaN.
            double u = Clamp01((v - a) / (b - a));
            return u * u * (3 - 2 * u);
        }

        // 线性混合 a→b
        static RGB Mix(RGB a, RGB b, double u) =>
            new RGB(a.R + (b.R - a.R) * u, a.G + (b.G - a.G) * u, a.B + (b.B - a.B) * u);
        // 色相（度）→ 满饱和满亮度 RGB
        static RGB Hue(double deg)
        {
            double h = deg / 60 % 6;
            // C# % keeps the sign, so negative degrees are shifted up. For example, -30° gives u =
            // 5.5, which becomes RGB(1, 0, 0.5).
            double u = h < 0 ? h + 6 : h;
            double Ch(double k) => Clamp01(Math.Abs((u + k) % 6 - 3) - 1);
            return new RGB(Ch(0), Ch(4), Ch(2));
        }

        // -------- swp：横扫光带 --------
        static double SwHue(int n) => ((n * 137.5) + (80 * Hash(n, 71))) % 360;
        static readonly RGB[] StarPal = new[]
        {
            new RGB(1, 0.42, 0.76), new RGB(0.3, 0.92, 1),
            new RGB(0.7, 0.45, 1), new RGB(0.42, 1, 0.58),
            new RGB(1, 0.63, 0.3), new RGB(1, 0.88, 0.38),
            new RGB(0.42, 0.62, 1),
        };
        const double SwSpeed = 3;     // 横扫速度
        const double SwRest = 0.4;    // 单侧停顿
        const double SwPad = 0.05;
        const double SwEdge = 0.45;   // 楔形边缘

        public static RGB[] Sweep(double t, Pts p)
        {
            // Each phase crosses its travel distance plus 0.1 at SwSpeed, then rests. With Hy =
            // 0.5 the phases last about 0.767 s and 1.1 s, for a 3.73 s cycle.
            double[] durs = new[] { 2 * p.Hy, 2, 2 * p.Hy, 2 }.Select(v => ((v + .1) / SwSpeed) + SwRest).ToArray();
            double cycleLen = durs[0] + durs[1] + durs[2] + durs[3];
            double cycle = Math.Floor(t / cycleLen);
            double tL = t - cycle * cycleLen;
            // s stops at 3, so any leftover time stays in the last phase.
            int s = 0; for (; s < 3 && tL >= durs[s]; s++) tL -= durs[s];
            long qIdx = (long)cycle * 4 + s;
            // The previous index's colour is what the band replaces. The first phase uses index
            // -1.
            RGB cNew = Hue(SwHue((int)qIdx)), cOld = Hue(SwHue((int)qIdx - 1));
            double boundary = tL * SwSpeed - SwPad;
            var outp = new RGB[p.X.Length];
            for (int i = 0; i < outp.Length; i++)
            {
                double nx = p.X[i], ny = p.Y[i];
                // Distance from the starting edge: y = Hy, x = -1, y = -Hy, x = 1.
                double d = s switch { 0 => p.Hy - ny, 1 => nx + 1, 2 => ny + p.Hy, _ => 1 - nx };
                outp[i] = Mix(cOld, cNew, Smooth(0, SwEdge, boundary - d));
            }
            return outp;
        }

        // -------- pty：party / 庆典，鼓点触发楔形波前 --------
        const double PtLife = 0.46, PtGrow = 2.2, PtAspect = 1.5, PtHalf = 0.12;

        public static RGB[] Party((double age, int hue)[] beats, Pts p)
        {
            var front = beats.Where(b => b.age >= 0 && b.age < PtLife).Select(b =>
            {
                // fade would reach 0 at 0.8 s, but fronts are dropped at PtLife, where fade is
                // about 0.43.
                double fade = Math.Max(0, 1 - 1.25 * b.age);
                var hue = Hue(470.0 * b.age);
                return (pts: SwPad + PtGrow * b.age, col: new RGB(hue.R * fade, hue.G * fade, hue.B * fade));
            }).ToArray();
            var o = new RGB[p.X.Length];
            for (int i = 0; i < o.Length; i++)
            {
                // L∞ distance with y stretched by PtAspect. When fronts overlap, the first
                // matching beat in array order wins.
                double pt = Math.Max(Math.Abs(p.X[i]), Math.Abs(p.Y[i]) * PtAspect);
                o[i] = RGB.Black;
                foreach (var f in front)
                    if (Math.Abs(pt - f.pts) < PtHalf) { o[i] = f.col; break; }
            }
            return o;
        }

        // -------- prism：频段驱动的彩虹屏，鼓点闪白 --------
        const double PmFlash = 0.33;

        // 频段线性插值，u ∈ [0,1]
        static double Band(double[] b, double u)
        {
            // Empty bands read 0, and a single band is flat.
            if (b.Length <= 1) return b.Length == 1 ? b[0] : 0;
            double x = Clamp01(u) * (b.Length - 1);
            // Capping i keeps u = 1 on the last segment with fr = 1 instead of reading past the
            // end.
            int i = Math.Min(b.Length - 2, (int)x);
            double fr = x - i;
            return b[i] + (b[i + 1] - b[i]) * fr;
        }

        public static RGB[] Prism(double[] bands, (double age, int hue)[] beats, Pts p)
        {
            double flash = 0;
            foreach (var b in beats)
                if (b.age >= 0) flash = Math.Max(flash, 1 - b.age / PmFlash);
            var white = new RGB(1, 1, 1);
            var o = new RGB[p.X.Length];
            for (int i = 0; i < o.Length; i++)
            {
                double ax = Math.Min(1, Math.Abs(p.X[i]));
                double ay = Math.Abs(p.Y[i]);
                // Band clamps its input, so every key beyond |x| ≈ 0.67 reads the last band.
                double level = Band(bands, ax * PtAspect);
                double height = (1 - 0.8 * Smooth(0.2, 0.55, ax)) * (0.25 * Clamp01(level * 6) + 3 * level);
                RGB c = RGB.Black;
                // A 0.03-wide soft edge: ay equal to height gives 0.5.
                double fill = Clamp01((height - ay) / 0.03 + 0.5);
                if (fill > 0)
                {
                    double hueLow = 200 + 100 * Math.Exp(-Math.Pow(ax / 0.16, 2)) - 120 * Smooth(SwEdge, 1, ax);
                    double hueHigh = 300 - 120 * Smooth(0, 0.8, ax);
                    double rise = Clamp01((ay - SwPad) / PtHalf) * (1 - Smooth(SwRest, 0.7, ax));
                    double core = 0.92 * Math.Exp(-Math.Pow(ax / 0.32, 2)) * (1 - Smooth(0, 0.3, ay));
                    c = Mix(Hue(hueLow + (hueHigh - hueLow) * rise), white, core);
                    c = new RGB(c.R * fill, c.G * fill, c.B * fill);
                }
                o[i] = flash > 0 ? Mix(c, white, flash) : c;
            }
            return o;
        }

        // -------- starry：随机星闪背景 --------
        public static RGB Starry(double t, int slot)
        {
            double period = 2.8 + 2.6 * Hash(slot, 11);          // STARRY_PERIOD
            // The per-key offset desynchronises the keys. The ci*3+1 and ci*3+2 streams pick
            // duration and colour independently per cycle.
            double ph = (t / period) + Hash(slot, 12) * 7;
            double cyc = Math.Floor(ph), frac = ph - cyc;
            int ci = (int)cyc;
            double dur = 0.55 + 0.3 * Hash(slot, ci * 3 + 1);    // STARRY_DUR
            if (frac >= dur) return RGB.Black;
            // sin² is zero at both ends of the lit span, so a star never pops on or off.
            double b = Math.Pow(Math.Sin(Math.PI * frac / dur), 2);
            int ci2 = (int)(Hash(slot, ci * 3 + 2) * StarPal.Length);
            return StarPal[Math.Min(StarPal.Length - 1, ci2)].Scale(b);
        }

        // -------- aurora：调色板循环底噪 + 涟漪 + 新星 --------
        static readonly RGB[] AuroraPal = new[]
        {
            new RGB(0.2, 0.35, 1), new RGB(0.55, 0.3, 1),
            new RGB(1, 0.4, 0.78), new RGB(0.22, 0.88, 1),
        };
        static readonly RGB[] RipplePal = new[]
        {
            new RGB(0.92, 0.95, 1), new RGB(1, 0.5, 0.85),
            new RGB(0.4, 1, 0.95), new RGB(0.75, 0.55, 1),
            new RGB(1, 0.85, 0.45), new RGB(0.5, 1, 0.62),
        };

        // CYC 插值：调色板循环，段内 smoothstep 渐变
        static RGB Cyc(RGB[] p, double u)
        {
            // Wraps u into [0, 1) even when it is negative.
            double d = (u - Math.Floor(u)) * p.Length;
            double fr = d - Math.Floor(d);
            double fs = fr * fr * (3 - 2 * fr);
            int i = (int)d % p.Length;
            return RGB.Lerp(p[i], p[(i + 1) % p.Length], fs);
        }
        public static RGB AuroraRipple(double t, int slot, double x, double y, double width = 1.0)
        {
            double V = Math.Sin(x * 2.3 + t * 0.21 + Math.Sin(y * 2.0 - t * 0.13) * 1.4);
            double B = Math.Sin(x * 1.3 - y * 1.9 - t * 0.17);
            RGB bg = Cyc(AuroraPal, 0.2 * V + 0.14 * B + x * 0.6 + t * 0.03);
            double v = 0.55 + 0.18 * (V * 0.5 + 0.5) + 0.08 * B;
            double R = bg.R * v, G = bg.G * v, BC = bg.B * v;
            // Ripples spawn every 0.8 s and live 2.4 s, so at most three overlap: the current one
            // and the two before it.
            int first = (int)Math.Floor(t / 0.8);
            for (int k = 0; k < 3; k++)
            {
                int n = first - k; double age = t - n * 0.8;
                if (age < 0 || age >= 2.4) continue;                           // RPL_LIFE = 2.4
                double ox = SwPad + 0.9 * Hash(n, 31), oy = 0.15 + 0.7 * Hash(n, 32);
                double nx = (x - ox) * 2.7291666666666665, ny = y - oy;
                double r = Math.Sqrt(nx * nx + ny * ny);
                double rad = age * 0.55;                                        // 速度 0.55
                double band = Math.Exp(-Math.Pow((r - rad) / (0.09 * width), 2)) * Math.Pow(1 - age / 2.4, 1.2) * 1.1;   // 环宽 0.09
                RGB c = RipplePal[Math.Min(RipplePal.Length - 1, (int)(Hash(n, 33) * RipplePal.Length))];
                R += c.R * band; G += c.G * band; BC += c.B * band;
            }
            // 新星：每键小概率闪烁，快速升起后指数衰减
            double sl = t * 1.1 + Hash(slot, 41) * 50; double sC = Math.Floor(sl), sF = sl - sC;
            int sCi = (int)sC;
            if (Hash(slot, sCi + 977) < 0.06)             // 每周期每键 6% 的新星
            {
                // Rises at 20 per second, then decays. At sF = 0.05 the value is about 0.8.
                double flash = Math.Exp(-sF * 4.5) * Math.Min(1.0, sF * 20);
                RGB fc = RipplePal[Math.Min(RipplePal.Length - 1, (int)(Hash(slot, sCi + 31) * RipplePal.Length))];
                R += fc.R * flash; G += fc.G * flash; BC += fc.B * flash;
            }
            // Every added term is non-negative, so only the upper bound needs clamping.
            return new RGB(Math.Min(1, R), Math.Min(1, G), Math.Min(1, BC));
        }

        // -------- emb：暖橙基底与放电 --------
        static readonly RGB EmBase = new RGB(0.33, 0.085, 0);
        static readonly RGB[] EmCols = new[]
        {
            new RGB(0.96, 0.18, 0), new RGB(0.96, 0.55, 0),
        };
        const int EmN = 38;                            // 放电槽数
        const double EmDur = 0.5, EmRadius = 0.2;      // 一次放电亮多久(周期的比例)、多大

        // 暖橙基底上,EmN 个放电槽各按自己的周期在随机位置亮起一团橙火,sin² 起落
        public static RGB[] Embers(double t, Pts p)
        {
            var outp = new RGB[p.X.Length];
            for (int i = 0; i < outp.Length; i++) outp[i] = EmBase;
            for (int k = 0; k < EmN; k++)
            {
                double ph = t / (1.2 + 1.6 * Hash(k, 51)) + Hash(k, 52) * 9;
                int cyc = (int)Math.Floor(ph);
                double frac = ph - cyc;
                if (frac >= EmDur) continue;
                double env = Math.Pow(Math.Sin(Math.PI * frac / EmDur), 2);
                // Each cycle lights at a new spot within the key shell: x in [-1, 1], y in [-Hy, Hy].
                double sx = Hash(k, cyc * 2 + 53) * 2 - 1, sy = (Hash(k, cyc * 2 + 54) * 2 - 1) * p.Hy;
                RGB c = EmCols[Math.Min(EmCols.Length - 1, (int)(Hash(k, cyc + 55) * EmCols.Length))];
                for (int i = 0; i < outp.Length; i++)
                {
                    double d = Math.Sqrt(Math.Pow(p.X[i] - sx, 2) + Math.Pow(p.Y[i] - sy, 2));
                    double u = env * Smooth(EmRadius, 0, d);
                    if (u > 0) outp[i] = Mix(outp[i], c, u);
                }
            }
            return outp;
        }
    }
}
