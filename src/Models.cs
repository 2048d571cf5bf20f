using System.Text;
using System.Text.Json.Serialization;
using HidSharp;

namespace DeviceBattery;

// Settings for the transient overlay flashed onto lighting zones.
internal sealed class ZoneHintConfig
{
    public const string K = "lights.zoneHint.";
    public const string LinkK = "lights.zoneHintLink.";
    public string Style { get; set; } = "blink"; // blink | breathe | solid | off
    public string Speed { get; set; } = "medium"; // slow | medium | fast
    public int Count { get; set; } = 2; // 1..5
    public string OnMode { get; set; } = "semantic"; // semantic | zone | custom
    public string OffMode { get; set; } = "semantic";
    public int OnColor { get; set; } = 0xFFFFFF;
    public int OffColor { get; set; } = 0xFF0000;
    public string Range { get; set; } = "current"; // current | all | keys
    public double Factor => Speed == "slow" ? 1.5 : Speed == "fast" ? 0.6 : 1.0;
    public double Period => (Style == "breathe" ? 1.2 : 0.6) * Factor;
    /// <summary>
    /// For example, breathe at slow with count 3 lasts 1.2 × 1.5 × 3 = 5.4 s, and blink at fast
    /// with count 2 lasts 0.72 s.
    /// </summary>
    public double Duration => Style == "off" ? 0 : Period * Math.Clamp(Count, 1, 5);
    public double Alpha(double age)
    {
        if (age < 0 || age >= Duration)
            return 0;
        if (Style == "breathe") // continuous Sine ease-in-out (no discrete steps)
        {
            // p runs over [0, 1.2) whatever the speed, so sin² goes 0 → 1 → 0 once per period.
            var p = (age % Period) / Factor;
            return Math.Pow(Math.Sin(Math.PI * p / 1.2), 2);
        }
        if (Style == "solid")
            return Math.Min(1, Math.Min(age / (0.08 * Factor), (Duration - age) / (0.12 * Factor)));
        // blink: each pulse ramps up and down over 40 ms and ends at 350 ms.
        var b = age % Period / Factor;
        return Math.Max(0, Math.Min(1, Math.Min(b / .04, (.35 - b) / .04)));
    }

    public static bool Enabled
    {
        // When "enabled" has never been stored, it follows whether the saved style is "off".
        get => Settings.Bool("lights.zoneHint.enabled", Settings.String("lights.zoneHint.style") != "off");
        set => Settings.Set("lights.zoneHint.enabled", value);
    }

    public static bool LinkSame
    {
        get => Settings.Bool("lights.zoneHintLink.same", true);
        set => Settings.Set("lights.zoneHintLink.same", value);
    }

    public static ZoneHintConfig Saved => Load(K, new ZoneHintConfig());

    public static ZoneHintConfig SavedLink
    {
        get
        {
            // Link feedback is always global: its Range is only "all" or "keys".
            var d = Saved;
            // Link defaults come from the device settings, forced to be global and visible; stored
            // link keys then override them.
            d.Range = "all";
            if (d.Style == "off")
                d.Style = "blink";
            var link = Load(LinkK, d);
            if (link.Range != "all" && link.Range != "keys")
                link.Range = "all";
            return link;
        }
    }

    public static ZoneHintConfig ForLink => LinkSame ? Saved : SavedLink;

    /// <summary>
    /// Each key missing from storage falls back to b's value. Count is clamped here, but colors are
    /// not masked until Save.
    /// </summary>
    static ZoneHintConfig Load(string k, ZoneHintConfig b) => new()
    {
        Style = Settings.String(k + "style") ?? b.Style,
        Speed = Settings.String(k + "speed") ?? b.Speed,
        Count = Math.Clamp(Settings.Int(k + "count", b.Count), 1, 5),
        OnMode = Settings.String(k + "onMode") ?? b.OnMode,
        OffMode = Settings.String(k + "offMode") ?? b.OffMode,
        Range = Settings.String(k + "range") ?? b.Range,
        OnColor = Settings.Int(k + "onColor", b.OnColor),
        OffColor = Settings.Int(k + "offColor", b.OffColor)
    };

    public void Save(string key = K)
    {
        // Save resets unknown values to defaults on this instance before writing.
        if (!new[]
        {
            "blink",
            "breathe",
            "solid",
            "off"
        }.Contains(Style))
            Style = "blink";
        if (!new[]
        {
            "slow",
            "medium",
            "fast"
        }.Contains(Speed))
            Speed = "medium";
        if (!new[]
        {
            "semantic",
            "zone",
            "custom"
        }.Contains(OnMode))
            OnMode = "semantic";
        if (!new[]
        {
            "semantic",
            "zone",
            "custom"
        }.Contains(OffMode))
            OffMode = "semantic";
        if (!new[]
        {
            "all",
            "current",
            "keys"
        }.Contains(Range))
            Range = "current";
        Count = Math.Clamp(Count, 1, 5);
        // Keeps 24-bit RGB and drops any high byte.
        OnColor &= 0xFFFFFF;
        OffColor &= 0xFFFFFF;
        Settings.Set(key + "style", Style);
        Settings.Set(key + "speed", Speed);
        Settings.Set(key + "count", Count);
        Settings.Set(key + "onMode", OnMode);
        Settings.Set(key + "offMode", OffMode);
        Settings.Set(key + "range", Range);
        Settings.Set(key + "onColor", OnColor);
        Settings.Set(key + "offColor", OffColor);
    }
}

// Device-independent overlay. Color buffers are RGB triplets; targets are
// zone ids. A fresh hint frame on the keys zone wins over a flash.
internal static class ZoneFeedback
{
    static readonly object sync = new();
    static readonly Dictionary<string, (double At, byte[] Frame)> hints = new();
    static readonly Dictionary<string, FlashState> flashes = new();

    sealed record FlashState(double At, ZoneHintConfig Config, bool On, string[] Targets);

    public static void Hint(string p, byte[] f)
    {
        lock (sync)
        {
            if (f == null)
                hints.Remove(p);
            else
                hints[p] = (Now.Seconds, (byte[])f.Clone());
        }
    }

    // link=true uses the link settings instead of the device's own.
    public static void Flash(string p, bool on, string[] target = null, bool link = false)
    {
        if (!ZoneHintConfig.Enabled)
        {
            // Disabling also stops a flash already running.
            lock (sync) flashes.Remove(p);
            return;
        }
        var c = link ? ZoneHintConfig.ForLink : ZoneHintConfig.Saved;
        lock (sync) flashes[p] = new(Now.Seconds, c, on,
            c.Range == "keys" ? new[] { "keys" } :
            c.Range == "current" ? target ?? new[] { "keys" } : Array.Empty<string>());
    }

    // True while a flash for p is still running (plus a short tail).
    public static bool Busy(string p)
    {
        lock (sync)
            return flashes.TryGetValue(p, out var f) &&
                   Now.Seconds - f.At >= 0 && Now.Seconds - f.At < f.Config.Duration + .2;
    }

    public static bool Apply(byte[] col, string p, IEnumerable<int> leds, string zone = "keys",
        int? fallbackColor = null)
    {
        var now = Now.Seconds;
        (double At, byte[] Frame) hint;
        FlashState flash;
        lock (sync)
        {
            hints.TryGetValue(p, out hint);
            flashes.TryGetValue(p, out flash);
        }
        // For 0.30 s after a hint, its frame replaces the keys zone outright. Only LEDs that fit
        // both buffers are copied, and true is returned even if none are.
        if (zone == "keys" && hint.Frame != null && now - hint.At is >= 0 and < .30)
        {
            foreach (var i in leds)
                if (i >= 0 && i * 3 + 2 < Math.Min(col.Length, hint.Frame.Length))
                    Array.Copy(hint.Frame, i * 3, col, i * 3, 3);
            return true;
        }
        // Empty Targets means range "all", so every zone gets the flash.
        if (flash == null || flash.Targets.Length > 0 && !flash.Targets.Contains(zone)) return false;
        var age = now - flash.At;
        if (age is < 0 || age >= flash.Config.Duration) return false;
        var alpha = flash.Config.Alpha(age);
        var fadeIn = Math.Min(1, Math.Min(age / (.08 * flash.Config.Factor),
            (flash.Config.Duration - age) / (.12 * flash.Config.Factor)));
        var mode = flash.On ? flash.Config.OnMode : flash.Config.OffMode;
        var semantic = flash.On ? 0xFFFFFF : 0xFF0000;
        var custom = mode == "custom" ? flash.On ? flash.Config.OnColor : flash.Config.OffColor
            : mode == "zone" ? fallbackColor ?? semantic
            : semantic;
        foreach (var i in leds)
        {
            if (i < 0 || i * 3 + 2 >= col.Length) continue;
            var o = i * 3;
            var brightness = Math.Max(col[o], Math.Max(col[o + 1], col[o + 2]));
            for (var k = 0; k < 3; k++)
            {
                // Zone mode pushes the pixel to full brightness with its hue kept: (40,20,0)
                // becomes (255,127.5,0). Black pixels use the custom color instead.
                var target = mode == "zone" && brightness > 0
                    ? col[o + k] * 255.0 / brightness
                    : custom >> (2 - k) * 8 & 255;
                // fadeIn blends from the underlying pixel to the flash over 80 ms at the start and
                // 120 ms at the end, both scaled by Factor.
                col[o + k] = (byte)Math.Clamp(Math.Round(col[o + k] * (1 - fadeIn) + target * alpha * fadeIn,
                    MidpointRounding.AwayFromZero), 0, 255);
            }
        }
        // True for the whole Duration, even on frames where alpha is 0.
        return true;
    }
}

// Pure effect state helpers, free of UI and HID.
internal static class ZoneMath
{
    // Actions that are routed to a non-keys target.
    public static readonly HashSet<string> TargetActs =
        new()
        {
            "nextFavorite",
            "prevFavorite",
            "toggleFavorite",
            "randomEffect",
            "togglePause",
            "toggleFreeze",
            "nextTransform",
            "clearTransform",
            "toggleOverlay",
            "nextOverlay",
            "prevOverlay",
            "toggleOverlayOnly",
            "toggleMusic",
            "toggleGame",
            "brightUp",
            "brightDown",
            "satUp",
            "satDown",
            "speedUp",
            "speedDown",
            "nextEffect",
            "prevEffect",
            "nextPalette",
            "prevPalette",
            "toggleReverse",
            "toggleFlipH",
            "toggleFlipV"
        };

    internal static bool IsBoxZone(
        (string ID, string Name) z
    ) => z.ID == "rear" || (z.Name ?? "").Contains("灯箱");

    public static (byte R, byte G, byte B) Px(byte r, byte g, byte b, double bright, double sat)
    {
        double y = .299 * r + .587 * g + .114 * b, k = Math.Clamp(bright, 0, 1), s = Math.Clamp(sat, 0, 1);
        // Saturation moves the channel toward Rec.601 luma, then brightness scales the result. Red
        // (255,0,0) at sat 0 becomes (76,76,76).
        byte Q(double c) => (byte)Math.Clamp(Math.Round((y + (c - y) * s) * k, MidpointRounding.AwayFromZero), 0, 255);
        return (Q(r), Q(g), Q(b));
    }

    public static void Scale(byte[] col, IEnumerable<int> leds, double bright, double sat)
    {
        if (bright >= .999 && sat >= .999) return; // default no-op
        int n = col.Length / 3;
        foreach (var i in leds)
            if (i >= 0 && i < n)
            {
                var p = Px(col[i * 3], col[i * 3 + 1], col[i * 3 + 2], bright, sat);
                col[i * 3] = p.R;
                col[i * 3 + 1] = p.G;
                col[i * 3 + 2] = p.B;
            }
    }

    public static double Unit(double? v) => Math.Clamp(v ?? 1, 0, 1);

    // off ⇄ remembered mode.
    public static (string Mode, string Prev) Toggled(string mode, string prev)
    {
        if (mode != "off") return ("off", mode);
        var back = prev ?? "follow";
        // Never restores "off"; prev is kept unchanged for the next toggle.
        return (back == "off" ? "follow" : back, prev);
    }

    // A target and the zone ids it drives.
    public readonly record struct TargetGroup(string Target, string[] Zones);

    public static TargetGroup[] TargetGroups(IEnumerable<(string ID, string Name)> zones)
    {
        var all = new List<(string ID, string Name)>(zones);
        var mirror = all.FindAll(z =>
            IsBoxZone(z)).ConvertAll(z => z.ID)
            .ToArray();
        var strip = all.FindAll(z =>
            !IsBoxZone(z)).ConvertAll(z => z.ID)
            .ToArray();
        // Without box zones there is one target and no groups. The keys group lists no zone ids.
        if (mirror.Length == 0) return Array.Empty<TargetGroup>(); // one-target path
        var g = new List<TargetGroup>
        {
            new("keys", Array.Empty<string>()),
            new("box", mirror)
        };
        if (strip.Length > 0) g.Add(new("strip", strip));
        return g.ToArray();
    }
    public static string NextTarget(string cur, IList<string> order) =>
        order.Count == 0 ? "keys" : order[(order.IndexOf(cur) + 1) % order.Count];

    // Only listed actions are routed to a non-keys target.
    public static bool Routes(string action, string target) =>
        target != "keys" && TargetActs.Contains(action);

    public static readonly string[] CycleModes =
        {
            "follow",
            "solid",
            "breathe",
            "rainbow",
            "chase",
            "meteor",
            "wave",
            "music",
            "fx"
        };

    // Ring, not clamp: wraps at both ends. "fx" is left out unless pro; an
    // unknown current mode starts at the end matching the direction.
    public static string CycleMode(string mode, int d, bool pro)
    {
        var modes = Array.FindAll(CycleModes, m => pro || m != "fx");
        var i = Array.IndexOf(modes, mode);
        // The double modulo handles negative d: index 0 with d = -1 over 8 modes gives 7. When not
        // pro, a current "fx" counts as unknown.
        return i < 0 ? d > 0 ? modes[0] : modes[^1]
            : modes[((i + d) % modes.Length + modes.Length) % modes.Length];
    }

    // Which speed setting a mode uses; null when it has none.
    public static string SpeedKind(string mode) => mode switch
    {
        "breathe" or "rainbow" or "twinkle" or "chase" or "meteor" or "wave" or
            "gradient" => "speed",
        "fx" => "fxSpeed",
        _ => null
    };

    // Rounds to the .05 grid and clamps to [lo, hi].
    public static double Step(double v, double d, double lo, double hi) =>
        Math.Clamp(Math.Round((v + d) * 20, MidpointRounding.AwayFromZero) / 20, lo, hi);

    // Modes that take a direction.
    public static bool RevOk(string mode) =>
        mode is "rainbow" or "chase" or "meteor" or "wave" or "fx" or "gradient";

    public static string Ring(IList<string> list, string cur, int d)
    {
        if (list.Count == 0) return null; // nothing to select
        var i = list.IndexOf(cur);
        return i < 0 ? d > 0 ? list[0] : list[^1]
            : list[((i + d) % list.Count + list.Count) % list.Count];
    }

    // One entry per family: the first name seen for each.
    public static List<string> FxKeys(IEnumerable<string> names, Func<string, string> fam)
    {
        var seen = new HashSet<string>();
        var keys = new List<string>();
        foreach (var n in names)
            if (seen.Add(fam.Invoke(n) ?? n))
                keys.Add(n);
        return keys;
    }

    // Steps from the first list entry of the current name's family.
    public static string CycleFx(IList<string> list, string cur, int d, Func<string, string> fam)
    {
        var f = fam.Invoke(cur) ?? cur;
        var hit = cur;
        foreach (var n in list)
            if ((fam.Invoke(n) ?? n) == f) { hit = n; break; }
        return Ring(list, hit, d);
    }

    // mode|bright|sat, plus a base64 "v2:" detail field when given.
    public static string LinkSnap(string mode, double bright, double sat, string detail = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Round-trip format with invariant culture so the peer parses the same doubles.
        var core = string.Join("|", mode, bright.ToString("R", inv), sat.ToString("R", inv));
        // Base64 keeps any '|' in the detail from splitting the fields.
        return detail == null ? core : core + "|v2:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(detail));
    }

    // Returns null for anything malformed; levels are clamped to [0, 1].
    public static (string Dock, double Bright, double Sat, string Detail)? LinkParse(string s)
    {
        var p = s?.Split('|');
        if (p == null || p.Length is not (3 or 4) || p[0].Length == 0) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (!double.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out var b) ||
            !double.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out var q)) return null;
        // Checked before clamping, since Clamp passes NaN through.
        if (!double.IsFinite(b) || !double.IsFinite(q)) return null; // TryParse accepts "NaN"/"Infinity"
        string detail = null;
        if (p.Length == 4)
        {
            // A fourth field must carry the v2 prefix; anything else is rejected whole.
            if (!p[3].StartsWith("v2:")) return null;
            try { detail = Encoding.UTF8.GetString(Convert.FromBase64String(p[3][3..])); }
            catch (FormatException) { return null; }
        }
        return (p[0], Math.Clamp(b, 0, 1), Math.Clamp(q, 0, 1), detail);
    }

    // (effective display factor, frame gain) for the blend between masters.
    public static (double Effective, double Gain) MasterLevel(
        double from, double to, double t0, double now, double fadeT)
    {
        var t = (now - t0) / fadeT;
        var ramping = t is >= 0 and < 1;
        // Smoothstep ease: from .2 to 1 at t = .5 gives .6. If fadeT is 0 or t is NaN, ramping is
        // false and eff is simply the target.
        var eff = ramping ? from + (to - from) * t * t * (3 - 2 * t) : to;
        // While fading to off, the gain follows eff / from down to 0. After the fade it is 0, so
        // Unmaster blanks every lit pixel.
        if (to <= .001)
            return (eff, ramping && from > .001 ? Math.Clamp(eff / from, 0, 1) : 0);
        // Fading up from off, the gain rises as eff / to.
        if (ramping && from <= .001) return (eff, Math.Clamp(eff / to, 0, 1));
        return (eff, 1);
    }

    // Undo the master level on a frame: scale by gain / eff, capped so the
    // brightest channel stays within 255.
    public static void Unmaster(byte[] col, IEnumerable<int> leds, double eff, double gain)
    {
        if (Math.Abs(eff - 1) < .001 && Math.Abs(gain - 1) < .001) return;
        int n = col.Length / 3;
        foreach (var i in leds)
            if (i >= 0 && i < n)
            {
                int o = i * 3;
                var peak = Math.Max(col[o], Math.Max(col[o + 1], col[o + 2]));
                if (peak <= 0) continue;
                if (eff <= .001 || gain <= 0)
                {
                    col[o] = col[o + 1] = col[o + 2] = 0;
                    continue;
                }
                // Scales by gain / eff, capped at 255 / peak to keep the hue. With eff .5 and gain
                // 1, peak 100 doubles to 200, while peak 200 only scales by 1.275. A pixel already
                // at 255 is not lifted when eff is above 1.
                var r = Math.Min((eff > 1 && peak >= 255 ? 1.0 : 1 / eff) * gain, 255.0 / peak);
                for (var k = 0; k < 3; k++)
                    col[o + k] = (byte)Math.Min(255, Math.Round(col[o + k] * r, MidpointRounding.AwayFromZero));
            }
    }
}

// Temporal dithering for low brightness levels.
internal static class LowBright
{
    public static bool Enabled(string p) => Settings.Bool($"{p}lowBrightDither",
        p != "lights." && !p.Contains("k99", StringComparison.OrdinalIgnoreCase));

    public static byte Quantize(double x, int channel, double now, bool enabled)
    {
        var v = Math.Clamp(x, 0, 255);
        if (!enabled) return (byte)Math.Round(v);
        var floor = Math.Floor(v);
        // The frame counter advances 40 times a second, and each channel is offset by 73 so the
        // three channels do not round up on the same frames; only the low 8 bits are kept.
        var seq = (int)((long)Math.Floor(now * 40) + channel * 73L & 0xFF);
        var pattern = 0;
        // This reverses the 8 bits of seq, so consecutive frames spread their thresholds across
        // 0..255 instead of rising in order.
        for (var n = 0; n < 8; n++)
        {
            pattern = pattern << 1 | seq & 1;
            seq >>= 1;
        }
        // Rounds up when the fraction beats the threshold, so over 256 frames the average matches
        // v; 10.25 rounds up to 11 on about 64 of them.
        return (byte)(floor + (v - floor > (pattern + .5) / 256 ? 1 : 0));
    }
}
