/*
 * Builds and sends user feedback and crash reports about connected lighting boards. Payload
 * gathers board state, optional scrubbed logs, diagnostics, per-board settings and, for "not
 * found"/"unsupported" reports, an inventory of keyboard-side HID interfaces. Send gzips that
 * JSON, signs it with an HMAC and posts it once. CollectAndSend runs both on the thread pool and
 * returns (id, error). Boot must run first: it stores the tray icon and UI context that the crash
 * balloon, the crash menu item and SendCrash later use to offer and report a pending crash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HidSharp;

namespace DeviceBattery
{
    static class Feedback
    {
        /// <summary>
        /// Every report, crash or user feedback, is POSTed to this single URL.
        /// </summary>
        const string Endpoint = "https://feedback.example/api/v1/feedback";
        /// <summary>
        /// Its UTF-8 bytes are the HMAC-SHA256 key that signs each request body in Send.
        /// </summary>
        const string Key = "FEEDBACK_HMAC_KEY_PLACEHOLDER";
        /// <summary>
        /// One shared client for all sends; a request running past 30 seconds throws, and Send
        /// turns that into the "network unavailable" message.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Key is the value sent as "type"; Zh is its Chinese label. Payload checks "unsupported"
        /// and "notfound" to decide whether to add the HID inventory.
        /// </summary>
        public static readonly (string Key, string Zh)[] Types = {
            ("dark", "不亮"), ("lag", "卡顿掉帧"), ("layout", "灯位不对"),
            ("notfound", "认不到键盘"), ("unsupported", "我的键盘不支持"), ("other", "其他") };

        /// <summary>
        /// Folder under local application data where LogTail looks for lights.log.
        /// </summary>
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");

        // ---------- 只发“机器可核对”的数字：VID/PID 本来就在设备管理器里 ----------
        static string RegisteredVidPid(Board b)
        {
            // Accepts only a tag that is exactly VID_xxxx&PID_xxxx in hex, case-insensitive.
            // "vid_1a2b&pid_3c4d" yields "1A2B:3C4D"; a null, empty or longer tag yields null.
            var m = Regex.Match(b.DeviceTag ?? "", @"^VID_([0-9A-F]{4})&PID_([0-9A-F]{4})$", RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[1].Value + ":" + m.Groups[2].Value).ToUpperInvariant() : null;
        }
        static string VidPid(Board b)
        {
            // Without a live device accessor the registered tag is used. Otherwise the IDs come
            // from the device, and a null device or any exception gives null.
            if (b.FeedbackDevice == null) return RegisteredVidPid(b);
            try {
                var d = b.FeedbackDevice();
                return d == null ? null : $"{d.VendorID:X4}:{d.ProductID:X4}";
            } catch { return null; }
        }
        /// <summary>
        /// A board whose presence check throws counts as absent, so one failing board cannot stop
        /// the report.
        /// </summary>
        static bool On(Lights l) { try { return l.Board.Present(); } catch { return false; } }
        // 当前在看的那块；没在看的就选一把在亮的灯
        static Lights Current(Lights[] present, Lights shown)
        {
            // The board the window was showing wins if it is still present. Otherwise the first
            // playing board is used, then the first present one, and null when none are present.
            if (shown != null && present.Contains(shown)) return shown;
            return present.FirstOrDefault(l => l.Player.Playing) ?? present.FirstOrDefault();
        }

        static JsonObject BoardInfo(Lights l, string vidPid)
        {
            // Effect name and white-balance note are optional fields: the effect is read inside a
            // try, and "wb" is added only when the board has a settings prefix and Note returns a
            // value.
            var o = new JsonObject { ["id"] = l.Id, ["title"] = l.Title, ["connected"] = l.Player.Connected, ["playing"] = l.Player.Playing };
            if (vidPid != null) o["vidpid"] = vidPid;
            try { var n = l.Player.CurrentReactive?.Name; if (n != null) o["effect"] = n; } catch { }
            if (l.P != null) { var w = WhiteBalance.Note(l.P); if (w != null) o["wb"] = w; }
            return o;
        }

        // ---------- 本板设置：只收这块板前缀下的键；前缀是 “lights.” 时只收不再带点的键 ----------
        static Regex badKey = new Regex("licen|token|activation|owner|secret|password|serial|deviceid|code", RegexOptions.IgnoreCase);
        /// <summary>
        /// Copies the current board's settings whose keys start with its prefix P. With prefix
        /// "lights.", "lights.speed" is kept but "lights.kb1.speed" is skipped. Keys that match the
        /// secret-like word list are dropped.
        /// </summary>
        static JsonObject BoardSettings(Lights l)
        {
            var d = new JsonObject();
            foreach (var kv in Settings.Snapshot()) {
                var k = kv.Key; var v = kv.Value;
                if (l.P == null || !k.StartsWith(l.P)) continue;
                if (l.P == "lights.") { var rest = k.Substring(l.P.Length); if (rest.Contains('.')) continue; }
                if (badKey.IsMatch(k)) continue;          // 保险：就算有人把令牌存进了设置
                // Only bool, number and string values of at most 300 characters are kept, and
                // strings are scrubbed. Objects, arrays and longer strings are left out.
                if (v is JsonValue jv) {
                    if (jv.TryGetValue<bool>(out var b)) d[k] = b;
                    else if (jv.TryGetValue<double>(out var num)) d[k] = num;
                    else if (jv.TryGetValue<string>(out var s) && s.Length <= 300) d[k] = Scrub(s);
                }
                // Caps the result at 200 entries. Snapshot order decides which keys are kept.
                if (d.Count >= 200) break;
            }
            return d;
        }

        // ---------- lights.log 尾巴：最后 n 行 -----------
        static string LogTail(int n = 2000)
        {
            // Any read error becomes the returned text itself, so the report carries the reason
            // instead of failing.
            try {
                var p = Path.Combine(Dir, "lights.log");
                if (!File.Exists(p)) return "";
                // ReadWrite|Delete sharing lets this open the log while another writer still holds
                // it.
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // At most the last 1,500,000 bytes are read. From a 2 MB log only the tail is
                    // taken, so its first line may start mid-line.
                    var len = Math.Min(fs.Length, 1500000); fs.Seek(-len, SeekOrigin.End);
                    var buf = new byte[len]; int got = 0;
                    // Read can return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (got < len) { int r = fs.Read(buf, got, (int)len - got); if (r <= 0) break; got += r; }
                    var lines = Encoding.UTF8.GetString(buf, 0, got).Split('\n');
                    // Keeps the last n lines (2000 by default), or all of them when there are
                    // fewer, and scrubs the result.
                    return Scrub(string.Join("\n", lines.Skip(Math.Max(0, lines.Length - n))));
                }
            } catch (Exception ex) { return "读 lights.log 出错:" + ex.Message; }
        }

        // ---------- 去掉用户目录、授权码、设备路径、长十六进制串和邮箱 ----------
        public static string Scrub(string s)
        {
            // Null becomes "" and empty is returned as-is. Both skip the replacements.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile path is replaced first and case-insensitively, before the generic
            // Users-folder pattern below. The length guard skips a root-like value of three
            // characters or fewer.
            if (home.Length > 3) s = s.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            s = Regex.Replace(s, @"LUMOA?1\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", "<授权码已去掉>");
            // Replaces a \\?\ device path up to the next whitespace or quote.
            s = Regex.Replace(s, @"\\\\\?\\[^\s""']+", "<设备路径>");
            // Keeps the drive and "Users\" part and replaces only the user folder name, so
            // C:\Users\someone\x becomes C:\Users\<user>\x.
            s = Regex.Replace(s, @"([A-Za-z]:\\+Users\\+)[^\\\s""']+", "$1<user>", RegexOptions.IgnoreCase);
            // Hex runs of 32 or more characters between word boundaries are hidden. Shorter IDs
            // like VID/PID survive.
            s = Regex.Replace(s, @"\b[0-9a-fA-F]{32,}\b", "<hex>");
            s = Regex.Replace(s, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", "<email>");
            return s;
        }

        /// <summary>
        /// Decides whether a product name matches a registered model. An unregistered VID/PID is
        /// false, and so is an empty rule list. If rules exist but all are null, it is true, since
        /// the VID/PID alone identifies it. Otherwise a blank product is false and any rule
        /// returning true wins. A rule that throws counts as no match.
        /// </summary>
        internal static bool ModelKnown(bool registered, string product, IEnumerable<Func<string, bool>> rules)
        {
            if (!registered) return false;
            var all = rules.ToArray();
            var useful = all.Where(rule => rule != null).ToArray();
            if (useful.Length == 0) return all.Length > 0;
            if (string.IsNullOrWhiteSpace(product)) return false;
            foreach (var rule in useful) {
                try { if (rule(product)) return true; } catch { }
            }
            return false;
        }

        static bool KnownModel(string vp, string product, HashSet<string> known)
        {
            // Turns "1A2B:3C4D" into "VID_1A2B&PID_3C4D" so it can be compared with board tags.
            var tag = "VID_" + vp.Replace(":", "&PID_");
            // Boards whose tag matches supply their InputProduct rules. One board id is excluded
            // from this matching.
            return ModelKnown(
                known.Contains(vp),
                product,
                Lights.All.Where(l => l.Board.Id != "langtu-t98-24g" && l.Board.TagMatches(tag))
                          .Select(l => l.Board.InputProduct));
        }

        // ---------- 列出电脑上能看到的键盘侧 HID 接口（最多 64 个）----------
        static JsonArray HidInventory(HashSet<string> known)
        {
            // Returns at most 64 interface nodes. Enumeration errors are logged and whatever was
            // collected is returned.
            var arr = new JsonArray();
            try {
                // Interfaces are grouped by VID/PID and sorted so the same hardware is listed in a
                // stable order.
                var groups = DeviceList.Local.GetHidDevices().GroupBy(d => (d.VendorID, d.ProductID))
                    .OrderBy(g => g.Key.VendorID).ThenBy(g => g.Key.ProductID);
                foreach (var g in groups) {
                    if (g.Key.VendorID == 0) continue;          // 没 VID 的是连不上的假接口，噪音
                    var vp = $"{g.Key.VendorID:X4}:{g.Key.ProductID:X4}";
                    try {
                        // If any interface of the group is busy, none of its descriptors, product
                        // strings or report lengths are read.
                        bool busy = g.Any(d => DevGate.Busy(d.DevicePath));
                        var parts = g.Select(d => {
                            uint[] all = Array.Empty<uint>(); int[] rids = Array.Empty<int>();
                            if (!busy) {                        // 量到一半的设备不动，读了只会报错
                                try {
                                    var rd = d.GetReportDescriptor();
                                    // Each usage packs the page in the high 16 bits and the usage
                                    // ID in the low 16. Up to 16 distinct usages and 32 report IDs
                                    // are kept per interface.
                                    all = rd.DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Distinct().Take(16).ToArray();
                                    rids = rd.InputReports.Concat(rd.OutputReports).Concat(rd.FeatureReports)
                                             .Select(r => (int)r.ReportID).Distinct().Take(32).ToArray();
                                } catch { }
                            }
                            return (d, all, rids);
                        }).ToList();
                        var allUsages = parts.SelectMany(x => x.Item2).ToList();
                        // 只收键盘侧：有键盘用途或灯光页，或者有厂商自定义页且不是鼠标/电话
                        bool config = allUsages.Any(u => u == 0x10006 || (u >> 16) == 0x59);
                        bool vendor = allUsages.Any(u => (u >> 16) >= 0xFF00) && !allUsages.Any(u => u == 0x10002 || (u >> 16) == 0x0B);
                        // A busy group has no usages, so it is kept only when its VID/PID is
                        // already known.
                        if (!(config || vendor) && !(busy && known.Contains(vp))) continue;

                        string prod = "", mfr = "";
                        if (!busy) { try { prod = g.First().GetProductName(); } catch { } try { mfr = g.First().GetManufacturer(); } catch { } }
                        // At most 16 interfaces per group are emitted; each gets its own node
                        // repeating the group's product and manufacturer.
                        foreach (var (d, all, rids) in parts.Take(16)) {
                            var node = new JsonObject { ["vidpid"] = vp, ["known"] = KnownModel(vp, prod, known), ["pidKnown"] = known.Contains(vp) };
                            // Explains the case where the USB IDs are recorded but no model rule
                            // matched the product name.
                            if (!(bool)node["known"] && known.Contains(vp))
                                node["knownReason"] = "USB 编号已记录，型号尚未匹配现有适配";
                            if (!string.IsNullOrEmpty(prod)) node["product"] = prod.Length > 100 ? prod.Substring(0, 100) : prod;
                            if (!string.IsNullOrEmpty(mfr))  node["mfr"] = mfr.Length > 100 ? mfr.Substring(0, 100) : mfr;
                            if (all.Length > 0) {
                                // "up" is the usage page and "u" the usage of the first collected
                                // usage; ">>>" keeps the shift unsigned after the int cast.
                                node["up"] = (int)all[0] >>> 16; node["u"] = (int)all[0] & 0xFFFF;
                                node["usages"] = new JsonArray(all.Select(u => (JsonNode)$"{u >> 16:X4}:{u & 0xFFFFu:X2}").ToArray());
                            }
                            if (!busy) {
                                try { node["in"] = d.GetMaxInputReportLength(); node["out"] = d.GetMaxOutputReportLength(); node["feat"] = d.GetMaxFeatureReportLength(); } catch { }
                            }
                            if (rids.Length > 0) node["rids"] = new JsonArray(rids.Select(r => (JsonNode)r).ToArray());
                            var pstr = d.DevicePath ?? "";
                            // MI_ and Col numbers are parsed as hex from the device path, so
                            // "&MI_0A" gives iface 10.
                            var mi = Regex.Match(pstr, @"&MI_([0-9A-F]{2})", RegexOptions.IgnoreCase);
                            if (mi.Success) node["iface"] = Convert.ToInt32(mi.Groups[1].Value, 16);
                            var mc = Regex.Match(pstr, @"&Col([0-9A-F]{2})", RegexOptions.IgnoreCase);
                            if (mc.Success) node["col"] = Convert.ToInt32(mc.Groups[1].Value, 16);
                            // The Bluetooth HID service GUID or a BTHENUM path marks Bluetooth.
                            // Otherwise a "hid#vid" path marks USB, and other paths get no
                            // transport.
                            if (pstr.Contains("{00001124-", StringComparison.OrdinalIgnoreCase) || pstr.Contains("_BTHENUM", StringComparison.OrdinalIgnoreCase))
                                node["transport"] = "Bluetooth"; else if (pstr.Contains("hid#vid", StringComparison.OrdinalIgnoreCase)) node["transport"] = "USB";
                            arr.Add(node);
                            if (arr.Count >= 64) return arr;
                        }
                    } catch (Exception ex) { KMLog.Write("跳过 HID " + vp + " 的剩余接口:" + ex.GetType().Name, "[反馈]"); }
                }
            } catch (Exception ex) { KMLog.Write("枚举 HID 出错:" + ex.Message, "[反馈]"); }
            return arr;
        }

        // shown = 窗口打开时在看的那一块；它不在线时改用在亮的那一块。
        static JsonObject Payload(string kind, string type, string desc, string contact, string kbName, bool attach, Lights shown, string crash = null)
        {
            // Only present boards are reported. Their VID/PIDs are read once here and reused for
            // "boards", "board" and the known set.
            var all = Lights.All.Where(On).ToArray();
            var cur = Current(all, shown);
            var observed = all.ToDictionary(l => l, l => VidPid(l.Board));
            // Free text is cut to fixed lengths (description 500, contact 100). A fresh nonce
            // makes each payload distinct.
            var o = new JsonObject {
                ["v"] = 1, ["kind"] = kind, ["type"] = type, ["desc"] = Cut(desc, 500), ["contact"] = Cut(contact, 100), ["pro"] = Pro.Unlocked,
                ["nonce"] = Guid.NewGuid().ToString(),
                ["app"] = new JsonObject { ["ver"] = Updater.Current, ["build"] = Cut(Updater.Build, 60),
                    ["os"] = Cut($"{RuntimeInformation.OSDescription} · {Environment.OSVersion.Version} · {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}", 120), ["plat"] = "win",
                    ["lang"] = L10n.Lang, ["beta"] = UpdateCore.EmbeddedBetaTag ?? "" },
                ["boards"] = new JsonArray(all.Take(30).Select(l => (JsonNode)BoardInfo(l, observed[l])).ToArray()),
            };
            if (!string.IsNullOrEmpty(kbName)) o["kbName"] = Cut(kbName, 100);
            // cur always comes from the present boards, so its VID/PID is in observed.
            if (cur != null) o["board"] = BoardInfo(cur, observed.GetValueOrDefault(cur));
            // 已知的 VID/PID：登记的加上运行时看到的。
            var known = new HashSet<string>(Lights.All.Select(l => RegisteredVidPid(l.Board)).Concat(observed.Values).Where(x => x != null));
            // The HID scan runs only for these two types and is omitted when it finds nothing.
            if (type == "unsupported" || type == "notfound") { var inv = HidInventory(known); if (inv.Count > 0) o["hid"] = inv; }
            if (attach) {
                o["log"] = LogTail(2000);
                // A diagnostics failure is reported as text instead of aborting the payload.
                string diag; try { diag = Diag.Collect(); } catch (Exception ex) { diag = "诊断信息收集出错:" + ex.Message; }
                // Diagnostics and crash text are scrubbed before cutting to their caps (280,000
                // and 380,000 characters).
                o["diag"] = Cut(Scrub(diag), 280000);
                if (cur != null) {
                    o["settings"] = BoardSettings(cur);       // 设置只跟当前那一块走
                    // Frame stats are included only for the current board, and any error just
                    // leaves "fps" out.
                    try { var fs = FrameStats.All.FirstOrDefault(f => f.BoardId == cur.Id); if (fs != null) o["fps"] = Cut(fs.CopyText(Updater.Current), 20000); } catch { }
                }
            }
            if (crash != null) o["crash"] = Cut(Scrub(crash), 380000);
            return o;
        }

        // 序列化 + gzip，X-Peldera-Sig = HMAC-SHA256(时间戳 + "." + gzip 字节)。
        // 没发出去只返回原因，不写盘、不重试。
        static async Task<(string, string)> Send(JsonObject payload)
        {
            try {
                var json = Encoding.UTF8.GetBytes(payload.ToJsonString());
                // The gzip stream is disposed before ms.ToArray so its final block is flushed.
                // leaveOpen keeps ms readable after that.
                byte[] gz; using (var ms = new MemoryStream()) { using (var gzs = new GZipStream(ms, CompressionLevel.Optimal, true)) gzs.Write(json, 0, json.Length); gz = ms.ToArray(); }
                var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                // The signature covers the timestamp, a dot, then the exact gzip bytes sent. It is
                // streamed in two blocks, so nothing is concatenated, and encoded as lowercase
                // hex.
                string sig; using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Key))) {
                    var head = Encoding.UTF8.GetBytes(ts + ".");
                    h.TransformBlock(head, 0, head.Length, null, 0);
                    h.TransformFinalBlock(gz, 0, gz.Length);
                    sig = Convert.ToHexString(h.Hash).ToLowerInvariant();
                }
                using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint);
                req.Content = new ByteArrayContent(gz);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                req.Content.Headers.ContentEncoding.Add("gzip");
                req.Headers.TryAddWithoutValidation("User-Agent", "Peldera/" + Updater.Current + " (win)");
                req.Headers.TryAddWithoutValidation("X-Peldera-Version", Updater.Current);
                req.Headers.TryAddWithoutValidation("X-Peldera-Ts", ts);
                req.Headers.TryAddWithoutValidation("X-Peldera-Sig", sig);
                using (var res = await http.SendAsync(req)) {
                    var body = await res.Content.ReadAsStringAsync(); string id = null, err = null;
                    // A body that is not JSON, or lacks these fields, leaves id and err null.
                    try { var n = JsonNode.Parse(body); id = n?["id"]?.GetValue<string>(); err = n?["error"]?.GetValue<string>(); } catch {}
                    KMLog.Write($"发送 {payload["kind"]} {payload["type"]}:{(int)res.StatusCode} {id ?? err}", "[反馈]");
                    // Success needs both a 2xx status and an id; a 2xx without an id falls through
                    // to a failure message.
                    if (res.IsSuccessStatusCode && id != null) return (id, null);
                    // Rate-limit and busy errors get their own message. Other failures show the
                    // server error or, failing that, the status code.
                    if (err == "rate_limited" || err == "busy") return (null, L10n.L("发送太频繁了，过一会儿再试"));
                    return (null, L10n.L("发送失败：{0}", err ?? ((int)res.StatusCode).ToString()));
                }
            } catch (Exception ex) { KMLog.Write("发送失败:" + ex.Message, "[反馈]"); return (null, L10n.L("网络不通，稍后再试")); }
        }
        /// <summary>
        /// Null becomes "". Longer strings are truncated to their first n characters.
        /// </summary>
        static string Cut(string s, int n) => s == null ? "" : (s.Length <= n ? s : s.Substring(0, n));

        // 收集 + 发送，整块在线程池上执行。
        public static Task<(string, string)> CollectAndSend(string kind, string type, string desc, string contact, string kbName, bool attach, Lights shown, string crash = null)
            => Task.Run(async () => await Send(Payload(kind, type, desc, contact, kbName, attach, shown, crash)));

        // ------------------ 上次异常退出的崩溃 ------------------
        static NotifyIcon tray; static SynchronizationContext ui;

        // 有待发的崩溃报告时 20 秒后弹一次气泡；点了才发送，启动时不自动发送。
        public static void Boot(NotifyIcon t, SynchronizationContext u)
        {
            // SendCrash and the delayed balloon rely on these two; Boot must run before either.
            tray = t; ui = u;
            try { CrashWatch.Boot(); } catch (Exception ex) { KMLog.Write("崩溃检查出错:" + ex.Message, "[反馈]"); }
            // Clicks send only when the balloon shown is the crash one and the report is still
            // pending.
            tray.BalloonTipClicked += (_, _) => { if (tray.BalloonTipTitle == CrashWatch.Title && CrashWatch.Pending) SendCrash(); };
            // One-shot timer: due after 20,000 ms with period -1. The callback posts to the UI
            // context because the tray icon belongs to that thread, and it re-checks Pending in
            // case the report was sent or dismissed meanwhile.
            if (CrashWatch.Pending) new System.Threading.Timer(_ => ui.Post(_ => { if (CrashWatch.Pending)
                tray.ShowBalloonTip(10000, CrashWatch.Title, L10n.L("点这里发送报告（会附带日志）。不想发可以忽略，右键托盘图标也能找到。"), ToolTipIcon.Info); }, null), null, 20000, -1);
        }
        public static void Open(Lights shown = null, string type = null, IWin32Window owner = null) => FeedbackForm.Open(shown, type, owner);
        public static ToolStripMenuItem MenuItem() => new ToolStripMenuItem(L10n.L("反馈问题…"), null, (_, _) => Open());
        // 上回异常退出留下报告时，托盘菜单里多一条醒目的条目，直到发送或点“不用了”为止。
        public static ToolStripMenuItem CrashMenuItem()
        {
            // Returns null when nothing is pending, so callers must skip adding it.
            if (!CrashWatch.Pending) return null;
            var root = new ToolStripMenuItem(CrashWatch.Title) { ForeColor = Color.FromArgb(200, 90, 0) };
            root.DropDownItems.Add(new ToolStripMenuItem(L10n.L("发送报告"), null, (_, _) => SendCrash()));
            root.DropDownItems.Add(new ToolStripMenuItem(L10n.L("不用了"), null, (_, _) => CrashWatch.Dismiss()));
            return root;
        }
        static void SendCrash()
        {
            // Dismissed before sending, so a second click on the balloon or menu finds nothing
            // pending and does not send again.
            CrashWatch.Dismiss();
            // Crash reports always attach logs and diagnostics and carry the saved crash text.
            CollectAndSend("crash", "crash", "", "", "", true, null, CrashWatch.Text()).ContinueWith(t => {
                (string id, string err) = t.IsFaulted ? (null, L10n.L("网络不通，稍后再试")) : t.Result;
                ui?.Post(_ => tray?.ShowBalloonTip(6000, "Peldera", id != null ? L10n.L("崩溃报告已发送，编号 {0}", id) : err,
                    id != null ? ToolTipIcon.Info : ToolTipIcon.Warning), null);
            });
        }
    }
}
