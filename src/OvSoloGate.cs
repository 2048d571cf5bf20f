using System;

namespace DeviceBattery;

/// <summary>Overlay SOLO gate + mix envelope (pure, per device).</summary>
/// <remarks>
/// Solo = the output's brightest channel exceeds <see cref="LitThreshold"/> (see <see cref="Lit"/>).
/// Mix follows ~80 ms fade-in / hold 300 ms / ~300 ms fade-out, with dt capped at 50 ms — the
/// cap keeps a stalled observer from snapping the mix.
/// After a gap of more than 500 ms without observation (or a clock going backwards) the state
/// resets to off before stepping.
/// </remarks>
internal sealed class OvSoloGate
{
    /// <summary>
    /// The comparison is strict: a channel value of 8 still counts as dark and 9 is lit.
    /// </summary>
    public const byte LitThreshold = 8;       // at/under → dark
    public const double FadeIn = 0.08;        // lit → full
    public const double Hold = 0.3;
    public const double FadeOut = 0.3;
    public const double MaxDt = 0.05;         // dt cap in step()
    public const double StaleGap = 0.5;       // gap above this since the last step → reset before stepping

    public double Mix { get; private set; }   // 0..1
    private double lastLit = double.NegativeInfinity;
    private double? lastT;

    /// <summary>Advance the envelope to <paramref name="now"/> with the solo state; returns Mix.</summary>
    /// <remarks><paramref name="lit"/> = the output's brightest channel &gt; LitThreshold.</remarks>
    public double Step(double now, bool lit)
    {
        if (lastT is { } prev && (now - prev > StaleGap || now < prev)) Reset(); // observer stalled / clock reset → recover cold, never fade against the old state
        // On the first call or after a reset dt is 0, so Mix cannot move until the next step.
        double dt = lastT is { } lt ? Math.Max(0, Math.Min(MaxDt, now - lt)) : 0;
        lastT = now;
        // With dt at the 50 ms cap, one lit step adds 0.625, so two steps reach 1; one dark step
        // past the hold removes about 0.167, so a fade-out takes six. Each lit step restarts the
        // hold.
        if (lit) { lastLit = now; Mix = Math.Min(1, Mix + dt / FadeIn); }                       // lit → FadeIn ramp up, reset hold
        else if (now - lastLit >= Hold) Mix = Math.Max(0, Mix - dt / FadeOut);                 // dark past hold → fade out
        return Mix;
    }

    /// <summary>Back to idle: mix off, bookkeeping cleared.</summary>
    public void Reset() { Mix = 0; lastLit = double.NegativeInfinity; lastT = null; }

    /// <summary>True when any channel of <paramref name="o"/> exceeds <see cref="LitThreshold"/>.</summary>
    public static bool Lit(byte[] o)
    {
        foreach (byte c in o)
            if (c > LitThreshold) return true;
        return false;
    }

    // visual = base*(1-mix) + out*mix, round half-up.
    /// <summary>Draw finish: overlay output mixed over the frame — full Mix = overlay replaces the frame; Mix 0 = pass through unchanged.</summary>
    public static void Apply(byte[] f, byte[] o, double mix)
    {
        if (mix <= 0.0005) return;
        int n = Math.Min(f.Length, o.Length);
        // Within 0.0005 of 1 the overlay is copied outright, and frame bytes beyond its length are
        // zeroed.
        if (mix >= 0.9995) { Array.Copy(o, f, n); for (int i = n; i < f.Length; i++) f[i] = 0; return; }
        // Example: mix 0.5, frame 101 and overlay 0 give 50.5, rounded up to 51.
        for (int i = 0; i < n; i++) f[i] = (byte)Math.Min(255, Math.Round(f[i] * (1 - mix) + o[i] * mix, MidpointRounding.AwayFromZero));
        for (int i = n; i < f.Length; i++) f[i] = (byte)Math.Round(f[i] * (1 - mix), MidpointRounding.AwayFromZero);
    }
}
