using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery
{
internal static class PresetCodec
{
    /// <summary>
    /// Optional byte transforms. Export applies after encoding and import before parsing.
    /// </summary>
    internal static Func<byte[], byte[]> ExportAgentEffects, ImportAgentEffects;
    public const string Format = "peldera-preset";
    public const string Ext = "lumofx";
    public const int Version = 1;
    public const int MaxName = 40;

    // 参数范围都钉死在这里
    public static readonly (double lo, double hi)
        SpeedR = (0.25, 3), BrightR = (0.05, 2), SatR = (0, 1), BgLevelR = (0.05, 1),
        OvSpeedR = (0.3, 3), OvGainR = (0.2, 1.5), RiseR = (0, 1), FallR = (0, 2);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Kinds = { "reactive", "gif", "bar", "custom" };
    public sealed class ImportResult
    {
        public bool CustomOnly;
        public List<PelderaPreset> Presets = new List<PelderaPreset>();
        public List<string> Skipped = new List<string>(), Notes = new List<string>();
    }
    public sealed class FormatException : Exception { public FormatException(string m) : base(m) { } }

    // ===== 基础 =====
    public static string NormHex(string s)
    {
        if (s == null) return null;
        s = s.Trim();
        // Only "#" plus six hex digits is accepted, uppercased after trimming: " #ff3cac" becomes
        // "#FF3CAC".
        return s.Length == 7 && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit) ? s.ToUpperInvariant() : null;
    }
    static string NormHex(System.Text.Json.JsonElement e) => e.ValueKind == JsonValueKind.String ? NormHex(e.GetString()) : null;
    // 小数只保留 4 位
    private static double R4(double v) => Math.Round(v * 10000, MidpointRounding.AwayFromZero) / 10000;
    /// <summary>
    /// Newlines become spaces. The text is trimmed before the cap, so the 40 counts code points,
    /// not UTF-16 units.
    /// </summary>
    public static string CleanName(string s)
    {
        // 按 Rune 截断，不把半个 emoji 切成乱码
        return string.Concat((s ?? "").Replace('\n', ' ').Trim().EnumerateRunes().Take(MaxName));
    }
    public static string UniqueName(string n, ISet<string> taken)
    {
        string bs = CleanName(n); if (bs.Length == 0) bs = "未命名组合";
        if (!taken.Contains(bs)) return bs;
        // Suffixes start at " (2)". They are added after cleaning, so the result can be longer
        // than MaxName.
        for (int i = 2; ; i++) { string c = bs + " (" + i + ")"; if (!taken.Contains(c)) return c; }
    }
    public static string NowIso() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// A non-object element, including default(JsonElement), gives null. That lets "?? default"
    /// chains fall through to field defaults.
    /// </summary>
    private static System.Text.Json.JsonElement? Prop(System.Text.Json.JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) ? v : null;
    /// <summary>
    /// Values outside the range are clamped, e.g. speed 5 becomes 3. Missing, non-numeric or
    /// non-finite values take the default, which is not clamped.
    /// </summary>
    private static double Num(System.Text.Json.JsonElement d, string k, double def, (double lo, double hi) r)
        => Prop(d, k) is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var x) && double.IsFinite(x) ? Math.Clamp(x, r.lo, r.hi) : def;
    /// <summary>
    /// Nonzero numbers count as true. Strings and other kinds fall back to the default.
    /// </summary>
    private static bool Bool(System.Text.Json.JsonElement d, string k, bool def)
        => Prop(d, k) is { } v ? v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false
            : v.ValueKind == JsonValueKind.Number ? v.GetDouble() != 0 : def : def;
    private static string Str(System.Text.Json.JsonElement d, string k) => Prop(d, k) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    private static SortedDictionary<string, string> Opts(System.Text.Json.JsonElement? e)
    {
        var o = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (e is not { ValueKind: JsonValueKind.Object } j) return o;
        foreach (var p in j.EnumerateObject())
        {
            // Keys with and without the "lights." prefix map to the same entry, and the later one
            // overwrites. A key that is empty after stripping is skipped.
            var key = p.Name.StartsWith("lights.") ? p.Name.Substring("lights.".Length) : p.Name;
            if (key.Length == 0) continue;
            switch (p.Value.ValueKind)
            {
                case JsonValueKind.String: o[key] = p.Value.GetString(); break;
                case JsonValueKind.True: o[key] = "1"; break;
                case JsonValueKind.False: o[key] = "0"; break;
                // Numbers use round-trip format and booleans become "1"/"0". Null, array and
                // object values are dropped.
                case JsonValueKind.Number: o[key] = p.Value.GetDouble().ToString("R", CultureInfo.InvariantCulture); break;
            }
        }
        return o;
    }
    private static void WriteOpts(Utf8JsonWriter w, SortedDictionary<string, string> o)
    {
        w.WriteStartObject("opts");
        foreach (var (k, v) in o) w.WriteString(k, v);
        w.WriteEndObject();
    }

    // ===== 写 / 读单个组合 =====
    public static void Write(Utf8JsonWriter w, PelderaPreset p)
    {
        var b = p.Base; var v = p.Overlay;
        w.WriteStartObject();
        w.WriteStartObject("base");
        w.WriteString("effect", b.Effect);
        w.WriteString("kind", b.Kind);
        w.WriteStartObject("params");
        w.WriteNumber("brightness", R4(b.Brightness));
        if (b.Color != null) w.WriteString("color", b.Color);
        w.WriteBoolean("flipH", b.FlipH);
        w.WriteBoolean("flipV", b.FlipV);
        var mu = b.MusicBg;       // 只在有设置时才写
        if (mu != null) { w.WriteStartObject("musicBg"); w.WriteString("color", mu.Color); w.WriteNumber("level", R4(mu.Level)); w.WriteBoolean("on", mu.On); w.WriteNumber("sat", R4(mu.Sat)); w.WriteEndObject(); }
        WriteOpts(w, b.Opts);
        w.WriteBoolean("reverse", b.Reverse);
        w.WriteNumber("saturation", R4(b.Saturation));
        w.WriteNumber("speed", R4(b.Speed));
        w.WriteEndObject(); w.WriteEndObject();       // params->base
        w.WriteString("created", p.Created);
        w.WriteString("name", p.Name);
        w.WriteStartObject("overlay");
        // Writes an explicit null rather than omitting the property.
        if (v.Effect != null) w.WriteString("effect", v.Effect); else w.WriteNull("effect");
        WriteOvParams(w, v);
        w.WriteEndObject();
        // The custom block is written only for custom kind with a definition. Parse requires it
        // for that kind.
        if (b.Kind == "custom" && p.Custom != null) { w.WritePropertyName("custom"); p.Custom.Write(w); }
        w.WriteEndObject();
    }
    public static void WriteOvParams(Utf8JsonWriter w, PelderaPreset.OverlayLayer o)
    {
        w.WriteStartObject("params");
        w.WriteNumber("brightness", R4(o.Brightness));
        w.WriteString("color", o.Color);
        w.WriteBoolean("colorOn", o.ColorOn);
        w.WriteBoolean("exclusive", o.Exclusive);
        // blend 只在非 normal 时落盘
        if (o.Blend != "normal") w.WriteString("blend", o.Blend);
        w.WriteNumber("fall", R4(o.Fall));
        w.WriteBoolean("followBase", o.FollowBase);
        w.WriteBoolean("keyRamp", o.KeyRamp);
        WriteOpts(w, o.Opts);
        w.WriteNumber("rise", R4(o.Rise));
        w.WriteNumber("saturation", R4(o.Saturation));
        w.WriteNumber("speed", R4(o.Speed));
        w.WriteEndObject();
    }
    public static PelderaPreset.OverlayLayer ParseOverlay(System.Text.Json.JsonElement od)
    {
        var op = Prop(od, "params") ?? default;
        var v = new PelderaPreset.OverlayLayer
        {
            Effect = Str(od, "effect") is string ovn && ovn.Length > 0 ? ovn : null,
            Speed = Num(op, "speed", 1, OvSpeedR),
            FollowBase = Bool(op, "followBase", true),
            Brightness = Num(op, "brightness", 1, OvGainR),
            Saturation = Num(op, "saturation", 1, SatR),
            ColorOn = Bool(op, "colorOn", false),
            Color = NormHex(Prop(op, "color") ?? default) ?? "#FF3CAC",
            KeyRamp = Bool(op, "keyRamp", false),
            Rise = Num(op, "rise", 0.1, RiseR),
            Fall = Num(op, "fall", 0.6, FallR),
            Exclusive = Bool(op, "exclusive", false),
            // 未知 / 缺失的混合模式静默回退 normal
            Blend = OverlayBlendMath.Norm(Str(op, "blend")),
            Opts = Opts(Prop(op, "opts")),
        };
        return v;
    }
    /// <summary>
    /// Blend is appended only when it isn't normal. A normal-blend overlay summarizes the same as
    /// one with no blend field.
    /// </summary>
    public static string OvSummary(PelderaPreset.OverlayLayer v) =>
        $"ov={v.Effect ?? "-"} sp={F(v.Speed)} fo={(v.FollowBase ? 1 : 0)} br={F(v.Brightness)} sa={F(v.Saturation)} " +
        $"c={(v.ColorOn ? 1 : 0)}{v.Color} ramp={(v.KeyRamp ? 1 : 0)}/{F(v.Rise)}/{F(v.Fall)} ex={(v.Exclusive ? 1 : 0)} [{O(v.Opts)}]" +
        // |blend=mode 仅当非 normal
        (v.Blend != "normal" ? "|blend=" + v.Blend : "");
    static string F(double x) => x.ToString("0.000", CultureInfo.InvariantCulture);
    static string O(SortedDictionary<string, string> m) => string.Join(",", m.Select(x => x.Key + "=" + x.Value));

    // ===== 编码 =====
    public static byte[] Encode(IEnumerable<PelderaPreset> ps, string app, bool customOnly = false)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("app", app);
            if (customOnly) w.WriteBoolean("customOnly", true);
            w.WriteString("format", Format);
            w.WriteString("platform", "windows");
            w.WriteStartArray("presets");
            foreach (var p in ps) Write(w, p);
            w.WriteEndArray();
            w.WriteNumber("version", 1);
            w.WriteEndObject();
        }
        var e = ms.ToArray();
        // The export hook may transform the bytes. If it is unset or returns null, the plain JSON
        // is used.
        return ExportAgentEffects?.Invoke(e) ?? e;
    }

    // ===== 解码 =====
    public static PelderaPreset Parse(System.Text.Json.JsonElement d) => Parse(d, _ => true, new List<string>());
    public static PelderaPreset Parse(System.Text.Json.JsonElement d, Func<string, bool> zoneKnown, List<string> notes)
    {
        if (Prop(d, "base") is not { ValueKind: JsonValueKind.Object } bd || Str(bd, "effect") is not { Length: > 0 } eff) return null;
        var p = new PelderaPreset { Name = CleanName(Str(d, "name") ?? ""), Created = Str(d, "created") ?? "" };
        var bp = Prop(bd, "params") ?? default;
        var b = p.Base;
        var kind = Str(bd, "kind");
        // Unknown or missing kinds become an empty string. resolveBase then decides.
        b.Kind = kind != null && Kinds.Contains(kind) ? kind : "";
        b.Effect = eff;
        b.Speed = Num(bp, "speed", 1, SpeedR);
        b.Brightness = Num(bp, "brightness", 1, BrightR);
        b.Saturation = Num(bp, "saturation", 1, SatR);
        b.FlipH = Bool(bp, "flipH", false);
        b.FlipV = Bool(bp, "flipV", false);
        b.Reverse = Bool(bp, "reverse", false);
        // A color that is present but not #RRGGBB is dropped to null, the same as absent.
        b.Color = Prop(bp, "color") is { } col ? NormHex(col) : null;
        if (Prop(bp, "musicBg") is { ValueKind: JsonValueKind.Object } mb)
            b.MusicBg = new PelderaPreset.MusicBgCfg
            {
                On = Bool(mb, "on", false),
                Color = NormHex(Prop(mb, "color") ?? default) ?? "#3D5AFE",
                Level = Num(mb, "level", 0.3, BgLevelR),
                Sat = Num(mb, "sat", 1, SatR),
            };
        b.Opts = Opts(Prop(bp, "opts"));
        p.Overlay = ParseOverlay(Prop(d, "overlay") ?? default);
        if (b.Kind == "custom")
        {
            var cd = CustomDef.Parse(Prop(d, "custom"), CleanName(eff), zoneKnown, notes);
            // An unusable custom definition drops the whole preset. Otherwise the effect is
            // renamed to the definition's name.
            if (cd == null) return null;
            p.Custom = cd;
            b.Effect = cd.Name;
        }
        return p;
    }
    public static ImportResult Decode(byte[] data, ISet<string> taken, Func<string, string, string> resolveBase, Func<string, bool> overlayKnown, Func<string, bool> zoneKnown = null)
    {
        data = ImportAgentEffects?.Invoke(data) ?? data;
        System.Text.Json.JsonDocument doc;
        // Any parse failure, including from the import hook's output, becomes FormatException.
        try { doc = JsonDocument.Parse(data, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch { throw new FormatException("不是 JSON"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (Str(root, "format") != Format || Prop(root, "presets") is not { ValueKind: JsonValueKind.Array } list)
                throw new FormatException("不是 Peldera 灯效组合文件");
            var res = new ImportResult { CustomOnly = Prop(root, "customOnly") is { ValueKind: JsonValueKind.True } };
            // A working copy keeps the caller's set unchanged. Imported names are made unique
            // against existing names and against earlier entries in the same file.
            var taken2 = new HashSet<string>(taken);
            // A missing or non-integer version is read as 1. Newer files are still imported, with
            // a note.
            var ver = Prop(root, "version") is { ValueKind: JsonValueKind.Number } vE && vE.TryGetInt32(out var vi) ? vi : 1;
            if (ver > Version) res.Notes.Add("文件来自更新版本的 Peldera（" + (Str(root, "app") ?? "格式 v" + ver) + "），已尽量导入，新版才有的设置会被忽略");
            foreach (var item in list.EnumerateArray())
            {
                var p = Parse(item, zoneKnown ?? (_ => true), res.Notes);
                if (p == null) { res.Skipped.Add("一条组合内容不完整"); continue; }
                var nm = p.Name.Length == 0 ? p.Base.Effect : p.Name;
                // custom 不经 resolveBase
                var kind = p.Base.Kind == "custom" ? "custom" : resolveBase(p.Base.Kind, p.Base.Effect);
                // A null from resolveBase drops only this preset. Custom presets never reach
                // resolveBase.
                if (kind == null) { res.Skipped.Add($"「{nm}」：这台电脑的 Peldera 没有灯效「{p.Base.Effect}」"); continue; }
                p.Base.Kind = kind;
                // 未知叠加效果只是落成「无叠加」，不跳整条
                if (p.Overlay.Effect is { } oe && !overlayKnown(oe)) { res.Notes.Add($"「{nm}」：没有叠加效果「{oe}」，已关掉叠加"); p.Overlay.Effect = null; }
                // An empty name falls back to the effect name before being made unique.
                p.Name = UniqueName(p.Name.Length == 0 ? p.Base.Effect : p.Name, taken2);
                taken2.Add(p.Name);
                if (p.Created.Length == 0) p.Created = NowIso();
                res.Presets.Add(p);
            }
            return res;
        }
    }

    public static string Summary(PelderaPreset p)
    {
        var b = p.Base; var v = p.Overlay;
        return $"{p.Name}|{b.Kind}:{b.Effect}|sp={F(b.Speed)} br={F(b.Brightness)} sa={F(b.Saturation)} fl={(b.FlipH ? 1 : 0)}{(b.FlipV ? 1 : 0)}{(b.Reverse ? 1 : 0)} c={b.Color ?? "-"} bg={(b.MusicBg == null ? "-" : $"{(b.MusicBg.On ? 1 : 0)}/{b.MusicBg.Color}/{F(b.MusicBg.Level)}/{F(b.MusicBg.Sat)}")} [{O(b.Opts)}]|{OvSummary(v)}" + (p.Custom != null ? "|custom=" + p.Custom.Summary : "");
    }
}
internal static class AutoMusicTarget
{
    public const string ComboKey = "autoMusicCombo";   // 用户设定的名字——组合删了静默落空
    public const string MenuPrefix = "组合:";
    public static string Resolve(string combo, System.Collections.Generic.ICollection<string> names)
        => !string.IsNullOrEmpty(combo) && names.Contains(combo) ? combo : null;
    // 改名一道走：设定随改名走；别的值原样放着
    public static string Renamed(string cur, string oldName, string newName)
        => cur != oldName ? cur : (!string.IsNullOrEmpty(newName) ? newName : null);
    // 菜单 value ↔ 实际目标
    public static string MenuValue(string name) => MenuPrefix + name;
    /// <summary>
    /// Ordinal prefix match. Values without the prefix, and null, give null.
    /// </summary>
    public static string FromMenu(string v) => v != null && v.StartsWith(MenuPrefix, StringComparison.Ordinal) ? v.Substring(MenuPrefix.Length) : null;
}
internal static class AutoComboRestore
{
    static string Get(IReadOnlyDictionary<string, string> d, string k) => d != null && d.TryGetValue(k, out var v) ? v : null;
    public static List<(string key, string pre)> Plan(IList<string> keys, IReadOnlyDictionary<string, string> pre, IReadOnlyDictionary<string, string> post, IReadOnlyDictionary<string, string> now)
    {
        var res = new List<(string, string)>(); var seen = new HashSet<string>();
        foreach (var key in keys)
        {
            // Duplicate keys are planned once, in first-seen order.
            if (!seen.Add(key)) continue;
            var a = Get(pre, key); var b = Get(post, key); var c = Get(now, key);
            // A key is restored only if the change moved it away from its pre value and it still
            // holds the post value now. A later edit by the user wins. A null pre means the key
            // was absent, so it gets restored to absent.
            if (a != b && c == b) res.Add((key, a));
        }
        return res;
    }
    public static Dictionary<string, string> Snapshot(IEnumerable<string> keys, Func<string, string> read)
    {
        var d = new Dictionary<string, string>();
        // Null reads are not stored, so "absent" and "null" compare equal in Plan. Duplicate keys
        // are read only once.
        foreach (var k in keys) if (!d.ContainsKey(k)) { var v = read(k); if (v != null) d[k] = v; }
        return d;
    }
}
internal static class OverlayBlendMath
{
    public static readonly string[] Modes = { "normal", "darken", "screen", "multiply" };
    public static string Norm(string mode) => Modes.Contains(mode ?? "") ? mode : "normal";
    public static bool Apply(byte[] dst, byte[] src, string mode, bool premul = false)
    {
        mode = Norm(mode);
        // Normal mode never touches dst. The false result tells the caller to do its own plain
        // compositing.
        if (mode == "normal") return false;
        // Works on RGB triples and stops at the last full triple of the shorter buffer. Trailing
        // bytes are left alone.
        for (int i = 0; i + 2 < dst.Length && i + 2 < src.Length; i += 3)
        {
            // The source's alpha is taken as its brightest channel, so pure black source pixels
            // count as fully transparent.
            double a = Math.Max(src[i], Math.Max(src[i + 1], src[i + 2])) / 255.0;
            // Skipping zero alpha leaves dst untouched and avoids dividing by zero below.
            if (a <= 0) continue;
            // Non-premultiplied sources blend at full strength once their brightest channel
            // reaches about 43 (255/6). Dimmer pixels fade in linearly: a max channel of 30 gives
            // a ≈ 0.118 and k ≈ 0.706. Premultiplied sources use the alpha itself.
            double k = premul ? a : Math.Min(1, a * 6);
            for (int c = 0; c < 3; c++)
            {
                // Dividing by a un-premultiplies the source. The brightest channel maps to exactly
                // 1, so s stays within 0..1.
                double d = dst[i + c] / 255.0, s = src[i + c] / (255.0 * a);
                double m = mode == "darken" ? Math.Min(d, s) : mode == "multiply" ? d * s : 1 - (1 - d) * (1 - s);
                dst[i + c] = (byte)Math.Clamp(Math.Round((d + (m - d) * k) * 255, MidpointRounding.AwayFromZero), 0, 255);
            }
        }
        return true;
    }
}
// 灯效目标绑定的 raw 序列化
internal sealed record FxTarget(string Kind, string Name)
{
    public const string Prefix = "peldera-target:v1:";
    public static FxTarget Decode(string raw)
    {
        // Empty and "keep" both mean no binding.
        if (string.IsNullOrEmpty(raw) || raw == "keep") return null;
        // A value without any peldera-target prefix is a bare name. It always decodes as a reactive
        // target.
        if (!raw.StartsWith("peldera-target:", StringComparison.Ordinal)) return new FxTarget("reactive", raw);      // 旧格式：原名直接当作 reactive
        // Other versions are rejected, not guessed at. A missing or non-string kind or name throws
        // and ends up as null.
        if (!raw.StartsWith(Prefix, StringComparison.Ordinal)) return null;                                       // 不认识的版本
        try
        {
            using var o = System.Text.Json.JsonDocument.Parse(raw.Substring(Prefix.Length));
            var kind = o.RootElement.GetProperty("kind").GetString();
            var name = o.RootElement.GetProperty("name").GetString();
            return (kind == "reactive" || kind == "preset" || kind == "gif" || kind == "bar") && !string.IsNullOrEmpty(name) ? new FxTarget(kind, name) : null;
        }
        catch { return null; }
    }
    public string Encoded => Prefix + System.Text.Json.JsonSerializer.Serialize(new { kind = Kind, name = Name });
    /// <summary>
    /// Only a preset binding whose name equals the old name is rewritten. Everything else,
    /// including bare legacy names, comes back as the same raw string.
    /// </summary>
    public static string RenamedPreset(string raw, string old, string nw)
    { var t = Decode(raw); return t != null && t.Kind == "preset" && t.Name == old ? new FxTarget("preset", nw).Encoded : raw; }
}
}
