using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>K 系列鼠标 v1 协议：常量、帧构造、点阵选择与应答识别。</summary>
static class MouseProto
{
    public sealed record Conn(int Pid, string Kind, byte Rid, bool Wireless, string Title);
    public sealed record Model(string Id, string Title, int Vid, int Page, int Leds, Conn[] Conns);

    public static readonly Model[] Models = new Model[]
    {
        new Model("asus-keris-ap", "ROG 月刃无线 AimPoint", 0x0B05, 0xFF01, 1,
            new[] {
                new Conn(0x1A66, "usb", 0, false, "有线"),
                new Conn(0x1ACE, "omni", 3, true, "2.4G 接收器"),
                new Conn(0x1A68, "rx24", 0, true, "2.4G 接收器")}),
        new Model("asus-keris2-origin", "ROG 月刃2 RGB · 测试", 0x0B05, 0xFF01, 3,
            new[] { new Conn(0x1C0C, "usb", 0, false, "月刃2 RGB · 有线") }),
    };

    /// <summary>omni 连接下写 3 灯的型号字串名单。</summary>
    public static readonly HashSet<string> OmniLeds3 = new();

    public const double WiredFps = 60;
    public const double WirelessFpsDef = 60;

    /// <summary>写灯灯数：非 omni 连接取 Model 表；omni 连接由读出的型号字串判定，命中名单置 3，否则 1。</summary>
    public static int LedsFor(Model m, Conn c, string? omniModel)
    {
        if (c.Kind != "omni") return m.Leds;
        // A missing model string counts as empty, and spaces are trimmed before the lookup.
        var mt = (omniModel ?? "").Trim();
        return OmniLeds3.Contains(mt) ? 3 : 1;
    }

    public static byte[] Ver() => new byte[] { 0x12 };

    public static byte[] Bat() => new byte[] { 0x12, 0x07 };

    public static byte[] Alive() => new byte[] { 0x12, 0x00, 0x02 };

    public static byte[] ModelQ() => new byte[] { 0x12, 0x12, 0x01 };

    public static byte[] Direct(byte r, byte g, byte b) => new byte[] { 0x51, 0x29, 1, 0, 0, r, g, b };

    public static byte[] Direct(byte r, byte g, byte b, int leds)
    {
        // Any count other than 3 falls back to the single-LED frame.
        if (leds != 3) return Direct(r, g, b);
        return new byte[] { 0x51, 0x29, 3, 0, 0, r, g, b, r, g, b, r, g, b };
    }

    /// <summary>只放行已知命令形态，返回其名称；其余返回 null。</summary>
    public static string? Guard(byte[] p, string kind, int leds = 1)
    {
        bool TailZero(int from)
        {
            for (var i = from; i < p.Length; i++)
                if (p[i] != 0) return false;
            return true;
        }

        // Frame always pads to 63 or 64 bytes, so only raw short buffers fail here.
        if (p == null || p.Length < 8) return null;
        if (p[0] == 0x12 && p[1] == 0 && TailZero(1)) return "ver";
        if (p[0] == 0x12 && p[1] == 7 && TailZero(2)) return "bat";
        // Keep-alive and model queries pass only on omni connections.
        if (kind == "omni" && p[0] == 0x12 && p[1] == 0 && p[2] == 2 && TailZero(3)) return "alive";
        if (kind == "omni" && p[0] == 0x12 && p[1] == 0x12 && p[2] == 1 && TailZero(3)) return "model";
        // Every byte after the single colour triple must be zero.
        if (p[0] == 0x51 && p[1] == 0x29 && p[2] == 1 && p[3] == 0 && p[4] == 0 && TailZero(8)) return "direct";
        if (leds == 3 && p.Length >= 14 && p[0] == 0x51 && p[1] == 0x29 && p[2] == 3 && p[3] == 0 && p[4] == 0 && TailZero(14))
            return "direct3";
        return null;
    }

    public static byte[]? Frame(byte[] data, Conn c, int maxOutLen, int leds = 1)
    {
        // With report ID 0 the full 64-byte body follows it; a nonzero ID leaves 63. Example:
        // Direct(255,0,0) on Rid 3 gives [3,0x51,0x29,1,0,0,255,0,0,0…].
        var n = c.Rid == 0 ? 64 : 63;
        if (data.Length > n || maxOutLen < n + 1) return null;
        var body = new byte[n];
        Array.Copy(data, body, data.Length);
        // The guard sees the zero-padded body, so bytes past the data are checked too.
        if (Guard(body, c.Kind, leds) == null) return null;
        var r = new byte[maxOutLen];
        r[0] = c.Rid;
        Array.Copy(body, 0, r, 1, n);
        return r;
    }

    public static bool? AliveReply(byte[]? d)
    {
        if (d == null || d.Length <= 4 || d[0] != 0x12 || d[1] != 0 || d[2] != 2) return null;
        return d[4] == 1;
    }

    public static byte[] Payload(byte[] buf, int n) =>
        n > 1 ? buf.Skip(1).Take(n - 1).ToArray() : Array.Empty<byte>();

    /// <summary>按亮度加权的平均色。</summary>
    public static (double r, double g, double b) Wavg(byte[] f, int[] idx)
    {
        double r = 0, g = 0, b = 0, w = 0;
        foreach (var h in idx)
        {
            // Indices past the buffer are skipped.
            if (h * 3 + 2 >= f.Length) continue;
            double cr = f[h * 3], cg = f[h * 3 + 1], cb = f[h * 3 + 2];
            var m = Math.Max(cr, Math.Max(cg, cb));
            // Each pixel is weighted by its brightest channel: (200,0,0) and (0,0,50) weigh 200
            // and 50, giving red 160 and blue 10. Black pixels add nothing.
            r += cr * m; g += cg * m; b += cb * m; w += m;
        }
        return w > 0 ? (r / w, g / w, b / w) : (0, 0, 0);
    }

    /// <summary>
    /// dt is in seconds, clamped to 0..1. 0.04 s gives 0.45, 0.08 s about 0.70.
    /// </summary>
    public static double SmoothK(double dt) => 1 - Math.Pow(0.55, Math.Clamp(dt, 0, 1) / 0.04);
}
