using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace DeviceBattery;

public static class ConfigBackupCore
{
    public const string Magic = "peldera-config";
    public const int FormatVersion = 1;
    public const string Ext = ".peldera";
    public const long MaxFileBytes = 256L * 1024 * 1024;
    public const long MaxEntryBytes = 32L * 1024 * 1024;
    const string Damaged = "这个文件不是 Peldera 配置文件，或者已经损坏。";
    const string MusicCustom = "lights.musicCustom";

    static readonly HashSet<string> ExcludedExact = new() { "peldera.license", "loginWanted",
        "g87test.done", "AppleLanguages", "peldera.lang.appleLanguages",
        "keymap.owned", "keymap.displaced", "keymap.trigEver", "keymap.exportDir" };
    static readonly string[] ExcludedPrefix = { "update.", "account.", "cloud.", "peldera.activation",
        "peldera.trial.", "NS", "Apple", "com.apple.", "WebKit", "k20.cache.",
        "lights.monoScores.", "onboard.", "keymap.hotkeysSaved" };
    static readonly string[] SharedPrefix = { "lights.", "game.", "mouse.", "keys.debounce." };
    static readonly HashSet<string> SharedExact = new() { "peldera.win.bgImage", "lights.ui.bgImage",
        "peldera.lang", "k20.lyrics", "keymap.layerHint" };
    static readonly HashSet<string> PlatformOnly = new() { "lights.audioApps", "lights.audioOnlyApps",
        "lights.windowMode" };

    public static bool Excluded(string k)
    {
        // Empty keys and keys over 256 characters count as excluded, matching the key limit used
        // when decoding.
        if (string.IsNullOrEmpty(k) || k.Length > 256) return true;
        if (ExcludedExact.Contains(k)) return true;
        foreach (var c in ExcludedPrefix) if (k.StartsWith(c, StringComparison.Ordinal)) return true;
        if (k.Contains(".pending", StringComparison.Ordinal) || k.Contains("Window Frame", StringComparison.Ordinal)) return true;
        if (k.EndsWith(".folder", StringComparison.Ordinal)) return true;
        return false;
    }
    public static bool Shared(string k)
    {
        // Only keys listed here cross platforms. Platform-only keys never cross, even when they
        // match a shared prefix.
        if (Excluded(k) || PlatformOnly.Contains(k)) return false;
        if (SharedExact.Contains(k)) return true;
        foreach (var c in SharedPrefix) if (k.StartsWith(c, StringComparison.Ordinal)) return true;
        return false;
    }

    public static readonly string[] Kinds = {
        "presets", "customfx", "keymap", "calibration", "keymapBackup", "gif", "fx", "background" };
    static readonly System.Text.RegularExpressions.Regex CalibName =
        new("^[A-Za-z0-9._\\-]{1,120}-calibration\\.json$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public static bool ValidName(string kind, string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 200) return false;
        if (name.StartsWith('.') || name.Contains('/') || name.Contains('\\') || name.Contains("..") || name.Contains(':')) return false;
        if (name.Any(c => c < 32 || c == 127 || "<>\"|?*".Contains(c))) return false;
        var lo = name.ToLowerInvariant();
        return kind switch
        {
            "presets" => name == "presets.json",
            "customfx" => name == "customfx.json",
            "fx" => lo.EndsWith(".json") && Guid.TryParse(name[..^5], out _),
            "keymap" => name == "keymap.json",
            "calibration" => CalibName.IsMatch(name),
            "keymapBackup" => lo.EndsWith(".json"),
            "background" => name.StartsWith("background-", StringComparison.Ordinal) && lo.EndsWith(".jpg"),
            "gif" => lo.EndsWith(".gif") || lo.EndsWith(".png"),
            _ => false,
        };
    }
    /// <summary>
    /// Files of these kinds never overwrite an existing file on import.
    /// </summary>
    public static bool KeepExisting(string kind) => kind is "keymapBackup" or "gif" or "background";

    /// <summary>
    /// Returns null when the needed directory is not configured. Kinds not listed go to Main.
    /// </summary>
    public static string DirOf(CfgDirs d, string kind) => kind switch
    {
        "fx" => d.Keymap is { } k ? System.IO.Path.Combine(k, "fx") : null,
        "keymap" => d.Keymap,
        "keymapBackup" => d.Backups,
        "gif" => d.Gif,
        "background" => d.Look,
        _ => d.Main,
    };

    public static bool ValidContent(string kind, byte[] data)
    {
        if (data == null || data.Length == 0 || data.Length > MaxEntryBytes) return false;
        // Backgrounds must start with the JPEG start marker FF D8 FF and end with the end marker
        // FF D9.
        if (kind == "background")
            return data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF
                && data[^2] == 0xFF && data[^1] == 0xD9;
        if (kind == "gif")
            return (data.Length > 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
                || (data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(data,
                new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true });
            var k = doc.RootElement.ValueKind;
            // JSON kinds need an object or array root; a bare scalar is rejected.
            return k == System.Text.Json.JsonValueKind.Object || k == System.Text.Json.JsonValueKind.Array;
        }
        catch { return false; }
    }

    // ── 收集 ──────────────────────────────────────────────────────
    public static List<CfgFile> Collect(CfgDirs d, bool backups, bool gifs, string background = null)
    {
        var a = new List<CfgFile>();
        // Listings are sorted ordinally so bundles keep a stable order. An unreadable directory
        // yields nothing.
        static IEnumerable<string> Ls(string dir, string pat)
        { try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pat).OrderBy(x => x, StringComparer.Ordinal) : Enumerable.Empty<string>(); } catch { return Enumerable.Empty<string>(); } }
        // Files that are missing, empty, oversized, badly named, unreadable or invalid are
        // silently left out.
        void Add(string kind, string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length == 0 || fi.Length > MaxEntryBytes || !ValidName(kind, fi.Name)) return;
                var b = File.ReadAllBytes(path);
                if (ValidContent(kind, b)) a.Add(new CfgFile { Kind = kind, Name = fi.Name, Data = b });
            }
            catch { }
        }
        if (d.Look != null && ValidName("background", background)) Add("background", System.IO.Path.Combine(d.Look, background));
        if (d.Keymap != null) foreach (var p in Ls(System.IO.Path.Combine(d.Keymap, "fx"), "*.json")) Add("fx", p);
        if (d.Main != null)
        {
            Add("presets", System.IO.Path.Combine(d.Main, "presets.json"));
            Add("customfx", System.IO.Path.Combine(d.Main, "customfx.json"));
        }
        if (d.Keymap != null) Add("keymap", System.IO.Path.Combine(d.Keymap, "keymap.json"));
        foreach (var p in Ls(d.Main, "*-calibration.json")) Add("calibration", p);
        if (backups) foreach (var p in Ls(d.Backups, "*.json")) Add("keymapBackup", p);
        if (gifs) foreach (var p in Ls(d.Gif, "*.*").Where(x => x.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".png", StringComparison.OrdinalIgnoreCase))) Add("gif", p);
        return backups ? PruneBackups(a) : a;
    }

    /// <summary>
    /// Backups named "&lt;id&gt;-before-..." keep only the ordinal-greatest name per id. Among the
    /// remaining backups, byte-identical copies then collapse to the one Prefers ranks highest.
    /// Non-backup files pass through unchanged.
    /// </summary>
    public static List<CfgFile> PruneBackups(List<CfgFile> files)
    {
        var latest = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in files) if (f.Kind == "keymapBackup")
            { var id = BeforeId(f.Name); if (id != null) if (!latest.TryGetValue(id, out var cur) || IsNewer(f.Name, cur)) latest[id] = f.Name; }
        // Backups without an id always survive this pass. The dictionary lookup runs only for
        // backups with an id, and the loop above recorded each of those.
        var keep = files.Where(f => f.Kind != "keymapBackup" || BeforeId(f.Name) == null || latest[BeforeId(f.Name)] == f.Name).ToList();
        var bk = keep.Where(f => f.Kind == "keymapBackup").ToList();
        // Prefers is a total order on distinct names (factory names first, then the larger name),
        // so exactly one file of each identical-content group survives. Example: identical
        // "a-factory.json" and "z.json" keep only "a-factory.json".
        return keep.Where(f => f.Kind != "keymapBackup" || !bk.Any(o => o.Name != f.Name && o.Data.Length == f.Data.Length && o.Data.AsSpan().SequenceEqual(f.Data) && Prefers(o, f))).ToList();
    }
    internal static bool IsNewer(string x, string y) => string.CompareOrdinal(x, y) > 0;
    /// <summary>
    /// Characters must come before the suffix, so "-factory.json" alone is not a factory file.
    /// </summary>
    public static bool IsFactory(string n) => n.Length > "-factory.json".Length && n.EndsWith("-factory.json", StringComparison.Ordinal);
    public static string BeforeId(string n)
    {
        if (!n.EndsWith(".json", StringComparison.Ordinal)) return null;
        var i = n.LastIndexOf("-before-", StringComparison.Ordinal);
        // A name that starts with "-before-" has no id. "main-before-x.json" gives "main".
        return i > 0 ? n[..i] : null;
    }
    internal static bool Prefers(CfgFile x, CfgFile y) { var fx = IsFactory(x.Name); var fy = IsFactory(y.Name); return fx == fy ? IsNewer(x.Name, y.Name) : fx; }

    public static byte[] Encode(CfgBundle b) => Gzip(EncodeJson(b));

    public static byte[] EncodeJson(CfgBundle b)
    {
        var s = new JsonObject();
        // Ordinal key order produces identical output for identical settings.
        foreach (var kv in b.Settings.OrderBy(x => x.Key, StringComparer.Ordinal))
            if (!Excluded(kv.Key)) s[kv.Key] = Clone(kv.Value);
        var files = new JsonArray();
        foreach (var f in b.Files)
            files.Add(new JsonObject { ["kind"] = f.Kind, ["name"] = f.Name, ["data"] = Convert.ToBase64String(f.Data) });
        var root = new JsonObject
        {
            ["format"] = Magic,
            ["version"] = 1,
            ["exportedAt"] = b.ExportedAt,
            ["platform"] = b.Platform,
            ["app"] = b.App,
            ["settings"] = s,
            ["files"] = files,
        };
        return System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(new System.Text.Json.JsonSerializerOptions
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    public static CfgBundle Decode(byte[] data)
    {
        // A CfgException keeps its specific message; any other failure becomes the generic damaged
        // message.
        try { return DecodeCore(data); }
        catch (CfgException) { throw; }
        catch { throw new CfgException(Damaged); }
    }

    static CfgBundle DecodeCore(byte[] data)
    {
        if (data == null || data.Length == 0) throw new CfgException("文件是空的。");
        if (data.Length > MaxFileBytes) throw new CfgException("文件太大，不像 Peldera 配置文件。");
        // Plain JSON is accepted too. Only input that starts with the gzip magic is inflated.
        if (IsGzip(data)) data = Gunzip(data);
        if (data.Length == 0) throw new CfgException("文件是空的。");
        JsonObject root;
        try { root = JsonNode.Parse(data, null, new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true }) as JsonObject; }
        catch { root = null; }
        if (root == null || Str(root["format"]) != Magic) throw new CfgException(Damaged);
        // The version must be an integral JSON number. Anything else becomes -1 and is rejected as
        // damaged.
        var version = Num(root["version"]) is double dv && dv == Math.Floor(dv) ? (int)dv : -1;
        if (version < 1) throw new CfgException(Damaged);
        // A newer format gets its own message asking for an update instead of the damaged one.
        if (version > FormatVersion) throw new CfgException("这个配置文件来自更新版本的 Peldera，请先更新 Peldera 再导入。");
        var platform = Str(root["platform"]);
        if (platform is not ("mac" or "win")) throw new CfgException(Damaged);
        var b = new CfgBundle
        {
            Version = version, Platform = platform,
            ExportedAt = Str(root["exportedAt"]) ?? "", App = Str(root["app"]) ?? "",
        };
        // A missing settings or files section is allowed. A section of the wrong type rejects the
        // file, while single bad entries are only counted in BadEntries.
        if (root["settings"] is JsonObject s)
        {
            foreach (var kv in s)
            {
                // Excluded is not applied here; Plan and Count apply it.
                if (string.IsNullOrEmpty(kv.Key) || kv.Key.Length > 256) { b.BadEntries++; continue; }
                // Cloning gives the bundle its own nodes, since a JsonNode can belong to only one
                // parent.
                b.Settings[kv.Key] = Clone(kv.Value);
            }
        }
        else if (root["settings"] != null) throw new CfgException(Damaged);
        if (root["files"] is JsonArray arr)
        {
            foreach (var item in arr)
            {
                if (item is not JsonObject e) { b.BadEntries++; continue; }
                var kind = Str(e["kind"]);
                var name = Str(e["name"]);
                var datStr = Str(e["data"]);
                if (kind == null || !Kinds.Contains(kind) || !ValidName(kind, name) || datStr == null) { b.BadEntries++; continue; }
                byte[] dat;
                try { dat = Convert.FromBase64String(datStr); } catch { b.BadEntries++; continue; }
                if (!ValidContent(kind, dat)) { b.BadEntries++; continue; }
                b.Files.Add(new CfgFile { Kind = kind, Name = name, Data = dat });
            }
        }
        else if (root["files"] != null) throw new CfgException(Damaged);
        return b;
    }

    public static bool IsGzip(byte[] d) => d != null && d.Length >= 2 && d[0] == 0x1F && d[1] == 0x8B;

    // ── gzip 容器 + DEFLATE ──────────────────────────────────────────
    // INVARIANT: 编码器永远写完整 header(10)+载荷+CRC32+ISIZE。
    // INVARIANT: 解码器必须 ①校验头 ②校验声明的大小 ③执行 CRC32 ——
    // 单独的 deflate 流绝不能被当成有效配置接受。这样截断、
    // 拼接、静默损坏的文件一定会失败，而不是导入出默认值。
    public static byte[] Gzip(byte[] d)
    {
        using var ms = new System.IO.MemoryStream();
        // leaveOpen keeps ms usable. Disposing the GZipStream writes the trailer, so ToArray must
        // come after this block.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            gz.Write(d, 0, d.Length);
        return ms.ToArray();
    }

    public static byte[] Gunzip(byte[] d)
    {
        var bad = new CfgException(Damaged);
        const int crcLen = 8;
        // 10 字节头 + 最小载荷 + 8 字节尾；FEXTRA/FNAME/FCOMMENT/FHCRC 由我们自己解析
        if (d.Length < 10 + 2 + crcLen || d[0] != 0x1F || d[1] != 0x8B || d[2] != 8 || (d[3] & 0xE0) != 0) throw bad;
        var flg = d[3];
        int end = d.Length - crcLen;
        long p = 10;
        // Skips a zero-terminated field; reaching the trailer without finding the terminator
        // rejects the file.
        void SkipZ() { while (p < end && d[p] != 0) p++; if (p >= end) throw bad; p++; }
        if ((flg & 4) != 0)
        {
            if (p + 2 > end) throw bad;
            // FEXTRA starts with a two-byte little-endian length; an overlong length pushes p past
            // end, and the bounds checks that follow then reject the file.
            p += 2 + (d[p] | (d[p + 1] << 8));
        }
        if ((flg & 8) != 0) SkipZ();
        if ((flg & 16) != 0) SkipZ();
        if ((flg & 2) != 0)
        {
            if (p + 2 > end) throw bad;
            // FHCRC holds the low 16 bits of the CRC-32 of every header byte before it.
            if ((Crc32(d, 0, (int)p) & 0xFFFF) != (d[p] | (d[p + 1] << 8))) throw bad;
            p += 2;
        }
        if (p >= end) throw bad;
        // The last 8 bytes are the CRC-32 followed by ISIZE, 32 bits each.
        uint expCrc = BitConverter.ToUInt32(d, end);
        uint expLen = BitConverter.ToUInt32(d, end + 4);
        // The declared size is capped before it is used as the buffer's initial capacity below.
        if (expLen > MaxFileBytes) throw bad;
        byte[] o;
        try
        {
            // 超过上限后停止读取，避免用一个伪造的报头撑爆内存。
            using var def = new System.IO.Compression.DeflateStream(
                new System.IO.MemoryStream(d, (int)p, end - (int)p),
                System.IO.Compression.CompressionMode.Decompress);
            using var buf = new System.IO.MemoryStream((int)expLen);
            var tmp = new byte[81920];
            int got;
            while ((got = def.Read(tmp, 0, tmp.Length)) > 0)
            {
                // The cap also applies while inflating, because the real output can exceed what
                // ISIZE claims.
                if (buf.Length + got > MaxFileBytes) throw new CfgException("文件太大，不像 Peldera 配置文件。");
                buf.Write(tmp, 0, got);
            }
            o = buf.ToArray();
        }
        catch (CfgException) { throw; }
        catch { throw bad; }
        // ISIZE is the length modulo 2^32, hence the uint cast. A length or CRC mismatch means
        // truncated or altered data and is reported as damaged.
        if ((uint)o.LongLength != expLen || Crc32(o, 0, o.Length) != expCrc) throw bad;
        return o;
    }

    /// <summary>
    /// Reflected CRC-32 table for polynomial 0xEDB88320, the checksum gzip uses.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    { uint x = (uint)i; for (int k = 0; k < 8; k++) x = (x & 1) != 0 ? 0xEDB88320 ^ (x >> 1) : x >> 1; return x; }).ToArray();

    public static uint Crc32(byte[] d, int off, int len)
    {
        uint c = 0xFFFFFFFF;
        for (int i = off; i < off + len; i++) c = CrcTable[(int)((c ^ d[i]) & 0xFF)] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }

    // ── 合并规划 ──────────────────────────────────────────────────
    public static CfgImportPlan Plan(CfgBundle b, string local, Func<string, JsonNode> current,
                                     CfgDirs dirs = null, Func<CfgDirs, CfgFile, bool> exists = null)
    {
        var plan = new CfgImportPlan { CrossPlatform = b.Platform != local };
        // The third tuple value is how many source settings the entry stands for, so skip counters
        // count bundle entries, not converted keys.
        foreach (var (k, v, merged) in plan.CrossPlatform ? ConvertKeys(b.Settings, b.Platform, local, current)
                 : b.Settings.Select(kv => (kv.Key, kv.Value, 1)).ToList())
        {
            var key = k; JsonNode val = v;
            if (key is "lights.ui.bgImage" or "peldera.win.bgImage")
            {
                // Either background key is renamed to the local key and its value is cut to the
                // last path segment. Windows stores the bare name; mac stores the full path under
                // Look when that is known. An empty value stays empty.
                key = local == "win" ? "peldera.win.bgImage" : "lights.ui.bgImage";
                if (Kind(val) != "string") { plan.SkippedInvalid += merged; continue; }
                var nm = val.GetValue<string>().Replace('\\', '/').Split('/').Last();
                if (nm != "" && !ValidName("background", nm)) { plan.SkippedInvalid += merged; continue; }
                val = JsonValue.Create(nm == "" || local == "win" ? nm
                    : dirs?.Look == null ? nm : Path.Combine(dirs.Look, nm));
            }
            if (Excluded(key)) continue;
            if (plan.CrossPlatform && !Shared(key)) { plan.SkippedPlatform += merged; continue; }
            // A value the local platform cannot store counts as a platform skip across platforms,
            // and as invalid otherwise.
            if (!ValueOk(val, local)) { if (plan.CrossPlatform) plan.SkippedPlatform += merged; else plan.SkippedInvalid += merged; continue; }
            var cur = current?.Invoke(key);
            // A setting that exists locally with a different JSON kind is not replaced.
            if (cur != null && Kind(cur) != Kind(val)) { plan.SkippedInvalid += merged; continue; }
            plan.Settings[key] = Clone(val);
        }
        foreach (var f in b.Files)
        {
            // Existing files are checked only when dirs is given. Without exists, the check looks
            // for the same name in the kind's directory.
            if (dirs != null && KeepExisting(f.Kind) && (exists ?? DefaultExists)(dirs, f))
            { plan.SkippedExisting++; continue; }
            plan.Files.Add(f);
        }
        // Entries dropped during decoding are counted as invalid too.
        plan.SkippedInvalid += b.BadEntries;
        return plan;
    }

    static bool DefaultExists(CfgDirs d, CfgFile f)
    { var dir = DirOf(d, f.Kind); return dir != null && File.Exists(Path.Combine(dir, f.Name)); }

    // Windows 只收 bool / number / string；mac 收嵌套不超过 16 层的对象和数组
    public static bool ValueOk(JsonNode v, string platform)
    {
        var k = Kind(v); if (k == null) return false;
        return platform == "win" ? (k == "bool" || k == "number" || k == "string") : Depth(v, 0);
    }
    static bool Depth(JsonNode v, int d)
    {
        if (d > 16) return false;
        if (v is JsonObject o)
        {
            // An object whose only key is "$data" must hold a base64 string. A non-string value
            // becomes "!", which fails to decode.
            if (o.Count == 1 && o["$data"] is JsonValue b)
                try
                {
                    Convert.FromBase64String(Str(b) ?? "!");
                    return true;
                }
                catch
                {
                    return false;
                }
            // A null member anywhere rejects the whole value.
            return o.All(kv => kv.Value != null && Depth(kv.Value, d + 1));
        }
        if (v is JsonArray a) return a.All(x => x != null && Depth(x, d + 1));
        return Kind(v) != null;
    }

    // 跨端时转换设置键：lights.favorites 在 mac 是数组、在 win 是 "|" 串；
    // lights.musicCustom 在 mac 是对象、在 win 是逐项的 lights.musicCustom.<子项>；
    // centers 在 mac 是对象、在 win 是 JSON 文本。元组第三项是计入跳过统计的条数。
    static readonly System.Text.RegularExpressions.Regex CentersKey = new(@"^lights\.([^.]+\.)?centers$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    static List<(string, JsonNode, int)> ConvertKeys(JsonObject s, string from, string to, Func<string, JsonNode> current)
    {
        var f = new List<(string, JsonNode, int)>();
        JsonObject ss = null; var n = 0;
        foreach (var kv in s)
        {
            var key = kv.Key; var val = kv.Value;
            // Excluded keys are dropped here without being counted.
            if (!Excluded(key))
            {
                if (from == "mac" && to == "win")
                {
                    if (key == "lights.favorites" && val is JsonArray arr)
                    { f.Add((key, string.Join("|", arr.Select(Str).Where(x => !string.IsNullOrEmpty(x) && !x.Contains('|'))), 1)); continue; }
                    if (key == MusicCustom && val is JsonObject o)
                    {
                        int m2 = 1;
                        foreach (var kv2 in o)
                        {
                            var kind = Kind(kv2.Value);
                            if (kind is "bool" or "number" or "string")
                            { f.Add(("lights.musicCustom." + kv2.Key, Clone(kv2.Value), m2)); m2 = 0; }
                        }
                        // An object with no scalar member passes unchanged and is left to the
                        // later checks.
                        if (m2 == 1) f.Add((key, val, 1));
                        continue;
                    }
                    if (CentersKey.IsMatch(key) && val is JsonObject c0 && CentersOk(c0))
                    { f.Add((key, c0.ToJsonString(), 1)); continue; }
                }
                if (from == "win" && to == "mac")
                {
                    if (key == "lights.favorites" && Str(val) is { } fs)
                    { var a = new JsonArray(); foreach (var x in fs.Split('|', StringSplitOptions.RemoveEmptyEntries)) a.Add(x); f.Add((key, a, 1)); continue; }
                    if (key.StartsWith(MusicCustom + ".", StringComparison.Ordinal))
                    {
                        var sub = key[(MusicCustom.Length + 1)..];
                        // Malformed subkeys pass through as separate keys instead of being merged.
                        if (sub.Length == 0 || sub.Contains('.') || Kind(val) is not ("bool" or "number" or "string"))
                        { f.Add((key, val, 1)); continue; }
                        // Merging starts from a copy of the local musicCustom object, so subkeys
                        // missing from the bundle are kept. n counts the merged keys and becomes
                        // the weight of the single entry added at the end.
                        ss ??= current?.Invoke(MusicCustom) is JsonObject o0 ? (JsonObject)Clone(o0) : new JsonObject();
                        ss[sub] = Clone(val); n++; continue;
                    }
                    if (CentersKey.IsMatch(key) && Str(val) is { } js)
                    {
                        JsonObject c = null;
                        try { c = JsonNode.Parse(js) as JsonObject; } catch { }
                        // Text that does not parse into a valid centers object falls through and
                        // passes on as a string.
                        if (c != null && CentersOk(c)) { f.Add((key, c, 1)); continue; }
                    }
                }
                f.Add((key, val, 1));
            }
        }
        if (ss != null) f.Add((MusicCustom, ss, n));
        return f;
    }

    static bool CentersOk(JsonObject o) => o.All(kv => kv.Value is JsonArray a && a.Count == 2 && a.All(x => Kind(x) == "number"));

    public static string Kind(JsonNode n)
    {
        if (n == null) return null;
        if (n is JsonObject) return "object";
        if (n is JsonArray) return "array";
        try
        {
            // Scalars are classified by reparsing their JSON text. JSON null and unparsable values
            // give null.
            using var d = System.Text.Json.JsonDocument.Parse(n.ToJsonString());
            return d.RootElement.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => "bool",
                System.Text.Json.JsonValueKind.Number => "number",
                System.Text.Json.JsonValueKind.String => "string",
                _ => null,
            };
        }
        catch { return null; }
    }

    public static JsonNode Clone(JsonNode n) => n == null ? null : JsonNode.Parse(n.ToJsonString());
    static string Str(JsonNode n) { try { return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; } catch { return null; } }
    /// <summary>
    /// Only JSON numbers are read, using the invariant culture; the string "1" gives null.
    /// </summary>
    static double? Num(JsonNode n) { try { return n is JsonValue v && Kind(v) == "number" ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : null; } catch { return null; } }

    // 写一个内嵌文件（先写临时文件再替换；保留现有的种类遇到同名文件时跳过）
    public static void WriteFile(CfgDirs d, CfgFile f)
    {
        var dir = DirOf(d, f.Kind) ?? throw new CfgException("找不到保存位置");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, f.Name);
        // The resolved path must stay inside dir, so a name that resolves elsewhere is rejected.
        if (!Path.GetFullPath(dest).StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
            throw new CfgException("文件名不对");
        if (KeepExisting(f.Kind) && File.Exists(dest)) return;
        var tmp = dest + ".tmp";
        File.WriteAllBytes(tmp, f.Data);
        // Moving the finished temporary file over dest keeps the old file whole if the write is
        // interrupted.
        File.Move(tmp, dest, true);
    }

    /// <summary>
    /// Excluded keys are left out of the count, matching what Encode writes.
    /// </summary>
    public static (int settings, Dictionary<string, int> files) Count(CfgBundle b) =>
        (b.Settings.Count(kv => !Excluded(kv.Key)),
         b.Files.GroupBy(f => f.Kind).ToDictionary(g => g.Key, g => g.Count()));

    // UTC 秒级时间戳
    public static string Stamp(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
