using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>
/// Peldera 灯光秀的便携形态：把秀序列化成一份 JSON，它同时是两种介质，因为内容一模一样——
/// 导出文件，以及一段可以发给别人的文字分享码（前缀 LUMOSHOW1.）。
/// 介质只换容器不换字段：分享码就是这份 JSON 的 UTF-8 再过一层 base64，
/// 所以将来两种格式要加字段时，只需要两边的 Parse/写出同时认识它。
/// 校验在这里、不在页面里——页面只管把文本和结果摆上屏。
/// </summary>
static class ShowCodec
{
    /// <summary>
    /// When set, the export hook rewrites the finished JSON bytes. The import hook sees text only
    /// after any share code has been unwrapped, so both media reach it as the same JSON.
    /// </summary>
    internal static Func<byte[], byte[]>? ExportAgentEffects;
    internal static Func<byte[], byte[]>? ImportAgentEffects;

    public const string Format = "lightshow";
    public const string Ext    = "lumoshow";
    public const string CodePrefix = "LUMOSHOW1.";
    public const int    Version = 1;

    /// <summary>解码时文本长度的上限，超过就直接拒绝。</summary>
    const int MaxText = 2_000_000;

    public static string Encode(IEnumerable<ShowDef> shows)
    {
        var arr = new JsonArray();
        foreach (var s in shows) arr.Add(ShowCore.ToNode(s));
        string json = new JsonObject { ["peldera"] = Format, ["v"] = Version, ["shows"] = arr }.ToJsonString();
        if (ExportAgentEffects != null) return Encoding.UTF8.GetString(ExportAgentEffects(Encoding.UTF8.GetBytes(json)));
        return json;
    }

    /// <summary>
    /// Base64url without padding, so the code survives links and chat. For example, 5 bytes give 8
    /// chars with one '=', sent as 7; Decode restores the '='.
    /// </summary>
    public static string ShareCode(IEnumerable<ShowDef> shows) =>
        CodePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(shows))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static (List<ShowDef> Shows, int Skipped) Decode(string text)
    {
        // The BOM is stripped between two trims because it can sit before or after whitespace.
        // Null counts as empty.
        text = (text ?? "").Trim().TrimStart('\uFEFF').Trim();
        if (text.Length == 0) throw new BadFile("内容是空的");
        if (text.Length > MaxText) throw new BadFile("内容太大，不像灯光秀");

        if (text.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Whitespace is dropped so a code wrapped across lines still decodes. The prefix match
            // ignores case.
            string b64 = new string(text[CodePrefix.Length..].Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
            // Restores padding: 7 chars get one '=' to make 8, and a multiple of 4 gets none. A
            // length of 4k+1 stays invalid and fails below.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch { throw new BadFile("分享码不完整或被改过"); }
        }
        else if (!text.StartsWith("{"))
            throw new BadFile("不是 Peldera 灯光秀文件或分享码");

        if (ImportAgentEffects != null) text = Encoding.UTF8.GetString(ImportAgentEffects(Encoding.UTF8.GetBytes(text)));

        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch { throw new BadFile("内容不是有效的 JSON"); }
        if (root is not JsonObject obj) throw new BadFile("不是 Peldera 灯光秀文件或分享码");

        // A missing "peldera" tag is accepted; only a present tag that isn't the string "lightshow"
        // is rejected. "v" is never checked.
        if (obj["peldera"] is JsonNode tag && (tag is not JsonValue tv || !tv.TryGetValue(out string? fmt) || fmt != Format))
            throw new BadFile("这是别的 Peldera 文件，不是灯光秀");

        if (obj["shows"] is not JsonArray arr) throw new BadFile("里面没有灯光秀");

        var list = new List<ShowDef>();
        int skipped = 0;
        // Malformed entries are counted, not fatal. The import fails only when none survive.
        foreach (var x in arr)
        {
            if (x is JsonObject o && ShowCore.Parse(o) is ShowDef s)
            {
                list.Add(s);
                continue;
            }
            skipped++;
        }
        if (list.Count == 0) throw new BadFile("里面没有能用的灯光秀");
        return (list, skipped);
    }

    /// <summary>
    /// 去掉游戏段和本机不认识的特效段；全部不认识时只去掉游戏段。
    /// 不需要改动时第二项为 null，否则是保留下来的原段序号。
    /// </summary>
    public static (ShowDef Def, int[]? Kept) Playable(ShowDef d, Func<string, bool> known)
    {
        // Game segments are always dropped. If none of the rest is known, all non-game ones stay
        // rather than leaving nothing to play.
        int[] live = Enumerable.Range(0, d.Segs.Count).Where(i => !ShowCore.IsGame(d.Segs[i].Effect)).ToArray();
        int[] keep = live.Where(i => known(d.Segs[i].Effect)).ToArray();
        if (keep.Length == 0) keep = live;
        // When nothing is removed, including an empty show, the original instance comes back with
        // null.
        if (keep.Length == d.Segs.Count) return (d, null);
        var copy = d.Clone();
        copy.Segs = keep.Select(i => d.Segs[i].Clone()).ToList();
        return (copy, keep);
    }

    public static List<ShowDef> Prepare(IEnumerable<ShowDef> shows, ISet<string> taken)
    {
        var list = new List<ShowDef>();
        foreach (var s in shows)
        {
            var c = s.Clone();
            c.Builtin = false;
            string name = ShowCore.Clean(c.Name);
            if (name.Length == 0) name = c.Music ? "导入的音乐灯光秀" : "导入的灯光秀";
            c.Name = UniqueName(name, taken);
            // The caller's set is mutated, so two imports named "A" in one batch come out as "A"
            // and "A (2)".
            taken.Add(c.Name);
            list.Add(c);
        }
        return list;
    }

    public static string UniqueName(string name, ISet<string> taken)
    {
        if (!taken.Contains(name)) return name;
        for (int n = 2; ; n++)
        {
            string suffix = $" ({n})";
            // Caps at 40 chars: a 38-char name plus " (2)" would be 42, so the base is cut to 36.
            // A free name already over 40 is returned unchanged.
            string cand = (name.Length + suffix.Length > 40 ? name.Substring(0, 40 - suffix.Length) : name) + suffix;
            if (!taken.Contains(cand)) return cand;
        }
    }

    public static string FileName(string n, IEnumerable<char> bad)
    {
        foreach (char c in bad) n = n.Replace(c, '-');
        return (n.Trim().Length == 0 ? "Peldera 灯光秀" : n.Trim()) + "." + Ext;
    }

    public sealed class BadFile : Exception
    {
        public BadFile(string m) : base(m) { }
    }
}
