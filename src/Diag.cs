using System.Text;
using System.Linq;
using HidSharp;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 「复制诊断」用的信息收集。
///
/// 里面标了「(Peldera 正在推帧,不读)」的接口是<b>故意不读</b>的 —— 读同一个 HID 路径会和正在跑的
/// 灯效抢句柄。
/// </summary>
static class Diag
{
    /// <summary>某个机器 id 的灯位校准 —— 有没有校、<b>这份有没有套进去</b>(<see cref="Calibration.Load"/> 返回空就是没套用)。</summary>
    static string CalibNote(string id)
    {
        try
        {
            string path = Calibration.PathOf(id);
            if (!File.Exists(path)) return "";
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            string t = root.TryGetProperty("time", out var ti) ? ti.GetString()! : "?";
            string scanned = root.TryGetProperty("scannedSlots", out var sc) ? sc.ToString() : "?";
            // Slots are printed as space-separated "name:value". A non-object "slots" throws and
            // ends up in the error line below.
            string slots = root.TryGetProperty("slots", out var s) ? string.Join(" ", s.EnumerateObject()
                .Select(p => p.Name + ":" + p.Value.ToString())) : "";
            // "(这份没套用)" is added when the file exists but Calibration.Load returns null. With no
            // file the whole note is "".
            return $"    灯位校准 {t} · 扫了 {scanned} 格{(Calibration.Load(id) == null ? "(这份没套用)" : "")} · {slots}\n";
        }
        catch (Exception ex) { return "    读灯位校准出错:" + ex.Message + "\n"; }
    }

    public static string Collect()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Peldera {Updater.Current}(构建 {Updater.Build}){(UpdateCore.EmbeddedBetaTag is { } _bt ? " 测试版 " + _bt : "")}· pid {Environment.ProcessId} · {Environment.OSVersion} · {(Admin.IsElevated ? "管理员" : "普通权限")}{(Admin.Wanted ? "(管理员模式)" : "")} · {Autostart.Describe()} · {Application.ExecutablePath}");

        sb.AppendLine("── 最近一次崩溃 / 出错(crash.log)──");
        sb.AppendLine(CrashGuard.Last);

        sb.AppendLine("── 灯效窗口(ui.log 最后 30 行)──");
        try
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "ui.log");
            if (!File.Exists(log)) sb.AppendLine("(没有记录)");
            else foreach (var l in File.ReadLines(log).TakeLast(30)) sb.AppendLine("  " + (l.Length > 400 ? l[..400] + "…" : l));
        }
        catch (Exception ex) { sb.AppendLine("读 ui.log 出错:" + ex.Message); }

        sb.AppendLine("── 电量 / 任务栏 ──");
        try { sb.AppendLine("  " + (TrayApp.Instance?.BatteryDiag ?? "(托盘还没建)")); }
        catch (Exception ex) { sb.AppendLine("  读电量状态出错:" + ex.Message); }
        // Failures reading battery sources leave no trace in the report.
        try { foreach (var ln in BatterySources.DiagLines()) sb.AppendLine("  电量来源 " + ln); }
        catch { }

        sb.AppendLine("── 本次启动耗时 ──");
        sb.AppendLine(BootTrace.Summary);

        sb.AppendLine("── 认出的键盘 ──");
        foreach (var b in Board.All)
        {
            bool present = false;
            // A board whose Present() throws counts as absent, so the rest still get listed.
            try { present = b.Present(); } catch { }
            if (present)
            {
                sb.AppendLine($"  {b.Title} ({b.Id})");
                if (b.P is { } bp && WhiteBalance.Note(bp) is { } wb) sb.AppendLine("    " + wb);
                sb.Append(CalibNote(b.Id));
            }
        }

        sb.AppendLine("── 按键灯效收到的按键(启动以来)──");
        try
        {
            // Describe() supplies its own newlines, hence Append rather than AppendLine.
            sb.Append(KeyInput.Shared?.Describe() ?? "  (按键监听没启动)\n");
        }
        catch (Exception ex) { sb.AppendLine("  出错:" + ex.Message); }
        try { sb.Append(KeymapEngine.Shared.Diagnose()); }
        catch (Exception ex) { sb.AppendLine("改键诊断出错:" + ex.Message); }

        sb.AppendLine("── 笔记本灯光(ITE 048D)和键盘来源 ──");
        try
        {
            var ites = DeviceList.Local.GetHidDevices(Ite8291.Vid).OrderBy(d => d.ProductID).ToList();
            if (ites.Count == 0) sb.AppendLine("  没有 048D 设备");
            foreach (var d in ites)
            {
                string kind = Ite8291.Pids.Contains(d.ProductID) ? (d.ProductID == Ite8291.Pid ? "逐键键盘(Peldera 已支持)" : "逐键键盘(11-19 新加,测试;只认 FF03 口,FF12 是四区)") : Ite8291.LbPids.Contains(d.ProductID) ? "灯带 / Logo(实验)" : "其它 / 未知";
                string path = d.DevicePath ?? "";
                // A device Peldera is driving is listed by path but never opened.
                if (DevGate.Busy(path)) { sb.AppendLine($"  048D:{d.ProductID:X4} [{kind}] (Peldera 正在推帧,不读) {path}"); continue; }
                string uses = "?";
                // Splits each 32-bit usage into page and id, e.g. 0xFF030001 becomes "FF03:01".
                // Only the first 4 distinct values are kept.
                try { uses = string.Join(",", d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Select(u => (u >> 16).ToString("X4") + ":" + (u & 0xffff).ToString("X2")).Distinct().Take(4)); } catch { }
                string rep = "?";
                try { rep = $"{d.GetMaxInputReportLength()}/{d.GetMaxOutputReportLength()}/{d.GetMaxFeatureReportLength()}"; } catch { }
                string bcd = "";
                try { bcd = $" bcd {d.ReleaseNumberBcd:X4}"; } catch { }
                sb.AppendLine($"  048D:{d.ProductID:X4} [{kind}] usage {uses}  in/out/feat {rep}{bcd}  {path}");
                if (Ite8291.LbPids.Contains(d.ProductID))
                {
                    // Only light bar / logo PIDs get a raw descriptor dump, capped at 160 bytes.
                    try { byte[] desc = d.GetRawReportDescriptor(); sb.AppendLine($"    描述符 {desc.Length} 字节:{BitConverter.ToString(desc, 0, Math.Min(160, desc.Length))}"); }
                    catch (Exception ex) { sb.AppendLine("    描述符读不到:" + ex.Message); }
                }
            }
            sb.AppendLine("  灯带 / Logo 探测(连上灯带时只读 80 / A2):" + Ite8291.LbInfo);
            // 动态光效 LampArray(usage page 0x59):列出声明了它的接口。
            try
            {
                // A device whose descriptor fails to parse counts as not declaring page 0x59.
                var poses = DeviceList.Local.GetHidDevices().Where(d =>
                { try { var ri = d.GetReportDescriptor(); return ri.DeviceItems.Any(it => it.Usages.GetAllValues().Any(u => u >> 16 == 0x59)); } catch { return false; } }).ToList();
                sb.AppendLine(poses.Count == 0 ? "  LampArray(动态光效 0x59):没有" : "  LampArray(动态光效 0x59):" + string.Join(";", poses.Select(d => $"{d.VendorID:X4}:{d.ProductID:X4} {d.DevicePath}")));
            }
            catch (Exception ex) { sb.AppendLine("  LampArray 列举出错:" + ex.Message); }
            sb.AppendLine("  内置键盘(没有 VID 的 PS/2 / ACPI 键盘):" + BuiltinKeyboard.Describe());
            foreach (var p in KMRaw.AllPaths()) sb.AppendLine($"  Raw Input 键盘:{p}" + (BuiltinKeyboard.IsBuiltin(p) ? "  ← 内置键盘" : ""));
        }
        catch (Exception ex) { sb.AppendLine("  出错:" + ex.Message); }

        sb.AppendLine("── 华硕笔记本键盘(0B05 N-KEY)──");
        try
        {
            if (!RogLaptop.Present()) sb.AppendLine($"  没有华硕 N-KEY 灯光设备(主板名 {RogLaptop.BoardName()})");
            else
            {
                sb.AppendLine($"  主板名 {RogLaptop.BoardName()} → 灯位表 {RogLaptop.Machine.Id}({RogLaptop.Machine.Note})");
                sb.AppendLine("  背光探测:" + (RogLaptop.Issue ?? "没有问题记录(逐键可用,或还没探测)"));
            }
            var rogs = DeviceList.Local.GetHidDevices(RogLaptop.Vid).Where(d => RogLaptop.Pids.Contains(d.ProductID)).OrderBy(d => d.ProductID);
            foreach (var d in rogs)
            {
                string path = d.DevicePath ?? "";
                if (DevGate.Busy(path)) { sb.AppendLine($"  0B05:{d.ProductID:X4} (Peldera 正在推帧,不读) {path}"); continue; }
                string uses = "?";
                try { uses = string.Join(",", d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Select(u => (u >> 16).ToString("X4") + ":" + (u & 0xffff).ToString("X2")).Distinct().Take(4)); } catch { }
                string rep = "?";
                try { rep = $"{d.GetMaxInputReportLength()}/{d.GetMaxOutputReportLength()}/{d.GetMaxFeatureReportLength()}"; } catch { }
                sb.AppendLine($"  0B05:{d.ProductID:X4} usage {uses}  in/out/feat {rep}  {path}");
            }
        }
        catch (Exception ex) { sb.AppendLine("  出错:" + ex.Message); }

        sb.AppendLine("── 所有 HID 接口 ──");
        try
        {
            // Groups are sorted by vendor only. Product order within one vendor follows
            // enumeration.
            var all = DeviceList.Local.GetHidDevices().GroupBy(d => (d.VendorID, d.ProductID)).OrderBy(g => g.Key.VendorID);
            foreach (var g in all)
            {
                // 这组里有接口正被 Peldera 推帧:整组不读名、不读描述符,免得和推帧抢句柄。
                bool inGap = g.Any(d => DevGate.Busy(d.DevicePath));
                string nm = "";
                // The product name is read only from the first interface in the group.
                if (!inGap) try { nm = g.First().GetProductName(); } catch { }
                sb.AppendLine($"{g.Key.VendorID:X4}:{g.Key.ProductID:X4} 「{nm}」" + (inGap ? "  (Peldera 正在推帧:" + string.Join("、", g.Select(d => DevGate.Owner(d.DevicePath)).Where(o => o != null).Distinct()) + ",不读)" : ""));
                if (inGap) { sb.AppendLine($"    {g.Count()} 个接口(推帧中略过)"); continue; }
                foreach (var d in g)
                {
                    string uses = "?";
                    // Unlike the vendor sections, usages are printed as raw 8-digit hex and are
                    // not deduplicated.
                    try { uses = string.Join(",", d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Select(u => u.ToString("X8")).Take(4)); } catch { }
                    string rep = "?";
                    try { rep = $"{d.GetMaxInputReportLength()}/{d.GetMaxOutputReportLength()}/{d.GetMaxFeatureReportLength()}"; } catch { }
                    // Feature 报告号;描述符读不出时写进诊断,不让整个枚举失败。
                    string feats = "";
                    try
                    {
                        var ids = d.GetReportDescriptor().FeatureReports.Select(r => r.ReportID).Distinct().ToArray();
                        if (ids.Length > 0) feats = "  Feature 报告号 " + string.Join(",", ids);
                    }
                    catch (Exception ex) { feats = "  描述符读不出:" + ex.GetType().Name; }
                    // 设备路径里的 MI(第几个 USB 接口)和 Col(第几个 HID 集合)。
                    string mi = "";
                    try
                    {
                        string pth = d.DevicePath ?? "";
                        int k = pth.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
                        // Cuts the interface tag out of the path: k + 1 skips the "&", and the
                        // next 5 chars are kept, e.g. "...&mi_01&col02#..." gives "  mi_01&col02".
                        // The Col search starts at k, so a Col before MI is ignored. Both Min
                        // calls stop a short path from running off the end.
                        if (k >= 0) { string t = "  "; string mi2 = pth.Substring(k + 1, Math.Min(5, pth.Length - k - 1)); int c = pth.IndexOf("&Col", k, StringComparison.OrdinalIgnoreCase); mi = t + mi2 + (c > 0 ? pth.Substring(c, Math.Min(6, pth.Length - c)) : ""); }
                    }
                    catch { }
                    sb.AppendLine($"    usage {uses}  in/out/feat {rep}{feats}{mi}");
                }
            }
        }
        catch (Exception ex) { sb.AppendLine("枚举失败:" + ex.Message); }

        sb.AppendLine("── 腹灵只读查询 ──");
        try
        {
            bool kt68Found = KT68.AnySonixPresent();
            // 05AC:024F is probed only when KT68.AnySonixPresent() is false. 0416 devices are
            // always probed.
            foreach (var d in DeviceList.Local.GetHidDevices().Where(d =>
                (d.VendorID == 0x05AC && d.ProductID == 0x024F && !kt68Found) || d.VendorID == 0x0416))
            {
                if (DevGate.Busy(d.DevicePath)) continue;
                int fLen; try { fLen = d.GetMaxFeatureReportLength(); } catch { continue; }
                // Devices whose feature reports are shorter than 33 bytes are skipped without a
                // line.
                if (fLen < 33) continue;
                foreach (byte cmd in new byte[] { 0x80, 0x8F })
                {
                    try
                    {
                        using var s = d.Open();
                        // Byte 0 stays 0 as the report ID, and the command goes in byte 1. Every
                        // other byte is zero, and the buffer is the full feature length.
                        var req = new byte[fLen]; req[1] = cmd;
                        // Waits 20 ms between SetFeature and GetFeature. Each command opens and
                        // disposes its own stream.
                        s.SetFeature(req); System.Threading.Thread.Sleep(20);
                        var resp = new byte[fLen]; s.GetFeature(resp);
                        // Shows the first 40 bytes as hex. Bytes 1 to 40 are also shown as text,
                        // with anything outside printable ASCII 32 to 126 shown as ".".
                        sb.AppendLine($"  {d.VendorID:X4}:{d.ProductID:X4} {cmd:X2} → {string.Join(" ", resp.Take(40).Select(b => b.ToString("X2")))}  「{new string(resp.Skip(1).Take(40).Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray())}」");
                    }
                    catch (Exception ex) { sb.AppendLine($"  {d.VendorID:X4}:{d.ProductID:X4} {cmd:X2} 出错:{ex.Message}"); }
                }
            }
        }
        catch { }

        sb.AppendLine("── 最近日志 ──");
        try
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "lights.log");
            // Only the last 60 lines are kept. A missing file adds nothing under the heading.
            if (File.Exists(log)) foreach (var l in File.ReadLines(log).TakeLast(60)) sb.AppendLine(l);
        }
        catch { }
        return sb.ToString();
    }

}
