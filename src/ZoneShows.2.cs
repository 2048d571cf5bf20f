/*
 * Links zone effects to light shows through a prefixed effect string, with separate prefixes for
 * normal and music shows. FxName builds that string and Ref parses it back. Rename, Used, Embed
 * and Install find references by comparing whole effect strings. Export adds a "shows" object to
 * the scheme JSON. Import reads it, matches each show against local shows by content, installs the
 * rest through a callback, and rewrites zone effects to the resulting names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace DeviceBattery;

// 区域里引用的灯光秀：引用解析 / 时钟键 / 改名联动 / 随方案导出 / 导入时安装
internal static class ZoneShows
{
    public const string Prefix = "灯光秀:"; // 区块效果里引用灯光秀的前缀（+灯光秀名）
    public const string MPrefix = "音乐灯光秀:"; // 区块效果里引用音乐灯光秀的前缀（+灯光秀名）

    // 区块效果写成哪种前缀；Ref 反过来拆
    public static string FxName(string name, bool music) => (music ? MPrefix : Prefix) + name;
    // 从区块的效果里拆出灯光秀名和音乐标记（不是灯光秀引用就是 null）
    public static (string Name, bool Music)? Ref(string effect)
    {
        // A prefix with nothing after it is not a reference.
        if (effect != null && effect.StartsWith(MPrefix) && effect.Length > MPrefix.Length) return (effect[MPrefix.Length..], true);
        if (effect != null && effect.StartsWith(Prefix) && effect.Length > Prefix.Length) return (effect[Prefix.Length..], false);
        return null;
    }
    // 时钟键：给某个方案的某一块登记用的键名
    public static string ClockKey(string defName, int zone) => "cfx:" + defName + "#" + zone;

    // 改名联动：区块里引用旧名的改成新名；返回改了几处
    public static int Rename(IEnumerable<CustomDef> defs, string oldFx, string newFx)
    {
        int n = 0;
        // Matching uses the whole effect string, prefix included.
        foreach (var d in defs) foreach (var z in d.Zones) if (z.Effect == oldFx) { z.Effect = newFx; n++; }
        return n;
    }

    // 方案里引用的灯光秀（按效果去重），按引用顺序给出副本；查不到的跳过
    public static List<ShowDef> Used(IEnumerable<CustomDef> defs, Func<string, bool, ShowDef> lookup)
    {
        var names = new List<ShowDef>();
        var seen = new HashSet<string>();
        foreach (var d in defs) foreach (var z in d.Zones)
        {
            var r = Ref(z.Effect); if (r == null) continue;
            // Deduplication is by full effect, so a music and a normal show with the same name
            // both count.
            if (!seen.Add(z.Effect)) continue;
            var s = lookup(r.Value.Name, r.Value.Music);
            if (s != null) names.Add(s.Clone());
        }
        return names;
    }

    // 导出方案：把引用到的灯光秀写进文件的 shows 里
    public static byte[] Embed(byte[] file, IEnumerable<CustomDef> defs, Func<string, bool, ShowDef> lookup)
    {
        var used = Used(defs, lookup);
        // With no referenced shows, or a file that is not a JSON object, the input bytes come back
        // unchanged.
        if (used.Count == 0) return file;
        if (JsonNode.Parse(file) is not JsonObject root) return file;
        // Any existing "shows" entry is replaced.
        root["shows"] = JsonNode.Parse(ShowCodec.Encode(used));
        // Relaxed escaping keeps non-ASCII names readable in the written file.
        return System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    // 比内容用：去掉名字和内置标记后的 JSON
    private static string Body(ShowDef d) { var s = d.Clone(); s.Name = ""; s.Builtin = false; return ShowCore.ToJson(new[] { s }); }

    // 导入方案：包里带的、被区块引用的灯光秀先和本机的比——内容一样（连同音乐标记）就直接用本机那份，
    // 其余交给 install 装（每个返回装好后的(名, 音乐)）；区块引用改成最终的名字，
    // 本机仍然没有的记一条说明。返回交给 install 的个数
    public static int Install(byte[] file, IList<CustomDef> defs, IEnumerable<ShowDef> local, Func<List<ShowDef>, List<(string Name, bool Music)>> install, List<string> notes)
    {
        List<ShowDef> imported = new();
        // Any parse or decode failure leaves the imported list empty, so nothing is installed.
        try { if (JsonNode.Parse(file) is JsonObject r && r["shows"] is JsonObject s) imported = ShowCodec.Decode(s.ToJsonString()).Item1; } catch { }
        var local2 = local.ToList();
        var map = new Dictionary<string, string>(); // 包里的效果 → 本机最终用的效果
        var toInstall = new List<ShowDef>();
        foreach (var d in imported)
        {
            string fx = ZoneShows.FxName(d.Name, d.Music);
            // A show repeated in the package is handled only once.
            if (map.ContainsKey(fx) || toInstall.Any(t => ZoneShows.FxName(t.Name, t.Music) == fx)) continue;
            if (!defs.Any(c => c.Zones.Any(z => z.Effect == fx))) continue; // 没被区块引用的不装
            string body = Body(d);
            // A local show with the same name and content is preferred; otherwise any local show
            // with identical content is used. In both cases the music flag must match.
            var hit = local2.FirstOrDefault(x => x.Music == d.Music && x.Name == d.Name && Body(x) == body) // 同名同内容
                   ?? local2.FirstOrDefault(x => x.Music == d.Music && Body(x) == body);                   // 不同名但一模一样：直接等同
            if (hit != null) map[fx] = ZoneShows.FxName(hit.Name, hit.Music);
            else toInstall.Add(d); // 本机没有一样的 → 交给 install
        }
        if (toInstall.Count > 0)
        {
            var res = install(toInstall);
            // Results are paired with toInstall by position; extra entries on either side are
            // ignored.
            for (int i = 0; i < toInstall.Count && i < res.Count; i++)
                map[ZoneShows.FxName(toInstall[i].Name, toInstall[i].Music)] = ZoneShows.FxName(res[i].Name, res[i].Music);
        }
        foreach (var c in defs) foreach (var z in c.Zones)
            if (ZoneShows.Ref(z.Effect) is var r && r != null)
            {
                // An unmapped reference gets a note only when no local show has that name and
                // music flag.
                if (map.TryGetValue(z.Effect, out string fx2)) z.Effect = fx2;
                else if (!local2.Any(x => x.Music == r.Value.Music && x.Name == r.Value.Name)) notes.Add($"「{c.Name}」：没有{(r.Value.Music ? "音乐灯光秀" : "灯光秀")}「{r.Value.Name}」，这一块显示底色（编辑器里写「缺少」）");
            }
        // This counts shows handed to install, not references rewritten.
        return toInstall.Count;
    }
}
