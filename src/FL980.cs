/*
 * Decides whether a connected board counts as this model. It looks the board up with CMK87.Find,
 * logs what is plugged in, and then asks the interface for its model name. Names are cached per
 * device path so polling does not keep querying the device, and a failed query is not retried for
 * ten seconds.
 */
using System.Text;

namespace DeviceBattery;

/// <summary>
/// 腹灵 FL980:靠读出的型号名判定能不能写,型号名里带 K220 的才认。
/// </summary>
internal static class FL980 {
    /// <summary>按型号名判定:名里带 K220 才认;读不出型号时只认 VID 0416。</summary>
    public static bool Present(int vid, int pid) {
        // Any exception during lookup, logging or the name query makes the board count as absent
        // instead of reaching the caller.
        try {
            var d = CMK87.Find(vid, pid);
            FLModel.Diag(vid, pid, d);
            if (d == null) return false;
            var m = FLModel.Of(d);
            return m == null ? vid == 0x0416 : m.Contains("K220");
        } catch { return false; }
    }

    private static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) raw
        = UnitMap.Load("fl980_map.json");
    public static readonly (KeySlot[], (int, int)[]) Map = (raw.Keys, raw.Unmapped);
}

internal static class FLModel {
    // 型号按设备路径缓存,免得逐帧轮询时反复往返
    private static readonly Dictionary<string, string> cache = new();
    // 读型号失败的接口 10 秒内不再重试
    private static readonly Dictionary<string, DateTime> failedAt = new();

    // 读型号 0x0D:名字串从回包第 6 字节起;别的接口不认这条,单次 200 ms 超时
    public static string? Of(HidSharp.HidDevice d) {
        lock (cache) {
            if (cache.TryGetValue(d.DevicePath, out var hit)) return hit;
            // Within ten seconds of a failure the method returns null without opening the device,
            // so Present falls back to the vendor check.
            if (failedAt.TryGetValue(d.DevicePath, out var t) && (DateTime.Now - t).TotalSeconds < 10) return null;
        }
        try {
            using var h = d.Open();
            h.WriteTimeout = 200;
            h.ReadTimeout = 100;
            h.Write(Cmk87Link.Packet(0x0D, 0x00, 0x0000, [], 0, -1));
            var buf = new byte[65];
            // Up to five reads are tried, each waiting at most 100 ms. Unrelated input reports are
            // skipped until one echoes 0x0D in byte 1 with byte 4 zero.
            for (var i = 0; i < 5; i++) {
                var n = h.Read(buf);
                if (n > 7 && buf[1] == 0x0D && buf[4] == 0x00) {
                    // The name runs from byte 6 to the first NUL. With n = 20, bytes 6 to 19 are
                    // decoded and any trailing zero padding is cut off.
                    var name = Encoding.ASCII.GetString(buf, 6, n - 6).Split('\0')[0];
                    lock (cache) cache[d.DevicePath] = name;
                    Log($"{d.VendorID:X4}:{d.ProductID:X4} 型号 {name}");
                    return name;
                }
            }
            Log($"{d.VendorID:X4}:{d.ProductID:X4} 读型号没有回包");
        } catch (Exception ex) { Log($"{d.VendorID:X4}:{d.ProductID:X4} 读型号出错:{ex.Message}"); }
        // A missing reply and an exception both end here and stamp the time that the back-off
        // check uses.
        lock (cache) failedAt[d.DevicePath] = DateTime.Now;
        return null;
    }

    private static readonly HashSet<string> logged = new();

    // 诊断:插着的新唐 / 腹灵设备的 VID:PID(确定对着哪个键盘调),认定的接口的描述符也记一份
    public static void Diag(int vid, int pid, HidSharp.HidDevice? found) {
        try {
            var ids = string.Join(" ", HidSharp.DeviceList.Local.GetHidDevices(0x416)
                .Select(d => $"0416:{d.ProductID:X4}").Distinct());
            // The PID list is written only when this exact list has not been logged before, so an
            // unchanged set of devices is not logged on every poll.
            lock (logged) if (ids.Length > 0 && logged.Add("ids " + ids)) Log("插着的新唐 / 腹灵设备:" + ids);
            var all = HidSharp.DeviceList.Local.GetHidDevices(vid, pid).ToArray();
            if (all.Length == 0) return;
            // The key holds whether an interface was found and how many exist, so the detailed
            // dump is written again only when one of these changes.
            var key = $"{vid:X4}:{pid:X4}:{found != null}:{all.Length}";
            lock (logged) if (!logged.Add(key)) return;
            Log($"{vid:X4}:{pid:X4} 共 {all.Length} 个接口,灯光接口{(found != null ? "找到了" : "没找到")}");
            foreach (var d in all) {
                string us = "?";
                try { us = string.Join(",", d.GetReportDescriptor().DeviceItems
                        .SelectMany(i => i.Usages.GetAllValues()).Select(u => u.ToString("X8"))); }
                catch (Exception ex) { us = "读描述符出错 " + ex.Message; }
                string sz = "?";
                try { sz = $"in {d.GetMaxInputReportLength()} out {d.GetMaxOutputReportLength()} feat {d.GetMaxFeatureReportLength()}"; }
                catch { }
                string prod = ""; try { prod = d.GetProductName(); } catch { }
                Log($"  「{prod}」 {sz} usage {us}");
            }
        } catch { }
    }

    private static void Log(string s) {
        try {
            // Lines are appended to lights.log in a folder under local application data; any I/O
            // error is swallowed so logging cannot break detection.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [腹灵] {s}\n");
        } catch { }
    }
}
