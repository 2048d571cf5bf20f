/*
 * Turns a typed payload into a share code and back. Encode writes a short-keyed JSON object,
 * deflates it, appends the first four bytes of SHA-256 over the compressed bytes, and
 * Base64url-encodes the result after the prefix. Decode reverses these steps, checking length,
 * checksum, decompression and required fields, and throws ShareException with an Err code at the
 * first failure. Find normalizes either a bare code or a link into prefixed form, so Link and
 * Decode accept both. Canonical produces key-sorted JSON so that equal content compares equal.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>分享码:PELDERA-SHARE1: + Base64url(deflate(载荷 JSON) + 校验 4 字节),零 padding;
/// 链接形式 https://share.example/s/<正文>?r=<推荐码>。载荷 {v, k 类型, n 名字, r 推荐码, d 内容}。</summary>
internal static class ShareCore
{
    public const string Prefix = "PELDERA-SHARE1:";
    const string LinkBase = "https://share.example/s/";
    /// <summary>
    /// Compared with the full code string length in characters, prefix included, not with the byte
    /// size of the payload.
    /// </summary>
    public const int MaxBytes = 16 * 1024;
    public const int Version = 1;
    /// <summary>
    /// Decode rejects any other kind value with UnknownKind.
    /// </summary>
    static readonly string[] Kinds = ["fx", "show", "custom", "preset"];
    /// <summary>
    /// The first alternative allows whitespace after the prefix; Find uses whichever of group 1 or
    /// group 2 matched.
    /// </summary>
    static readonly Regex CodeRx = new(@"PELDERA-SHARE1:\s*([A-Za-z0-9_-]+)|share\.example/s/([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied after CleanRef lowercases the input, so only the lowercase character class needs to
    /// be listed.
    /// </summary>
    static readonly Regex RefRx = new(@"^[a-z0-9_-]{2,32}$", RegexOptions.CultureInvariant);

    public enum Err { NotCode, TooBig, NotShare, UnknownKind, Damaged }

    public sealed class ShareException : Exception
    {
        public readonly Err Code;
        public ShareException(Err code) : base(code.ToString()) { Code = code; }
    }

    public sealed class Payload
    {
        public int V = Version;
        public string Kind = "";
        public string Name = "";
        public string Ref;
        public JsonObject Data;
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>键按字典序排好的缩进 JSON:同样的内容总是同样的文本(比较、存文件都用它)。</summary>
    public static string Canonical(JsonNode node) => Sorted(node)?.ToJsonString(Indented) ?? "null";

    /// <summary>
    /// Objects are rebuilt in ordinal key order and arrays element by element; leaves are
    /// deep-cloned because a JsonNode can have only one parent.
    /// </summary>
    static JsonNode Sorted(JsonNode n) => n switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new KeyValuePair<string, JsonNode>(p.Key, Sorted(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Sorted).ToArray()),
        null => null,
        _ => n.DeepClone(),
    };

    /// <summary>推荐码只收合规的(小写字母数字、_ -,2~32 位),别的当没有。</summary>
    public static string CleanRef(string r)
    {
        // For example " Ab_1 " becomes "ab_1", while a single character or a value over 32
        // characters yields null.
        var s = (r ?? "").Trim().ToLowerInvariant();
        return RefRx.IsMatch(s) ? s : null;
    }

    /// <summary>导出文件(JSON 对象)做成分享内容;不是 JSON 对象返回 null。</summary>
    public static JsonObject DataFromFile(byte[] file)
    {
        // A leading BOM is stripped before parsing; invalid JSON and non-object roots both yield
        // null.
        try { return file == null ? null : JsonNode.Parse(Encoding.UTF8.GetString(file).TrimStart('\uFEFF')) as JsonObject; }
        catch { return null; }
    }

    /// <summary>分享内容还原成导入用的文件字节。</summary>
    public static byte[] FileBytes(Payload p) => Encoding.UTF8.GetBytes(p.Data?.ToJsonString() ?? "");

    public static bool IsMusicShow(Payload p)
    {
        if (p.Kind != "show") return false;
        // Any failure while decoding the show counts as "not a music show".
        try { return ShowCodec.Decode(Encoding.UTF8.GetString(FileBytes(p))).Shows.Any(s => s.Music); }
        catch { return false; }
    }

    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// The checksum is the first 4 bytes of the SHA-256 of the first n bytes.
    /// </summary>
    static byte[] Sum(byte[] b, int n) => SHA256.HashData(b[..n])[..4];

    public static string Encode(Payload p)
    {
        // Data is cloned because the payload's node may already belong to another parent.
        var o = new JsonObject { ["v"] = p.V, ["k"] = p.Kind, ["n"] = p.Name ?? "", ["d"] = p.Data?.DeepClone() };
        // An invalid or empty referral is left out of the payload instead of failing the encode.
        if (CleanRef(p.Ref) is { } r) o["r"] = r;
        byte[] json = Encoding.UTF8.GetBytes(o.ToJsonString());
        using var ms = new MemoryStream();
        // The deflate stream is closed before ToArray so all compressed bytes are flushed, and
        // leaveOpen keeps ms usable afterwards.
        using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(json, 0, json.Length);
        byte[] body = ms.ToArray();
        string code = Prefix + B64u([.. body, .. Sum(body, body.Length)]);
        // The size limit is checked only after encoding, so an oversized payload is still
        // compressed before being refused.
        if (code.Length > MaxBytes) throw new ShareException(Err.TooBig);
        return code;
    }

    /// <summary>在一段文字里找分享码(码本身或链接),统一成 PELDERA-SHARE1: 形式;没有返回 null。</summary>
    public static string Find(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = CodeRx.Match(text);
        if (!m.Success) return null;
        return Prefix + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
    }

    public static string Link(string code, string reference)
    {
        // The body is taken from whatever Find recognized, so both a code and a link can be turned
        // into a link; the referral is appended only when it is valid.
        string body = Find(code)?.Substring(Prefix.Length) ?? throw new ShareException(Err.NotCode);
        return LinkBase + body + (CleanRef(reference) is { } r ? "?r=" + r : "");
    }

    public static Payload Decode(string text)
    {
        string code = Find(text) ?? throw new ShareException(Err.NotCode);
        // The length is checked before any decoding, so oversized input is refused cheaply.
        if (code.Length > MaxBytes) throw new ShareException(Err.TooBig);
        byte[] raw = ProToken.UnB64u(code.Substring(Prefix.Length));
        // At least 5 bytes are required: one byte of compressed body plus the 4-byte checksum over
        // everything before it.
        if (raw == null || raw.Length < 5 || !Sum(raw, raw.Length - 4).SequenceEqual(raw[^4..])) throw new ShareException(Err.Damaged);
        JsonObject o;
        try
        {
            using var z = new DeflateStream(new MemoryStream(raw, 0, raw.Length - 4), CompressionMode.Decompress);
            using var sr = new StreamReader(z, Encoding.UTF8);
            char[] buf = new char[1 << 20];
            // Output longer than the buffer is cut off, and the resulting parse error is reported
            // as Damaged by the catch below.
            int n = sr.ReadBlock(buf, 0, buf.Length);   // 解出来超过 1M 字符的不是分享码
            o = JsonNode.Parse(new string(buf, 0, n)) as JsonObject;
        }
        catch { throw new ShareException(Err.Damaged); }
        // Kind and version are required and must have the right JSON types; name, referral and
        // data are optional.
        if (o == null || o["k"] is not JsonValue kv || !kv.TryGetValue<string>(out var kind) || o["v"] is not JsonValue vv || !vv.TryGetValue<int>(out var v))
            throw new ShareException(Err.NotShare);
        if (!Kinds.Contains(kind)) throw new ShareException(Err.UnknownKind);
        string name = o["n"] is JsonValue nv && nv.TryGetValue<string>(out var s) ? s : "";
        string r = o["r"] is JsonValue rv && rv.TryGetValue<string>(out var rs) ? CleanRef(rs) : null;
        // Data becomes null when d is missing or is not a JSON object.
        return new Payload { V = v, Kind = kind, Name = name, Ref = r, Data = o["d"]?.DeepClone() as JsonObject };
    }
}
