using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DeviceBattery;

/// <summary>Pro 解锁验签:ECDSA P-256 + IEEE P1363,串是 前缀 . Base64url(载荷 JSON) . Base64url(签名),两段零 padding。</summary>
internal static class ProToken
{
    public static byte[] UnB64u(string s)
    {
        // This restores the padding the token omits; for example, 10 chars become 12 with "=="
        // added.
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
            // The key is raw X then Y, 32 bytes each; a key of the wrong size throws, and the
            // catch turns that into null.
            var p = UnB64u(parts[1]); var sig = UnB64u(parts[2]); var raw = Convert.FromBase64String(pub);
            // A P1363 P-256 signature is r and s, 32 bytes each.
            if (p == null || sig == null || sig.Length != 64) return null;
            using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = raw[..32], Y = raw[32..] } });
            return ec.VerifyData(p, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? JsonDocument.Parse(p).RootElement.Clone() : null;
        }
        catch { return null; }
    }

    public static string Str(JsonElement? o, string k) =>
        o is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // 「用户名」优先用授权令牌里服务端定的 n;旧令牌没有这字段时退回口令自带的名字。
    public static string ShownName(JsonElement? activation, string codeName)
    {
        var n = Str(activation, "n");
        return string.IsNullOrWhiteSpace(n) ? codeName : n.Trim();
    }

    public static string CodeHash(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((code ?? "").Trim()))).ToLowerInvariant();

    // 授权令牌校验:平台、设备指纹、输入的口令都要对得上。
    public static JsonElement? Activation(string token, string code, string platform, string device, string pub)
    {
        var a = Verify(token, "LUMOA1", pub);
        // Only the first 32 hex chars of the code hash are compared. A missing field reads as null
        // and fails against non-null arguments.
        return a != null && Str(a, "p") == platform && Str(a, "d") == device && Str(a, "h") == CodeHash(code)[..32] ? a : null;
    }
}
