/*
 * Mixes an overlay lighting layer into a base frame and models presets and custom zone effects.
 * OvSoloGate keeps per-frame timing state: each frame the caller passes the time and whether the
 * overlay is lit (from Lit) to Step, then passes the returned mix to Apply. CustomDef groups keys
 * into zones, writes itself to JSON and parses JSON back with validation. Its Summary string is
 * the basis for equality, and PresetSync uses that equality to keep preset references to custom
 * definitions matched after renames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using HidSharp;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace DeviceBattery
{
    internal sealed class OvSoloGate
    {
        /// <summary>
        /// A byte counts as lit only when it is above 8, so 9 is the lowest lit value.
        /// </summary>
        public const byte LitThreshold = 8;
        public const double FadeIn = 0.08; // 點亮要這麼久才拉滿
        public const double Hold = 0.30; // 滅了之後留這麼久
        public const double FadeOut = 0.30; // 這段時間內淡出
        /// <summary>
        /// Caps the time a single step can add. With a 0.3 s gap (still under StaleGap), the step
        /// counts only 0.05 s.
        /// </summary>
        public const double MaxDt = 0.05; // 單步上限：防卡頓/睡眠突跳
        public const double StaleGap = 0.5; // 連續幀空隙過大就重來

        /// <summary>
        /// Starts at negative infinity so that, before any lit frame, now - lastLit is infinite and
        /// the hold period has already run out.
        /// </summary>
        double lastLit = double.NegativeInfinity;
        double? lastT;
        public double Mix { get; private set; }

        /// <summary>餵「這幀是不是有燈」，回這幀該混多少本層。</summary>
        public double Step(double now, bool lit)
        {
            // A gap longer than StaleGap, or time going backwards, clears all state. The mix then
            // restarts from 0 instead of resuming partway.
            if (lastT is double last && (now - last > StaleGap || now < last))
                Reset(); // 中斷期間不累積時間，別回來時半盞亮著
            // The first step after construction or Reset gives dt = 0. Example: prev 1.00 and now
            // 1.02 give dt 0.02.
            double dt = lastT is double prev ? Math.Max(0, Math.Min(MaxDt, now - prev)) : 0;
            lastT = now;
            if (lit)
            {
                lastLit = now;
                // Each lit step raises the mix by dt/0.08. At 0.02 s per frame it rises by 0.25 a
                // frame and is full after four frames.
                Mix = Math.Min(1.0, Mix + dt / FadeIn);
            }
            else if (now - lastLit >= Hold)
            {
                // Fading starts only once 0.30 s have passed since the last lit frame. At 0.02 s
                // per frame it drops by about 0.067 a frame, taking 15 frames from full to zero.
                Mix = Math.Max(0, Mix - dt / FadeOut);
            }
            // Hold 內不動
            return Mix;
        }

        /// <summary>
        /// Clears the mix, the hold reference and the last time, so the next Step acts like the
        /// first one.
        /// </summary>
        public void Reset() { Mix = 0; lastLit = double.NegativeInfinity; lastT = null; }

        /// <summary>這幀本層燈有沒有亮：任一值超過 LitThreshold。</summary>
        public static bool Lit(byte[] o)
        {
            // Returns on the first value above the threshold. An empty array is never lit.
            foreach (byte c in o) if (c > LitThreshold) return true;
            return false;
        }

        /// <summary>把本層燈混進base。mix=0 → base原封不動；mix=1 → 本層燈接管、它沒填的位置歸零。</summary>
        public static void Apply(byte[] f, byte[] o, double mix)
        {
            // A near-zero mix leaves f untouched.
            if (mix <= 0.0005) return; // 等效於不混
            int n = Math.Min(f.Length, o.Length);
            // At full mix the overlay is copied, and any base bytes past the overlay's length are
            // set to 0.
            if (mix >= 0.9995) // 完全接管：不過浮點
            {
                Array.Copy(o, f, n);
                for (int i = n; i < f.Length; i++) f[i] = 0;
                return;
            }
            for (int i = 0; i < n; i++)
                f[i] = (byte)Math.Min(255, Math.Round(f[i] * (1 - mix) + o[i] * mix, MidpointRounding.AwayFromZero));
            for (int i = n; i < f.Length; i++) // 本層沒覆蓋的部分跟著淡出
                f[i] = (byte)Math.Round(f[i] * (1 - mix), MidpointRounding.AwayFromZero);
        }
    }
    // 套餐
    internal sealed class PelderaPreset
    {
        public sealed class MusicBgCfg
        {
            public bool On;
            public string Color = "#3D5AFE";
            public double Level = 0.30;
            public double Sat = 1.0;
        }

        public sealed class BaseLayer
        {
            public string Kind = "reactive";
            public string Effect = "";
            public double Speed = 1.0, Brightness = 1.0, Saturation = 1.0;
            public bool FlipH, FlipV, Reverse;
            /// <summary>
            /// Ordinal SortedDictionary keeps option keys in a fixed byte order, independent of
            /// culture.
            /// </summary>
            public SortedDictionary<string, string> Opts = new(StringComparer.Ordinal);
            public string Color;
            public MusicBgCfg MusicBg;
        }

        public sealed class OverlayLayer
        {
            public string Effect;
            public double Speed = 1.0, Brightness = 1.0, Saturation = 1.0;
            public double Rise = 0.10, Fall = 0.60;
            public bool FollowBase = true;
            public string Color = "#FF3CAC";
            public bool ColorOn;
            public bool KeyRamp, Exclusive;
            public SortedDictionary<string, string> Opts = new(StringComparer.Ordinal);
        }

        // 自制灯效
        public CustomDef Custom;
        public string Name = "", Created = "";
        public BaseLayer Base = new();
        public OverlayLayer Overlay = new();
    }
    /// <summary>
    /// 自制灯效的数据模型。按键用 HID 用法码。
    /// </summary>
    internal sealed class CustomDef
    {
        /// <summary>
        /// Parse stops adding zones at this count.
        /// </summary>
        public const int MaxZones = 8;
        /// <summary>
        /// Parse accepts a rest mode only if it is one of these four strings.
        /// </summary>
        public static readonly string[] Rests = { "black", "dim", "light", "color" };

        /// <summary>
        /// 一颗键。Hid 是 HID 码；Name 只给没有码的键（Hid=0）用，按名字认。
        /// </summary>
        public readonly record struct KeyId(int Hid, string Name) : IComparable<KeyId>
        {
            public static KeyId Of(int hid) => new(hid, null);
            public static KeyId Named(string n) => new(0, n);
            /// <summary>串行化形式：有码就是数，有名字是 n:名字。</summary>
            public string Text => Name == null ? Hid.ToString(CultureInfo.InvariantCulture) : "n:" + Name;
            /// <summary>
            /// Numeric keys sort before named keys. Numeric keys compare by Hid and named keys by
            /// ordinal name, so the order is stable for Summary.
            /// </summary>
            public int CompareTo(KeyId o) =>
                Name == null && o.Name == null ? Hid.CompareTo(o.Hid)
                : Name == null ? -1 : o.Name == null ? 1 : string.CompareOrdinal(Name, o.Name);
            /// <summary>JSON 来的：数、"5"、"n:名字"。其它形状返回 null。</summary>
            public static KeyId? From(JsonElement v)
            {
                // Only positive numbers that fit an int are accepted. A Hid of 0 therefore comes
                // only from a named key.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) && i > 0) return Of(i);
                if (v.ValueKind == JsonValueKind.String)
                {
                    string s = v.GetString();
                    // "n:" with nothing after it is rejected. "n:12" becomes a named key "12", not
                    // code 12.
                    if (s.StartsWith("n:") && s.Length > 2) return Named(s[2..]);
                    if (int.TryParse(s, out int d) && d > 0) return Of(d);
                }
                return null;
            }
        }
        public sealed class Zone
        {
            public string Name = "", Effect = "";
            public List<KeyId> Keys = new();
            public double Speed = 1.0;
            public string Tint;            // 这块染什么（null=不染）
            public string Fit = "board";
        }
        public string Name = "";
        public List<Zone> Zones = new();
        public string Rest = "black", RestColor = "#000000"; // 没列到的键

        /// <summary>
        /// Copies each zone and its key list, so editing the clone's zones leaves this definition
        /// unchanged. KeyId is a value type.
        /// </summary>
        public CustomDef Clone() => new()
        {
            Name = Name,
            Rest = Rest,
            RestColor = RestColor,
            Zones = Zones.Select(z => new Zone
            {
                Name = z.Name,
                Effect = z.Effect,
                Keys = z.Keys.ToList(),
                Speed = z.Speed,
                Tint = z.Tint,
                Fit = z.Fit
            }).ToList()
        };

        public void Write(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            w.WriteStartObject("rest"); w.WriteString("color", RestColor); w.WriteString("mode", Rest); w.WriteEndObject();
            w.WriteStartArray("zones");
            foreach (Zone z in Zones)
            {
                w.WriteStartObject();
                w.WriteString("effect", z.Effect);
                w.WriteStartArray("keys");
                // Keys are written in their stored order, not sorted.
                foreach (KeyId k in z.Keys) // 有名字的写 n:名字，其余写数
                    if (k.Name != null) w.WriteStringValue("n:" + k.Name); else w.WriteNumberValue(k.Hid);
                w.WriteEndArray();
                w.WriteString("name", z.Name);
                w.WriteStartObject("params");
                // Fit is omitted when it is "board".
                if (z.Fit != "board") w.WriteString("fit", z.Fit); // board是默认值则省略
                // Speed is rounded to four decimals. Example: 1.23456 is written as 1.2346.
                w.WriteNumber("speed", Math.Round(z.Speed * 10000, MidpointRounding.AwayFromZero) / 10000);
                if (z.Tint != null) w.WriteString("tint", z.Tint);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }

        /// <summary>
        /// 解析一条自制灯效。认不出的键、重复的键静默丢；不认识灯效的块和超过 MaxZones 的块丢掉并记进 notes；
        /// 不是对象返回 null。
        /// </summary>
        public static CustomDef Parse(JsonElement? v, string name, Func<string, bool> zoneKnown,
            List<string> notes)
        {
            // A null or non-object element gives null.
            if (v is not { ValueKind: JsonValueKind.Object } x) return null;
            CustomDef def = new() { Name = name };
            // One set is shared across all zones, so a key already claimed by an earlier zone is
            // dropped from later zones.
            HashSet<KeyId> taken = new();
            // 先解析块
            if (x.TryGetProperty("zones", out JsonElement zs) && zs.ValueKind == JsonValueKind.Array)
                foreach (JsonElement z in zs.EnumerateArray())
                {
                    // Entries that are not objects, or lack a string effect, are skipped without a
                    // note.
                    if (z.ValueKind != JsonValueKind.Object
                        || !z.TryGetProperty("effect", out JsonElement ef)
                        || ef.ValueKind != JsonValueKind.String) continue;
                    string eff = ef.GetString();
                    if (string.IsNullOrEmpty(eff)) continue;
                    if (!zoneKnown(eff)) { notes.Add($"「{name}」：没有灯效「{eff}」，这一块去掉了"); continue; }
                    // The check runs after the effect check, so unknown effects are still noted.
                    // Hitting the limit adds one note and ends the loop.
                    if (def.Zones.Count >= MaxZones) { notes.Add($"「{name}」：最多 {MaxZones} 块，多出来的去掉了"); break; }
                    Zone zone = new()
                    {
                        Name = PresetCodec.CleanName(z.TryGetProperty("name", out JsonElement zn) && zn.ValueKind == JsonValueKind.String ? zn.GetString() : ""),
                        Effect = eff
                    };
                    if (z.TryGetProperty("params", out JsonElement p) && p.ValueKind == JsonValueKind.Object)
                    {
                        // A non-finite or non-numeric speed keeps the default 1.0. Otherwise the
                        // value is clamped to the PresetCodec.SpeedR range.
                        if (p.TryGetProperty("speed", out JsonElement s1) && s1.ValueKind == JsonValueKind.Number && double.IsFinite(s1.GetDouble()))
                            zone.Speed = Math.Clamp(s1.GetDouble(), PresetCodec.SpeedR.Item1, PresetCodec.SpeedR.Item2);
                        if (p.TryGetProperty("tint", out JsonElement t1) && t1.ValueKind == JsonValueKind.String)
                            zone.Tint = PresetCodec.NormHex(t1.GetString());
                        // Fit is normalised only when a params object is present. Otherwise it
                        // stays "board".
                        zone.Fit = ZoneCore.NormFit(p.TryGetProperty("fit", out JsonElement fr) && fr.ValueKind == JsonValueKind.String ? fr.GetString() : null);
                    }
                    if (z.TryGetProperty("keys", out JsonElement ks) && ks.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement k in ks.EnumerateArray())
                            if (KeyId.From(k) is KeyId ki && taken.Add(ki)) zone.Keys.Add(ki);
                    // The default name counts kept zones: the third zone stored is named "第 3 块"
                    // even if earlier entries were skipped.
                    if (zone.Name.Length == 0) zone.Name = $"第 {def.Zones.Count + 1} 块";
                    def.Zones.Add(zone);
                }
            if (x.TryGetProperty("rest", out JsonElement rs) && rs.ValueKind == JsonValueKind.Object)
            {
                if (rs.TryGetProperty("mode", out JsonElement m) && m.ValueKind == JsonValueKind.String
                    && Rests.Contains(m.GetString())) def.Rest = m.GetString();
                if (rs.TryGetProperty("color", out JsonElement cc) && cc.ValueKind == JsonValueKind.String)
                    def.RestColor = PresetCodec.NormHex(cc.GetString()) ?? "#000000";
            }
            return def;
        }

        /// <summary>等效判定用的规范字符串：按 Effect@Speed 叠，键按升序拼。</summary>
        public string Summary =>
            Name + "{" + string.Join(";", Zones.Select(z =>
                $"{z.Name}:{z.Effect}@{z.Speed.ToString("0.000", CultureInfo.InvariantCulture)}{z.Tint ?? ""}{(z.Fit == "board" ? "" : "~" + z.Fit)}" +
                $"[{string.Join(" ", z.Keys.OrderBy(k => k).Select(k => k.Text))}]")) + "}rest=" + Rest + RestColor;

        /// <summary>
        /// Summary sorts keys, so SameAs also compares each zone's keys in stored order. Two
        /// definitions with the same keys in a different order are unequal here.
        /// </summary>
        public bool SameAs(CustomDef o) => o != null && Summary == o.Summary
            && Zones.Select(z => string.Join(",", z.Keys.Select(k => k.Text))).SequenceEqual(
                o.Zones.Select(z => string.Join(",", z.Keys.Select(k => k.Text))));

        /// <summary>定义相同：Summary 去掉名字后相等。</summary>
        public bool SameContent(CustomDef o) => o != null
            && Summary[Name.Length..] == o.Summary[o.Name.Length..];
    }
    internal static class PresetSync
    {
        /// <summary>自制定义改名后，把引用旧名且定义相同的套餐跟着改名。
        /// ps 就地改；有改动返回 true。</summary>
        public static bool CustomRenamed(List<PelderaPreset> ps, string old, CustomDef c)
        {
            bool any = false;
            // Renaming to the same name changes nothing.
            if (old == c.Name) return false;
            foreach (var p in ps)
            {
                // Only custom-kind presets that point at the old name and embed a definition with
                // identical content are renamed.
                if (p.Base.Kind != "custom" || p.Base.Effect != old || p.Custom == null
                    || !p.Custom.SameContent(c)) continue;
                p.Base.Effect = c.Name;
                // Renaming the embedded copy too keeps a later ResolveCustom name-and-content
                // match working.
                p.Custom.Name = c.Name;
                any = true;
            }
            return any;
        }

        /// <summary>这份套餐该指向哪份自制定义：没有套餐内定义时按 Base.Effect 同名找；
        /// 否则先找同名且定义相同的，没有再找定义相同的；找不到 → null。</summary>
        public static string ResolveCustom(PelderaPreset p, IEnumerable<CustomDef> defs)
        {
            // defs is enumerated once here and reused for both lookups below.
            var list = defs.ToList();
            // Without an embedded definition, only the name is matched. The result is null when no
            // definition has that name.
            if (p.Custom == null) return list.FirstOrDefault(d => d.Name == p.Base.Effect)?.Name;
            // A match on both name and content is preferred. Failing that, the first definition
            // with equal content wins, whatever its name.
            var self = list.FirstOrDefault(d => d.Name == p.Base.Effect && d.SameContent(p.Custom))
                    ?? list.FirstOrDefault(d => d.SameContent(p.Custom));
            return self?.Name;
        }
    }
}
