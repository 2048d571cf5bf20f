using System.Text.Json.Nodes;
using System.Text.Json;
namespace DeviceBattery;

/// <summary>
/// The case light strips: zones that each pick a lighting mode, two colours
/// and a brightness. Modes colour the zone from its strip map — position along
/// the cable (LoopPos) for the motions, so they chase around the body
/// continuously. State keys are strip.{zone}.*.
/// </summary>
internal static class HiveStrip
{
    public const string NewSince = "1.1.3";
    public const string FxSince = "1.2.2";
    public const string FxDefault = "波浪·彩虹";
    private static readonly object lk = new();
    private static readonly Dictionary<string, Cfg> cache = new();
    private static readonly Dictionary<string, int> revisions = new();
    private static readonly Dictionary<string, bool> loops = new();
    private static readonly Dictionary<string, double> global = new();
    // The per-board 按键灯总开关 + its own level (bright/sat) and motion
    // speed (keys.speed: 0.25–3, 慢→快), read from the keys.bright /
    // keys.sat / keys.speed Settings rather than a Cfg slot.
    private static readonly Dictionary<string, bool> keysOn = new();
    private static readonly Dictionary<string, (double bright, double sat)> keysLv = new();
    private static readonly Dictionary<string, double> keysSpeed = new();
    // Per-board master brightness ramp (from, to, t0), so a change flows in/out
    // instead of snapping.
    private static readonly Dictionary<string, (double from, double to, double t0)> master = new();
    public static readonly string[] Modes = { "follow", "solid", "breathe", "rainbow", "chase", "meteor", "wave", "music", "fx", "off", "gradient", "twinkle" };
    public static readonly string[] ModeTitles = { "跟随灯效", "单色", "呼吸", "彩虹流动", "流光", "流星", "光波", "音乐律动", "灯效…", "关", "双色渐变", "星光闪烁" };

    public static bool Flows(string m) => m is "breathe" or "rainbow" or "chase" or "music" or "meteor" or "wave" or "fx";
    /// <summary>Repaints continuously on their own: the flowing modes plus 双色渐变 / 星光闪烁.</summary>
    public static bool Animated(string m) => Flows(m) || m is "twinkle" or "gradient";
    public static readonly string[] UnderOnly = { "gradient", "twinkle" };
    private static Dictionary<string, ReactiveEffect>? fxLib;

    public static Dictionary<string, ReactiveEffect> FxLib
    {
        get
        {
            if (fxLib == null)
            {
                var lib = new Dictionary<string, ReactiveEffect>();
                foreach (var e in ReactiveEffect.AmbientAll)
                    if (FxOk(e)) lib[e.Name] = e;
                fxLib = lib;
            }
            // The ambient filter runs once. The Agent store is consulted on every access.
            return AgentFxStore.Library("strips", fxLib);
        }
    }

    public static bool FxOk(ReactiveEffect e) => e.Ambient && !e.Screen && !ReactiveEffect.NoBaseOverlay(e.Name);

    /// Snap a possibly-unknown key to one this menu knows, so the name never reads as "no match".
    public static string FxName(string? n)
        => n != null && FxLib.ContainsKey(n) ? n
           : FxLib.ContainsKey(HiveStrip.FxDefault) ? HiveStrip.FxDefault
           : FxLib.Keys.OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault() ?? "";

    /// A known effect that is not an Agent effect.
    public static bool FxFree(string? n)
        => n != null && FxLib.ContainsKey(n) && !n.StartsWith("Agent:", StringComparison.Ordinal);

    public static bool FxLocked(string? n)
    {
        var name = FxName(n);
        // After snapping, a non-Agent name is locked only when the library is empty and the name
        // is "".
        return name.StartsWith("Agent:", StringComparison.Ordinal)
            ? !Pro.Unlocked && Pro.TrialLeft <= 0
            : !FxFree(name);
    }

    /// An active Agent effect on a strip zone.
    public static bool AgentUsingPro(Board board)
        => KmZones.CardZones(board).Any(z =>
        {
            var c = Get(board.P, z.Id);
            return c.Mode == "fx" && c.Fx.StartsWith("Agent:", StringComparison.Ordinal);
        });

    /// (zones, ledCount, sendLeds) from the board's strip map json; empty on failure.
    public static (HiveZone[] Zones, int count, int? sendLeds) Load(string res)
    {
        try
        {
            using var stream = KeyMap.Resource(res);
            if (stream == null) return ([], -1, null);
            var n = JsonNode.Parse(stream)!;
            // This holds the highest LED id, not a count, and stays -1 for an empty map.
            int count = -1;
            if (n["map"] is JsonArray map)
                foreach (var pair in map) count = Math.Max(count, pair![0]!.GetValue<int>());
            var zones = new List<HiveZone>();
            if (n["zones"] is JsonArray zs)
                foreach (var z in zs)
                {
                    var (ids, pos, rawT, segs) = (new List<int>(), new List<double>(),
                                                   new List<(double, double)>(), new List<int[]>());
                    foreach (var s in z!["segs"]!.AsArray())
                    {
                        int a = s![0]!.GetValue<int>(), b = s[1]!.GetValue<int>();
                        // Segments with fewer than four entries span the whole cable, from 0 to 1.
                        double ta = s.AsArray().Count >= 4 ? s[2]!.GetValue<double>() : 0;
                        double tb = s.AsArray().Count >= 4 ? s[3]!.GetValue<double>() : 1;
                        // When a > b the run is reversed, so LEDs stay in physical order from a to
                        // b.
                        var run = a <= b ? Enumerable.Range(a, b - a + 1).ToArray()
                                         : Enumerable.Range(b, a - b + 1).Reverse().ToArray();
                        foreach ((int p, int x) in run.Select((p, x) => (p, x)))
                        {
                            ids.Add(p);
                            // LEDs are spread evenly from ta to tb in cable order. A run of 5 from
                            // 0.2 to 0.4 gets 0.2, 0.25, 0.3, 0.35 and 0.4. A single-LED run sits
                            // at the midpoint.
                            pos.Add(ta + (tb - ta) * (run.Length > 1 ? (double)x / (run.Length - 1) : 0.5));
                            count = Math.Max(count, p);
                        }
                        segs.Add(run);
                        rawT.Add((Math.Min(ta, tb), Math.Max(ta, tb)));
                    }
                    // Zones with no LEDs are left out.
                    if (ids.Count == 0) continue;
                    // Local position is reconstructed from the physical order and
                    // scaled back onto this zone's real [start, end] span. LED id
                    // numbering is not guaranteed to be spatial.
                    var merged = new List<(double Lo, double Hi)>();
                    // Overlapping [start, end] spans are merged so shared stretches count once.
                    // With spans (0, 0.3), (0.25, 0.5) and (0.7, 0.8), the merged list is (0, 0.5)
                    // and (0.7, 0.8), and the total length is 0.6.
                    foreach (var cur in rawT.OrderBy(x => x.Item1))
                    {
                        if (merged.Count > 0 && cur.Item1 <= merged[^1].Hi + 1e-6)
                            merged[^1] = (merged[^1].Lo, Math.Max(merged[^1].Hi, cur.Item2));
                        else merged.Add(cur);
                    }
                    // The floor keeps the division finite when every span has zero length.
                    double total = Math.Max(1e-6, merged.Sum(x => x.Hi - x.Lo));
                    // Gaps between merged spans are squeezed out. With the spans above, p = 0.75
                    // maps to (0.5 + 0.05) / 0.6 ≈ 0.917. A p inside the gap, such as 0.6, stops
                    // at the gap's edge, 0.5 / 0.6 ≈ 0.833. Results are clamped to 0–1.
                    var local = pos.Select(p =>
                    {
                        double before = 0;
                        foreach (var iv in merged)
                        {
                            if (p <= iv.Hi + 1e-6) return Math.Min(1, Math.Max(0,
                                (before + Math.Max(0, p - iv.Lo)) / total));
                            before += iv.Hi - iv.Lo;
                        }
                        return 1.0;
                    }).ToArray();
                    zones.Add(new HiveZone
                    {
                        Id = z["id"]!.GetValue<string>(),
                        Name = z["name"]?.GetValue<string>() ?? z["id"]!.GetValue<string>(),
                        Leds = ids.ToArray(),
                        LoopPos = pos.ToArray(),
                        LocalPos = local,
                        Segs = segs.ToArray()
                    });
                }
            // Any missing or malformed field lands in the catch and yields an empty map.
            return (zones.ToArray(), count, n["leds"]?.GetValue<int>());
        }
        catch { return ([], -1, null); }
    }

    /// The LED count to send: at least b, the map's highest id + 1 and its declared leds.
    public static int SendLeds(int b, string res)
    { var info = Load(res); return Math.Max(b, Math.Max(info.count + 1, info.sendLeds ?? 0)); }

    /// <summary>
    /// This is 0 for a board that has never had a Set.
    /// </summary>
    public static int Revision(string p) { lock (lk) return revisions.GetValueOrDefault(p); }

    public static Cfg Get(string p, string zone) => GetKey($"{p}strip.{zone}.");

    /// An untouched ambient slot on this board inherits the rear strip when the
    /// board is rear-only or when rear and side match. An explicit ambient
    /// choice always remains independent.
    private const string Made84Zones = "lights.brabenor-made84v2.strip.";
    private static bool made84AmbientInherited, made84RearOnly;

    public static void SetMade84RearOnly(bool rearOnly)
    {
        lock (lk)
        {
            if (made84RearOnly == rearOnly) return;
            made84RearOnly = rearOnly;
            // An inherited ambient was computed under the old rear-only flag, so it is dropped and
            // recomputed on its next read.
            if (made84AmbientInherited)
                cache.Remove(Made84Zones + "ambient.");
        }
    }

    public static Cfg GetKey(string k)
    {
        lock (lk)
        {
            if (cache.TryGetValue(k, out var c)) return c;
            c = ReadCfg(k);
            // Ambient inherits only while it has no saved mode. Both sources are read through the
            // cache first, so unsaved edits to rear and side count. Cfg is a struct, so ambient
            // gets its own copy of rear.
            if (k == Made84Zones + "ambient." && Settings.String(k + "mode") is null)
            {
                made84AmbientInherited = true;
                Cfg rear = cache.TryGetValue(Made84Zones + "rear.", out var r)
                    ? r : ReadCfg(Made84Zones + "rear.");
                Cfg side = cache.TryGetValue(Made84Zones + "side.", out var s)
                    ? s : ReadCfg(Made84Zones + "side.");
                if (made84RearOnly || rear.Equals(side)) c = rear;
            }
            return cache[k] = c;
        }
    }

    private static Cfg ReadCfg(string k)
    {
        Cfg c = Cfg.Default;
        var m = Settings.String(k + "mode");
        if (m is not null && Array.IndexOf(Modes, m) >= 0) c.Mode = m;
        (c.R, c.G, c.B) = RgbOf(Settings.String(k + "color") ?? "#FFFFFF");
        (c.R2, c.G2, c.B2) = RgbOf(Settings.String(k + "color2") ?? "#FFFFFF");
        c.Bright = Math.Clamp(Settings.Double(k + "bright", 1), 0, 1);
        c.Speed = Math.Clamp(Settings.Double(k + "speed", 1), 0.25, 3);
        c.Reverse = Settings.Bool(k + "rev");
        c.Rainbow = Settings.Bool(k + "rainbow");
        c.Soft = Settings.Bool(k + "soft");
        c.Sat = ZoneMath.Unit(Settings.Double(k + "sat", 1));
        c.Fx = Settings.String(k + "fx") ?? "";
        c.FxSpeed = Math.Clamp(Settings.Double(k + "fxSpeed", 1), 0.25, 3);
        return ScopedLook(k, c);
    }

    /// <summary>
    /// Effects of the same fx family share one look key, e.g. "{k}fxLook.breathe." for a plain
    /// mode.
    /// </summary>
    private static string LookKey(string k, Cfg c) => k + "fxLook." + (c.Mode == "fx"
        ? (ReactiveEffect.Family(FxName(c.Fx))?.Item1 ?? FxName(c.Fx))
        : c.Mode) + ".";
    /// <summary>
    /// The last dotted part of the key, e.g. "rear" from "{p}strip.rear.".
    /// </summary>
    internal static string LockZone(string k) => k.TrimEnd('.').Split('.').Last();
    private static Cfg ScopedLook(string k, Cfg c)
    {
        var p = LookKey(k, c);
        // A per-look value overrides the zone value only for parameters that are not locked.
        // Locked parameters keep the zone-level value.
        if (!Lights.FxLocked("bright", LockZone(k))) c.Bright = Settings.Double(p + "bright", c.Bright);
        if (!Lights.FxLocked("speed", LockZone(k))) { c.Speed = Settings.Double(p + "speed", c.Speed); c.FxSpeed = Settings.Double(p + "fxSpeed", c.FxSpeed); }
        if (!Lights.FxLocked("sat", LockZone(k))) c.Sat = Settings.Double(p + "sat", c.Sat);
        if (!Lights.FxLocked("other", LockZone(k))) c.Reverse = Settings.Bool(p + "rev", c.Reverse);
        return c;
    }

    /// On locking a parameter, write each cached zone's current value to its
    /// zone-level key so the locked value carries over.
    public static void PrepareFxLock(string param, bool on, string zone = "keys")
    {
        // Unlocking writes nothing. The per-look values are still stored and take effect again.
        if (!on) return;
        KeyValuePair<string, Cfg>[] cfgs;
        // The cache is copied under the lock, and Settings is written outside it.
        lock (lk) cfgs = cache.ToArray();
        foreach (var (k, c) in cfgs.Where(v => LockZone(v.Key) == zone))
            switch (param)
            {
                case "bright": Settings.Set(k + "bright", c.Bright); break;
                case "speed": Settings.Set(k + "speed", c.Speed); Settings.Set(k + "fxSpeed", c.FxSpeed); break;
                case "sat": Settings.Set(k + "sat", c.Sat); break;
                case "other": Settings.Set(k + "rev", c.Reverse); break;
            }
    }

    public static void ReloadFxLocks()
    {
        // This bumps only boards that have had a Set. Their renderers see a new revision and
        // re-read through the emptied cache.
        lock (lk) { cache.Clear(); foreach (var p in revisions.Keys.ToArray()) revisions[p]++; }
    }

    public static void Set(string p, string zone, Cfg c)
    {
        var k = p + "strip." + zone + ".";
        Cfg prev = GetKey(k);
        // A change of look key (mode, or fx family) reloads every unlocked parameter from the new
        // look's saved values. Those values fall back to the zone-level keys. Locked parameters
        // keep the values the caller passed.
        if (LookKey(k, prev) != LookKey(k, c))
        {
            Cfg src = c; src.Bright = Settings.Double(k + "bright", 1); src.Speed = Settings.Double(k + "speed", 1);
            src.FxSpeed = Settings.Double(k + "fxSpeed", 1); src.Sat = Settings.Double(k + "sat", 1); src.Reverse = Settings.Bool(k + "rev");
            Cfg writable = ScopedLook(k, src);
            if (!Lights.FxLocked("bright", LockZone(k))) c.Bright = writable.Bright;
            if (!Lights.FxLocked("speed", LockZone(k))) { c.Speed = writable.Speed; c.FxSpeed = writable.FxSpeed; }
            if (!Lights.FxLocked("sat", LockZone(k))) c.Sat = writable.Sat;
            if (!Lights.FxLocked("other", LockZone(k))) c.Reverse = writable.Reverse;
        }
        // The cache and revision are updated before the Settings writes, so readers never get a
        // stale Cfg once Set returns.
        lock (lk)
        {
            cache[k] = c;
            revisions[p] = revisions.GetValueOrDefault(p) + 1;
            // An explicit ambient choice ends inheritance. Changing rear, or side when both strips
            // are shown, drops the inherited ambient so its next read picks up the change.
            if (k == Made84Zones + "ambient.") made84AmbientInherited = false;
            else if (made84AmbientInherited
                     && (k == Made84Zones + "rear." || (!made84RearOnly && k == Made84Zones + "side.")))
                cache.Remove(Made84Zones + "ambient.");
        }
        // Unlocked parameters are written per look. Locked ones go to the zone-level key, which is
        // where ScopedLook leaves them when reading.
        var lookKey = LookKey(k, c);
        var brightKey = Lights.FxLocked("bright", LockZone(k)) ? k : lookKey;
        var speedKey = Lights.FxLocked("speed", LockZone(k)) ? k : lookKey;
        var satKey = Lights.FxLocked("sat", LockZone(k)) ? k : lookKey;
        var reverseKey = Lights.FxLocked("other", LockZone(k)) ? k : lookKey;
        Settings.Set(k + "mode", c.Mode);
        Settings.Set(k + "color", HexOf(c.R, c.G, c.B));
        Settings.Set(brightKey + "bright", c.Bright);
        Settings.Set(k + "color2", HexOf(c.R2, c.G2, c.B2));
        Settings.Set(speedKey + "speed", c.Speed);
        Settings.Set(reverseKey + "rev", c.Reverse);
        Settings.Set(k + "rainbow", c.Rainbow);
        Settings.Set(k + "soft", c.Soft);
        Settings.Set(satKey + "sat", c.Sat);
        Settings.Set(k + "fx", c.Fx ?? "");
        Settings.Set(speedKey + "fxSpeed", c.FxSpeed);
    }

    /// Loop chase/rainbow continuously; false plays one pass and holds.
    public static bool Loop(string p)
    { lock (lk) { if (loops.TryGetValue(p, out var cached)) return cached; return loops[p] = Settings.Bool(p + "strip.loop", true); } }
    public static void SetLoop(string p, bool on) { lock (lk) loops[p] = on; Settings.Set(p + "strip.loop", on); }

    /// The per-board 按键灯总开关: on lights the matrix, off leaves it dark
    /// while the zone strips keep running.
    public static bool KeysOn(string p)
    { lock (lk) { if (keysOn.TryGetValue(p, out var v)) return v; return keysOn[p] = Settings.Bool(p + "strip.keys", true); } }
    public static void SetKeysOn(string p, bool on) { lock (lk) keysOn[p] = on; Settings.Set(p + "strip.keys", on); }
    public static bool ToggleKeys(string p) { var on = !KeysOn(p); SetKeysOn(p, on); return on; }

    /// The matrix's own brightness + colour saturation (0–1 each), independent
    /// of the zone sliders. Pro gates it.
    public static (double bright, double sat) KeysLevel(string p)
    {
        // Both values are clamped to 0–1 on first read and then cached per board.
        lock (lk) { if (keysLv.TryGetValue(p, out var v)) return v;
                    return keysLv[p] = (ZoneMath.Unit(Settings.Double(p + "strip.keys.bright", 1)),
                                        ZoneMath.Unit(Settings.Double(p + "strip.keys.sat", 1))); }
    }

    /// Commit both keys.* values.
    public static void SetKeysLevel(string p, double bright, double sat)
    { lock (lk) keysLv[p] = (bright, sat); Settings.Set(p + "strip.keys.bright", bright); Settings.Set(p + "strip.keys.sat", sat); }

    /// The key matrix's own motion speed (0.25–3), independent of the zone speed.
    public static double KeysSpeed(string p)
    { lock (lk) { if (keysSpeed.TryGetValue(p, out var v)) return v;
                  return keysSpeed[p] = Math.Clamp(Settings.Double(p + "strip.keys.speed", 1), 0.25, 3); } }
    public static void SetKeysSpeed(string p, double v) { lock (lk) keysSpeed[p] = v; Settings.Set(p + "strip.keys.speed", v); }

    /// Gate then level the matrix's paint: when the 按键灯 toggle is off, every
    /// key is blacked out (the strips keep running); otherwise the bright × sat
    /// level is applied, only under Pro.
    public static void ApplyKeys(byte[] col, string p, IEnumerable<int> leds, bool pro)
    {
        // Each LED takes three bytes, and out-of-range ids are skipped. Feedback is still drawn
        // over the dark keys.
        if (!KeysOn(p)) { foreach (var led in leds) if (led >= 0 && led < col.Length / 3) { col[led *3]=0; col[led *3+1]=0; col[led *3+2]=0; }
            ZoneFeedback.Apply(col, p, leds, "keys"); return; }
        // The level is applied before the feedback, so feedback is not dimmed by it.
        if (pro) { var (bright, sat) = KeysLevel(p); ZoneMath.Scale(col, leds, bright, sat); }
        ZoneFeedback.Apply(col, p, leds, "keys");
    }

    /// Flip a zone off and back. Leaving a mode other than off saves it to
    /// prevMode, which ZoneMath.Toggled uses when coming back.
    public static string ToggleZone(string p, string zone)
    {
        var c = Get(p, zone);
        var prevKey = $"{p}strip.{zone}.prevMode";
        // Drop a saved mode that is no longer pickable.
        var prev = Settings.String(prevKey);
        // A saved prevMode is dropped when it is not a mode in the list.
        if (prev != null && Array.IndexOf(Modes, prev) < 0) prev = null;
        var (next, restore) = ZoneMath.Toggled(c.Mode, prev);
        // "off" is never stored as prevMode.
        if (c.Mode != "off") Settings.Set(prevKey, c.Mode);
        c.Mode = next;
        Set(p, zone, c);
        return c.Mode;
    }

    public static string ModeTitle(string m) { int i = Array.IndexOf(Modes, m); return i < 0 ? m : ModeTitles[i]; }

    public static void SetGlobal(string p, double v) { lock (lk) global[p] = v; }
    /// The board's master brightness slider value (1 when unset).
    public static double GlobalBright(string p) { lock (lk) return global.TryGetValue(p, out var v) ? v : 1; }
    public static void SetMaster(string p, double from, double to, double t0)
    { lock (lk) master[p] = (from, to, t0); }
    /// Keys + every zone's master level right now — the ramped composition the
    /// renderers apply, so a master change eases in instead of snapping.
    public static (double from, double to) MasterLevel(string p)
    {
        (double from, double to, double t0) seg;
        // With no ramp set, the level holds steady at the master slider value.
        lock (lk) { if (!master.TryGetValue(p, out seg)) { var g = GlobalBright(p); seg = (g, g, 0); } }
        return ZoneMath.MasterLevel(seg.from, seg.to, seg.t0, Now.Seconds, 0.6);
    }

    public static (double r, double g, double b) RgbOf(string hex)
    {
        // An unparsable colour falls back to white. "#FF8000" gives (1, 0.502, 0).
        int v; try { v = Convert.ToInt32(hex.TrimStart('#'), 16); } catch { v = 0xFFFFFF; }
        return (((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }
    /// <summary>
    /// Channels are clamped to 0–1 and rounded, so 0.5 becomes 0x80.
    /// </summary>
    public static string HexOf(double r, double g, double b) => $"#{(int)Math.Round(Math.Clamp(r, 0, 1) * 255):X2}{(int)Math.Round(Math.Clamp(g, 0, 1) * 255):X2}{(int)Math.Round(Math.Clamp(b, 0, 1) * 255):X2}";

    /// One board's strip picker state, or null when it has none.
    public static object? State(string p, HiveZone[] zones, string[]? notes = null, bool showKeys = true)
        => zones.Length == 0 ? null : new
        {
            notes,
            loop = Loop(p), keys = KeysOn(p), noKeys = !showKeys,
            modes = Modes, titles = ModeTitles, underOnly = UnderOnly,
            keysBright = KeysLevel(p).bright, keysSat = KeysLevel(p).sat, pro = Pro.Unlocked,
            keysSpeed = KeysSpeed(p), fxNew = ReactiveEffect.IsNewVersion(FxSince),
            zones = zones.Select(z =>
            {
                var c = Get(p, z.Id);
                return new { id = z.Id, name = z.Name, mode = c.Mode, color = HexOf(c.R, c.G, c.B), color2 = HexOf(c.R2, c.G2, c.B2),
                             bright = c.Bright, speed = c.Speed, rev = c.Reverse, rainbow = c.Rainbow, soft = c.Soft,
                             sat = c.Sat, fx = FxName(c.Fx), fxSet = !string.IsNullOrEmpty(c.Fx),
                             fxTitle = L10n.FxTitle(FxName(c.Fx)), fxSpeed = c.FxSpeed, fam = KmZones.FamKey(FxName(c.Fx)), fxLocked = FxLocked(c.Fx) };
            }).ToArray()
        };

    public struct Cfg
    {
        public string Mode; public double R, G, B, R2, G2, B2, Bright, Speed;
        public bool Reverse, Rainbow, Soft;
        public double Sat;       // 饱和度 0–1 (1 = 原始色)
        public string Fx;        // anim:fx caption ("" → FxDefault)
        public double FxSpeed;   // per-effect speed (Settings fxSpeed)
        /// <summary>
        /// A new value is returned on every read, so ReadCfg edits its own copy.
        /// </summary>
        public static Cfg Default => new()
        {
            Mode = "follow", R = 1, G = 1, B = 1, R2 = 1, G2 = 1, B2 = 1,
            Bright = 1, Speed = 1, Sat = 1, Fx = "", FxSpeed = 1
        };
    }
}
