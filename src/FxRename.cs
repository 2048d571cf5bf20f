using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace DeviceBattery
{
    internal static class FxRename
    {
        public const string DropLast = "反应式:环绕·光谱";
        // Withdrawn special effects: no replacement — the effect no longer exists.
        public static bool Withdrawn(string name) => name == "小蜜蜂" || name == "小蜜蜂(互动)" || name == "落块消除" || name == "俄罗斯方块";

        // Same, but for the withdrawn GIF effects.
        public static bool WithdrawnGif(string name) => name == "qiuqiao-01-typing-heart" || name == "qiuqiao-02-ripple-heart" || name == "qiuqiao-03-thunder";

        // Output options keep CJK written raw (matches the engine's Encoding.UTF8 strings), so
        // rewritten settings and lights records stay byte-comparable to the engine output.
        private static JsonSerializerOptions OutputOptions(bool indented)
        => new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = indented,
            TypeInfoResolver = JsonSerializerOptions.Default.TypeInfoResolver,
        };

        public static readonly Dictionary<string, string> Names = new(){
            ["往返擦除"]="逐行擦除",
            ["漩涡灭灯"]="旋转灭灯",
            ["旋涡灭灯"]="旋转灭灯",
            ["狗蛋同款"]="柔光频谱·原版",
            ["超级赛亚人"]="侧向扫动",
            ["心形爆发"]="霓虹极光",
            ["奶龙"]="眨眼团子",
            ["奶龙·张望"]="眨眼团子·张望",
            ["俄罗斯方块"]="环绕·光谱",
            ["落块消除"]="环绕·光谱",
            ["小蜜蜂"]="环绕·光谱",
            ["小蜜蜂(互动)"]="环绕·光谱",
            ["FC 游戏"]="复古小游戏",
            ["按键 · FC 游戏"]="按键 · 复古小游戏",
            ["雨75 同款"]="常亮花式",
        };

        // Each GIF effect name keys to its display twin +
        // target-tab location (null = drop: show the probe's
        // DropLast placeholder in whichever panel the light was playing in).
        public static readonly Dictionary<string, (string to, string loc)?> Gifs = new(){
            ["07-neon-pulse"]=("霓虹脉冲","霓虹脉冲"),
            ["14-spectrum-cycle"]=("循环·彩虹","fam:循环"),
            ["16-wave-vertical"]=("纵向·彩虹","fam:纵向"),
            ["20-marquee"]=("跑马灯","跑马灯"),
            ["30-center-wave"]=("中心·彩虹","fam:中心"),
            ["31-radial-rings"]=("同心·彩虹","fam:同心"),
            ["32-pinwheel"]=("风车","风车"),
            ["33-nebula"]=("星云","星云"),
            ["34-water-caustics"]=("水面光斑","水面光斑"),
            ["35-stripes-4color"]=("四色斜纹","四色斜纹"),
            ["spin-02-rainbow"]=("旋转·彩虹","fam:旋转"),
            ["spin-03-neon"]=("旋转·霓虹","fam:旋转"),
            ["spin-04-candy"]=("旋转·糖果","fam:旋转"),
            ["spin-05-ocean"]=("旋转·海洋","fam:旋转"),
            ["spin-06-sunset"]=("旋转·日落","fam:旋转"),
            ["swirl-01-rainbow8"]=("螺旋·彩虹","fam:螺旋"),
            ["swirl-02-neon7"]=("螺旋·霓虹","fam:螺旋"),
            ["swirl-03-ocean6"]=("螺旋·海洋","fam:螺旋"),
            ["swirl-04-tropical7"]=("螺旋·热带","fam:螺旋"),
            ["swirl-05-aurora6"]=("螺旋·极光","fam:螺旋"),
            ["qiuqiao-01-typing-heart"]=("环绕·光谱","环绕·光谱"),
            ["qiuqiao-02-ripple-heart"]=("环绕·光谱","环绕·光谱"),
            ["qiuqiao-03-thunder"]=("环绕·光谱","环绕·光谱"),
        };

// Fast-reject set used by the per-string hot-path guards (FxRename.MayContain below).
// Cached once: Names/Gifs dictionaries are immutable for the process lifetime, so
// we can materialize the concatenated key array at first use.
private static readonly string[] Tokens = Names.Keys.Concat(Gifs.Keys).ToArray();

        /// <summary>
        /// A hit only means some old name occurs somewhere as a substring. Map and Key still decide
        /// on exact matches.
        /// </summary>
        public static bool MayContain(string s) => s is not null && Tokens.Any(s.Contains);

        public static string Map(string s)
        {
            // Pipe-joined lists are mapped per element, and elements that map to null are removed
            // from the joined result.
            if (s.Contains('|'))
                return string.Join("|", s.Split('|').Select(Map).Where(x => x is not null));
            if (Names.TryGetValue(s, out var m)) return m;
            // A prefixed name keeps its prefix and only the part after it is renamed.
            foreach (var pfx in new[] { "反应式:", "柱状:" })
                if (s.StartsWith(pfx) && Names.TryGetValue(s[pfx.Length..], out var m2))
                    return pfx + m2;
            if (s.StartsWith("fam:") && Names.TryGetValue(s[4..], out var gf)) return "fam:" + gf;
            // A gif:-prefixed id resolves to its target-tab location, not its display name.
            if (s.StartsWith("gif:") && Gifs.TryGetValue(s[4..], out var gt))
                return gt?.loc; // null = drop (GIF panel hides dropped entries)
            // A bare id whose entry is null falls back to the DropLast placeholder.
            if (Gifs.TryGetValue(s, out var bt)) // bare ids: current settings format
                return bt is { } t ? "反应式:" + t.to : DropLast;
            return s;
        }

        public static string Key(string k)
        {
            if (!MayContain(k)) return k; // identity fast path for keys with nothing to rename
            // Each dot-separated segment is matched whole, so a segment that only contains an old
            // name stays as it is.
            return string.Join(".", k.Split('.').Select(s =>
                Names.TryGetValue(s, out var n) ? n :
                Gifs.TryGetValue(s, out var t) && t is { } tt ? tt.to : s)); // GIF drops keep the key
        }

static readonly JsonSerializerOptions Plain = OutputOptions(false);
static readonly JsonSerializerOptions Pretty = OutputOptions(true);

// Only edit what changed: parse→remap→serialize reformats the whole file (and normalizes pre-existing quirks like duplicate knob panels).
// Files with nothing to rename stay byte-identical.
public static JsonNode? Value(JsonNode? v) {
    switch (v) {
        case JsonValue jv:
            if (!jv.TryGetValue<string>(out var s))
                break;
            // A new node is returned even when nothing changes, because a System.Text.Json node
            // that already has a parent cannot be added to another one.
            if (!MayContain(s))
                return JsonValue.Create(s);
            // Strings holding nested JSON are remapped and written back compactly as a string.
            if (s.Length > 0 && (s[0] is '[' or '{')) {
                try { if (JsonNode.Parse(s) is { } parsed) return JsonValue.Create(Value(parsed)!.ToJsonString(Plain)); }
                catch { /* invalid JSON: leave untouched */ }
                return JsonValue.Create(s);
            }
            // In a scalar position a null mapping keeps the original text. In arrays the element
            // is removed instead.
            return JsonValue.Create(Map(s) ?? s);
        case JsonArray a:
            var outArr = new JsonArray();
            foreach (var e in a) {
                if (e is JsonValue jv && jv.TryGetValue<string>(out var st) && MayContain(st)) {
                    if (!(st.Length > 0 && st[0] is '[' or '{')) { var m = Map(st); if (m is null) continue; outArr.Add(m); continue; }
                }
                outArr.Add(e is null ? null : Value(e));
            }
            return outArr;
        case JsonObject o: {
            var outObj = new JsonObject();
            // In a GIF entry the effect is copied verbatim. The generic path would turn it into a
            // reactive name or DropLast, and it is rewritten below only when a twin exists.
            bool gif = o["kind"] is JsonValue vg && vg.TryGetValue<string>(out var kind) && kind == "gif";
            foreach (var kv in o) {
                string nk = Key(kv.Key);
                // When two old keys map to the same new key, the first one seen wins.
                if (!outObj.ContainsKey(nk))
                    outObj[nk] = kv.Value is null ? null
                        : gif && kv.Key == "effect" ? JsonNode.Parse(kv.Value.ToJsonString(null))
                        : Value(kv.Value);
            }
            // GIF entries whose effect has a twin (Gifs maps name → (to, loc)) become
            // reactive entries playing that twin. The parameters (brightness/
            // power/colored/rainbowMode) survive the rewrite already copied above.
            if (gif && o["effect"] is JsonValue vef && vef.TryGetValue<string>(out var g) && Gifs.TryGetValue(g, out var tt) && tt is {} ttt) {
                outObj["kind"] = "reactive";
                outObj["effect"] = ttt.to;
            }
            return outObj;
        }
        default: break;
    }
    // This is a deep copy for the same single-parent reason.
    return v == null ? null : JsonNode.Parse(v.ToJsonString()); // other values (e.g. numbers) are copied unchanged
}

public static string Text(string s) {
    // The same instance comes back here, which Data detects with ReferenceEquals.
    if (!MayContain(s)) return s; // fast no-allocation path for clean settings JSON
    try {
        return JsonNode.Parse(s) is { } n ? Value(n)!.ToJsonString(Pretty) : s;
    } catch {
        return s;
    }
}

public static byte[] Data(byte[] d) {
    var s = Encoding.UTF8.GetString(d);
    var t = Text(s);
    // The input array itself is returned when nothing changed, which lets ReadFile skip the write.
    return ReferenceEquals(s, t) || s == t ? d : Encoding.UTF8.GetBytes(t);
}

// Read an engine/settings JSON file, rewriting renamed names in memory and on disk
// (tmp + rename) so the migration happens once per file. Clean files are never rewritten.
public static byte[] ReadFile(string path) {
    var d = File.ReadAllBytes(path);
    var nd = Data(d);
    // Writing to a temp file and then moving it over the original avoids leaving a half-written
    // file. If it fails, the original stays on disk and the remapped bytes are still returned.
    if (!ReferenceEquals(nd, d)) try { File.WriteAllBytes(path + ".tmp", nd); File.Move(path + ".tmp", path, true); } catch { /* read-only / locked: per-write remap still covers us */ }
    return nd;
}

// Settings JSON carries the same names as keys: string[] fxOrder AND bools fxEnabled["<name>"]
// — rewrite both, or enabled toggles orphan under the old key. Returns the number of keys migrated.
        public static int Migrate(JsonObject data)
        {
            int n = 0;
            // The keys are snapshotted because the loop removes and adds keys.
            foreach (var key in data.Select(x => x.Key).ToList())
            {
                var val = data[key];
                string nk = Key(key);
                var nv = val is null ? null : Value(val);
                // The serialized text is compared because Value always returns a new node.
                bool changed = (val?.ToJsonString()??"null") != (nv?.ToJsonString()??"null");
                if (nk != key)
                {
                    data.Remove(key);
                    // A value already stored under the new key is kept, while the old key is still
                    // removed and counted.
                    if (!data.ContainsKey(nk)) data[nk] = nv;
                    n++;
                }
                else if (changed)
                {
                    data[key] = nv;
                    n++;
                }
            }
            return n;
        }
    }
}
