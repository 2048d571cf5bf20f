/*
 * Computes per-key colours for three ECG styles (Love, Flow and Scan). Each style has a heart
 * function of time and a line function of time and route position j. The line functions share the
 * wave phase from EcgCycle and clamp their amplitude lookups through EcgAmpAt.
 */
namespace DeviceBattery;

/// <summary>心电组：心形键随脉冲跳动，路线键按 EcgPath 顺序画出心电波。</summary>
public sealed partial class ReactiveEffect
{
    static (int Code, int Index) EcgPathIndexed(int code, int i) => (code, i);

    // -1 marks a gap in the route, where no key is lit.
    static bool EcgPathValid((int Code, int Index) e) => e.Code >= 0;

    static int EcgPathKey((int Code, int Index) e) => e.Code;

    static int EcgPathValue((int Code, int Index) e) => e.Index;

    /// <summary>
    /// Clamps j into 0..EcgAmp.Length-1, so positions past either end reuse the end amplitudes; for
    /// example, j = -3 reads EcgAmp[0].
    /// </summary>
    static double EcgAmpAt(int j) => EcgAmp[Math.Min(EcgAmp.Length - 1, Math.Max(0, j))];

    /// <summary>
    /// Scales time by the OEcgWaveHz option: at t = 2 and a rate of 1.5, the cycle value is 3.
    /// </summary>
    static double EcgCycle(double t) => t * OptNum(OEcgWaveHz);

    static RGB EcgLoveHeart(double t) => EcgHeartAt(t, EcgHit(t)); // 脉冲到达时心形一跳

    static RGB EcgLoveLine(double t, int j) { // 亮头沿路线跑过，身后留下按波形振幅渐暗的尾巴
        double d = EcgRun(t) - j;
        // Behind the head (d ≥ 0) brightness decays exponentially, so d = 1 gives about 0.41.
        // Ahead of it, a narrow Gaussian gives a sharp leading edge.
        double level = d >= 0 ? Math.Exp(-d * 0.9) : Math.Exp(-d * d * 6);
        return EcgWaveColor(EcgCycle(t)).Scale(level * (0.35 + 0.65 * EcgAmpAt(j)));
    }

    static RGB EcgFlowHeart(double t) => EcgHeartAt(t, null); // 心形只随呼吸

    static RGB EcgFlowLine(double t, int j) { // 整条路线常亮，色相顺路线流动，波峰处更亮
        // Brightness never drops below 0.3. The cosine peaks where j / Length matches the cycle
        // value, so the bright band moves along the route as t grows.
        double level = 0.3 + 0.7 * EcgAmpAt(j) * (0.5 + 0.5 * Math.Cos(Tau * (j / (double)EcgPath.Length - EcgCycle(t))));
        return ColorMath.Hsv(j / (double)EcgPath.Length * 0.6 - EcgCycle(t) * 0.5, 1, 1).Scale(level);
    }

    static RGB EcgScanHeart(double t) => EcgHeartAt(t, EcgHit(t));

    static RGB EcgScanLine(double t, int j) { // 示波器扫描：扫过的路线逐步画出并保持，下一轮开始前淡出
        double run = EcgRun(t), d = run - j;
        if (d < 0) return RGB.Black;
        // Fade stays at 1 until run passes EcgPath.Length and is driven down across the next 1.5
        // positions.
        double fade = 1 - Smooth(EcgPath.Length, EcgPath.Length + 1.5, run);
        // Blends towards white by at most 0.6 near the sweep head, where d is close to 0.
        return RGB.Lerp(EcgWaveColor(EcgCycle(t)).Scale(EcgAmpAt(j) * fade), new RGB(1, 1, 1), Math.Exp(-d * d * 4) * 0.6);
    }
}
