// RK G98 RGB 变体。presence 除 VID/PID 与报告形状外,还核对 PSD —— 只靠 VID/PID 会把别的设备也当成 RK 板。
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

static class RkG98 {
    public const int Vid = 0x258A;      // 9610
    public const int Pid = 0x014C;      // 332
    public const string Tag = "rk-g98";
    public const string Hint = "仅支持 RGB 版插线；先退出 RK 驱动及测试网页。测试版：刷新约受单包耗时限制；拔线前先停止，停止约4秒回原灯效。";

    static readonly byte[] Psd = { 3, 0, 0, 0, 0, 0x71 };
    internal static bool MatchesPsd(byte[] p) => p != null && p.AsSpan().SequenceEqual(Psd);

    /// <summary>
    /// A device qualifies only if some feature report has ID 6 and its length equals the device's
    /// maximum feature length, which must be 520 or 521.
    /// </summary>
    internal static bool MatchesShape(int vid, int pid, int maxFeature, bool ff00, byte rid, int reportLength)
        => vid == Vid && pid == Pid && ff00 && rid == 6 && maxFeature == reportLength && (reportLength == 520 || reportLength == 521);
    public static bool Shape(HidDevice d) {
        try {
            var rd = d.GetReportDescriptor();
            bool ff00 = rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF000001u));
            return rd.FeatureReports.Any(r =>
                MatchesShape(d.VendorID, d.ProductID, d.GetMaxFeatureReportLength(), ff00, r.ReportID, r.Length));
        } catch { return false; }   // 探不到报告描述符的键盘,不算 RK
    }

    // 探针:先 set 读型号指令再 get,核对回读的指令头与 PSD。结果按设备路径缓存,
    // 成功一直有效,失败 10 秒后才重试。
    static readonly object probeLock = new();
    static readonly Dictionary<string, (bool ok, DateTime at)> probes = new();
    static bool Probe(HidDevice d) {
        lock (probeLock) {
            // Devices without a path share the empty key, and with it one cache entry and one I/O
            // lock.
            string key = d.DevicePath ?? "";
            // A success is kept for good. A failure is reused for 10 seconds, so repeated Find
            // calls do not resend the command to a failing device.
            if (probes.TryGetValue(key, out var c) && (c.ok || (DateTime.UtcNow - c.at).TotalSeconds < 10)) return c.ok;
            bool ok = false;
            try {
                using var dev = new F87V1.Dev(d, null, "RK G98 读型号");
                lock (DevGate.Io(key)) {
                    dev.Set(new byte[] { 0x06, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06, 0x00 });
                    System.Threading.Thread.Sleep(30);
                    var def = dev.Get(6);
                    // The reply must echo the 8-byte command, then carry the PSD in bytes 8 to 13.
                    ok = def.Length >= 14
                        && def.AsSpan(0, 8).SequenceEqual(new byte[] { 0x06, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06, 0x00 })
                        && MatchesPsd(def.AsSpan(8, 6).ToArray());
                }
            } catch { }
            // Any exception leaves ok false, so it is cached as a failure.
            probes[key] = (ok, DateTime.UtcNow);
            return ok;
        }
    }
    public static HidDevice? Find() {
        try {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                if (!Shape(d)) continue;
                if (DevGate.Owner(d.DevicePath) == Tag) return d;     // 已成绑:绝不再 Set(PSD)
                // A device owned by another tag is skipped without being probed.
                if (DevGate.Owner(d.DevicePath) == null && Probe(d)) return d;
            }
        } catch { }
        return null;
    }
    public static bool Present() => Find() != null;

    public static readonly KeySlot[] Keys = CMK87.Load("rk98_map.json").Item1;
    public static readonly Board Board = new Board {
        Id = Tag, Title = "RK G98 RGB · 测试", P = "lights.rk-g98.", DeviceTag = "VID_258A&PID_014C",
        Keys = Keys, Leds = 126, Present = Present,
        MakeLink = () => new F87V1Link(Find, Keys, Tag, null, 40, 1.0, null, null, new[] { 1, 0, 2 }, true, 0, 0, false, false, 0, 0, 0)
    };
}
