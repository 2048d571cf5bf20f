using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using HidSharp;
using HidSharp.Reports;
using NAudio.CoreAudioApi;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace DeviceBattery
{

    // 有线 RGB 灯光链路:按型号找接口、验型号后逐帧推颜色
    internal sealed class K98ProLink : IFrameLink
    {
        private readonly int[] ids;
        public bool RawAll; // 调试预览:写满整带(含外围灯珠)
        private readonly string tag; // 日志前缀
        private readonly bool ipi, hero, a75, h84, h99, a75pro; // ipi = IPI 协议(写之前按 uuid 验真)
        private readonly VgnV98v4.Model v4; // VGN V98Pro V4 型号
        private bool ipiFrame; // 极光75PRO 固件不认 08 01 ⇒ 退帧到 65 的写法
        private HidStream stream;
        private bool logged;
        private DateTime lastTry = DateTime.MinValue;
        private byte[] prev;
        private DateTime lastSent = DateTime.MinValue;
        private DateTime refusedAt = DateTime.MinValue;
        private string refusedWhy = "";
        private byte rid = 0x09; // IPI 输出 report id(发送前按描述符确认)
        public bool Connected { get { return stream != null; } }
        public K98ProLink(KeySlot[] keys, string tag = "k98pro", bool ipi = false, bool hero = false, bool a75 = false, bool hero84 = false, bool a75pro = false, VgnV98v4.Model v4 = null, bool hero99 = false)
        {
            // ipi is on for every family flag and for any v4 model, so all of them pass through
            // the descriptor and uuid probe in EnsureOpen.
            this.tag = tag; this.ipi = ipi || hero || a75 || hero84 || hero99 || a75pro || v4 != null; this.hero = hero || hero84 || hero99; this.a75 = a75 || v4 != null; this.h84 = hero84; this.h99 = hero99; this.a75pro = a75pro; this.v4 = v4;
            // Slot IDs are sent as single bytes, so only 1..255 are kept, each once, in ascending
            // order.
            ids = keys.Select(k => k.Slot).Where(s => s > 0 && s < 256).Distinct().OrderBy(s => s).ToArray();
        }
        public int FrameMs { get { return 30; } }
        private void Log(string s)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch { }
        }
        private bool EnsureOpen()
        {
            if (stream != null) return true;
            // Opening is tried at most once a second; after a refusal, IPI boards wait 30 s.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1.0) return false;
            if (ipi && (DateTime.UtcNow - refusedAt).TotalSeconds < 30) return false; // 探针判不通过:别每帧白开
            lastTry = DateTime.UtcNow;
            HidDevice d = null;
            // Order matters here: v4 also sets a75, and hero84 / hero99 also set hero, so the
            // narrower checks come first. K98Pro is used only when ipi is off.
            try { d = v4 != null ? VgnV98v4.Find(v4) : a75pro ? Aurora75pro.Find() : a75 ? Aurora75pp.Find() : h84 ? Hero84.Find() : h99 ? Hero99.Find() : hero ? Hero68.Find() : ipi ? Aurora65.Find() : K98Pro.Find(); stream = d?.Open(); }
            catch { stream = null; }
            if (stream == null)
            {
                // The missing-interface line is written once, not on every retry.
                if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用有线连接,先关掉" + (hero ? "狼蛛官方驱动" : v4 != null ? " VGN V HUB 网页驱动 / 桌面驱动" : ipi ? "官方网页驱动" : " GS HUB 网页驱动") + ")"); }
                return false;
            }
            // A write that stalls longer than 200 ms throws, and Send then drops the stream.
            stream.WriteTimeout = 200;
            // Clearing prev makes the first frame after a reopen go out even if it matches the
            // last one sent.
            prev = null;
            if (ipi)
            {
                // The report ID has to be set before Probe, because Query builds its packets with
                // rid.
                byte? r = Aurora65.Rid(d);
                if (r == null) { Refuse("描述符里读不到唯一的 Output report ID,不发"); return false; }
                rid = r.Value;
                string why = Probe(d);
                if (why != null) { Refuse(why); return false; }
            }
            logged = true; Log("灯光接口已连上" + (ipi ? $"(report {rid})" : ""));
            return true;
        }
        private void Refuse(string why)
        {
            // The reason is logged only when it changes, so a board that keeps failing the same
            // way writes one line.
            if (why != refusedWhy) Log(why + ";30 秒后再试");
            refusedWhy = why; refusedAt = DateTime.UtcNow;
            Drop();
        }
        private void Drop()
        {
            try { stream?.Dispose(); } catch { }
            stream = null;
        }
        // 发一个查询命令,读 input report 直到回包合法或超时
        private (int Len, byte[] Data)? Query(int inLen, byte cmd, byte param, byte[] data = null)
        {
            // Only the first packet is written.
            var packets = K98Pro.Packets(cmd, param, new List<byte>(data ?? Array.Empty<byte>()), rid);
            if (packets.Count == 0) return null;
            try { stream.Write(packets[0]); } catch { return null; }
            // At least 64 bytes, even if the reported input length is smaller.
            var buf = new byte[Math.Max(inLen, 64)];
            var until = DateTime.UtcNow.AddMilliseconds(500);
            while (DateTime.UtcNow < until)
            {
                int n;
                // The timeout shrinks to what is left of the 500 ms budget, never below 10 ms.
                try { stream.ReadTimeout = Math.Max(10, (int)(until - DateTime.UtcNow).TotalMilliseconds); n = stream.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { return null; }
                catch { return null; }
                // Reports that are not a valid reply to this cmd and param are skipped, and
                // reading goes on.
                var r = K98Proto.Reply(buf, n, cmd, param, rid);
                if (r != null) return r;
            }
            return null;
        }
        // 回包的头部摘要(日志用)
        private static string Hx((int Len, byte[] Data)? r, int k = 24)
        {
            if (r == null) return "无回包"; return $"len {r.Value.Len} " + string.Join(" ", r.Value.Data.Take(k).Select(b => b.ToString("x2")));
        }
        // 读型号、固件与能力位,判定能不能推 08 01;不能就返回原因
        private string Probe(HidDevice dev)
        {
            int inLen = 64; try { inLen = dev.GetMaxInputReportLength(); } catch { }
            var uu = K98Proto.Uuid(Query(inLen, 0x82, 0x01, new byte[6]));
            if (uu == null) return "82 01 读型号没回包(官方驱动开着?),不发颜色";
            if (a75pro && uu != 0x110000000040ul) return $"uuid 0x{uu:X12} 不是极光75 PRO(0x110000000040),这把 IPI 键盘还没适配,不发颜色";
            if (v4 != null && uu != v4.Uuid) return $"uuid 0x{uu:X12} 不是 VGN {v4.Name}(0x{v4.Uuid:X12};前行者 X98 8K 中颖版是 0x15000000000C),不发颜色";
            // v4 models also reach HeroProbe, since v4 implies a75, but only after their uuid
            // matched above.
            if (hero || a75 || a75pro) return HeroProbe(inLen, uu.Value);
            if (uu != 0x110000000010ul) return $"uuid 0x{uu:X12} 不是极光65(0x110000000010),这把 IPI 键盘还没适配,不发颜色";
            var fw = Query(inLen, 0x82, 0x02, new byte[2]);
            var cr = Query(inLen, 0x82, 0x0f, null);
            var rmm = Query(inLen, 0x82, 0x09, null);
            var fb = K98Proto.Body(fw);
            // The firmware version is little-endian: bytes 34 12 are logged as 0x1234.
            string esp = (fb != null && fb.Length >= 2) ? $"0x{(fb[1] << 8) | fb[0]:X4}" : "?";
            Log($"uuid 0x110000000010(极光65)、固件 {esp};82 0F {Hx(cr, 16)};82 09 {Hx(rmm, 24)}");
            var d = K98Proto.Decide(cr, rmm, out var why);
            switch (d)
            {
                case K98Proto.Rt.Cap: Log("82 0F bit0 = 支持 08 01"); break;
                case K98Proto.Rt.Rhythm: Log("82 0F 没有 bit0,82 09 data[17] ≥ 1(官方律动开关),推 08 01(kb-test v75 实测能亮)"); break;
                case K98Proto.Rt.CapEmpty: Log("82 0F 回包长度 0 且全 0,试推 08 01"); break;
                default: return why + ",不发颜色";
            }
            return null;
        }
        // 狼蛛 / 极光75 / VGN 的探针:同样读固件与能力位,极光75PRO 视结果改用 65 的帧写法
        private string HeroProbe(int inLen, ulong uid)
        {
            var fw = Query(inLen, 0x82, 0x02, new byte[2]);
            var cr = Query(inLen, 0x82, 0x0f, null);
            var rmm = Query(inLen, 0x82, 0x09, null);
            var fb = K98Proto.Body(fw);
            string esp = (fb != null && fb.Length >= 2) ? $"0x{(fb[1] << 8) | fb[0]:X4}" : "?";
            Log($"uuid 0x{uid:X12}、固件 {esp};82 0F {Hx(cr, 16)};82 09 {Hx(rmm, 24)}");
            var d = K98Proto.Decide(cr, rmm, out var why);
            // ipiFrame stays false for every board except a75pro.
            ipiFrame = a75pro && d != K98Proto.Rt.No;
            if (ipiFrame) Log("固件没报 08 01 能力位,帧改用极光65 的写法(组不跨包、每帧 ≤ 4 包)");
            switch (d)
            {
                case K98Proto.Rt.Cap: Log("82 0F bit0 = 支持 08 01"); break;
                case K98Proto.Rt.Rhythm: Log("82 0F 没有 bit0,82 09 data[17] ≥ 1(官方律动开关),推 08 01(kb-test v106 实测能亮)"); break;
                case K98Proto.Rt.CapEmpty: Log("82 0F 回包长度 0 且全 0,试推 08 01"); break;
                default: return why + ",不发颜色";
            }
            return null;
        }
        public bool Send(byte[] rgb)
        {
            if (!EnsureOpen()) return false;
            try
            {
                // 调试预览:写满整带(含外围灯珠)
                var slots = RawAll && a75pro ? ids.Concat(A75SpaceBeads).Distinct().OrderBy(x => x).ToArray() : ids;
                List<byte> data;
                // Needs the colour at bytes 210..212. ext is at least 363 bytes (121 slots), so
                // bead 120 at offset 360 fits. Only beads not already mapped as keys take that
                // colour.
                if (a75pro && !RawAll && rgb.Length >= 213)
                {
                    var space = A75SpaceBeads.Where(x => !ids.Contains(x)).ToArray();
                    var ext = new byte[Math.Max(rgb.Length, 363)];
                    Array.Copy(rgb, ext, rgb.Length); // 原键位照抄,外围灯珠取 rgb[210..212] 的颜色
                    foreach (var bead in space) Array.Copy(rgb, 210, ext, bead * 3, 3);
                    rgb = ext;
                    slots = slots.Concat(space).ToArray();
                }
                // Slots whose colour lies past the end of rgb are sent as black.
                if (ipi && !hero && !a75 && (!a75pro || ipiFrame)) data = K98Proto.IpiData(slots.Select(id => rgb.Length >= (id + 1) * 3 ? ((byte)id, rgb[id * 3], rgb[id * 3 + 1], rgb[id * 3 + 2]) : ((byte)id, (byte)0, (byte)0, (byte)0)).ToList()); // 极光75PRO 固件没报能力位 ⇒ 帧用 65 的写法(组不跨包、每帧 ≤ 4 包)
                else
                {
                    data = null;
                    // Boards of the a75, hero or a75pro families may try coarser levels, from 3 up
                    // to 7 dropped bits; all others run once at 3. At 7 only the top bit survives,
                    // so each channel becomes 0 or 255.
                    for (var bits = 3; bits <= (a75 || hero || a75pro ? 7 : 3); bits++)
                    {
                        var shift = 8 - bits;
                        var mask = (1 << shift) - 1;
                        // 同色合并
                        var order = new List<int>(); var groups = new Dictionary<int, List<byte>>();
                        foreach (var id in slots)
                        {
                            int k = 0;
                            if (rgb.Length >= (id + 1) * 3) // 兜底:条带可能不够长,防越界
                                for (int ch = 0; ch < 3; ch++) k = (k << 8) | (((rgb[id * 3 + ch] >> bits) * 255) / mask);
                            if (!groups.TryGetValue(k, out var list)) { groups[k] = list = new List<byte>(); order.Add(k); }
                            list.Add((byte)id);
                        }
                        data = new List<byte>(slots.Length * 2 + 64);
                        foreach (var k in order)
                        {
                            var list = groups[k];
                            data.Add((byte)(k >> 16)); data.Add((byte)(k >> 8)); data.Add((byte)k);
                            data.Add((byte)list.Count);
                            data.AddRange(list);
                        }
                        // 太花的图就退一个量化档,换取不断流
                        if (data.Count <= 255) break;
                    }
                    // Returning true drops only this frame and keeps the stream open. Boards
                    // outside these families send their data whatever its length.
                    if ((a75 || hero || a75pro) && data.Count > 255) return true; // 还是太长:丢这一帧
                }
                var b = data.ToArray();
                // An identical frame is skipped only within 0.3 s of the last write, so a static
                // picture is still rewritten about every 0.3 s.
                if (prev != null && b.SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.3)
                    return true; // 一样就不重发
                foreach (var pkt in K98Pro.Packets(0x08, 0x01, data, rid)) stream.Write(pkt);
                prev = b; lastSent = DateTime.UtcNow;
                return true;
            }
            catch (Exception ex)
            {
                Log("发送失败:" + ex.Message);
                Drop();
                return false;
            }
        }
        // 极光75PRO 的外围灯珠
        private static readonly int[] A75SpaceBeads = { 117, 118, 119, 120 };
        public void Release() { Drop(); }
    }
    // Welnora F75:经 F87V1 接口,按型号码认
    internal static class WelnoraF75
    {
        /// <summary>
        /// A null model never matches.
        /// </summary>
        public static bool IsF75(int? model) { return model is int && Models.Contains((int)model); }
        public static readonly HashSet<int> Models = new HashSet<int> { 205, 225, 401, 92 };
        public static HidDevice Find()
        {
            var d = F87V1.Find();
            return d != null && IsF75(F87V1.Model(d)) ? d : null;
        }
        public static readonly KeySlot[] Keys = CMK87.Load("welnora_f75_map.json").Item1;
        public static readonly Board Board = new Board
        {
            Id = "welnora-f75", Title = "F75 一代 RGB", P = "lights.welnora-f75.", DeviceTag = "VID_258A&PID_010C",
            Keys = Keys, Leds = 126,
            MakeLink = () => new F87V1Link(Find, Keys, "welnora-f75", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = () => Find() != null,
        };
    }
    // Welnora F99:经 F87V1 接口,型号码 0xA4;读不到型号时看设备归属
    internal static class WelnoraF99
    {
        public static bool IsF99(int? model) { return model is int m && m == 0xA4; }
        public static HidDevice Find()
        {
            var d = F87V1.Find();
            if (d == null) return null;
            int? m = F87V1.Model(d);
            // A readable model must be 0xA4; only when it cannot be read does the device-owner
            // lookup decide.
            return (m is int x ? IsF99(x) : DevGate.Owner(d.DevicePath ?? "") == "welnora-f99") ? d : null;
        }
        public static readonly KeySlot[] Keys = CMK87.Load("welnora_f99_map.json").Item1;
        public static readonly Board Board = new Board
        {
            Id = "welnora-f99", Title = "F99", P = "lights.welnora-f99.", DeviceTag = "VID_258A&PID_010C",
            Keys = Keys, Leds = 126,
            MakeLink = () => new F87V1Link(Find, Keys, "welnora-f99", null, 40, 3.0, null, null, null, false, 0, 0),
            Present = () => Find() != null,
        };
    }
    // Welnora F98 PRO V3 有线:0C45:800A,按产品名认,排除撞号的其他型号
    internal static class F98Wired
    {
        public const int Vid = 0x0C45, Pid = 0x800A;
        public const uint Usage = 0xFF130001u;
        public const string Product = "WELNORA-F98Pro V3";
        // 读产品名(读不到为 null)
        public static string ReadName(HidDevice d)
        {
            // Up to three reads; a blank or whitespace-only name counts as a failed read.
            for (int t = 0; t < 3; t++) try { var s = (d.GetProductName() ?? "").Trim(); if (s.Length > 0) return s; } catch { }
            return null;
        }
        // 产品名的判定结论缓存到设备路径
        private static readonly HashSet<string> knownF98 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 读不到字符串时每个设备路径只记一次日志
        private static readonly HashSet<string> loggedNoName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool IsF98(HidDevice d)
        {
            string path = ""; try { path = d.DevicePath ?? ""; } catch { }
            string n = ReadName(d);
            lock (knownF98)
            {
                // With no readable name, a path is accepted only if its name matched earlier. The
                // refusal is logged once per path.
                if (n == null)
                {
                    if (knownF98.Contains(path)) return true;
                    if (loggedNoName.Add(path)) Log("0C45:800A 读不到产品名,不当 F98Pro V3 推(撞号的 F108 Pro / S75 Pro 等认不出来);拔插一次或重开 Peldera 再试");
                    return false;
                }
                // Exact match ignoring case, unlike the substring checks of the other boards on
                // this VID/PID.
                var yes = string.Equals(n, Product, StringComparison.OrdinalIgnoreCase);
                if (yes) knownF98.Add(path);
                return yes;
            }
        }
        private static void Log(string s)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [f98wired] {s}\n");
            }
            catch { }
        }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid, null, null))
                try
                {
                    // The exact name is checked first, then boards sharing this VID/PID are
                    // excluded, then the interface must expose Usage. Any exception skips the
                    // device.
                    if (!IsF98(d)) continue;
                    if (NOVA75.IsNova(d)) continue;
                    if (WelnoraS87Pro.IsS87(d)) continue;
                    if (WelnoraS75Pro.IsS75(d)) continue;
                    if (WelnoraF108Pro.IsF108(d)) continue;
                    if (WelnoraL99.IsL99(d)) continue;
                    if (d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))) return d;
                }
                catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
        public static readonly (KeySlot[] Keys, int N, (int, int)[] Walls) Map = UnitMap.Load("f98_map.json");
    }
    // NOVA75:与 F98 PRO V3 同 VID/PID,按产品名认
    internal static class NOVA75
    {
        /// <summary>
        /// Case-insensitive substring match; an unreadable name counts as not NOVA75.
        /// </summary>
        public static bool IsNova(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("NOVA75"); } catch { return false; } }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid, null, null))
                try { if (IsNova(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; }
                catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
        public static readonly (KeySlot[] Keys, int N, (int, int)[] Walls) Map = UnitMap.Load("nova75_map.json");
    }
    // WELNORA S87 PRO 有线:与 F98 PRO V3 同 VID/PID,按产品名认
    internal static class WelnoraS87Pro
    {
        public static bool IsS87(HidDevice d) { try { return ((d.GetProductName() ?? "").ToUpperInvariant().Contains("S87")); } catch { return false; } }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid, null, null))
                try { if (IsS87(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; }
                catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
        public static readonly (KeySlot[] Keys, int N, (int, int)[] Walls) Map = UnitMap.Load("welnora_s87pro_map.json");
    }
}
