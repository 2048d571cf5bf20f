using Jint.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

sealed class HiveStripRender
{
    public readonly HiveZone[] Zones;
    private readonly string prefix;
    private readonly string[] keys;
    public int KeyLeds;
    private readonly HiveStrip.Cfg[] cfgs;
    private readonly bool[] ownBright;
    private readonly bool[] mineNow;          // scratch: mode read once per frame, not twice per zone
    private readonly object lk = new();
    private readonly string[] linkKeys;
    private int linkRev = -1;
    private bool linkOn;
    private bool low;
    private readonly bool[] lowZones;
    private double[] precise = Array.Empty<double>();
    private byte[] follow = Array.Empty<byte>();
    private double followGain = 1;
    private readonly double[] tmp;
    private readonly double[] bands = new double[18];
    private volatile bool animated;
    private int appliedRevision = -1;
    private readonly FxState[] fxs;
    private const int FxN = 64;
    public void SetFollow(byte[] frame, double gain = 1) { lock (lk) { followGain = gain; if (follow.Length != frame.Length) follow = new byte[frame.Length]; Array.Copy(frame, follow, frame.Length); } }
    /// <summary>
    /// A revision change since the last Apply counts as animated, so one more frame picks up new
    /// settings.
    /// </summary>
    public bool Animated => animated || ZoneFeedback.Busy(prefix) || HiveStrip.Revision(prefix) != appliedRevision;
    public HiveStripRender(HiveZone[] zones, string prefix)
    {
        // "lights.hub." becomes "hub": 7 characters are dropped, then the trailing dots.
        var bid = prefix.StartsWith("lights.") ? prefix[7..].TrimEnd('.') : prefix;
        fxs = zones.Select(z => new FxState("lights." + bid + "~strip." + z.Id, prefix, z)).ToArray();
        lowZones = new bool[zones.Length];
        Zones = zones; this.prefix = prefix; keys = zones.Select(z => prefix + "strip." + z.Id + ".").ToArray();
        cfgs = keys.Select(HiveStrip.GetKey).ToArray();
        // Sized for the largest segment. With no segments, DefaultIfEmpty avoids Max throwing.
        tmp = new double[zones.SelectMany(z => z.Segs).Select(s => s.Length).DefaultIfEmpty(1).Max() * 3 + 3];
        animated = cfgs.Any(c => HiveStrip.Animated(c.Mode));
        // Soft link: zones sharing one color engine use the FIRST zone's speed/mode/dir/fx/soft/colors;
        // per-zone brightness stays their own.
        var own = ZoneMath.TargetGroups(zones.Where(z => z.Id != "logo").Select(z => (z.Id, z.Name)).ToArray()).SelectMany(g => g.Zones).ToHashSet();
        ownBright = zones.Select(z => own.Contains(z.Id)).ToArray();
        mineNow = new bool[zones.Length];
        linkKeys = zones.Where(z => own.Contains(z.Id)).Select(z => prefix + "strip." + z.Id + ".linkPrev").ToArray();
    }
    void Put(byte[] col, int led, double r, double g, double b, bool away = false)
    {
        r = Math.Max(0, r); g = Math.Max(0, g); b = Math.Max(0, b);
        double m = Math.Max(r, Math.Max(g, b));
        // Example: (510, 255, 0) scales by 0.5 to (255, 127.5, 0).
        if (m > 255) { double k = 255 / m; r *= k; g *= k; b *= k; }   // hue saturates instead of washing out
        // In low mode values stay unrounded in precise, and the pass after the switch quantizes
        // them; col is not written here.
        if (low) { precise[led * 3] = r; precise[led * 3 + 1] = g; precise[led * 3 + 2] = b; return; }
        // ToEven rounds 2.5 to 2. AwayFromZero rounds it to 3.
        var mode = away ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven;
        col[led * 3] = (byte)Math.Round(r, mode); col[led * 3 + 1] = (byte)Math.Round(g, mode); col[led * 3 + 2] = (byte)Math.Round(b, mode);
    }
    /// <summary>
    /// h wraps to [0,1) and x picks one of six hue sectors. Example: h=0.25 gives x=1.5, sector 1
    /// and f=0.5, so (0.5, 1, 0). % 6 folds x==6, which rounding can produce, back to sector 0.
    /// </summary>
    static (double, double, double) Hue(double h) { double x = (h - Math.Floor(h)) * 6, f = x - (int)x; return ((int)x % 6) switch { 0 => (1, f, 0), 1 => (1 - f, 1, 0), 2 => (0, 1, f), 3 => (0, 1 - f, 1), 4 => (f, 0, 1), _ => (1, 0, 1 - f) }; }
    /// <summary>
    /// The result is in [0,1), negatives included: Frac(-0.25) = 0.75.
    /// </summary>
    static double Frac(double x) => x - Math.Floor(x);
    public void Apply(byte[] col, double now, double finalGain = 1)
    {
        lock (lk)   // one frame must use one snapshot
        {
        int c = col.Length / 3;
        if (precise.Length != col.Length) precise = new double[col.Length];
        appliedRevision = HiveStrip.Revision(prefix);
        if (linkRev != appliedRevision)
        { linkRev = appliedRevision; linkOn = linkKeys.Any(k => Settings.String(k) != null); }
        bool brightKnown = linkKeys.Length > 0 && !linkOn;
        for (int zi = 0; zi < Zones.Length; zi++)
            mineNow[zi] = ownBright[zi] && (brightKnown || linkOn && Lights.FxLocked("bright", Zones[zi].Id));
        // MasterLevel is queried only when some zone uses its own brightness this frame.
        var (linkScale, linkFl) = Array.IndexOf(mineNow, true) < 0 ? (1d, 1d) : HiveStrip.MasterLevel(prefix);
        for (int j = 0; j < keys.Length; j++) cfgs[j] = HiveStrip.GetKey(keys[j]);
        bool pro = Pro.Unlocked;
        if (!pro) for (int j = 0; j < cfgs.Length; j++) if (cfgs[j].Mode == "fx" && HiveStrip.FxLocked(cfgs[j].Fx)) cfgs[j].Mode = "follow";
        bool anim = false, music = false;
        foreach (var k in cfgs) { if (HiveStrip.Animated(k.Mode)) anim = true; if (k.Mode == "music") music = true; }
        animated = anim;
        // Color-engine modes share one phase. Linked = every positioned zone on the strip flows together and
        // loops as one ring, so "loopPos" = position round the whole ring.
        var a = cfgs[0];
        // Zones flow as one ring only if there is more than one zone, the mode flows, looping is
        // on, and every zone matches cfgs[0] in mode, fx name and every shared field.
        bool flows = cfgs.Length > 1 && HiveStrip.Flows(a.Mode) && HiveStrip.Loop(prefix);
        if (flows)
            foreach (var k in cfgs) if (k.Mode != a.Mode
                || k.Mode == "fx" && HiveStrip.FxName(k.Fx) != HiveStrip.FxName(a.Fx)
                || (k.Speed, k.FxSpeed, k.Reverse, k.Rainbow, k.Soft, k.R, k.G, k.B, k.R2, k.G2, k.B2)
                   != (a.Speed, a.FxSpeed, a.Reverse, a.Rainbow, a.Soft, a.R, a.G, a.B, a.R2, a.G2, a.B2)) flows = false;
        // Agent effects index their frame by LED, not by position, so they never flow.
        if (a.Mode == "fx" && a.Fx.StartsWith("Agent:", StringComparison.Ordinal)) flows = false;
        double music0 = 0;
        if (music) { AudioMeter.Shared.Touch(); music0 = AudioMeter.Shared.Peek(bands); }
        // Clamped to [0,2], so budget can reach 510. Put then caps each channel at 255.
        double baked = Math.Clamp(HiveStrip.GlobalBright(prefix), 0, 2) * 255;
        for (int zi = 0; zi < Zones.Length; zi++)
        {
            var z = Zones[zi];
            var ownK = cfgs[zi];
            bool mine = mineNow[zi];
            double budget = mine ? 255 * linkFl : baked;
            var k = flows ? a : ownK;
            // Bright comes from the zone's own config even when k was swapped for cfgs[0].
            k.Bright = ownK.Bright * finalGain;   // after the link swap; speed/colors/mode/fx/soft stay shared
            var pos = flows ? z.LoopPos : z.LocalPos;   // stored at layout: recomputing per segment per frame = O(ring) for nothing
            double dir = k.Reverse ? -1 : 1;
            var leds = z.Leds;
            // Low mode is chosen when the global level or the zone's effective level is at most
            // half. With a follow frame the level is followGain, otherwise budget/255; either is
            // then multiplied by Bright. Example: budget 255 and Bright 0.4 give 0.4, so the zone
            // renders low.
            low = HiveStrip.GlobalBright(prefix) <= .5 || (k.Mode == "follow" && follow.Length != 0 ? followGain : budget / 255) * k.Bright <= .5;
            lowZones[zi] = low;
            // Seed precise from the current bytes so LEDs that the mode leaves alone survive the
            // quantize pass.
            if (low) foreach (int led in leds) if (led >= 0 && led < c) for (int cc = 0; cc < 3; cc++) precise[led * 3 + cc] = col[led * 3 + cc];
            var followed = false;
            switch (k.Mode)
            {
                case "off": foreach (int led in leds) if (led < c) { col[led * 3] = col[led * 3 + 1] = col[led * 3 + 2] = 0; if (low) precise[led * 3] = precise[led * 3 + 1] = precise[led * 3 + 2] = 0; } break;
                case "solid":
                    double sb = budget * k.Bright;
                    foreach (int led in leds) if (led < c) Put(col, led, k.R * sb, k.G * sb, k.B * sb);
                    break;
                case "breathe":
                    // One cycle takes 4/Speed seconds. Squaring sharpens the peak, and the level
                    // never drops below 5%.
                    double breath = 0.5 - 0.5 * Math.Cos(2 * Math.PI * now * 0.25 * k.Speed);
                    double bb = budget * k.Bright * (0.05 + 0.95 * breath * breath);
                    foreach (int led in leds) if (led < c) Put(col, led, k.R * bb, k.G * bb, k.B * bb);
                    break;
                case "rainbow":
                    double hueB = budget * k.Bright, hueStepB = now * 0.12 * k.Speed * dir;
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        var (hr, hg, hb) = Hue(Frac(pos[i] - hueStepB));
                        Put(col, led, hr * hueB, hg * hueB, hb * hueB);
                    }
                    break;
                case "meteor":
                    double mb = budget * k.Bright, head = Frac(now * 0.4 * k.Speed * dir);
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        // d is 0 at the head and grows behind it. Multiplying by dir keeps the
                        // trail on the trailing side.
                        double d = Frac((head - pos[i]) * dir);   // distance trailing behind the head
                        // Full level holds to 0.06, then fades to 0 at 0.24. Example: d=0.15 gives
                        // m=0.5 and h=0.25, so the color is mostly R,G,B with a quarter of R2.
                        double m = d <= 0.06 ? 1 : Math.Max(0, 1 - (d - 0.06) / 0.18), h = m * m;
                        Put(col, led, (k.R + (k.R2 - k.R) * h) * mb, (k.G + (k.G2 - k.G) * h) * mb, (k.B + (k.B2 - k.B) * h) * mb, true);
                    }
                    break;
                case "wave":
                    double wb = budget * k.Bright, crest = Frac(now * 0.25 * k.Speed * dir);
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        // d is the circular distance to the crest, in [0,0.5].
                        double d = Math.Abs(Frac(pos[i] - crest + .5) - .5);
                        // A cosine bump runs from 1 at the crest to 0 at d=0.25, over a 35% floor.
                        // Example: d=0.125 gives level 0.5 and v=0.675·wb.
                        double level = d < .25 ? .5 + .5 * Math.Cos(2 * Math.PI * d / .5) : 0, v = (.35 + .65 * level) * wb;
                        var (wr, wg, wb2) = k.Rainbow ? Hue(pos[i]) : (k.R, k.G, k.B);
                        Put(col, led, wr * v, wg * v, wb2 * v, true);
                    }
                    break;
                case "chase":
                    double pb = budget * k.Bright, dot = Frac(now * 0.3 * k.Speed * dir), tail = 0.22;
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        double d = Frac((dot - pos[i]) * dir), t = d < tail ? 1 - d / tail : 0, v = (.04 + .96 * t * t) * pb;
                        if (k.Rainbow) { var (hr, hg, hb) = Hue(Frac(pos[i] + now * 0.05)); Put(col, led, hr * v, hg * v, hb * v); }
                        else Put(col, led, k.R * v, k.G * v, k.B * v);
                    }
                    break;
                case "gradient":
                    double gb = budget * k.Bright, turn = now * 0.12 * k.Speed * dir;
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        // t is 0 at the turn point and 1 half a ring away, so R→R2→R joins up
                        // across the loop.
                        double t = 0.5 - 0.5 * Math.Cos(2 * Math.PI * Frac(pos[i] - turn));
                        Put(col, led, (k.R + (k.R2 - k.R) * t) * gb, (k.G + (k.G2 - k.G) * t) * gb, (k.B + (k.B2 - k.B) * t) * gb, true);
                    }
                    break;
                case "twinkle":
                    double twinkB = budget * k.Bright;
                    for (int i = 0; i < leds.Length; i++)   // own phase and speed per LED
                    {
                        int led = leds[i]; if (led >= c) continue;
                        // The value is fixed per local index, so zones twinkle in step at equal
                        // indices.
                        double seed = Frac(Math.Sin(i * 12.9898) * 43758.5453);
                        double speed = Frac(Math.Sin(i * 78.233) * 12345.6789);
                        double life = Frac(now * k.Speed * (0.35 + 0.4 * speed) + seed);
                        // The level rises over the first 8% of the cycle, falls to 0 by 40%, and
                        // stays dark for the rest.
                        double env = life < 0.08 ? life / 0.08 : life < 0.4 ? 1 - (life - 0.08) / 0.32 : 0;
                        double level = (0.12 + 0.88 * env * env) * twinkB;
                        var (tr, tg, tb) = k.Rainbow ? Hue(seed) : (k.R, k.G, k.B);
                        Put(col, led, tr * level, tg * level, tb * level, true);
                    }
                    break;
                case "music":
                    double musicB = budget * k.Bright;
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        // The centre maps to band 0 and both ends to 17. band stays at most 16, so
                        // band+1 fits in the 18 bands. Example: pos 0.25 gives 8.5, so bands 8 and
                        // 9 mix half each.
                        double frequency = Math.Abs(pos[i] * 2 - 1) * 17; int band = Math.Min(16, (int)frequency);
                        double amount = frequency - band, spectrum = bands[band] * (1 - amount) + bands[band + 1] * amount;
                        // Half the overall level serves as a floor. The result is capped at 1 over
                        // an 8% base.
                        double level = (.08 + .92 * Math.Min(1, Math.Max(spectrum, music0 * .5))) * musicB;
                        if (k.Rainbow) { var (r, g, b) = Hue(Frac(pos[i] * .8 + now * .03)); Put(col, led, r * level, g * level, b * level); }
                        else Put(col, led, k.R * level, k.G * level, k.B * level);
                    }
                    break;
                case "fx":
                    // the effect renders a 64-entry palette, sampled by position along the zone
                    byte[] frame = FxFrame(flows ? 0 : zi, k, now);
                    double brightness = budget * k.Bright / 255;
                    for (int i = 0; i < leds.Length; i++)
                    {
                        int led = leds[i]; if (led >= c) continue;
                        if (k.Fx.StartsWith("Agent:", StringComparison.Ordinal)) { if (i * 3 + 2 < frame.Length) Put(col, led, frame[i * 3] * brightness, frame[i * 3 + 1] * brightness, frame[i * 3 + 2] * brightness); }
                        else if (frame.Length < 3 * 64) Put(col, led, 0, 0, 0);
                        else
                        {
                            // Position 0–1 maps onto palette entries 0–63 with linear mixing.
                            // Example: 0.5 gives 31.5, so entries 31 and 32 mix half each.
                            double position = Math.Clamp(pos[i], 0, 1) * 63; int below = Math.Min(63, (int)position);
                            int high = Math.Min(63, below + 1); double amount = position - below;
                            Put(col, led, (frame[below * 3] * (1 - amount) + frame[high * 3] * amount) * brightness,
                                (frame[below * 3 + 1] * (1 - amount) + frame[high * 3 + 1] * amount) * brightness,
                                (frame[below * 3 + 2] * (1 - amount) + frame[high * 3 + 2] * amount) * brightness);
                        }
                    }
                    if (k.Soft) Blur(col, z, c);
                    break;
                default: // follow: mirror the frame given through SetFollow
                    // A frame is mirrored only in low mode and only when its length equals the
                    // ring's. Otherwise AgentFxDevice renders it.
                    if (low && follow.Length == col.Length)   // only when frame matches ring
                    {
                        followed = true;
                        double gain = (mine ? linkFl : followGain) * k.Bright;
                        foreach (int led in leds) if (led >= 0 && led < c)
                            Put(col, led, this.follow[led*3] * gain, this.follow[led*3+1] * gain, this.follow[led*3+2] * gain);
                        if (k.Soft) Blur(col, z, c);
                    }
                    else
                    {
                        // Force full precision so that AgentFxDevice, Blur and Unmaster write
                        // bytes. Restore low afterwards and copy the result into precise for
                        // quantizing.
                        bool wasLow = low;
                        low = false;
                        AgentFxDevice.Apply(col, prefix, z);
                        if (k.Soft) Blur(col, z, c);
                        if (mine) ZoneMath.Unmaster(col, leds, linkScale, k.Bright * linkFl);
                        else if (k.Bright < .999) foreach (int led in leds) if (led < c) for (int cc = 0; cc < 3; cc++) col[led * 3 + cc] = (byte)Math.Round(col[led * 3 + cc] * k.Bright);
                        low = wasLow;
                        if (low) foreach (int led in leds) if (led >= 0 && led < c) for (int cc = 0; cc < 3; cc++) precise[led * 3 + cc] = col[led * 3 + cc];
                    }
                    break;
            }
            if (low)
            {
                double sat = pro && k.Mode != "off" ? Math.Clamp(ownK.Sat, 0, 1) : 1;
                bool light = LowBright.Enabled(prefix);
                foreach (int led in leds) if (led >= 0 && led < c)
                {
                    int o = led * 3;
                    // Rec. 601 luma is kept, and sat 0 yields gray of the same luma.
                    double luma = .299 * precise[o] + .587 * precise[o + 1] + .114 * precise[o + 2];
                    double r = luma + (precise[o] - luma) * sat, g = luma + (precise[o + 1] - luma) * sat, b = luma + (precise[o + 2] - luma) * sat;
                    var (red, green, blue) = followed ? WhiteBalance.Precise(r, g, b, prefix) : (r, g, b);
                    col[o] = LowBright.Quantize(red, o, now, light);
                    col[o + 1] = LowBright.Quantize(green, o + 1, now, light);
                    col[o + 2] = LowBright.Quantize(blue, o + 2, now, light);
                }
            }
        }
        low = false;
        // Low zones were desaturated in the precise pass, so only the other zones are scaled here,
        // and none gets it twice.
        if (pro) for (int zi = 0; zi < Zones.Length; zi++)
            if (!lowZones[zi] && cfgs[zi].Mode != "off" && cfgs[zi].Sat < .999)
                ZoneMath.Scale(col, Zones[zi].Leds, 1, cfgs[zi].Sat);
        if (KeyLeds > 0)
            HiveStrip.ApplyKeys(col, prefix, Enumerable.Range(0, Math.Min(KeyLeds, c)), pro);
        if (ZoneFeedback.Busy(prefix))
        {
            animated = true;   // keep the render loop alive while feedback is showing
            if (KeyLeds == 0) ZoneFeedback.Apply(col, prefix, Enumerable.Range(0, c).Where(l => !Zones.Any(z => z.Leds.Contains(l))), "keys");
        }
        // The marker is the config color scaled so its top channel is 255, and black maps to
        // white. Example: (0.5, 0.25, 0) gives 0xFF8000, since 127.5 rounds to 128.
        for (int zi = 0; zi < Zones.Length; zi++)   // alive marker: fill on a dark zone is undetectable
        {
            var closed = Zones[zi]; var close = cfgs[zi];
            double peak = Math.Max(close.R, Math.Max(close.G, close.B));
            int marker = peak <= 0 ? 0xFFFFFF : ((int)Math.Round(close.R / peak * 255, MidpointRounding.AwayFromZero) << 16) |
                ((int)Math.Round(close.G / peak * 255, MidpointRounding.AwayFromZero) << 8) |
                (int)Math.Round(close.B / peak * 255, MidpointRounding.AwayFromZero);
            ZoneFeedback.Apply(col, prefix, closed.Leds, closed.Id, marker);
        }
        }
    }
    byte[] FxFrame(int si, HiveStrip.Cfg c, double now) => fxs[si].Get(c);
    // Per zone, per local index: gaps between segments must not mix rings.
    void Blur(byte[] col, HiveZone z, int n)
    {
        foreach (int[] seg in z.Segs)
        {
            int count = seg.Length; if (count <= 2) continue;
            int radius = Math.Max(1, count / 10);
            // Snapshot first, so blurred values don't feed their neighbors.
            for (int i = 0; i < count; i++)
                for (int cc = 0; cc < 3; cc++)
                    tmp[i * 3 + cc] = seg[i] < n ? (low ? precise[seg[i] * 3 + cc] : col[seg[i] * 3 + cc]) : 0;
            for (int i = 0; i < count; i++)
            {
                int led = seg[i]; if (led >= n) continue;
                int first = Math.Max(0, i - radius), last = Math.Min(count - 1, i + radius); double amount = last - first + 1;
                double r = 0, g = 0, b = 0; for (int j = first; j <= last; j++) { r += tmp[j * 3]; g += tmp[j * 3 + 1]; b += tmp[j * 3 + 2]; }
                if (low) { precise[led * 3] = r / amount; precise[led * 3 + 1] = g / amount; precise[led * 3 + 2] = b / amount; }
                else { col[led * 3] = (byte)Math.Round(r / amount); col[led * 3 + 1] = (byte)Math.Round(g / amount); col[led * 3 + 2] = (byte)Math.Round(b / amount); }
            }
        }
    }
    /// <summary>
    /// Palette slot i sits on a diagonal from 4% to 96% of the width, rising from 75% to 25% of the
    /// height.
    /// </summary>
    static readonly KeySlot[] FxKeys = Enumerable.Range(0, 64).Select(i =>
    {
        double w = KeyMap.Canvas.Width, h = KeyMap.Canvas.Height, wide = w / 64;
        double fraction = i / 63.0, x = w * (0.04 + 0.92 * fraction), y = h * (0.75 - 0.50 * fraction);
        return new KeySlot(i, "", 0, new RectangleF((float)(x - wide / 2), (float)(y - 15), (float)wide, 30));
    }).ToArray();
    static readonly IReadOnlyList<Press> noPress = Array.Empty<Press>();
    static readonly ISet<int> noHeld = new HashSet<int>();

    /// <summary>
    /// Each zone has one background thread, started by the first Get and stopped after 2 s without
    /// a Get. Get never waits for rendering; it returns the last finished frame.
    /// </summary>
    sealed class FxState   // renders the effect off the render thread
    {
        readonly string thName, optP;
        readonly HiveZone zone;
        readonly object lk = new();
        string name = ""; double fxSpeed = 1; double asked;
        bool reverse, running;
        byte[] frame = new byte[3 * 64];

        public FxState(string thName, string optP, HiveZone zone) { this.thName = thName; this.optP = optP; this.zone = zone; }
        public byte[] Get(HiveStrip.Cfg c)
        {
            bool start;
            byte[] latest;

            lock (lk)
            {
                name = HiveStrip.FxName(c.Fx);
                fxSpeed = c.FxSpeed;
                reverse = c.Reverse;
                asked = Now.Seconds;
                latest = frame;
                // The flag is set under the lock, so only one thread starts. Loop clears it under
                // the same lock before exiting, so a later Get starts a new thread.
                start = !running;
                if (start) running = true;
            }
            if (start) new Thread(Loop) { IsBackground = true, Name = thName, Priority = ThreadPriority.AboveNormal }.Start();

            return latest;
        }

        void Loop()
        {
            AudioMeter.LiveThread = true;
            ReactiveEffect.OptPrefix = optP;
            ReactiveEffect compiled = null;
            string running = null;
            double elapsed = 0, last = 0;
            while (true)
            {
                double now = Now.Seconds;
                string fx;
                double speed;
                bool direction;

                lock (lk)
                {
                    if (now - this.asked > 2)
                    {
                        this.running = false;
                        AgentScripts.Reset(thName);
                        break;
                    }
                    fx = name;
                    speed = fxSpeed;
                    direction = reverse;
                }
                // When the name changes, reset script state. An unknown name leaves compiled null,
                // and frames stay zero.
                if (fx != running)
                {
                    AgentScripts.Reset(thName);
                    running = fx;
                    compiled = HiveStrip.FxLib.TryGetValue(fx, out var found) ? found : null;
                }
                // The first tick starts at now. If the clock went backwards or more than 1 s
                // passed, advance one 40 ms step scaled by speed instead of jumping.
                if (last == 0 || now < last || now - last > 1) elapsed = elapsed == 0 ? now : elapsed + 0.04 * speed;
                else elapsed += (now - last) * speed;
                last = now;
                // A new buffer is used each tick, so a published frame is never written again.
                var latest = new byte[3 * 64];
                if (compiled != null)
                {
                    if (compiled.Music) AudioMeter.Shared.Touch();
                    // If rendering throws, this tick publishes the all-zero buffer.
                    try
                    {
                        var transform = new Transform(direction, false, false);
                        var drawn = AgentFxRegions.Render(compiled.Name, optP, zone, elapsed, transform);
                        if (drawn != null) latest = drawn;
                        else
                        {
                            var fitted = compiled.RenderT != null
                                ? compiled.RenderT(elapsed, 1, FxKeys, transform)
                                : compiled.Render(elapsed, noPress, noHeld, 1, FxKeys);
                            Array.Copy(fitted, latest, Math.Min(fitted.Length, latest.Length));
                        }
                    }
                    catch { }
                }
                lock (lk) frame = latest;
                // The target period is 25 ms, with at least 5 ms of sleep. Example: an 8 ms render
                // sleeps 17 ms.
                Thread.Sleep(Math.Max(5, 25 - (int)((Now.Seconds - now) * 1000)));
            }
        }
    }
}
