using System;

namespace DeviceBattery
{
    // Showcase shows built on the TransFx helpers.
    internal static class OriginalShows
    {
        private static readonly RGB RED = new RGB(1.0, 0.015, 0.06);

        /// <summary>
        /// Times are in seconds, and every term below is keyed to t.
        /// </summary>
        public static RGB TypeLove(double t, TransFx.K k, TransFx.G g)
        {
            // nx and ny are 0 at g.x0 / g.y0 and 1 at x0 + W / y0 + H.
            double nx = (k.u - g.x0) / g.W, ny = (k.v - g.y0) / g.H;
            double t1 = TransFx.LoveText(k);
            // A per-key heart value takes precedence. Otherwise the heart is centred at nx 0.5, ny
            // 0.55, with both axes in units of 0.4 of the height so its shape does not stretch
            // with W.
            double hmsk = k.heart ?? TransFx.HeartMask((nx - 0.5) * g.W / (g.H * 0.4),
                                                       (0.55 - ny) / 0.4);
            // cx climbs 0→1 over t 0–3 and holds to 8. It returns to 0 by 11 and stays there until
            // 12. It climbs again by 15, holds from 17 to 20 and is back at 0 by 23. At t = 9.5,
            // cx = 0.5.
            double cx = t < 8 ? TransFx.Clamp(t / 3, 0, 1)
                : t < 12 ? 1 - TransFx.Clamp((t - 8) / 3, 0, 1)
                : t < 17 ? TransFx.Clamp((t - 12) / 3, 0, 1)
                : 1 - TransFx.Clamp((t - 20) / 3, 0, 1);
            // Measured in the units of u, not normalized ones, so the band's width stays about
            // 0.35 whatever W is.
            double wave = Math.Exp(-Math.Pow((nx - cx) * g.W / 0.35, 2));
            double dim = 1 - TransFx.Sm(cx - 0.035, cx + 0.035, nx);
            // Between 4 s and 8 s this swings between 0.1 and 1.0 with a 2 s period. At t = 5 it
            // is 0.1.
            double round = t > 4 && t < 8 ? 0.55 + 0.45 * Math.Cos((t - 4) * Math.PI) : 1.0;
            RGB wavePx = TransFx.Sc(RED, t1 * dim * round * (1 - TransFx.Sm(11, 12, t)));
            RGB heart = TransFx.Sc(TransFx.Mix(RED, TransFx.PURP, TransFx.Sm(17, 20, t)),
                                   hmsk * dim * TransFx.Sm(12, 12.6, t));
            // The 1e-5 nudge keeps a key whose nx * 23 lands just under a whole number by rounding
            // error in the intended cell. floor(t * 18) reshuffles the 23 by 7 cells 18 times a
            // second.
            double hx = Math.Floor(nx * 23 + 1e-5), hy = Math.Floor(ny * 7 + 1e-5);
            double hit = TransFx.Hash(hx, hy + Math.Floor(t * 18));
            RGB splash = TransFx.Sc(TransFx.MAG, TransFx.Sm(10.8, 11.5, t)
                                                * (1 - TransFx.Sm(12.3, 13, t))
                                                * (hit > 0.74 ? 1 : 0));
            return TransFx.Mx(TransFx.Mx(wavePx, heart),
                              TransFx.Mx(splash, TransFx.Sc(TransFx.WHT, wave * (1 - TransFx.Sm(23, 24, t)))));
        }

        // Three colored arc bands sweeping outward, later giving way to a heart.
        public static RGB FarArcs(double t, TransFx.K k, TransFx.G g)
        {
            double nx = (k.u - g.x0) / g.W, ny = (k.v - g.y0) / g.H;
            // Each band is a Gaussian ring around a centre far outside the grid (here nx -4, ny
            // -3), so across the keys it reads as a gentle arc. The offsets 0, 4 and 8 added to t
            // stagger the three bands.
            double r = Math.Exp(-Math.Pow((Hypot((nx + 4) * g.W, (ny + 3) * g.H)
                - (4 * g.W + TransFx.Fm(t, 12) * g.W / 7)) / (g.H * 0.24), 2));
            double yl = Math.Exp(-Math.Pow((Hypot((nx - 5) * g.W, (ny - 4) * g.H)
                - (3.8 * g.W + TransFx.Fm(t + 4, 12) * g.W / 7)) / (g.H * 0.28), 2));
            double ma = Math.Exp(-Math.Pow((Hypot((nx - 2) * g.W, (ny + 9) * g.H)
                - (8 * g.H + TransFx.Fm(t + 8, 12) * g.W / 7)) / (g.H * 0.3), 2));
            RGB live = TransFx.Mx(TransFx.Sc(TransFx.Mix(RED, TransFx.PURP, TransFx.Sm(3, 9, t)), r),
                                  TransFx.Mx(TransFx.Sc(TransFx.YEL, yl), TransFx.Sc(TransFx.MAG, ma)));
            double msk = k.heart ?? TransFx.HeartMask((nx - 0.5) * g.W / (g.H * 0.4),
                                                      (0.55 - ny) / 0.4);
            RGB heart = TransFx.Mix(TransFx.Sc(RED, msk), TransFx.Sc(TransFx.PURP, TransFx.LoveText(k)), TransFx.Sm(15, 17, t));
            // Subtracting nx delays the switch by up to one second for keys further right.
            RGB px = TransFx.Mix(live, heart, TransFx.Sm(10.5, 13, t - nx));
            // Flickering hashed blocks take over near the end.
            double ph = TransFx.Hash(Math.Floor(nx * 22 + 1e-5), Math.Floor(ny * 6 + 1e-5));
            // ph fixes each cell's threshold and end time. Adding floor(t * 5) to the row gives
            // the colour a new value five times a second.
            RGB bits = TransFx.Sc(TransFx.Mix(RED, TransFx.PURP,
                        TransFx.Hash(Math.Floor(nx * 22 + 1e-5), Math.Floor(ny * 6 + 1e-5) + Math.Floor(t * 5))),
                        TransFx.Sm(0.2, 0.5, ph) * (1 - TransFx.Sm(19 + ph * 2, 23 + ph, t)));
            return TransFx.Sc(TransFx.Mix(px, bits, TransFx.Sm(18, 20, t)),
                              TransFx.Sm(0, 0.8, t) * (1 - TransFx.Sm(23, 24, t)));
        }

        private static double Hypot(double x, double y) { return Math.Sqrt(x * x + y * y); }

        public static RGB CupidArrow(double t, TransFx.K k, TransFx.G g)
        {
            double nx = (k.u - g.x0) / g.W, ny = (k.v - g.y0) / g.H;
            // Two bands cross the rows in opposite directions at 2 ny per second. One starts at ny
            // 0 and one at 2.6, and they meet at ny 1.3 when t = 0.65.
            double cyc = Math.Exp(-Math.Pow((ny - t * 2) / 0.16, 2))
                       + Math.Exp(-Math.Pow((ny - (2.6 - t * 2)) / 0.16, 2));
            double bolt = Math.Exp(-Math.Pow((ny - g.lineY) * g.H / 0.23, 2));
            // The bolt's front moves from nx 0 at t = 2 to nx 1 at t = 5.
            double sweep = TransFx.Clamp((t - 2) / 3, 0, 1);
            double front = 1 - TransFx.Sm(sweep - 0.04, sweep + 0.04, nx);
            double off = Math.Abs(k.v - (g.y0 + g.lineY * g.H));
            // Dim tail streak chasing behind the tip.
            double tail = k.tail ?? Math.Exp(-Math.Pow((k.u - g.x0 + off - 2.8) / 0.85, 2))
                * TransFx.Sm(0.35, 0.65, off) * (1 - TransFx.Sm(2.15, 2.45, off));
            // Same heart shape as in TypeLove, shifted right to nx 0.76 and scaled by 0.38 of the
            // height.
            double msk = k.heart ?? TransFx.HeartMask((nx - 0.76) * g.W / (g.H * 0.38),
                                                      (0.55 - ny) / 0.38);
            double ring = TransFx.HeartRadius((nx - 0.76) * g.W / (g.H * 0.38),
                                              (0.55 - ny) / 0.38);
            // The halo multiplier cycles between 0.1 and 0.6 with a period of π seconds.
            double halo = (k.halo ?? Math.Exp(-Math.Pow((ring - 1.3) / 0.28, 2)))
                * (0.35 + 0.25 * Math.Cos(t * 2));
            RGB heart = TransFx.Mx(TransFx.Sc(RED, msk),
                                   TransFx.Sc(TransFx.Mix(TransFx.CYAN, RED, 0.5 + 0.5 * Math.Sin(t)), halo));
            RGB px = TransFx.Mx(TransFx.Mx(TransFx.Sc(TransFx.MAG, bolt * front),
                                           TransFx.Sc(new RGB(1, 0.72, 0.88), tail * front)),
                                TransFx.Sc(heart, TransFx.Sm(4, 5, t) * (1 - TransFx.Sm(11, 14, t))));
            // Love text glows in from ~9s and fades out by ~17s.
            RGB note = TransFx.Sc(RED, TransFx.LoveText(k) * TransFx.Sm(9, 11, t) * (1 - TransFx.Sm(15, 17, t)));
            // From ~20s a wipe runs left to right and clears the grid behind it.
            double wipe = TransFx.Sm((t - 20) / 3 - 0.04, (t - 20) / 3 + 0.04, nx);
            // Bumps repeat every 2π/24 ≈ 0.26 of the width and move right at 1/3 of the width per
            // second. The fourth power narrows them.
            double pulse = Math.Pow(Math.Max(0, Math.Cos(nx * 24 - t * 8)), 4);
            RGB body = TransFx.Mix(TransFx.Mx(px, note), RED,
                                   bolt * TransFx.Sm(0.25, 0.7, pulse) * TransFx.Sm(13, 15, t));
            return TransFx.Mx(TransFx.Sc(body, TransFx.Sm(1.5, 2.2, t) * (1 - TransFx.Sm(23, 24, t)) * wipe),
                TransFx.Mx(TransFx.Sc(TransFx.WHT, cyc * (1 - TransFx.Sm(1.4, 1.7, t))),
                           TransFx.Sc(TransFx.MAG, Math.Exp(-Math.Pow((t - 1.65) / 0.18, 2)))));
        }
    }
}
