/*
 * Builds one plain-text diagnostic report in a StringBuilder, section by section. It starts with a
 * header line (build, process id, OS, elevation, autostart, executable path), then adds the last
 * crash text, the tail of the UI log, boot timing and the keyboards that report present. After
 * those come the key-listener and keymap diagnostics, every HID interface, read-only
 * feature-report queries and the tail of the lights log. Each section that touches files or
 * devices has its own try/catch, so a failure writes an error line or nothing and the later
 * sections still run.
 */
using System; using System.IO; using System.Linq; using System.Text; using System.Threading; using System.Windows.Forms; using HidSharp;
namespace DeviceBattery {
// 出问题时让用户发一段文字,里面有日志:本版本构建、崩了个什么、此刻认出了什么键盘、碰过的键
static class Diag {
	public static string Collect() {
		var sb = new StringBuilder();
		sb.AppendLine($"Peldera {Updater.Current}(构建 {Updater.Build})· pid {Environment.ProcessId} · {Environment.OSVersion} · " +
			$"{(Admin.IsElevated ? "管理员" : "普通权限")}{(Admin.Wanted ? "(管理员模式)" : "")} · {Autostart.Describe()} · {Application.ExecutablePath}");
		sb.AppendLine("── 最近一次崩溃 / 出错(crash.log)──");
		sb.AppendLine(CrashGuard.Last);
		sb.AppendLine("── 灯效窗口(ui.log 最后 30 行)──");
		try {
			var u = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "ui.log");
			if (!File.Exists(u)) sb.AppendLine("(没有记录)");
			else foreach (var l in File.ReadLines(u).TakeLast(30)) sb.AppendLine("  " + (l.Length > 400 ? l.Substring(0, 400) + "…" : l));
		} catch (Exception ex) { sb.AppendLine("读 ui.log 出错:" + ex.Message); }
		sb.AppendLine("── 本次启动耗时 ──");
		sb.AppendLine(BootTrace.Summary);
		sb.AppendLine("── 认出的键盘 ──");
		foreach (var pb in Board.All) {
			var present = false;
			// A board whose Present throws is treated as absent and left out.
			try { present = pb.Present(); } catch { }
			if (present) sb.AppendLine($"  {pb.Title} ({pb.Id})");
		}
		sb.AppendLine("── 按键灯效收到的按键(启动以来)──");
		try { sb.Append(KeyInput.Shared?.Describe() ?? "  (按键监听没启动)\n"); } catch (Exception ex) { sb.AppendLine("  出错:" + ex.Message); }
		try { sb.Append(KeymapEngine.Shared.Diagnose()); } catch (Exception ex) { sb.AppendLine("改键诊断出错:" + ex.Message); }
		sb.AppendLine("── 所有 HID 接口 ──");
		try {
			// Grouping by the vendor/product pair gives one header per device even when it exposes
			// several interfaces; groups are ordered by vendor ID.
			foreach (var g in DeviceList.Local.GetHidDevices().GroupBy(d => (d.VendorID, d.ProductID)).OrderBy(g => g.Key.VendorID)) {
				var busy = g.Any(d => DevGate.Busy(d.DevicePath));
				var name = "";
				// The product name is only read when no interface in the group is busy; a busy
				// group gets an empty name and lists the DevGate owners instead.
				if (!busy) try { name = g.First().GetProductName(); } catch { }
				sb.AppendLine($"{g.Key.VendorID:X4}:{g.Key.ProductID:X4} 「{name}」{(busy ? "  (Peldera 正在推帧:" + string.Join("、", g.Select(d => DevGate.Owner(d.DevicePath)).Where(o => o != null).Distinct()) + ",不读)" : "")}");
				if (busy) { sb.AppendLine($"    {g.Count()} 个接口(推帧中略过)"); continue; }
				foreach (var d in g) {
					// Shows at most the first four usage values from the report descriptor as
					// 8-digit hex, or "?" if the descriptor cannot be read.
					var U = "?"; try { U = string.Join(",", d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Select(u => u.ToString("X8")).Take(4)); } catch { }
					var N = "?"; try { N = $"{d.GetMaxInputReportLength()}/{d.GetMaxOutputReportLength()}/{d.GetMaxFeatureReportLength()}"; } catch { }
					sb.AppendLine($"    usage {U}  in/out/feat {N}");
				}
			}
		} catch (Exception ex) { sb.AppendLine("枚举失败:" + ex.Message); }
		sb.AppendLine("── 腹灵只读查询 ──");
		try {
			var kt68 = KT68.AnySonixPresent();
			// Only devices matching these two filters are queried, and the first pair is skipped
			// whenever KT68.AnySonixPresent returns true.
			foreach (var dev in DeviceList.Local.GetHidDevices().Where(d => (d.VendorID == 0x05AC && d.ProductID == 0x024F && !kt68) || d.VendorID == 0x0416)) {
				if (DevGate.Busy(dev.DevicePath)) continue;
				int len;
				try { len = dev.GetMaxFeatureReportLength(); } catch { continue; }
				// Devices whose feature report is shorter than 33 bytes are skipped.
				if (len < 33) continue;
				foreach (byte rep in new byte[] { 0x80, 0x8F }) {
					try {
						// Each query byte gets its own Open, disposed at the end of the iteration.
						// Byte 0 stays zero and byte 1 carries the query. SetFeature, a 20 ms
						// pause, then GetFeature reads the reply.
						using var gu = dev.Open();
						var rv = new byte[len];
						rv[1] = rep;
						gu.SetFeature(rv);
						Thread.Sleep(20);
						var go = new byte[len];
						gu.GetFeature(go);
						// The reply is printed as its first 40 bytes in hex, then from byte 1 as
						// text with non-printable bytes shown as '.'.
						sb.AppendLine($"  {dev.VendorID:X4}:{dev.ProductID:X4} {rep:X2} → {string.Join(" ", go.Take(40).Select(b => b.ToString("X2")))}  「{new string(go.Skip(1).Take(40).Select(b => b is >= 32 and < 127 ? (char)b : '.').ToArray())}」");
					} catch (Exception ex) {
						sb.AppendLine($"  {dev.VendorID:X4}:{dev.ProductID:X4} {rep:X2} 出错:{ex.Message}");
					}
				}
			}
		} catch { }
		sb.AppendLine("── 最近日志 ──");
		try {
			var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "lights.log");
			// The last 60 lines of lights.log are copied untrimmed; a missing file adds nothing.
			if (File.Exists(log)) foreach (var l in File.ReadLines(log).TakeLast(60)) sb.AppendLine(l);
		} catch { }
		return sb.ToString();
	}
}
}
