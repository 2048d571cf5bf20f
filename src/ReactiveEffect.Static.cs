/*
 * Supplies static lighting: per-key color callbacks that take time, key and normalized position
 * and return an RGB, base and palette-shaped variants for gradient and glow layouts, a palette
 * patchwork builder, and a digital-clock frame. Most callbacks ignore time and position and color
 * by key code or key kind. The sine pair derives brightness from SineW and SineStep. Macaron and
 * patchwork pick colors from a per-key hash, so each key keeps the same color from frame to frame.
 */
namespace DeviceBattery;

/// <summary>静态常亮组（纯色、正弦波、键帽配色、渐变 / 光晕 / 拼色）与数字时钟。</summary>
public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Press history, held keys and speed are ignored; the frame depends only on the current
    /// wall-clock time and the layout.
    /// </summary>
    static byte[] RenderDigitalClock(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        KeyboardClock.Frame(DateTime.Now, L);

    static RGB AmbSolid(double t, KeySlot k, double x, double y) => CustomColor("纯色");

    static RGB AmbSine(double t, KeySlot k, double x, double y) { // 单色正弦波：从中心旋出的波纹
        double w = SineW(t, x, y, out double ph);
        return CustomColor("正弦波").Scale(SineStep(w, ph));
    }

    static RGB AmbSineMulti(double t, KeySlot k, double x, double y) { // 多色正弦波：每道波各一种色相
        double w = SineW(t, x, y, out double ph);
        // Hue is floor(ph)*0.17 + ph*0.1, so each whole phase step jumps hue by 0.17 and it drifts
        // slightly within a wave; for example ph 2.5 gives 0.34 + 0.25 = 0.59.
        return ColorMath.Hsv(Math.Floor(ph) * 0.17 + ph * 0.1, 1, 1).Scale(SineStep(w, ph));
    }

    static RGB AmbWhite(double t, KeySlot k, double x, double y) => new(1, 1, 1);

    static RGB AmbWarmWhite(double t, KeySlot k, double x, double y) => new(1, 0.72, 0.42);

    /// <summary>
    /// The key-code match is tried before KeyKind, so those codes keep their own color whatever
    /// kind they belong to.
    /// </summary>
    static RGB AmbRetroKeycaps(double t, KeySlot k, double x, double y) => k.Code switch { // 复古键帽：米白字母区、灰色功能键、红色 Esc / 回车
        41 or 40 => new RGB(1, 0.16, 0.06),
        _ => KeyKind(k) switch {
            0 or 1 or 6 or 7 => new RGB(1, 0.82, 0.55),
            2 => new RGB(1, 0.5, 0.12),
            _ => new RGB(0.45, 0.4, 0.34),
        },
    };

    static RGB AmbEsports(double t, KeySlot k, double x, double y) => k.Code switch { // 电竞高亮：WASD、方向键与常用技能键亮红，其余暗蓝
        26 or 4 or 22 or 7 or >= 79 and <= 82 => new RGB(1, 0.06, 0.04),
        20 or 8 or 21 or 9 or 44 or 225 or 224 or 43 => new RGB(1, 0.55, 0),
        >= 30 and <= 34 => new RGB(1, 0.85, 0.1),
        _ => new RGB(0.02, 0.12, 0.45),
    };

    /// <summary>
    /// ZONES is indexed directly by KeyKind, so every value KeyKind returns must be a valid index
    /// into it.
    /// </summary>
    static RGB AmbZones(double t, KeySlot k, double x, double y) => ZONES[KeyKind(k)]; // 分区配色：一种键一种色

    static RGB AmbMacaron(double t, KeySlot k, double x, double y) => // 马卡龙：每键一种柔和的粉彩色
        ColorMath.Hsv(ColorMath.Hash(k.Code, 241), 0.38, 1);

    static RGB GradientBase(double T, double nx, double ny) => ColorMath.Hsv(nx * 0.85, 1, 1);

    /// <summary>
    /// The position is scaled by (n-1)/n for n stops, so with 4 stops nx = 1 maps to 0.75 rather
    /// than to the end of the gradient.
    /// </summary>
    static RGB GradientShape((double, double, double)[] st, double T, double nx, double ny) => HGrad(st, nx * (st.Length - 1.0) / st.Length);

    /// <summary>
    /// The horizontal offset is stretched by 1.6 and the distance by 1.4, then clamped to 1; the
    /// centre (0.5, 0.5) gives 0, and the corner (1, 1) gives hypot(0.8, 0.5)*1.4 ≈ 1.32, clamped
    /// to 1.
    /// </summary>
    static double GlowDist(double nx, double ny) => Math.Min(1, Hypot((nx - 0.5) * 1.6, ny - 0.5) * 1.4);

    /// <summary>
    /// Brightness falls linearly from 1 at the centre to 0.45 at distance 1.
    /// </summary>
    static RGB GlowBase(double T, double nx, double ny) { double d = GlowDist(nx, ny); return ColorMath.Hsv(d * 0.75, 1, 1).Scale(1 - 0.55 * d); }

    static RGB GlowShape((double, double, double)[] st, double T, double nx, double ny) { double d = GlowDist(nx, ny); return HGrad(st, d * 0.75).Scale(1 - 0.55 * d); }

    static ReactiveEffect PatchworkFor((string Name, string[] Colors) p) { // 随机拼色：每键从色板里随机取一色
        var cs = p.Colors.Select(ColorMath.Hex).ToArray();
        // The hash is multiplied by the palette size and truncated; the % keeps the index inside
        // the palette even if the product reaches cs.Length.
        return Amb("拼色·" + p.Name, (t, k, _, _) => cs[(int)(ColorMath.Hash(k.Code, 251) * cs.Length) % cs.Length]);
    }
}
