using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DeviceBattery
{
    /// <summary>
    /// Pure update logic: version comparison, manifest parsing, changelog
    /// collection, mirror order and download speed checks.
    /// </summary>
    internal static class UpdateCore
    {
        // ---- version compare -------------------------------------------
        public static int CompareVersion(string a, string b)
        {
            // Parts that are missing or not numbers count as 0, so "1.2" equals "1.2.0" and "1.x"
            // equals "1.0".
            int[] P(string s) => (s ?? "").Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
            var x = P(a); var y = P(b);
            // Parts compare as numbers, not text, so "1.10" is newer than "1.9".
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p > q ? 1 : -1;
            }
            return 0;
        }
        public static bool Newer(string a, string b) => CompareVersion(a, b) > 0;

        /// <summary>Comparable build serial: year * 10^8 + mmddHHMM. A 12-digit
        /// explicit time is taken as is; otherwise the .MMdd.HHmm part of the build
        /// string is used, placed in the previous year when it lies ahead of the
        /// wall clock.</summary>
        static readonly Regex BuildRe = new Regex(@"\.(\d{2})(\d{2})\.(\d{2})(\d{2})", RegexOptions.Compiled);
        /// <summary>
        /// Returns 0 when no time can be read; 0 means unknown build, and IsNewer and CollectLog
        /// never treat it as newer.
        /// </summary>
        public static long BuildTime(string explicitTime, string build, DateTime now)
        {
            var t = explicitTime?.Trim();
            if (t != null && t.Length == 12 && t.All(c => c >= '0' && c <= '9'))
                return long.Parse(t, CultureInfo.InvariantCulture);
            var m = BuildRe.Match(build ?? "");
            if (!m.Success) return 0;
            int mo = int.Parse(m.Groups[1].Value), d = int.Parse(m.Groups[2].Value),
                H = int.Parse(m.Groups[3].Value), M = int.Parse(m.Groups[4].Value);
            // The day is not checked against the month's length; the serial is only compared,
            // never turned into a date.
            if (mo < 1 || mo > 12 || d < 1 || d > 31 || H > 23 || M > 59) return 0;
            int wall = now.Month * 1000000 + now.Day * 10000 + now.Hour * 100 + now.Minute;
            int serial = mo * 1000000 + d * 10000 + H * 100 + M;
            // A serial more than an hour ahead of the clock (above wall + 100) is placed in the
            // previous year. Example: at Jan 5 10:00 the wall is 1051000, so .1231.2300 gives
            // 12312300 and lands in the year before.
            return (now.Year - (serial > wall + 100 ? 1 : 0)) * 100000000L + serial;
        }

        /// <summary>
        /// String values come back as they are; numbers and booleans come back as their JSON text,
        /// so a numeric "built" still parses. Objects, arrays and null give null.
        /// </summary>
        static string Str(JsonNode n)
        {
            try { return n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Missing or non-integer values read as 0.
        /// </summary>
        static long Num(JsonNode n) => long.TryParse(Str(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>The field from the entry's i18n block for the current language, else the entry's own.</summary>
        static JsonNode I18n(JsonNode r, string key)
        {
            // The entry's own fields are the zh text; a translation is used only when its block
            // has this key.
            if (L10n.Lang != "zh" && r?["i18n"] is JsonObject i18 && i18[L10n.Lang] is JsonObject t && t[key] != null)
                return t[key];
            return r?[key];
        }

        // ---- manifest entry → validated candidate -----------------------
        // sha256 is required and only https mirrors are kept; null when nothing on this platform is usable.
        public sealed record Mirror(Uri Url, string Region);
        public sealed record Entry(string Version, long Built, bool Beta, string Tag, string Title,
                                   string[] Notes, string Sha256, long Size, Mirror[] Mirrors);
        public sealed record LogItem(string Version, long Built, bool Beta, string Tag, string Title,
                                     string Date, string[] Notes);
        public sealed record Changelog(LogItem[] Items, bool Truncated, bool BetaGone = false);

        public static Entry Parse(JsonNode r, string platform, bool beta, Uri baseUri)
        {
            try
            {
                string version = Str(r?["version"]);
                var p = r?[platform] as JsonObject;
                string sha = Str(p?["sha256"])?.ToLowerInvariant();
                // The hash is lower-cased and must be 64 characters long. An entry without a
                // version or a block for this platform is dropped.
                if (version == null || p == null || sha == null || sha.Length != 64) return null;

                var ms = new List<Mirror>();
                void Add(string s, string region)
                {
                    // Relative paths resolve against baseUri. Non-https links and URLs already
                    // listed are skipped, so the first region given for a URL wins.
                    if (s == null || !Uri.TryCreate(baseUri, s, out var u) || u.Scheme != "https"
                        || ms.Any(m => m.Url == u)) return;
                    ms.Add(new Mirror(u, region));
                }
                if (p["mirrors"] is JsonArray arr)
                    foreach (var m in arr) Add(Str(m?["url"]), (Str(m?["region"]) ?? "").ToLowerInvariant());
                // The plain file is added last, so listed mirrors keep their order and take
                // precedence over it.
                Add(Str(p["file"]), "origin");
                if (ms.Count == 0) return null;

                // No build string is passed, so the serial is only a 12-digit "built" value, from
                // the platform block first, else 0.
                long built = BuildTime(Str(p["built"]) ?? Str(r["built"]),
                                       null, DateTime.Now);
                string[] notes = I18n(r, "notes") is JsonArray na ? na.Select(Str).Where(x => x != null).ToArray()
                               : Array.Empty<string>();
                return new Entry(version, built, beta, beta ? (Str(r["tag"]) ?? "") : "", Str(I18n(r, "title")) ?? "",
                                 notes, sha, Num(p["size"]), ms.ToArray());
            }
            catch { return null; }
        }

        public const int BetaNotesKept = 20;

        /// <summary>Manifest → ordered candidates: official then beta. The official
        /// list contributes its first entry if valid; the beta list contributes the
        /// first entry that parses on this platform.</summary>
        public static List<Entry> Candidates(JsonArray official, JsonArray beta, string platform, Uri baseUri)
        {
            var list = new List<Entry>();
            if (official != null && official.Count > 0)
            {
                // Only the head of the official list is considered; if it fails to parse, no
                // official candidate is offered.
                var e = Parse(official[0], platform, false, baseUri);
                if (e != null) list.Add(e);
            }
            // Beta entries that lack this platform are skipped until one parses.
            if (beta != null)
                foreach (var r in beta) { var e = Parse(r, platform, true, baseUri); if (e != null) { list.Add(e); break; } }
            return list;
        }

        /// <summary>Newer = higher version; on the same number the manifest's build
        /// serial breaks ties, so staged rebuilds recover even when the marketing
        /// version didn't bump.</summary>
        public static bool IsNewer(Entry e, string localVersion, long localBuilt)
        {
            int c = CompareVersion(e.Version, localVersion);
            // With equal versions, both serials must be known; an unknown one never counts as
            // newer.
            return c != 0 ? c > 0 : e.Built > 0 && localBuilt > 0 && e.Built > localBuilt;
        }

        /// <summary>Pick the manifest entry to update to from the source list (already
        /// official-first), considering only entries beyond the running build:
        /// higher version always beats lower; on the same number the build serial
        /// decides; on full ties the official entry stands.</summary>
        public static Entry Pick(IEnumerable<Entry> cands, string localVersion, long localBuilt, bool betaOn)
        {
            Entry best = null;
            foreach (var e in cands)
            {
                if (!betaOn && e.Beta) continue;
                if (!IsNewer(e, localVersion, localBuilt)) continue;
                if (best == null) { best = e; continue; }
                int c = CompareVersion(e.Version, best.Version);
                // The official-then-beta input order matters here. On a full tie an official entry
                // replaces a beta one, but a later beta never replaces an official one.
                if (c > 0 || (c == 0 && (e.Built > best.Built || (e.Built == best.Built && best.Beta && !e.Beta)))) best = e;
            }
            return best;
        }

        // ---- page navigation / changelog --------------------------------
        public static int ClampPage(int i, int count) => count > 0 ? Math.Min(Math.Max(i, 0), count - 1) : 0;

        /// <summary>One changelog record, normalised; null when it has no version
        /// or cannot be read.</summary>
        public static LogItem ParseLog(JsonNode r, string platform, bool beta)
        {
            try
            {
                // A blank version drops the record; notes are trimmed and blank ones dropped
                // below.
                string v = Str(r?["version"])?.Trim();
                if (string.IsNullOrEmpty(v)) return null;
                // The platform block's time wins over the entry's own.
                long built = BuildTime(
                    Str((r[platform] as JsonObject)?["built"]) ?? Str(r["built"]), null,
                    DateTime.Now);
                string[] notes = I18n(r, "notes") is JsonArray na
                               ? na.Select(Str).Where(x => x != null).Select(x => x.Trim())
                                   .Where(x => x != "").ToArray()
                               : Array.Empty<string>();
                return new LogItem(v, built, beta, beta ? (Str(r["tag"]) ?? "") : "",
                                   (Str(I18n(r, "title")) ?? "").Trim(), Str(r["date"]) ?? "",
                                   notes);
            }
            catch { return null; }
        }

        /// <summary>(version,built) total order.</summary>
        public static int CompareBuild(string v1, long b1, string v2, long b2)
        {
            int cv = CompareVersion(v1, v2);
            // An unknown serial (0) sorts below every known one of the same version.
            return cv != 0 ? cv : b1.CompareTo(b2);
        }

        /// <summary>Changelog entries newer than the running build and not beyond
        /// the target, from the official line and, for a beta target, also the beta
        /// line. Truncated when every entry of a line lies above the running build
        /// (for the beta line only once it holds BetaNotesKept entries); BetaGone
        /// when that happens on the beta line.</summary>
        public static Changelog CollectLog(JsonArray official, JsonArray beta, string platform,
                                           string localVersion, long localBuilt, Entry target)
        {
            var all = new List<LogItem>();
            bool reliable = false, betaGone = false;
            var seen = new HashSet<string>();
            (JsonArray A, bool B)[] lines = target.Beta
                ? new[] { (official, false), (beta, true) } : new[] { (official, false) };
            // The official line always counts; the beta line counts only when the target is a
            // beta.
            foreach (var (src, isBeta) in lines)
            {
                var got = (src ?? new JsonArray()).Select(r => ParseLog(r, platform, isBeta))
                    .Where(x => x != null).ToList();
                // rows above the running build, then those not beyond the target
                var above = got.Where(i =>
                {
                    int c = CompareVersion(i.Version, localVersion);
                    // Same rule as IsNewer: equal versions need both serials known.
                    return c == 0 ? i.Built > 0 && localBuilt > 0 && i.Built > localBuilt : c > 0;
                }).ToList();
                var chain = above.Where(i => CompareBuild(i.Version, i.Built, target.Version, target.Built) <= 0).ToList();
                // When no row of a line is at or below the running build, the line may not reach
                // back far enough, so the log is marked truncated. A beta line shorter than
                // BetaNotesKept is taken as complete.
                if (chain.Count > 0 && above.Count == got.Count
                    && (!isBeta || got.Count >= BetaNotesKept))
                {
                    reliable = true;
                    if (isBeta) betaGone = true;
                }
                // Dedup key is channel, version, serial and tag, so the same version may appear
                // once per channel.
                foreach (var it in chain)
                    if (seen.Add($"{it.Beta}|{it.Version}|{it.Built}|{it.Tag}")) all.Add(it);
            }
            // The target always appears, built from its manifest notes and with no date, when no
            // line listed it.
            if (!all.Any(i => i.Beta == target.Beta && i.Version == target.Version && i.Built == target.Built))
                all.Add(new LogItem(target.Version, target.Built, target.Beta, target.Tag, target.Title,
                                    "", (target.Notes ?? Array.Empty<string>()).Select(n => n.Trim())
                                        .Where(n => n != "").ToArray()));
            // newest first; on equal builds beta ahead of official, then original order
            var keyed = new List<(LogItem, int)>(all.Select((x, k) => (x, k)));
            // List.Sort is not stable, so the original index is the last tie-break.
            keyed.Sort((a, b) =>
            {
                int c = CompareBuild(b.Item1.Version, b.Item1.Built, a.Item1.Version, a.Item1.Built);
                return c != 0 ? c
                    : a.Item1.Beta != b.Item1.Beta ? (a.Item1.Beta ? -1 : 1)
                    : a.Item2.CompareTo(b.Item2);
            });
            return new Changelog(keyed.Select(o => o.Item1).ToArray(), reliable, betaGone);
        }

        /// <summary>Beta tag of the running build: the embedded stamp if any, else
        /// the tag of the beta entry with the same version and build serial.</summary>
        public static string LocalBetaTag(JsonArray beta, string platform,
                                          string localVersion, long localBuilt)
        {
            // The embedded stamp wins over any manifest match.
            if (EmbeddedBetaTag != null) return EmbeddedBetaTag;
            // Without a known serial there is no match to look for.
            if (localBuilt <= 0 || beta == null) return null;
            return beta.Select(r => ParseLog(r, platform, true))
                .Where(i => i != null && CompareVersion(i.Version, localVersion) == 0
                            && i.Built == localBuilt && i.Tag != "")
                .FirstOrDefault()?.Tag;
        }

        // Beta tag stamped into the entry assembly's metadata; null when absent.
        public static readonly string EmbeddedBetaTag = ReadEmbeddedBetaTag();

        static string ReadEmbeddedBetaTag()
        {
            try
            {
                var a = System.Reflection.Assembly.GetEntryAssembly();
                var key = a?.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                    .OfType<System.Reflection.AssemblyMetadataAttribute>()
                    .FirstOrDefault(x => x.Key == "PelderaBetaTag")?.Value?.Trim();
                // A blank or whitespace stamp counts as absent.
                return string.IsNullOrEmpty(key) ? null : key;
            }
            catch { return null; }
        }

        /// <summary>Classify one bullet: the channel's 【type】 prefix lets the
        /// page colour per changelog type. Returns ("", "", text) when unmarked,
        /// when the type is empty or longer than 8 characters, or when the body is
        /// empty.</summary>
        public static (string Tag, string Kind, string Body) NoteTag(string s)
        {
            string t = (s ?? "").Trim();
            int close = t.IndexOf('】');
            // The type sits between the brackets at the very start; the first closing bracket ends
            // it.
            if (!t.StartsWith("【") || close < 0) return ("", "", t);
            string type = t.Substring(1, close - 1).Trim(), body = t[(close + 1)..].Trim();
            if (type == "" || type.Length > 8 || body == "") return ("", "", t);
            // The order of checks matters: a type containing both the first word and one that
            // starts with the last prefix is classed "new", not "feature".
            string kind = type.Contains("支持") ? "new"
                        : type.Contains("修复") ? "fix"
                        : type.Contains("改进") || type.Contains("优化") ? "improve"
                        : type.StartsWith("新") ? "feature"
                        : "other";
            return (type, kind, body);
        }

        /// <summary>Strip the year off an ISO date; other input passes through
        /// untouched.</summary>
        public static string ShortDate(string d)
        {
            var p = (d ?? "").Split('-');
            // YYYY-MM-DD becomes MM-DD; null becomes "".
            return p.Length == 3 && p[0].Length == 4 ? p[1] + "-" + p[2] : d ?? "";
        }

        // ---- mirror order / resume decision ------------------------------
        static readonly HashSet<string> ChinaZones = new HashSet<string>
        { "China Standard Time", "Asia/Shanghai", "Asia/Chongqing", "Asia/Harbin", "Asia/Urumqi", "PRC" };
        /// <summary>
        /// Either signal is enough. The set holds both Windows and IANA zone ids; a null zone
        /// matches nothing.
        /// </summary>
        public static bool LikelyChina(string region, string timeZoneId)
            => string.Equals(region, "CN", StringComparison.OrdinalIgnoreCase)
               || ChinaZones.Contains(timeZoneId ?? "");

        public static Mirror[] Ordered(IEnumerable<Mirror> ms, bool preferCn)
        {
            var list = ms.ToList();
            // preferring cn puts cn mirrors first; otherwise global, then origin, lead
            var pri = preferCn ? new[] { "cn" } : new[] { "global", "origin" };
            // No mirror is dropped; within each group input order is kept. Example: regions
            // origin, cn, global without cn preference give global, origin, cn.
            return pri.SelectMany(r => list.Where(m => m.Region == r))
                      .Concat(list.Where(m => !pri.Contains(m.Region))).ToArray();
        }

        /// <summary>The persisted Channel setting maps onto the two inputs Ordered
        /// reads: cn always sorts ahead, global never does, auto follows likelyCn.</summary>
        public static readonly string[] Channels = { "auto", "cn", "global" };

        /// <summary>
        /// Any channel other than cn and global behaves like auto.
        /// </summary>
        public static Mirror[] Ordered(IEnumerable<Mirror> ms, string channel, bool likelyCn)
            => Ordered(ms, channel == "cn" || (channel != "global" && likelyCn));

        /// <summary>Whether mirror i lies on the other side of the cn / non-cn
        /// split than the first mirror, i.e. the order has been abandoned for a
        /// fallback.</summary>
        public static bool FellBack(Mirror[] ms, int i)
            => i > 0 && i < ms.Length && (ms[i].Region == "cn") != (ms[0].Region == "cn");

        static readonly Regex RangeRe = new Regex(@"^\s*bytes\s+(\d+)-", RegexOptions.Compiled);

        /// <summary>Start offset to resume from: 200 starts over at 0; a 206 whose
        /// Content-Range starts at the requested offset extends the file as-is;
        /// anything else yields null.</summary>
        public static long? ResumeOffset(int status, string contentRange, long requested)
        {
            // 200 means the range was ignored and the whole body follows, so the download starts
            // over from 0.
            if (status == 200) return 0;
            if (status != 206 || requested <= 0 || contentRange == null) return null;
            var m = RangeRe.Match(contentRange);
            // Only a range that starts exactly at the requested offset may be appended. Example:
            // "bytes 1000-1999/5000" for 1000 gives 1000; for 900 it gives null.
            return m.Success && long.TryParse(m.Groups[1].Value, out long got) && got == requested ? requested : null;
        }

        // ---- speed gate (pure, so tests drive it against a clock) --------
        /// <summary>A download either delivers or gets declared unusable, so a dead
        /// server can never stall it at 0%.</summary>
        public sealed class SpeedGate
        {
            /// <summary>
            /// Strict mode: the first 256 KiB (or the whole file if smaller) must arrive within 3
            /// s. After that, fewer than 50 KiB/s over 5 s (256000 bytes) counts as slow. Lenient
            /// mode only flags 30 s without a byte.
            /// </summary>
            public const long ProbeBytes = 256 * 1024;
            public const double ProbeSeconds = 3, SlowRate = 50 * 1024, SlowWindow = 5, StallSeconds = 30;

            public enum Verdict { Ok, ProbeFailed, Slow, Stalled }
            private readonly bool strict;
            private double start; private long need, remaining, got;
            private double? probePassedAt; private double lastByte;
            private readonly List<(double t, long b)> samples = new List<(double, long)>();
            public long Got { get { lock (samples) return got; } }

            public SpeedGate(bool strict, double start, long remaining)
            {
                this.strict = strict; this.start = start; this.remaining = remaining; lastByte = start;
                // An unknown size (0 or less) needs the full probe; 100000 bytes left needs only
                // 100000.
                need = remaining > 0 ? Math.Min(ProbeBytes, remaining) : ProbeBytes;
            }

            /// <summary>Reset for a fresh attempt on another mirror. <paramref name="total"/>
            /// is the whole file; earlier samples are dropped.</summary>
            public void Restart(double now, long total)
            {
                lock (samples)
                {
                    start = now; lastByte = now; remaining = total; got = 0; probePassedAt = null;
                    need = total > 0 ? Math.Min(ProbeBytes, total) : ProbeBytes;
                    samples.Clear();
                }
            }

            public void Feed(long n, double t)
            {
                // Empty reads do not refresh the last-byte time, so they cannot hide a stall.
                if (n <= 0) return;
                lock (samples)
                {
                    got += n; lastByte = t;
                    if (probePassedAt == null && got >= need) probePassedAt = t;
                    samples.Add((t, got));
                    // Only the newest 512 samples are kept; got stays cumulative regardless.
                    if (samples.Count > 512) samples.RemoveRange(0, samples.Count - 512);
                }
            }

            public Verdict Check(double now)
            {
                lock (samples)
                {
                    // A finished download is Ok even if it was slow.
                    if (remaining > 0 && got >= remaining) return Verdict.Ok;
                    if (!strict) return now - lastByte >= StallSeconds ? Verdict.Stalled : Verdict.Ok;
                    // In strict mode, zero bytes over 5 s also reads as Slow, so no separate stall
                    // check is needed.
                    if (probePassedAt == null) return now - start >= ProbeSeconds ? Verdict.ProbeFailed : Verdict.Ok;
                    if (now - probePassedAt.Value < SlowWindow) return Verdict.Ok;
                    // The baseline is the total at the newest sample at least 5 s old. If none is
                    // left, it is 0, which counts every byte received.
                    double ago = now - SlowWindow; long base0 = 0;
                    for (int i = samples.Count - 1; i >= 0; i--)
                        if (samples[i].t <= ago) { base0 = samples[i].b; break; }
                    // Example: 1000000 bytes now against 800000 five seconds ago is 200000 <
                    // 256000, so Slow.
                    return got - base0 < SlowRate * SlowWindow ? Verdict.Slow : Verdict.Ok;
                }
            }
        }
    }
}
