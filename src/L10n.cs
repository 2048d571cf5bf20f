/*
 * Translates Chinese interface text into the current language using a glossary read from two
 * embedded JSON resources. When no translation is found, it keeps the Chinese. Init resolves the
 * language from the saved preference or the UI culture. It then calls Load, which fills the shared
 * table and pageJson and resets the template list and message cache built from them. L does exact
 * lookups with {n} filling. Msg tries exact match, then templates, line and sentence splitting,
 * then device-style word translation, and caches results. Device, Dotted and FxTitle handle device
 * titles and effect names, PageScript hands the same data to a page, and SelfTest loads each
 * language, checks it and restores Chinese.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 窗口界面的多语言。词表内置(glossary.json 和 glossary-win-additions.json);
/// 代码里写中文,显示时按当前语言查表,查不到就保留中文。
/// 长句按模板、分句回退;设备名除完整匹配外按模板和逐词翻,查不到的词保留原文。
/// </summary>
static class L10n
{
    public const string Key = "peldera.lang";
    /// <summary>
    /// Lang is the language in use and only changes in Init or SelfTest. Pref is the stored choice,
    /// where "auto" resolves through FromCulture.
    /// </summary>
    public static string Lang { get; private set; } = "zh";
    public static string Pref { get; private set; } = "auto"; // auto | zh | en | ja
    public static bool Zh => Lang == "zh";

    /// <summary>
    /// Guards Init so it runs once; later preference changes go through SetPref and only apply
    /// after a restart.
    /// </summary>
    static bool inited;
    static Dictionary<string, string> table = new();
    /// <summary>
    /// The same glossary serialized for the page; stays "{}" while Chinese is in use.
    /// </summary>
    static string pageJson = "{}";

    public static void Init()
    {
        if (inited) return;
        inited = true;
        try
        {
            var p = Settings.String(Key);
            // A missing or unknown stored value becomes "auto" and is written back, so later reads
            // of the setting agree with Pref.
            Pref = p is "auto" or "zh" or "en" or "ja" ? p : "auto";
            if (Pref != p) Settings.Set(Key, Pref);
            // For example, UI culture "ja-JP" gives "ja", and "fr-FR" gives "en".
            Lang = Pref == "auto" ? FromCulture(CultureInfo.CurrentUICulture.Name) : Pref;
            // Chinese needs no table because the source strings are already Chinese.
            if (Lang != "zh") Load();
        }
        catch
        {
            // 语言表出错就退回中文,并清掉已装的部分
            Lang = "zh"; table = new Dictionary<string, string>(); pageJson = "{}";
        }
    }
    // Windows 没有半翻译概念:整个应用只跟一门语言走,其余语言统一归英文。
    public static string FromCulture(string name)
    {
        // A null name is treated as empty, which falls through to "en".
        name = (name ?? "").ToLowerInvariant();
        return name.StartsWith("zh") ? "zh" : name.StartsWith("ja") ? "ja" : "en";
    }
    /// <summary>系统当前是哪门语言(供「跟随系统」判断用,不受是否已切换影响)。</summary>
    public static string AutoLang => FromCulture(CultureInfo.CurrentUICulture.Name);

    /// <summary>下一次启动才会用上的语言。</summary>
    static string NextPref => Settings.String(Key) is "en" or "ja" or "zh" ? Settings.String(Key) : AutoLang;
    /// <summary>
    /// 改完语言后用下次启动的语言问一句要不要重启,选是就重启。调用方传 restart。
    /// </summary>
    public static void AskRestart(IWin32Window owner, Action restart)
    {
        // Reads the saved setting instead of Lang, so the prompt is worded in the language the
        // restart will bring up.
        var lang = NextPref;
        var dr = MessageBox.Show(owner, In(lang, ""), In(lang, ""), MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (dr == DialogResult.Yes) restart?.Invoke();
    }
    /// <summary>
    /// Looks up text for any language. Chinese returns as is, the running language goes through the
    /// loaded table, and any other language reads the resources directly without touching table.
    /// </summary>
    static string In(string lang, string zh)
    {
        if (lang == "zh") return zh;
        if (lang == Lang) return L(zh);
        try
        {
            // Additions are read first here and the first hit returns, matching Load, where
            // additions are read last and overwrite the main glossary.
            foreach (string f in new[] { "i18n.glossary-win-additions.json", "i18n.glossary.json" })
            using (var s = typeof(L10n).Assembly.GetManifestResourceStream(f))
            {
                if (s == null) continue;
                using var doc = JsonDocument.Parse(s, new JsonDocumentOptions
                { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.TryGetProperty(zh, out var e) && e.TryGetProperty(lang, out var v)
                    && v.GetString() is { Length: > 0 } r) return r;
            }
        }
        catch { }
        // Missing resources, parse errors or an absent entry all fall back to the Chinese text.
        return zh;
    }

    /// <summary>
    /// Matches numbered placeholders such as {0} or {12} and captures the number.
    /// </summary>
    static readonly Regex Ph = new(@"\{(\d+)\}", RegexOptions.Compiled);
    /// <summary>
    /// Results of Msg for strings not found whole in table; guarded by locking the dictionary
    /// itself.
    /// </summary>
    static readonly Dictionary<string, string> msgCache = new();
    static void Load()
    {
        var asm = typeof(L10n).Assembly;
        var t = new Dictionary<string, string>();
        // The additions file comes second, so its entries replace same-named keys from the main
        // glossary.
        foreach (string f in new[] { "i18n.glossary.json", "i18n.glossary-win-additions.json" })
        using (var s = asm.GetManifestResourceStream(f))
        {
            if (s == null) continue;
            using var doc = JsonDocument.Parse(s, new JsonDocumentOptions
            { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            foreach (var kv in doc.RootElement.EnumerateObject())
            {
                // Entries that are not objects, or lack a non-empty string for Lang, are left out,
                // so lookups for them fall back to Chinese.
                if (kv.Value.ValueKind != JsonValueKind.Object) continue;
                if (!kv.Value.TryGetProperty(Lang, out var v) || v.ValueKind != JsonValueKind.String) continue;
                string vs = v.GetString();
                if (vs is { Length: > 0 }) t[kv.Name] = vs;
            }
        }
        table = t;
        pageJson = JsonSerializer.Serialize(t);
        // tpl and msgCache are derived from table, so both are cleared and rebuilt lazily against
        // the new entries.
        tpl = null;
        lock (msgCache) msgCache.Clear();
    }

    /// <summary>查整句,查不到回中文;带参数时按 {n} 填进去。</summary>
    public static string L(string zh, params object[] args)
    {
        if (zh == null) return null;
        // In Chinese the table is ignored; placeholders are filled whether or not a translation
        // was found.
        var s = !Zh && table.TryGetValue(zh, out var t) ? t : zh;
        return args != null && args.Length != 0 ? Fill(s, args) : s;
    }
    /// <summary>
    /// Checks table regardless of language, so it is false while nothing is loaded.
    /// </summary>
    public static bool Has(string zh) => zh != null && table.ContainsKey(zh);

    /// <summary>按 {n} 填参数。一遍替换完,值里带的「{2}」不会再被当成占位符;
    /// 没有对应参数的占位符原样保留。</summary>
    public static string Fill(string s, params object[] args) => Ph.Replace(s, m =>
        int.TryParse(m.Groups[1].Value, out var i) && i < args.Length
            ? Convert.ToString(args[i], CultureInfo.CurrentCulture) ?? ""
            : m.Value);

    /// <summary>翻写死的界面文字:先查整句,再按模板、分行、分句和设备名回退,都不行就保留中文。</summary>
    public static string Msg(string zh) => Msg(zh, 0);

    static string Msg(string zh, int depth)
    {
        // Strings with no ideograph in U+3400–U+9FFF, such as model numbers or Latin text, are
        // returned unchanged without caching.
        if (Zh || string.IsNullOrEmpty(zh) || !zh.Any(c => c is >= '\u3400' and <= '\u9fff')) return zh;
        if (table.TryGetValue(zh, out var hit)) return hit;
        lock (msgCache)
        {
            if (msgCache.TryGetValue(zh, out var cached)) return cached;
            // When the cache passes 4000 entries it is cleared wholesale to bound its size.
            if (msgCache.Count > 4000) msgCache.Clear();
            // MsgCore recurses into Msg while this lock is held; C# locks are reentrant on the
            // same thread, so the nested calls do not block.
            return msgCache[zh] = MsgCore(zh, depth);
        }
    }
    static string MsgCore(string zh, int depth)
    {
        // Sentence templates go first so multi-sentence glossary entries win over splitting.
        var mt = Template(zh, depth, sentences: true);
        if (mt != null) return mt;
        if (zh.Contains('\n'))
            return string.Join("\n", zh.Split('\n').Select(x => Msg(x, depth)));
        bool en = Lang == "en";
        // Separators are tried in order, and the first that yields two parts or a trailing
        // separator is used. English joins parts with ". ", other languages with "。".
        foreach (var (sep, join) in new[] { ("。", en ? ". " : "。"), ("；", en ? ". " : "。"),
                                            ("; ", en ? ". " : "。"), (";", en ? ". " : "。") })
        {
            var parts = zh.Split(sep).Select(x => x.Trim()).ToList();
            // For example, "甲。乙。" splits into "甲", "乙", "". The empty tail is dropped and marks
            // trailing, so the result ends with a period again.
            bool trailing = parts.Count > 1 && parts[^1].Length == 0;
            if (trailing) parts.RemoveAt(parts.Count - 1);
            if (parts.Count < 2 && !trailing) continue;
            var r = parts.Select(x => Msg(x, depth))
                         .Select(x => en ? Cap(x.TrimEnd('.')) : x.TrimEnd('。')).ToList();
            string j = string.Join(join, r);
            // Splitting on "。" in English always ends with ".", even without a trailing separator.
            return trailing || (sep == "。" && en) ? j + (en ? "." : "。") : j;
        }
        var mt2 = Template(zh, depth, sentences: false);
        if (mt2 != null) return mt2;
        // Device fallback is limited to depth below 4 as a bound on nested recursion.
        if (depth < 4) { var d = Device(zh); if (d != null && d != zh) return d; }
        return zh;
    }
    static string Cap(string s) => s.Length > 0 && char.IsLower(s[0]) ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    // 键里带 {0} 的条目:把键拆开,固定片段照搬,留位置的部分翻了再装回去。
    // 固定字符少于 2 个的键锚不住,跳过;固定字符多的先试。句子条目和短语条目分开匹配。
    static List<(Regex, string, bool)> tpl;
    static string Template(string zh, int depth, bool sentences)
    {
        if (tpl == null)
        {
            var list = new List<(Regex, string, int, bool)>();
            foreach (var k in table.Keys)
            {
                if (!Ph.IsMatch(k)) continue;
                int lits = Ph.Replace(k, "").Length; // 去掉占位符后还剩多少固定字符
                if (lits < 2) continue;              // 「{0}%」这种条目什么都锚不住
                // For example, key "{0} 分钟前" becomes ^(?<p0>.+?) followed by the escaped literal
                // and $. Groups are lazy and the match is anchored at both ends.
                var pat = "^" + string.Concat(Regex.Split(k, @"(\{\d+\})").Select(p =>
                    Ph.IsMatch(p) && Ph.Match(p).Value == p ? "(?<p" + p[1..^1] + ">.+?)" : Regex.Escape(p))) + "$";
                // A key is a sentence template if its literal text, ignoring a final "。", still
                // holds "。", "；" or a newline.
                bool sentence = Regex.IsMatch(Ph.Replace(k, "").TrimEnd('。'), @"[。；\n]");
                // Keys whose pattern fails to compile are skipped.
                try { list.Add((new Regex(pat, RegexOptions.Singleline), k, lits, sentence)); }
                catch { }
            }
            // OrderByDescending is stable, so keys with equal literal counts keep table order.
            tpl = list.OrderByDescending(x => x.Item3).Select(x => (x.Item1, x.Item2, x.Item4)).ToList();
        }
        foreach (var (rx, key, only) in tpl)
        {
            if (only != sentences) continue;
            var m = rx.Match(zh);
            if (!m.Success) continue;
            // n is the highest placeholder index plus one, so with {0} and {2} slot 1 exists and
            // gets "".
            int n = Ph.Matches(key).Select(x => int.Parse(x.Groups[1].Value)).DefaultIfEmpty(-1).Max() + 1;
            var args = new object[n];
            for (int i = 0; i < n; i++)
            {
                var g = m.Groups["p" + i];
                // Captured pieces are translated through Msg while depth is below 3; deeper pieces
                // are inserted as captured.
                args[i] = g.Success ? (depth < 3 ? Msg(g.Value, depth + 1) : g.Value) : "";
            }
            return Fill(table[key], args);
        }
        return null;
    }
    // 效果名按段翻:词表里有整条(先查「灯效:」前缀)就用整条,否则把«·»两边分别查词表,
    // 查不到的段原样放回。
    static string FxEntry(string zh) => table.TryGetValue("灯效:" + zh, out var s) ? s : table.TryGetValue(zh, out s) ? s : null;
    public static string Dotted(string zh)
    {
        if (Zh || string.IsNullOrEmpty(zh)) return zh;
        var hit = FxEntry(zh);
        if (hit != null) return hit;
        // A name with no dot that is not in the glossary is returned unchanged.
        if (!zh.Contains('·')) return zh;
        // For example, "甲·乙" where only "乙" has an entry gives "甲 · " plus that entry; empty
        // segments are dropped.
        return string.Join(" · ", zh.Split('·').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => FxEntry(p) ?? p));
    }

    /// <summary>把设备标题里的中文翻出来。整条在词表里就用整条,带括注的先试模板,
    /// 其余按空格逐词查,查不到的保留原文(型号功能编号多,词表装不下,保留原文总比摘掉强)。</summary>
    public static string Device(string title)
    {
        if (Zh || string.IsNullOrEmpty(title)) return title;
        if (table.TryGetValue(title, out var whole)) return whole; // 词表里有整句条目
        if (title.IndexOfAny(new[] { '(', '（' }) >= 0
            && Template(title, 0, sentences: false) is string tpl) return tpl; // 括注条目绕过空格劈分
        // Splits on single spaces only, and DeviceWord keeps any unknown word as it was.
        return string.Join(" ", title.Split(' ').Select(DeviceWord));
    }
    static string DeviceWord(string w)
    {
        if (!w.Any(c => c is >= '\u3400' and <= '\u9fff')) return w;
        if (table.TryGetValue(w, out var hit)) return hit;
        // 「无线指示灯(亮)」这种括注型词:括号外按词查,括里单独译
        var m = Regex.Match(w, @"^(.*?)[(（]([^()（）]+)[)）]$");
        if (m.Success)
        {
            string head = m.Groups[1].Value.Length == 0 ? "" : DeviceWord(m.Groups[1].Value);
            string tip = DeviceWord(m.Groups[2].Value);
            // Japanese gets full-width brackets with no space. Other languages get ASCII brackets,
            // with a space only after a non-empty head.
            return Lang == "ja" ? head + "（" + tip + "）" : (head.Length == 0 ? "" : head + " ") + "(" + tip + ")";
        }
        // 带 · 的词按段分别查
        if (w.Contains('·') && w.Length > 1) return string.Join("·", w.Split('·').Select(DeviceWord));
        return w;
    }

    /// <summary>Win 的灯效列表是族·配色两段拼的(内置「环绕」「光谱」),翻成词表里的同一个形式。</summary>
    public static string FxTitle(string name)
    {
        // Agent names resolve before the Chinese check, so they show their stored name in every
        // language.
        if (name != null && name.StartsWith("Agent:", StringComparison.Ordinal)
            && AgentFxStore.Get(name) is { } ev) return ev.Name;
        if (Zh || string.IsNullOrEmpty(name)) return name;
        // Lookup order is custom effects, shows (translated via L), glossary, reactive family, and
        // then Dotted.
        var custom = CustomFxStore.DisplayName(name);
        if (custom != null) return custom;
        var show = ShowStore.DisplayName(name);
        if (show != null) return L(show);
        var fx = FxEntry(name);
        if (fx != null) return fx;
        if (ReactiveEffect.Family(name) is { } family)
            return L(family.Item2) + " · " + Dotted(family.Item3);
        return Dotted(name);
    }

    /// <summary>注进页面:window.__LANG、window.__LANGPREF、window.__LANGAUTO、window.__I18N。
    /// 中文时词表空着。</summary>
    public static string PageScript()
    {
        // Each value is JSON-serialized so it is a valid script literal.
        return "window.__LANG=" + JsonSerializer.Serialize(Lang)
            + ";window.__LANGPREF=" + JsonSerializer.Serialize(Pref)
            + ";window.__LANGAUTO=" + JsonSerializer.Serialize(AutoLang)
            + ";window.__I18N=" + (Zh ? "{}" : pageJson) + ";";
    }
    /// <summary>返回新偏好对应的语言是否和当前语言不同(调用方据此提示重启)。</summary>
    public static bool SetPref(string v)
    {
        // Unknown values are rejected without touching the setting.
        if (v != "auto" && v != "zh" && v != "en" && v != "ja") return false;
        Settings.Set(Key, v);
        Pref = v;
        // Lang is not changed here; the result only tells whether the new choice differs from the
        // running language.
        return (v == "auto" ? AutoLang : v) != Lang;
    }
    /// <summary>自检:词表占位符前后一致、设备名没有残留汉字,并真的翻了一遍。</summary>
    public static string SelfTest()
    {
        var report = new List<string>();
        var phRx = new Regex(@"\{\d+\}");
        string Phs(string x) => string.Join(",", phRx.Matches(x).Select(m => m.Value).OrderBy(v => v));
        // Each language is loaded in turn and the first failed check throws with a description.
        foreach (var target in new[] { "en", "ja" })
        {
            Lang = target;
            Load();
            // Fewer than 1500 entries is treated as the resources not loading.
            if (table.Count < 1500) throw new Exception($"{target} 词表只有 {table.Count} 条");
            // Placeholders are compared as sorted sets, so a translation may reorder them but not
            // add or drop any.
            var bad = table.Where(kv => Phs(kv.Key) != Phs(kv.Value))
                           .Select(kv => kv.Key)
                           .ToList();
            if (bad.Count > 0)
                throw new Exception($"{target} 占位符不一致:" + string.Join(" | ", bad.Take(5)));
            if (Device("迈从 K99 V3") != "MCHOSE K99 V3") throw new Exception($"{target} 品牌替换不对:{Device("迈从 K99 V3")}");
            string[] leftovers = { "测试", "青龙", "惊碳", "黑寡妇", "白牌", "动态光效", "有线", "校准" };
            foreach (var title in new[] { "雷蛇 黑寡妇蜘蛛 V4 · 测试", "白牌 YJX 68 键 · 测试(先校准)", "SKN 青龙·惊碳(有线)", "动态光效设备（ABC）· 测试" })
                if (leftovers.Any(Device(title).Contains)) throw new Exception($"{target} 设备名没翻完:{title} → {Device(title)}");
            if (L("{0} 分钟前", 5) is var tm && !tm.Contains('5')) throw new Exception($"{target} 占位符替换不对");
            if (L("这条肯定不在词表里") != "这条肯定不在词表里") throw new Exception($"{target} 查不到时没回中文");
            var fam = FxTitle("环绕·光谱");
            if (fam.Contains('环') || !fam.Contains(" · ")) throw new Exception($"{target} 族·配色拼法不对:{fam}");
            // 模板回退:词表里没有的具体短语满足对应格式(设备回退同理)
            var tpl = Msg("没找到 迈从 K99 V3");
            if (tpl.Contains('没') || !tpl.Contains("MCHOSE")) throw new Exception($"{target} 模板翻译不对:{tpl}");
            var can = Msg("只支持插线；灯位不对请用校准");
            if (can.Contains("只支持") || can.Contains("请用校准") || can.Contains('；')) throw new Exception($"{target} 分句翻译不对:{can}");
            report.Add($"{target} {table.Count} 条 · 环绕·光谱 → {fam} · {L("{0} 灯效…", Device("迈从 K99 V3"))}");
        }
        // Restores Chinese and clears table, pageJson and tpl along with the cache.
        Lang = "zh";
        table = new Dictionary<string, string>(); pageJson = "{}"; tpl = null;
        lock (msgCache) msgCache.Clear(); // 否则模板命中会从缓存还回外语文本
        return "多语言自检通过:" + string.Join(";", report);
    }

    // -------- 字体 --------------------------------------------------------
    /// <summary>
    /// 界面字体按 UI 语言换:日文用 Yu Gothic UI,机器上缺就退到 Meiryo UI;
    /// 英文用 Segoe UI,中文用微软雅黑。
    /// </summary>
    public static string UiFontName => Lang switch
    {
        "ja" => Installed("Yu Gothic UI") ? "Yu Gothic UI" : "Meiryo UI",
        "en" => "Segoe UI",
        _    => "Microsoft YaHei UI",
    };
    static bool Installed(string name)
    {
        lock (fonts)
        {
            if (fonts.TryGetValue(name, out var y)) return y;
            // Constructing a FontFamily throws for a font that is not installed; each result is
            // cached per name under the lock.
            try { using var f = new System.Drawing.FontFamily(name); y = true; }
            catch { y = false; }
            return fonts[name] = y;
        }
    }
    /// <summary>
    /// Returns a new Font each call, which the caller owns and disposes.
    /// </summary>
    public static System.Drawing.Font UiFont(float size, System.Drawing.FontStyle st = 0)
        => new(UiFontName, size, st);
    static readonly Dictionary<string, bool> fonts = new();
}
