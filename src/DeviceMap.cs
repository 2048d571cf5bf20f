using System.Drawing;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

static class ZoneGeo {
    /// <summary>
    /// Zones marked "board" and zones whose fit returns null stay null. Each zone is fitted against
    /// the key centres of the whole board.
    /// </summary>
    public static KeySlot[][] Split(KeySlot[] keys, (int idx, int zone)[] slotZone, string[] fits)
    {
        int nz = fits.Length; var res = new KeySlot[nz][];
        // An empty board, or a zone list whose length differs from the key count, returns all nz
        // entries as null.
        if (keys.Length == 0 || slotZone.Length != keys.Length) return res;
        var c0 = keys.Select(k => (k.Cx, k.Cy)).ToArray();
        // This is the upper median of the key heights. With 108 keys it is the 55th smallest.
        double mid = keys.Select(k => k.Rect.Height).OrderBy(v => v).ToArray()[keys.Length / 2];
        for (int z = 0; z < nz; z++)
        {
            if (fits[z] == "board") continue;
            var pick = Enumerable.Range(0, keys.Length).Where(i => slotZone[i].zone == z).ToArray(); // 保持 JSON 顺序
            var sub = pick.Select(i => keys[i]).ToArray();
            var f = ZoneCore.Fit(c0, sub.Select(k => (k.Cx, k.Cy)).ToArray(), mid, fits[z] == "center");
            if (f == null) continue;
            var (sx, dx, sy, dy) = f.Value;
            res[z] = sub.Select(k => {
                // Centre and size scale together. A key at Cx 10 and width 4, with sx 2 and dx 5,
                // lands centred on 25, 8 wide, with its left edge at 21.
                double ncx = k.Cx * sx + dx, ncy = k.Cy * sy + dy, w = k.Rect.Width * sx, h = k.Rect.Height * sy;
                return k with { Rect = new RectangleF((float)(ncx - w / 2), (float)(ncy - h / 2), (float)w, (float)h) };
            }).ToArray();
            KeyFit.Alias(res[z], keys);
        }
        return res;
    }
}

sealed class DareuModel
{
    public string Tag;
    public string Name;
    public int Pid, Rows, Cols;
    public int Leds => Rows * Cols;
    public bool Probe;
    /// <summary>
    /// 353 is 0x0161, the same product ID as Dareu.Pid. 6 × 18 gives 108 LEDs.
    /// </summary>
    public static readonly DareuModel Cool98 = new() { Tag = "dareu-cool98", Name = "COOL98", Pid = 353, Rows = 6, Cols = 18 };
}

static class Dareu
{
    public const int Vid = 0x260D, Pid = 0x0161;   // COOL98
    public const uint Usage = 0x000C0001;          // 命令集合的 HID 用法
    public const string Tag = "dareu-cool98", Hint =
        "只支持 USB 线连接（2.4G 接收器、蓝牙不支持）；先关掉达尔优网页驱动（driver.dareu.com）并退出 DareuAutoService；停止 / 闲置暂停 / 退出 Peldera 时会把原来的灯效原样写回一次；灯位不对请用校准";
    public static HidDevice? Find() => Find(Pid);
    public static HidDevice? Find(int pid) => FindPort(pid)?.Dev;

    static readonly HashSet<string> logged = new();
    static void Note(string tag, string key, string s) {
        // Each distinct tag, key and text is logged only once, so repeated scans don't flood the
        // log. Only the set is locked; the write happens outside the lock.
        lock (logged) if (!logged.Add(tag + "|" + key + "|" + s)) return;
        KMLog.Write(s, "[" + tag + "]");
    }
    static string Short(string path) {
        if (string.IsNullOrEmpty(path)) return "(没路径)";
        // Keeps the text from "MI_" up to the next '#', so "...&mi_02#..." gives "mi_02". Without
        // that marker it keeps the first 60 characters.
        int i = path.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase), j = path.IndexOf('#', i < 0 ? 0 : i);
        return i >= 0 && j > i ? path[(i + 1)..j] : path[..Math.Min(60, path.Length)];
    }

    /// <summary>【按描述符认,不按 MI 序号】要 0x0C / 0x01 集合、Feature 65 字节、不是蓝牙;读不出描述符的纯 Feature 65 口只作后备。</summary>
    public static Port? FindPort(int pid)
    {
        string tag = pid == Pid ? Tag : pid == 0x0091 ? "dareu-ek87pro-8k" : pid == 0x0060 ? "dareu-ek87pro" : $"dareu-{pid:X4}";
        Port? best = null;
        IEnumerable<HidDevice> all;
        // ToList forces enumeration inside the try, so listing errors are caught here.
        try { all = DeviceList.Local.GetHidDevices(Vid, pid).ToList(); }
        catch (Exception e) { Note(tag, "list", $"列 260D:{pid:X4} 的接口出错:{e.GetType().Name} {e.Message}"); return null; }
        foreach (var dv in all)
        {
            string path = ""; try { path = dv.DevicePath ?? ""; } catch { }
            string short0 = Short(path), sizes = "?";
            int maxIn = -1, maxOut = -1, maxFeat = -1;
            try { maxIn = dv.GetMaxInputReportLength(); maxOut = dv.GetMaxOutputReportLength(); maxFeat = dv.GetMaxFeatureReportLength(); sizes = $"{maxIn}/{maxOut}/{maxFeat}"; }
            catch (Exception e) { Note(tag, short0, $"接口 {short0}:读不到报告长度({e.GetType().Name} {e.Message}),不认"); continue; }
            if (maxFeat != 65) continue;                                        // 规范按键口 = 65;其它不认
            string low = path.ToLowerInvariant();
            // These are path markers the code treats as Bluetooth. Such interfaces are never used.
            if (low.Contains("bth") || low.Contains("00001124") || low.Contains("00001812")) { Note(tag, short0, $"接口 {short0} in/out/feat {sizes}:是蓝牙,不认(只支持 USB 线)"); continue; }
            ReportDescriptor? desc = null; string? dErr = null;
            try { desc = dv.GetReportDescriptor(); } catch (Exception e) { dErr = e.GetType().Name + " " + e.Message; }
            // An interface without a readable descriptor is kept only when it has no input or
            // output reports, and only the first one is kept. A descriptor-confirmed interface
            // still wins because it returns at once.
            if (desc == null) { if (maxIn == 0 && maxOut == 0) { Note(tag, short0, $"接口 {short0} in/out/feat {sizes}:读不出描述符({dErr}),按纯 Feature 65 口认,报告号先按 0"); best ??= new Port(dv, 0); } else Note(tag, short0, $"接口 {short0} in/out/feat {sizes}:读不出描述符({dErr}),又不是纯 Feature 口,不认"); continue; }
            uint[] us; byte[] fr, sr;
            try { us = desc.DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Distinct().ToArray(); fr = desc.FeatureReports.Select(r => r.ReportID).Distinct().ToArray(); sr = desc.DeviceItems.Where(i => i.Usages.GetAllValues().Contains(Usage)).SelectMany(i => i.FeatureReports).Select(r => r.ReportID).Distinct().ToArray(); }
            catch (Exception e) { Note(tag, short0, $"接口 {short0} in/out/feat {sizes}:解析描述符出错({e.GetType().Name} {e.Message}),不认"); continue; }
            string what = $"接口 {short0} usage {string.Join(",", us.Select(u => u.ToString("X8")))} in/out/feat {sizes} Feature 报告号 [{string.Join(",", fr)}](命令集合里 [{string.Join(",", sr)}])";
            if (!us.Contains(Usage)) { Note(tag, short0, what + ":没有 0x0C / 0x01 集合,不认"); continue; }
            byte rid;
            // Report ID 0 is used when the command collection has it or no Feature IDs exist.
            // Otherwise exactly one ID, never 7, is needed: from the command collection first,
            // then from all Feature reports.
            if (sr.Contains<byte>(0) || sr.Length == 0 && fr.Length == 0) rid = 0;
            else if (sr.Length == 1 && sr[0] != 7) rid = sr[0];
            else if (sr.Length == 0 && fr.Length == 1 && fr[0] != 7) rid = fr[0];
            else { Note(tag, short0, what + ":Feature 报告号对不上(7 = 蓝牙,或者有好几个),不认"); continue; }
            Note(tag, short0, what + $":认作命令口,报告号 {rid}");
            return new Port(dv, rid);
        }
        if (best == null && all.Any()) Note(tag, "none", $"260D:{pid:X4} 插着({all.Count()} 个接口),没有一个像命令口(要 0x0C / 0x01、Feature 65 字节、不是蓝牙);把 Peldera 托盘「复制诊断信息」发给作者");
        return best;
    }

    /// <summary>命中的那个集合口 + 它的 Feature 报告号。</summary>
    public sealed record Port(HidDevice Dev, byte Rid);
    /// <summary>键位图由 dareu_cool98_map.json 在这里一次载入(slots,leds,caps)。</summary>
    public static readonly (KeySlot[] slots, int leds, (int idx, int zone)[] caps) Map = UnitMap.Load("dareu_cool98_map.json");
    /// <summary>
    /// Map is declared above Board, so static initialisation loads its slots before this reads
    /// them.
    /// </summary>
    public static readonly Board Board = new() {
        Id = Tag,
        Title = "达尔优 COOL98（有线）", P = "lights.dareu-cool98.", DeviceTag = "VID_260D&PID_0161",
        Keys = Map.slots, Leds = 108,
        MakeLink = () => new DareuLink(), Present = () => Find() != null,
    };
}
