/*
 * Maps a time `t` and a key position (`x`, `y` in 0..1), or a slot number, to one colour for each
 * lighting effect. All shared helpers are pure: `Hash` turns two ints into a repeatable number in
 * [0,1], `Hue` converts hue/value/saturation to RGB, `Sm` is a smoothstep ramp and `Clip` clamps
 * channels to 0..1. The class holds no state, so the same inputs always give the same colour.
 */
namespace DeviceBattery;

/// <summary>
/// 键盘灯核心动效:按时间和键位(x、y 为 0..1)或槽位算出一个颜色。
/// </summary>
static class JiangwanCore
{
  /// <summary>
  /// `x` is multiplied by `A` wherever a horizontal distance or phase is formed, so the x range
  /// spans `A` units while y spans one.
  /// </summary>
  const double A = 131.0 / 48;   // 列 → 单位矩阵宽

  /// <summary>
  /// Unchecked int mixing; the final uint divided by `uint.MaxValue` lies in [0,1]. The same pair
  /// always yields the same value, which is what gives each slot or flower stable random traits.
  /// </summary>
  static double Hash(int a, int b) { unchecked { int h = a * 374761393 + b * 668265263; h = (h ^ (h >>> 13)) * 1274126177; return (uint)(h ^ (h >>> 16)) / (double)uint.MaxValue; } }

  static RGB Hue(double h, double v = 1, double s = 1)
  {
    // The hue is wrapped to [0,1), so any real value works. For example, h = 1.25 gives f = 1.5, i
    // = 1 and fr = 0.5, which with v = s = 1 is (0.5, 1, 0).
    double f = (h - Math.Floor(h)) * 6, fr = f - Math.Floor(f); int i = (int)f % 6;
    double p = v * (1 - s), q = v * (1 - s * fr), t = v * (1 - s * (1 - fr));
    return i switch { 0 => new RGB(v, t, p), 1 => new RGB(q, v, p), 2 => new RGB(p, v, t), 3 => new RGB(p, q, v), 4 => new RGB(t, p, v), _ => new RGB(v, p, q) };
  }
  /// <summary>
  /// Passing `a` &gt; `b` gives a falling ramp; Panes, Flowers and Phantom rely on this.
  /// </summary>
  static double Sm(double a, double b, double x) { double t = Math.Max(0, Math.Min(1, (x - a) / (b - a))); return t * t * (3 - 2 * t); }
  static RGB Clip(double r, double g, double b) => new RGB(Math.Min(1, Math.Max(0, r)), Math.Min(1, Math.Max(0, g)), Math.Min(1, Math.Max(0, b)));

  // 47 CoreTide —— 浪面随时间涨落，浪尖带白沫
  public static RGB Tide(double t, double x, double y)
  {
    const double rise = 0.44;
    // `rise0` swings between 0.06 and 0.94, so the wave top moves across nearly the full height.
    double rise0 = 0.5 + rise * Math.Sin(t * 0.8);
    double waveTop = 1 - rise0 + 0.07 * Math.Sin(x * A * 3.1 + t * 2) + 0.035 * Math.Sin(x * A * 6.7 - t * 3.3);
    double d = y - waveTop;
    double hue = 0.53 + 0.09 * Math.Sin(x * A * 1.3 - t * 0.6) + 0.12 * Math.Min(1, Math.Max(0, d) * 1.6);
    // Above the top the key stays dark. `belly` ramps brightness from 0 to 1 over d = −0.06..0.03,
    // and `foam` is a Gaussian peaking at d = 0. At d = 0, belly ≈ 0.74 and foam = 0.75.
    if (d <= -0.06) return RGB.Black;    // 浪尖以上全黑
    double belly = Sm(-0.06, 0.03, d);
    RGB baccent = Hue(hue, 0.35 + 0.65 * belly, 0.9);
    double foam = Math.Exp(-Math.Pow(d / 0.05, 2)) * 0.75;
    return Clip(baccent.R + 0.9 * foam, baccent.G + 0.97 * foam, baccent.B + 1.0 * foam);
  }

  // 旋转玻璃：横过三段条带，中间一条与上下两条反向移动，格与格之间有暗缝
  public static RGB Panes(double t, double x, double y)
  {
    // The clamp keeps y = 1 in strip 2 instead of a fourth strip.
    int strip = Math.Min(2, (int)(y * 3));
    double dir = strip % 2 == 0 ? 1 : -1;
    double u = x * A / 0.62 + dir * t * 0.55 + strip * 0.37;   // 每格宽 0.62
    int cell = (int)Math.Floor(u);
    double fr = u - Math.Floor(u);
    // The product dims both ends of each cell, fr < 0.08 and fr > 0.92; brightness then bottoms
    // out at 0.25.
    double edge = Sm(0, 0.08, fr) * Sm(1, 0.92, fr);   // 格子边缘压暗
    return Hue(cell * 0.19 + strip * 0.33, 0.25 + 0.75 * edge, 1);   // 边缘暗但不全黑
  }

  // 46 CoreF —— 一条正弦亮线随时间平移，振幅 0.2～0.4，色相随 x 渐变
  public static RGB Sine(double t, double x, double y)
  {
    // `amp` stays within 0.2..0.4.
    double amp = 0.3 + 0.1 * Math.Sin(t * 0.37);
    double arg = 2 * Math.PI * (x * A * 0.36 - t * 0.45);
    double yc = 0.5 + amp * Math.Sin(arg);
    // `dy` is the slope of `yc` with respect to x. Dividing by sqrt(1 + dy²) approximates
    // perpendicular distance, so the line keeps its thickness where it is steep.
    double dy = amp * 2 * Math.PI * A * 0.36 * Math.Cos(arg);
    double dist = Math.Abs(y - yc) / Math.Sqrt(1 + dy * dy);
    return Hue(x * 0.8 - t * 0.12, Math.Exp(-Math.Pow(dist / 0.11, 2)), 1);
  }

  // 镶嵌波 —— 每槽自己一板一眼的周期（1.8～3.2 秒）
  public static RGB Mosaic(double t, int slot)
  {
    double period = 1.8 + 1.4 * Hash(slot, 51);       // 1.8～3.2 秒一次 —— 板眼
    // The `Hash`-based offset scaled by 9 desynchronises the slots.
    double ph = t / period + Hash(slot, 52) * 9;
    double fl = Math.Floor(ph); double fr = ph - fl; int k = (int)fl;
    // Colours are keyed by period index `k`, so each period's colour is fixed and the next one is
    // known in advance for the fade.
    double c0 = Hash(slot, k * 7 + 3), c1 = Hash(slot, (k + 1) * 7 + 3);
    double fade = Sm(0.7, 1, fr);                   // 后 30% 内切到下一个颜色—— "变色"
    // For c0 = 0.9 and c1 = 0.1, dh = −0.8 becomes +0.2, so the hue runs 0.9 → 1.1, which `Hue`
    // wraps to 0.1.
    double dh = c1 - c0; if (dh > 0.5) dh -= 1; if (dh < -0.5) dh += 1;   // 走环形色相的短弧，不绕远路
    return Hue(c0 + dh * fade, 0.92, 0.95);
  }

  // 45 CoreHua —— 花开报喜 / 夜幕烟火：每朵 2.8 秒，0.35 秒起一朵，同屏最多 8 朵
  public static RGB Flowers(double t, double x, double y)
  {
    double sr = 0, sg = 0, sb = 0;
    const double cycle = 0.35;
    int newest = (int)Math.Floor(t / cycle);
    // Lifetime 2.8 / spawn gap 0.35 = 8, so checking the nine newest ids covers every live flower.
    for (int k = 0; k < 9; k++)
    {
      int id = newest - k; double age = t - id * cycle;
      if (age < 0 || age >= 2.8) continue;
      double cx = 0.04 + 0.92 * Hash(id, 61), cy = 0.08 + 0.84 * Hash(id, 62);
      double dx = (x - cx) * A, dy = y - cy;
      double r = Math.Sqrt(dx * dx + dy * dy);
      double grow = Sm(0, 0.9, age), fade = 1 - Sm(1.54, 2.8, age);
      double rot = Hash(id, 63) * 6.283 + age * 0.5;
      // The radius carries five cosine lobes that rotate with age, giving petals.
      double radius = 0.36 * grow * (0.72 + 0.28 * Math.Cos(5 * (Math.Atan2(dy, dx) - rot)));
      // Pixels beyond 1.25 × radius are skipped, as is a flower too young to show.
      if (radius <= 0.01 || r >= radius * 1.25) continue;
      double ring = Sm(radius * 1.15, radius * 0.8, r);   // 花瓣，外缘渐暗
      double ann = Math.Exp(-Math.Pow(r / (0.07 + 0.04 * grow), 2));       // 花心发白
      RGB c = Hue(Hash(id, 64), 1, 0.95);
      double wr = ring * fade * (1 - ann * 0.6), ww = ann * fade * 0.85;
      // Flowers add up, so overlaps brighten; `Clip` caps the sum at 1.
      sr += c.R * wr + 1.0 * ww; sg += c.G * wr + 0.92 * ww; sb += c.B * wr + 0.60 * ww;
    }
    return Clip(sr, sg, sb);
  }

  // 方块沿李萨如轨迹移动，身后拖 5 个逐渐变暗的彩色残影，当前位置为白色
  public static RGB Phantom(double t, double x, double y)
  {
    double r = 0, g = 0, b = 0;        // 重叠处取最亮的一层
    // Runs from oldest to newest and takes the per-channel maximum, so overlapping ghosts do not
    // add up.
    for (int age = 5; age >= 0; age--)
    {
      double ft = t - age * 0.16;
      double px = 0.5 + 0.42 * Math.Sin(ft * 0.9), py = 0.5 + 0.36 * Math.Sin(ft * 1.53 + 0.8);
      double dx = Math.Abs(x - px) * A, dy = Math.Abs(y - py);
      // Falling smoothstep on the larger axis distance: full inside 0.16 and zero beyond 0.23,
      // which draws a square.
      double band = Sm(0.23, 0.16, Math.Max(dx, dy));
      if (band <= 0) continue;
      var col = age == 0 ? new RGB(1, 1, 1) : Hue(t * 0.10 + age * 0.16);
      // Ghost 1 is 0.85; ghost 5 is 0.85 × 0.68⁴ ≈ 0.18.
      double fall = age == 0 ? 1 : 0.85 * Math.Pow(0.68, age - 1);                 // 残影逐个变暗
      r = Math.Max(r, col.R * band * fall);
      g = Math.Max(g, col.G * band * fall);
      b = Math.Max(b, col.B * band * fall);
    }
    return new RGB(r, g, b);
  }
}
