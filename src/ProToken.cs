/*
 * Verifies signed unlock tokens and computes offline-grace timing around them. Verify splits a
 * three-part dotted string and checks the prefix. It decodes the payload and a 64-byte signature
 * from unpadded Base64url and checks an ECDSA P-256/SHA-256 signature against a raw X‖Y public key
 * before returning the parsed payload. Activation and AccountActivation build on Verify by
 * matching the platform, device and code-hash fields. The remaining helpers are pure functions
 * over Unix-second times: grace windows, a one-time hold, recheck throttling, and a clock value
 * that is not allowed to fall back behind a stored high-water mark.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace DeviceBattery;

/// <summary>Pro 解锁验签:ECDSA P-256 + IEEE P1363,串是 前缀 . Base64url(载荷 JSON) . Base64url(签名),两段零 padding。</summary>
internal static class ProToken
{
    public static byte[] UnB64u(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        while (t.Length % 4 != 0) t += "=";
        try { return Convert.FromBase64String(t); } catch { return null; }
    }

    public static JsonElement? Verify(string s, string prefix, string pub)
    {
        try
        {
            var parts = (s ?? "").Trim().Split('.');
            if (parts.Length != 3 || parts[0] != prefix) return null;
            // pub is ordinary padded Base64 of 64 bytes, X then Y. A malformed key throws inside
            // the try and the method returns null.
            var p = UnB64u(parts[1]); var sig = UnB64u(parts[2]); var raw = Convert.FromBase64String(pub);
            // IEEE P1363 for P-256 is r and s as two 32-byte fields, which is why exactly 64 bytes
            // are required.
            if (p == null || sig == null || sig.Length != 64) return null;
            using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = raw[..32], Y = raw[32..] } });
            // Clone detaches the returned element from the parsed document, so the caller does not
            // depend on that document's lifetime.
            return ec.VerifyData(p, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? JsonDocument.Parse(p).RootElement.Clone() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null unless the payload is a JSON object and the key holds a string; a missing key
    /// or a number both give null.
    /// </summary>
    public static string Str(JsonElement? o, string k) =>
        o is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // 「用户名」优先用授权令牌里服务端定的 n;旧令牌没有这字段时退回口令自带的名字。
    public static string ShownName(JsonElement? activation, string codeName)
    {
        var n = Str(activation, "n");
        return string.IsNullOrWhiteSpace(n) ? codeName : n.Trim();
    }

    /// <summary>
    /// The code is trimmed before hashing, so surrounding whitespace in a typed code does not
    /// change the result: 64 lowercase hex characters.
    /// </summary>
    public static string CodeHash(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((code ?? "").Trim()))).ToLowerInvariant();

    // 授权令牌校验:平台、设备指纹、输入的口令都要对得上。
    public static JsonElement? Activation(string token, string code, string platform, string device, string pub)
    {
        var a = Verify(token, "LUMOA1", pub);
        // Only the first 32 hex characters (128 bits) of the code hash are compared with the
        // payload's h field.
        return a != null && Str(a, "p") == platform && Str(a, "d") == device && Str(a, "h") == CodeHash(code)[..32] ? a : null;
    }

    // 账号承载的授权令牌:同 Activation,只是拿口令哈希 h(CodeHash 的全长或前 32 位)来对。
    public static JsonElement? AccountActivation(string token, string h, string platform, string device, string pub)
    {
        var a = Verify(token, "LUMOA1", pub);
        // A null h or one shorter than 32 characters fails the pattern before h[..32] is
        // evaluated, so the slice cannot throw.
        return a != null && h is { Length: >= 32 } && Str(a, "p") == platform && Str(a, "d") == device && Str(a, "h") == h[..32] ? a : null;
    }

    // 令牌的短标签:宽限、保持记录按它归属。
    public static string TokenTag(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""))).ToLowerInvariant()[..16];

    // 令牌里服务端签的签发时间(Unix 秒),旧令牌没有。
    public static double? SignedTime(JsonElement? payload) =>
        payload is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty("iat", out var v) && v.TryGetDouble(out var t)
        && double.IsFinite(t) && t > 0 ? t : null;

    // 本机宽限 / 保持记录的签名:绑设备指纹,改了数字或挪到别的机器都对不上。
    public static string GraceSig(string text, double at, string device)
    {
        using var m = new HMACSHA256(Encoding.UTF8.GetBytes("peldera-grace|" + device));
        // The time is floored to whole seconds, so 1700.2 and 1700.9 sign identically. Because the
        // device string is part of the HMAC key, the same record fails on another machine.
        byte[] h = m.ComputeHash(Encoding.UTF8.GetBytes($"{text}|{(long)Math.Floor(at)}"));
        // Only the first 12 of the 32 MAC bytes are kept, giving 24 hex characters.
        return Convert.ToHexString(h, 0, 12).ToLowerInvariant();
    }

    // 离线宽限剩余秒数:从签发时间、本次运行联网成功、本机记录里最晚的一个起算 window 秒。
    // 旧令牌(没签发时间、本次也没联网)只靠本机记录,过了 cutoff 就不再给。
    public static double OfflineLeft(double? signed, double? session, double? local, double now, double window, double cutoff)
    {
        if (signed is null && session is null && now >= cutoff) return 0;
        // LINQ Max over nullable doubles ignores nulls and returns null when nothing is left,
        // which the next line turns into zero.
        double? start = new[] { signed, session, local }.Where(x => x is { } v && double.IsFinite(v)).Max();
        if (start is not { } s) return 0;
        // Example: start 1000, window 600, now 1300 gives min(600, 300) = 300 seconds left. A
        // start later than now is capped at the full window, and a past expiry clamps to 0.
        return Math.Max(0, Math.Min(window, s + window - now));
    }

    // 宽限过后的一次性保持:记录有效且还没用过 → 现在开始保持并记下(write);
    // 已用过 → 起点之后 holdSeconds 秒内照给,过了就不给。记录无效不给。
    public static (bool Deliver, bool Write) HoldDecision(bool valid, double? heldSince, double now, double holdSeconds)
    {
        if (!valid) return (false, false);
        // First use of a valid record: deliver now, and tell the caller to write the start time.
        if (heldSince is not { } at) return (true, true);
        // A now earlier than the recorded start fails the first test, so moving the clock back
        // does not restart the hold.
        return (now >= at && now - at < holdSeconds, false);
    }

    // 联网确认的重试时刻(从开始算的秒数),都在 600 秒保持期内。
    public static readonly double[] VerifyRetryDelays = [0, 30, 120, 300];

    // 距上次联网确认超过 interval(剩余少于 window - interval)就要确认。
    public static bool NeedsVerify(double left, double window, double interval) => left < window - interval;

    // 复查节流:5 分钟内试过就不发;强制的不等一天,否则上次成功复查满一天才发。
    public static bool RecheckDue(long now, double lastChecked, long lastTry, bool force) =>
        now - lastTry > 300 && (force || now - lastChecked >= 86400);

    // 可信的现在:本次运行的记录按单调时钟往前推,往回拨系统时间超过 tolerance 秒就不认;
    // 上次运行留下的高水位同理。往前拨只会让宽限 / 试用早到期,照用。
    public static double TrustedNow(double wall, double mono, string boot, double? high, double? stateMono, string stateBoot, double tolerance)
    {
        // Without a finite high-water mark there is nothing to compare against, so the wall time
        // is used as is.
        if (high is not { } h || !double.IsFinite(h)) return wall;
        // Within the same boot, the monotonic clock's advance since the saved state is added to
        // the mark. Example: high 1000, saved mono 50, mono now 80 gives floor 1030. A different
        // boot id, or no saved mono, falls back to the mark itself.
        double floor = stateBoot == boot && stateMono is { } sm && sm >= 0 ? h + Math.Max(0, mono - sm) : h;
        // Wall time is accepted while it is no more than tolerance seconds behind the floor;
        // otherwise the floor replaces it.
        return wall >= floor - tolerance ? wall : floor;
    }
}
