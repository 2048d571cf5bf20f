/*
 * Verifies and parses a signed remote-control document into a Doc, then applies it to the local
 * client. Parse reads fields leniently through the S, L, E and A helpers, which yield null, 0,
 * default or an empty sequence on a missing or wrongly typed value, and it drops kill and notice
 * entries without an id. Applied filters kills to this platform and version, builds effect and
 * feature lookup tables, decides the update state, and answers board-block and notice queries.
 * PickText, HttpsUrl, PickBanner and VidPidsOf are shared helpers used by both steps.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>远程控制文档的解析和判定(RemoteConfig 是它的宿主:拉取、缓存、界面)。
/// 文档是签过名的串 RC1.Base64url(载荷 JSON).Base64url(签名)(同 ProToken:ECDSA P-256),载荷:
/// { seq, community, kill:[{id, scope: all|board|effect|feature, targets:[…], plat, max, reason}],
///   notices:[{id, level: info|warn|error, text, url, tray, from, until, boards:[…]}],
///   update:{min, suggest, url, reason} }。text / reason 是 {语言: 文字} 或一段文字。
/// 本机适用的熔断:plat 空或等于本机,max 空或本机版本不比它新。</summary>
internal static class RemoteConfigCore
{
    /// <summary>
    /// Passed to ProToken.Verify as the token prefix, so only documents signed with this prefix are
    /// accepted.
    /// </summary>
    public const string Prefix = "RC1";

    public sealed record ClientInfo(string Plat, string Ver, long Built, bool Beta, string Lang);
    public sealed record BoardInfo(string Id, string Title, string[] VidPids);
    public sealed record Kill(string Id, string Scope, string[] Targets, string Plat, string Max, Dictionary<string, string> Reason);
    public sealed record Notice(string Id, string Level, Dictionary<string, string> Text, string Url, bool Tray, long From, long Until, string[] Boards);
    public sealed record FeatureResult(string Msg, string By);
    public sealed record NoticeResult(string Id, string Level, string Text, string Url, bool Tray);
    public sealed record UpdateResult(string Decision, string Min, string Suggest, string Url, string Reason);

    /// <summary>
    /// Filled only by Parse; Empty is a shared instance with Seq 0 and empty lists, so it must not
    /// be mutated.
    /// </summary>
    public sealed class Doc
    {
        public static readonly Doc Empty = new();
        public long Seq;
        public bool Community;
        public List<Kill> Kill = new();
        public List<Notice> Notices = new();
        public string UpdMin, UpdSuggest, UpdUrl;
        public Dictionary<string, string> UpdReason = new();
    }

    /// <summary>
    /// Returns null when the element is not an object, lacks the key, or holds a non-string value.
    /// </summary>
    static string S(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns 0 for a missing key, a non-number, or a number that does not fit a long integer, so
    /// absent seq, from or until all read as 0.
    /// </summary>
    static long L(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
    static JsonElement E(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) ? v : default;
    /// <summary>
    /// A missing or non-array value yields an empty sequence, so an absent kill or notices list
    /// adds nothing.
    /// </summary>
    static IEnumerable<JsonElement> A(JsonElement o, string k) => E(o, k) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];
    static string[] Strs(JsonElement o, string k) => A(o, k).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray();

    /// <summary>文字:一段字符串当所有语言共用,对象按语言取。</summary>
    static Dictionary<string, string> Texts(JsonElement v) =>
        v.ValueKind == JsonValueKind.String ? new() { [""] = v.GetString()! }
        : v.ValueKind == JsonValueKind.Object ? v.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString()!)
        : new();

    /// <summary>验签并解析;签名不对、格式不对都返回 null(调用方继续用现有文档)。</summary>
    public static Doc Parse(string token, string pub)
    {
        if (ProToken.Verify(token ?? "", Prefix, pub) is not { ValueKind: JsonValueKind.Object } o) return null;
        // A missing or non-integer seq reads as 0 and is rejected together with negative values.
        if (L(o, "seq") is var seq && seq <= 0) return null;
        // Only a JSON true counts; a string "true" or the number 1 leaves Community false.
        var d = new Doc { Seq = seq, Community = E(o, "community").ValueKind == JsonValueKind.True };
        // A kill without scope defaults to "all", which stops everything, while missing plat or
        // max become empty strings, meaning any platform or any version.
        foreach (var k in A(o, "kill"))
            if (S(k, "id") is { Length: > 0 } id)
                d.Kill.Add(new Kill(id, S(k, "scope") ?? "all", Strs(k, "targets"), S(k, "plat") ?? "", S(k, "max") ?? "", Texts(E(k, "reason"))));
        foreach (var n in A(o, "notices"))
            if (S(n, "id") is { Length: > 0 } id)
                d.Notices.Add(new Notice(id, S(n, "level") ?? "info", Texts(E(n, "text")), S(n, "url"), E(n, "tray").ValueKind == JsonValueKind.True,
                    L(n, "from"), L(n, "until"), Strs(n, "boards")));
        var u = E(o, "update");
        // When "update" is missing, E returns a default element, so the three update strings stay
        // null and the reason map is empty.
        d.UpdMin = S(u, "min"); d.UpdSuggest = S(u, "suggest"); d.UpdUrl = S(u, "url"); d.UpdReason = Texts(E(u, "reason"));
        return d;
    }

    /// <summary>防回滚:比本机见过的最大 seq 旧的不收;同一个 seq 可以再收(缓存 / 重拉)。</summary>
    public static bool AcceptSeq(long seq, long maxSeq) => seq >= maxSeq;

    /// <summary>
    /// Lookup order is the requested language, the shared "" entry, "en", "zh", then the first
    /// stored value; for example {en: a, zh: b} asked for "fr" returns a. A null or empty map gives
    /// "".
    /// </summary>
    public static string PickText(Dictionary<string, string> t, string lang)
    {
        if (t == null || t.Count == 0) return "";
        foreach (var k in new[] { lang ?? "", "", "en", "zh" })
            if (t.TryGetValue(k, out var s)) return s;
        return t.Values.First();
    }

    /// <summary>只放行 https 绝对地址。</summary>
    public static string HttpsUrl(string u) =>
        Uri.TryCreate((u ?? "").Trim(), UriKind.Absolute, out var x) && x.Scheme == Uri.UriSchemeHttps ? x.AbsoluteUri : null;

    /// <summary>横幅只放一条:级别最高的(error > warn > info),同级取先来的。</summary>
    public static NoticeResult PickBanner(List<NoticeResult> list) =>
        list?.Where(n => !n.Tray).OrderByDescending(n => Rank(n.Level)).FirstOrDefault();

    /// <summary>
    /// Any level other than error or warn, including null, ranks as info; PickBanner's
    /// OrderByDescending is stable, so among equal levels the earliest notice wins.
    /// </summary>
    static int Rank(string level) => level switch { "error" => 2, "warn" => 1, _ => 0 };

    /// <summary>设备标识里的 VID/PID(大写 "VVVV:PPPP");pids 有就逐个配上。</summary>
    public static string[] VidPidsOf(string deviceTag, int[] pids)
    {
        // The PID group is optional, so a tag carrying only a VID still matches, and hex digits
        // are accepted in either case.
        var m = Regex.Match(deviceTag ?? "", @"VID_([0-9A-F]{4})(?:&PID_([0-9A-F]{4}))?", RegexOptions.IgnoreCase);
        if (!m.Success) return [];
        string vid = m.Groups[1].Value.ToUpperInvariant();
        // When pids are given, any PID in the tag is ignored; for example VID_19f5 with pids
        // [0x3302] gives ["19F5:3302"].
        if (pids is { Length: > 0 }) return pids.Select(p => $"{vid}:{p:X4}").ToArray();
        // With no pids and no PID in the tag, the result is empty, so such a board can only be
        // matched by its id.
        return m.Groups[2].Success ? [$"{vid}:{m.Groups[2].Value.ToUpperInvariant()}"] : [];
    }

    /// <summary>
    /// A target matches a board either by board id or by one of its VID:PID strings, both
    /// case-insensitively.
    /// </summary>
    static bool Matches(BoardInfo b, string[] targets) =>
        targets.Any(t => string.Equals(t, b.Id, StringComparison.OrdinalIgnoreCase) || b.VidPids.Contains(t, StringComparer.OrdinalIgnoreCase));

    /// <summary>一份文档套到本机后的结果(整块建好再换上,读的人看到的要么全旧要么全新)。</summary>
    public sealed class Applied
    {
        public readonly Doc Doc;
        public readonly ClientInfo Client;
        public readonly Kill[] Kills, BoardKills;
        public readonly HashSet<string> Effects = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> EffectReason = new(StringComparer.Ordinal);
        public readonly Dictionary<string, FeatureResult> Features = new(StringComparer.Ordinal);
        public readonly UpdateResult Update;
        /// <summary>
        /// True when any applicable kill has scope "all"; EffectKilled then reports every effect as
        /// stopped.
        /// </summary>
        readonly bool all;

        public Applied(Doc doc, ClientInfo client)
        {
            Doc = doc; Client = client;
            // A kill applies when its plat is empty or equals the client's platform, and its max
            // is empty or UpdateCore.Newer(client version, max) is false.
            Kills = doc.Kill.Where(k => (k.Plat.Length == 0 || k.Plat == client.Plat)
                                        && (k.Max.Length == 0 || !UpdateCore.Newer(client.Ver, k.Max))).ToArray();
            BoardKills = Kills.Where(k => k.Scope == "board").ToArray();
            all = Kills.Any(k => k.Scope == "all");
            foreach (var k in Kills)
            {
                string why = PickText(k.Reason, client.Lang);
                // When several kills name the same effect, the last kill's reason overwrites the
                // earlier ones.
                if (k.Scope == "effect") foreach (var t in k.Targets) { Effects.Add(t); EffectReason[t] = why; }
                // The same last-wins rule holds for features; FeatureResult also records the id of
                // the kill that disabled the feature.
                if (k.Scope == "feature") foreach (var t in k.Targets) Features[t] = new FeatureResult(why, k.Id);
            }
            // "required" outranks "suggested"; each applies only when its version compares as
            // newer than the client's, and a null version skips that step.
            string decision = doc.UpdMin != null && UpdateCore.Newer(doc.UpdMin, client.Ver) ? "required"
                            : doc.UpdSuggest != null && UpdateCore.Newer(doc.UpdSuggest, client.Ver) ? "suggested" : "none";
            Update = new UpdateResult(decision, doc.UpdMin, doc.UpdSuggest, doc.UpdUrl, PickText(doc.UpdReason, client.Lang));
        }

        /// <summary>kill_all 停掉所有灯效;否则看名单。</summary>
        public bool EffectKilled(string name) => all || Effects.Contains(name);

        /// <summary>
        /// A board-scoped kill that targets this board takes precedence; otherwise any all-scope
        /// kill blocks every board; null means the board is allowed.
        /// </summary>
        public Kill BoardBlock(BoardInfo b) => BoardKills.FirstOrDefault(k => Matches(b, k.Targets)) ?? Kills.FirstOrDefault(k => k.Scope == "all");

        /// <summary>可见公告:在时间窗里、没被关掉、限定了键盘的只给插着那些键盘的机器。</summary>
        public List<NoticeResult> Notices(List<BoardInfo> devs, long now, HashSet<string> dismissed) =>
            Doc.Notices.Where(n => !dismissed.Contains(n.Id) && (n.From == 0 || now >= n.From) && (n.Until == 0 || now < n.Until)
                                   && (n.Boards.Length == 0 || devs.Any(d => Matches(d, n.Boards))))
                       .Select(n => new NoticeResult(n.Id, n.Level, PickText(n.Text, Client.Lang), HttpsUrl(n.Url), n.Tray)).ToList();
    }
}
