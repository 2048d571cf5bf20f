/*
 * Covers two Corsair keyboard models. For each model it loads an LED map from embedded JSON, finds
 * the HID interface, turns per-key colours into a frame in hardware LED order, and checks outgoing
 * packets against whitelists. Static fields initialise in the order they are written: the maps
 * load first, then the PIDs are probed from attached devices, then the Board descriptors read
 * both. Moving a Board above its map or PID would leave it with empty or zero values. Callers pass
 * RGB indexed by key slot (three bytes per slot) to HwFrame, and check the packets they build with
 * K70Allowed or K100Allowed before sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>海盗船 K70 RGB MK.2 与 K100 RGB：灯位表、硬件帧拼装与 HID 包白名单。</summary>
internal static class Corsair {
    public const int Vid = 0x1B1C;
    public const string K70Id = "corsair-k70mk2", K100Id = "corsair-k100";
    public static readonly int[] K70Pids = { 0x1B49, 0x1B6B, 0x1B55 };
    public static readonly int[] K100Pids = { 0x1B7C, 0x1BC5, 0x1B7D };

    public sealed class Map {
        /// <summary>
        /// Number of LEDs in a hardware frame; HwFrame allocates three bytes per LED.
        /// </summary>
        public int HwLeds;
        public KeySlot[] Keys = Array.Empty<KeySlot>();
        /// <summary>
        /// Indexed by key slot; the value is the hardware LED for that slot, or -1 when the slot
        /// has none.
        /// </summary>
        public int[] Hw = Array.Empty<int>();
        /// <summary>
        /// Each entry is (hardware LED, list of (key slot, weight)) for LEDs whose colour is mixed
        /// from several keys.
        /// </summary>
        public (int, (int, double)[])[] Blend = Array.Empty<(int, (int, double)[])>();
    }

    // 灯位表来自内嵌资源
    public static readonly Map K70Map = Load("corsair_k70mk2_map.json");
    public static readonly Map K100Map = Load("corsair_k100_map.json");

    // 连了哪颗用哪颗，没连时取列表第一个
    public static readonly int K70Pid = K70Find()?.ProductID ?? K70Pids[0];
    public static readonly int K100Pid = K100Find()?.ProductID ?? K100Pids[0];
    public static readonly Board K70Mk2Board = new() { Id = K70Id, Title = "海盗船 K70 RGB MK.2", P = "lights.corsair-k70mk2.", DeviceTag = $"VID_{Vid:X4}&PID_{K70Pid:X4}", Keys = K70Map.Keys, Leds = K70Map.Keys.Length, MakeLink = () => new CorsairK70Link(), Present = () => K70Find() != null };
    public static readonly Board K100Board = new() { Id = K100Id, Title = "海盗船 K100 RGB", P = "lights.corsair-k100.", DeviceTag = $"VID_{Vid:X4}&PID_{K100Pid:X4}", Keys = K100Map.Keys, Leds = K100Map.Keys.Length, MakeLink = () => new CorsairK100Link(), Present = () => K100Find() != null };

    public const string Hint = "只支持插线；先完全退出 iCUE（Windows 还要停掉 Corsair Service 服务），不然会抢灯闪烁。测试版，灯位不对的话请用校准";

    /// <summary>
    /// A missing resource gives an empty map with HwLeds 0. A parse error part-way through keeps
    /// whatever was set before it, e.g. HwLeds set but Keys still empty.
    /// </summary>
    public static Map Load(string resource) {
        var m = new Map();
        try {
            using var s = KeyMap.Resource(resource); if (s == null) return m;
            var doc = JsonNode.Parse(s)!;
            m.HwLeds = doc["hwLeds"]!.GetValue<int>();
            // Centres the template horizontally on the canvas: a 1000-wide canvas with an 800-wide
            // template gives an offset of 100, which is added to every key's X.
            var off = (KeyMap.Canvas.Width - doc["template"]![0]!.GetValue<int>()) / 2f;
            var arr = doc["keys"]!.AsArray();
            // Sized by entry count and filled with -1, so slots that no valid entry claims stay
            // unmapped.
            var hw = Enumerable.Repeat(-1, arr.Count).ToArray();
            var keys = new List<KeySlot>();
            foreach (var o in arr) {
                int slot = o!["slot"]!.GetValue<int>(), led = o!["led"]!.GetValue<int>();
                // Skips slots outside the entry count or at 128 and above, and LEDs outside the
                // hardware range. A repeated slot adds a second KeySlot and overwrites the earlier
                // hw entry.
                if (slot < 0 || slot >= arr.Count || slot >= 128 || led < 0 || led >= m.HwLeds) continue;
                // The rect is read as [left, top, right, bottom] and converted to a width and
                // height below.
                var r = o!["rect"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
                keys.Add(new KeySlot(slot, o!["name"]!.GetValue<string>(),
                    o!["code"]?.GetValue<int>() ?? 0,
                    new RectangleF(r[0] + off, r[1], r[2] - r[0], r[3] - r[1])));
                hw[slot] = led;
            }
            m.Keys = keys.ToArray(); m.Hw = hw;
            // 混色灯：按导出的权重把几颗按键的颜色混成一颗灯
            m.Blend = (from b in (doc["blend"]?.AsArray() ?? new JsonArray())
                       where b![0]!.GetValue<int>() >= 0 && b![0]!.GetValue<int>() < m.HwLeds
                       select (b![0]!.GetValue<int>(),
                               b[1]!.AsArray().Select(w => (w![0]!.GetValue<int>(), w![1]!.GetValue<double>()))
                                   .Where(w => w.Item1 < 128).ToArray())).ToArray();
        } catch { }
        return m;
    }

    // 按键颜色按灯位表搬到硬件灯序，混色灯按权重求和
    public static byte[] HwFrame(Map m, byte[] rgb) {
        // Starts all zero, so any LED that is neither mapped nor blended stays black.
        var hw = new byte[m.HwLeds * 3];
        // Slots whose triple lies past the end of rgb are skipped, so a short input leaves those
        // LEDs black.
        for (int k = 0; k < m.Hw.Length; k++) { int h = m.Hw[k]; if (h >= 0 && k * 3 + 2 < rgb.Length) { hw[h * 3] = rgb[k * 3]; hw[h * 3 + 1] = rgb[k * 3 + 1]; hw[h * 3 + 2] = rgb[k * 3 + 2]; } }
        foreach (var (h, comp) in m.Blend) {
            double r = 0, g = 0, b = 0;
            // Weighted sum per channel: weights 0.5 and 0.5 over red 200 and 100 give 150.
            foreach (var (i, w) in comp) if (i * 3 + 2 < rgb.Length) { r += rgb[i * 3] * w; g += rgb[i * 3 + 1] * w; b += rgb[i * 3 + 2] * w; }
            // Runs after the direct copy, so it overwrites a direct mapping to the same LED. Sums
            // above 255 are clamped.
            hw[h * 3] = (byte)Math.Min(255, Math.Round(r)); hw[h * 3 + 1] = (byte)Math.Min(255, Math.Round(g)); hw[h * 3 + 2] = (byte)Math.Min(255, Math.Round(b));
        }
        return hw;
    }

    // 按 PID 列表逐个找输出报告够大的那个 HID 接口
    internal static HidDevice? Find(int[] pids, uint usage) {
        // PIDs are tried in list order, and the first interface with the requested usage and an
        // output report of at least 65 bytes wins.
        foreach (var pid in pids) {
            var d = HidFind.Find(Vid, pid, usage, null, null, p => {
                try { return p.GetMaxOutputReportLength() >= 65; } catch { return false; }
            });
            if (d != null) return d;
        }
        return null;
    }
    public static HidDevice? K70Find() => Find(K70Pids, 0xFFC20004);
    public static HidDevice? K100Find() => Find(K100Pids, 0xFF420001);

    /// <summary>
    /// True when every byte from index n onward is zero, and also when n is at or past the end.
    /// </summary>
    static bool ZeroFrom(byte[] p, int n) {
        for (int i = n; i < p.Length; i++) if (p[i] != 0) return false;
        return true;
    }

    // 单包白名单：只放行已知的灯光包，其余字节都必须是 0
    public static bool K70AllowedOne(byte[] p) {
        // Every accepted K70 packet is exactly 64 bytes; any other length is rejected.
        if (p.Length != 64) return false;
        if (p[0] == 0x0E && p[1] == 0x01) return ZeroFrom(p, 2);
        if (p[0] == 0x07 && p[1] == 5) {
            if ((p[2] == 1 || p[2] == 2) && p[3] == 0 && p[4] == 3) return p.Skip(5).All(b => b == 0);
            return false;
        }
        if (p[0] == 0x07 && p[1] == 4) return p[2] == 1 && p.Skip(3).All(b => b == 0);
        if (p[0] == 0x07 && p[1] == 0x28) {
            if (p[2] is >= 1 and <= 3 && p[3] == 3 && (p[4] == 1 || p[4] == 2)) return p.Skip(5).All(b => b == 0);
            return false;
        }
        // p[2] is the colour count and must be 24 at level 3 or 60 at levels 1–2; e.g. level 3
        // with 24 requires bytes 28–63 to be zero.
        if (p[0] == 0x7F && p[1] is >= 1 and <= 3) {      // 灯组帧：第 3 级 24 颗，其余 60 颗
            int n = p[2];
            if (p[3] == 0 && n == (p[1] == 3 ? 24 : 60)) return p.Skip(4 + n).All(b => b == 0);
        }
        return false;
    }
    // 整组白名单：每包都要过单包检查；7f 帧之后只能接 7f 帧或 07 28，整组也不能以 7f 帧收尾
    public static bool K70Allowed(IList<byte[]> ps) {
        // Each packet must first pass on its own; then the order is checked. A 7F frame sets the
        // pending flag, 07 28 clears it, and any other packet while it is set fails. So 7F,7F,07
        // 28,0E 01 passes, but 7F,0E 01 fails, and so does a batch that ends on 7F.
        if (!ps.All(K70AllowedOne)) return false;
        var fAny = false;
        foreach (var p in ps) {
            if (p[0] == 0x7F) { fAny = true; continue; }
            if (p[0] == 0x07 && p[1] == 0x28) { fAny = false; continue; }
            if (fAny) return false;
        }
        return !fAny;
    }
    public static bool K100Allowed(byte[] p) {
        // Accepts 64 bytes or more here, unlike the exact length the K70 check demands; byte 0
        // must be 08.
        if (p.Length < 64 || p[0] != 0x08) return false;
        switch (p[1]) {
            case 0x0D: return p[2] == 0 && (p[3] == 0x22 || p[3] == 0x01) && ZeroFrom(p, 4);
            case 2:  return p[3] == 0 && p.Skip(4).All(b => b == 0);
            case 1:  return p[2] == 3 && p[3] == 0 && (p[4] == 1 || p[4] == 2) && p.Skip(5).All(b => b == 0);
            // Only byte 2 is constrained for these commands; the rest of the packet is not
            // checked.
            case 6: case 7:  return p[2] == 0;
            case 5:  return p[2] == 1 && p[3] <= 2 && p.Skip(4).All(b => b == 0);
            case 9:  return p[2] <= 2 && p[3] == 0 && p.Skip(4).All(b => b == 0);
            case 0x12: return p.Skip(2).All(b => b == 0);
            default: return false;
        }
    }
    /// <summary>
    /// Formats the first n bytes as uppercase hex pairs separated by spaces; a null array prints a
    /// dash.
    /// </summary>
    public static string Hex(byte[] b, int n = 8) => b == null ? "—" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    // iCUE 是否在跑：按进程名查，返回看到的进程名，一个都没有时返回 null
    public static string IcueSeen() {
        // Any exception while listing processes is reported as "nothing seen".
        try {
            var hit = new[] { "iCUE", "Corsair.Service", "CorsairService", "Corsair.Service.CpuIdRemote64", "iCUEDevicePluginHost" }
                .Where(n => { var ps = Process.GetProcessesByName(n); bool alive = ps.Length > 0; foreach (var p in ps) p.Dispose(); return alive; }).ToArray();
            return hit.Length == 0 ? null! : string.Join("、", hit);
        } catch { return null!; }
    }
}
