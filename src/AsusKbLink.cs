using HidSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DeviceBattery
{
    internal sealed class AsusKbLink : IFrameLink, ISpaceSegmentLink
    {
        private readonly int pid;
        private readonly string tag;
        private readonly int[] lights;
        private readonly bool omni;
        private HidStream stream;
        private readonly object io = new object();
        private DateTime lastTry = DateTime.MinValue, lastSend = DateTime.MinValue, retryAt = DateTime.MinValue;
        private bool logged;
        private byte[] prev;
        private const double KeepAlive = 0.3;
        private readonly HiResWait wait = new HiResWait();
        private readonly bool swMode;                           // 软件控灯模式:发 74 01 / 74 00
        private bool swOn;
        private AsusEx20Gate ex20Gate;
        private const string Ex20Pending = "lights.asus-azoth-1da2.softModeRestorePending";
        /// <summary>
        /// EX20 handling applies only to the wired pid 0x1DA2, never through the receiver.
        /// </summary>
        private bool Ex20 => !omni && pid == 0x1DA2;
        private readonly bool omniX;                            // 夜魔 X
        private readonly bool omniFal;                          // 魔导士 RX 矮光轴
        private readonly bool omniS96;
        private readonly int? s96EnterSource;
        private readonly int? s96ZSource;
        private bool rxS96;
        private static bool warnedGrab;                          // Armoury 抢灯只提醒一次,别刷爆日志
        public bool RawAll;                                     // 校准标定:发全部槽,不做底灯和换色
        private readonly IReadOnlyDictionary<int, int> ledOf;    // 逻辑槽 -> HID 灯号(只有够不到的走这里)
        private readonly Dictionary<int, (int LedId, double Share)[]> under;   // 底灯:底灯槽 -> (取色来源, 权重)
        private readonly int[] withUnder;                                      // withUnder = lights + 底灯
        private readonly int slots;
        private readonly string prefix;                         // 侧栏设置前缀(SideBar.Follow 用)
        private readonly bool styleB;
        private int statN; private int statLines;
        private DateTime statAt = DateTime.UtcNow;
        private DateTime batAt = DateTime.MinValue;

        // 空格分段取色(ISpaceSegmentLink)
        public SpaceSegments Space { get; set; }
        public bool RawSpace { get; set; }
        // 空格另外几颗灯按位置取色:(取色索引, 权重)
        private readonly Dictionary<int, (int LedIdx, double Weight)[]> spread;

        public AsusKbLink(int pid, string tag, int[] lights, bool omni = false, int slots = 126,
                          IReadOnlyDictionary<int, int> ledOf = null,
                          Dictionary<int, (int LedId, double Share)[]> under = null,
                          string prefix = null, bool styleB = false,
                          Dictionary<int, (int LedId, double Weight)[]> spread = null,
                          bool omniX = false, bool omniFal = false, bool omniS96 = false,
                          int? s96EnterSource = null, int? s96ZSource = null)
        {
            // RX98 Z 只有 1 颗：槽0 同时供地址 4 和地址 20；其他设备不启用
            this.s96ZSource = s96ZSource;
            // 98 有线：地址10 槽0、地址12 槽127、地址16 槽82；其他设备依然是 null
            this.s96EnterSource = s96EnterSource;
            // Flags exclude each other in priority order: low-profile first, then X, then S96. All
            // three need omni.
            this.omniX = omni && omniX && !omniFal;           // 矮光轴不走夜魔 X 的通道,也不走 98 无线
            this.omniFal = omni && omniFal;
            this.omniS96 = omni && omniS96 && !omniX && !omniFal;
            this.spread = (spread is { Count: > 0 }) ? spread : null;
            this.pid = pid; this.tag = tag; this.lights = lights; this.omni = omni;
            this.slots = slots;
            this.ledOf = (ledOf is { Count: > 0 }) ? ledOf : null;
            this.under = (under is { Count: > 0 }) ? under : null;
            this.prefix = prefix;
            this.styleB = styleB;
            withUnder = (this.under == null) ? lights
                : lights.Concat(this.under.Keys).Distinct().OrderBy(s => s).ToArray();
            swMode = omni ? this.omniX : AsusKb.SwModePids.Contains(pid);
        }

        public bool Connected => stream != null;
        public int FrameMs => omni ? 33 : 30;
        // 校准标定用:全部灯槽(有换号或超过 128 槽时滤掉每 8 槽里的后两槽)
        private int[] All => omni ? (omniS96 ? AsusKb.S96Slots : omniFal ? AsusKb.FalLeds : omniX ? AsusKb.AzXLeds : AsusKb.AzLeds)
            : (ledOf != null || slots > 128 ? Enumerable.Range(0, slots).Where(s => s % 8 < 6 || (ledOf?.ContainsKey(s) ?? false)).ToArray()
                                            : Enumerable.Range(0, slots).ToArray());

        private void Log(string s) => LogTo(tag, s);

        public static void LogTo(string tag, string s)
        {
            try
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch { }
        }

        private void Drop()
        {
            // LinkClosed is reported only when a stream was actually open, matching LinkOpening.
            if (stream != null && omni) BatteryTap.Shared.LinkClosed("asus-omni");
            try { stream?.Dispose(); } catch { }
            stream = null; prev = null; swOn = false;
        }

        // 每 60 秒发一次电量读取(12 01)
        private void BatteryTick()
        {
            if (!BatteryGate.ReadsWhileStreaming) return;
            if ((DateTime.UtcNow - batAt).TotalSeconds < 60) return;
            batAt = DateTime.UtcNow;
            HidStream s = stream;
            try { if (!AsusBattery.SendOmniRead(s)) return; }
            catch (Exception e) { Log($"电量 12 01 发送失败:{e.Message}"); return; }
            // 软件模式下回包由监视线程读
            if (swMode) return;
            // Reads the reply on a background thread with a 1 s timeout, so Send does not wait for
            // it.
            new Thread(() => { try { AsusBattery.ReadOmniReply(s, 1000); } catch { } }) { IsBackground = true, Name = "omni-battery" }.Start();
        }

        private static void WriteRaw(HidStream s, byte[] p)
        {
            // Prepends a zero report byte. The caller's packet stays unchanged.
            var o = new byte[p.Length + 1];                       // 显式 report byte [00]
            Array.Copy(p, 0, o, 1, p.Length);
            s.Write(o);
        }

        // 进出软件控灯模式;omni 走报告号 2
        private void WriteMode(bool on)
        {
            if (!omni) { WriteRaw(stream, Tx75.Mode(on)); return; }
            var frame = AsusKb.OmniMode(on);
            if (!AsusKb.OmniModeAllowed(frame)) throw new Exception("白名单拦下 74 包");
            var o = new byte[frame.Length + 1];
            o[0] = 2;                                             // report ID
            Array.Copy(frame, 0, o, 1, frame.Length);
            stream.Write(o);
        }

        private bool? ReadEx20Mode()
        {
            try
            {
                // Drains up to 32 queued reports with a 1 ms timeout, so the reply read below
                // belongs to this request and not to an older one.
                stream.ReadTimeout = 1;
                for (int i = 0; i < 32; i++)
                    try { if (stream.Read(new byte[65]) <= 0) break; }
                    catch (TimeoutException) { break; }
                var request = new byte[64]; request[0] = 0x27;
                WriteRaw(stream, request);
                // The deadline is a third of a second. The remaining time is recomputed on each
                // pass, and Ceiling keeps a fraction of a millisecond as a 1 ms wait instead of 0.
                long end = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 3;
                while (true)
                {
                    int ms = (int)Math.Ceiling((end - Stopwatch.GetTimestamp()) * 1000.0 / Stopwatch.Frequency);
                    if (ms <= 0) return null;
                    stream.ReadTimeout = ms;
                    var r = new byte[65];
                    // Reads that are not 65 bytes, or whose report byte is not 0, are skipped.
                    // Only a parsed status ends the loop early.
                    if (stream.Read(r) != 65 || r[0] != 0) continue;
                    var status = AsusEx20Gate.Status(r.Skip(1).ToArray());
                    if (status.HasValue) return status.Value;
                }
            }
            catch { return null; }
        }

        private bool WriteEx20Mode(bool on)
        {
            // Returns false instead of throwing, so the gate decides what a failed write means.
            try { WriteMode(on); Thread.Sleep(150); return true; }
            catch { return false; }
        }

        private void SaveEx20Pending(bool value) => Settings.Set(Ex20Pending, value);

        private void RestoreEx20()
        {
            if (!Ex20 || ex20Gate?.Pending != true) return;
            Log(ex20Gate.Restore(ReadEx20Mode, WriteEx20Mode, SaveEx20Pending)
                ? "EX20 原软件模式已回读恢复为0"
                : "EX20 原软件模式恢复未确认，保留恢复记录");
        }

        private bool EnsureOpen()
        {
            if (stream != null) return true;
            // At most one open attempt per second, and none before retryAt, which failures push 3,
            // 5 or 10 seconds ahead.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
            lastTry = DateTime.UtcNow;
            // 无线 Omni:先确认接收器后面是对应的键盘
            rxS96 = AsusKb.S96Rx(omni, omniS96, pid, null);
            if (omni && !AsusKb.OmniIsAzoth(true, omniX, omniFal, omniS96, p => rxS96 = AsusKb.S96Rx(omni, omniS96, pid, p)))
            {
                if (!logged) { logged = true; Log(omniS96 ? "Omni 接收器后面不是 ROG 游侠2 98 无线(或读不到),不推" : omniFal ? "Omni 接收器后面不是 ROG 魔导士 RX 矮光轴(或读不到),不推" : omniX ? "Omni 接收器后面不是 ROG 夜魔 X(或读不到),不推" : "Omni 接收器后面不是 ROG AZOTH(或读不到),不推"); }
                retryAt = DateTime.UtcNow.AddSeconds(5);
                return false;
            }
            // 拿到 BatteryTap 的许可再开流
            if (omni && !BatteryTap.Shared.LinkOpening("asus-omni")) return false;
            try { var dev = omni ? AsusKb.OmniFind(0xFF00, 1) : AsusKb.Find(pid); stream = dev?.Open(); }
            catch { stream = null; }
            if (stream == null && omni) BatteryTap.Shared.LinkClosed("asus-omni");
            // 首次电量读取约 5 秒后
            batAt = DateTime.UtcNow.AddSeconds(-55);
            if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(FF00 / 1;先退出 Armoury Crate)"); } return false; }
            stream.WriteTimeout = 200;
            if (Ex20)
            {
                ex20Gate ??= new AsusEx20Gate(Settings.Bool(Ex20Pending, false));
                // If the gate cannot confirm the mode, the stream is closed and no colours are
                // sent until the retry.
                if (!ex20Gate.Prepare(ReadEx20Mode, WriteEx20Mode, SaveEx20Pending))
                {
                    Log("EX20 软件模式未确认，不推色，稍后重试");
                    Drop();
                    retryAt = DateTime.UtcNow.AddSeconds(3);
                    return false;
                }
                Log(ex20Gate.Pending ? "EX20 官方27/74模式兼容已启用，停止时回读恢复；待实机验证"
                                      : "EX20 保留原软件模式，未发送74接管");
            }
            if (swMode)                                           // 接管 LED 控制权
            {
                try { WriteMode(true); }
                catch (Exception e)
                {
                    Log($"进软件控灯模式(74 01)发送失败:{e.Message},10 秒后再试");
                    Drop(); retryAt = DateTime.UtcNow.AddSeconds(10); return false;
                }
                // swOn is set only after 74 01 was written, so Release sends 74 00 only when entry
                // succeeded.
                swOn = true; Thread.Sleep(150);
            }
            if (!omni && AsusKb.RemotePids.Contains(pid))
            {
                try { foreach (byte cl in new byte[] { 1, 3 }) { var pk = AsusKb.Remote(cl); if (!AsusKb.RemoteAllowed(pk)) throw new Exception("白名单拦下 41 包"); WriteRaw(stream, pk); Thread.Sleep(20); } }
                catch (Exception e)
                {
                    Log($"允许软件控灯(41 01 / 41 03)发送失败:{e.Message},10 秒后再试");
                    Drop(); retryAt = DateTime.UtcNow.AddSeconds(10); return false;
                }
            }
            logged = false; prev = null; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
            int n = RawAll ? All.Length : (under != null ? withUnder.Length : lights.Length);
            int maxPerPkt = omni ? 14 : 15;                       // omni 每包 14 颗,其他 15 颗
            if (swMode) StartWatch(stream);                       // 软件模式下监视别人抢灯
            string msg = $"灯光接口已连上(0B05:{pid:X4} FF00 / 1{(omni ? ",报告号 2" : "")})" +
                         $"{(swMode ? ",已进软件控灯模式(74 01)" : "")}" +
                         $",直驱 C0 81,每帧 {n} 颗灯、{(n + maxPerPkt - 1) / maxPerPkt} 包,不等回包";
            string note = ledOf == null ? "" : $";{ledOf.Count} 颗灯号 ≥ 128 的走空槽换号(最大灯号 {ledOf.Values.Max()})";
            string note2 = under == null ? "" : $";底灯 {under.Count} 颗跟随底行按键(底灯跟随{(SideBar.Follow(prefix) ? "开" : "关,底灯不发")});写法 {(styleB ? "B([2] = 剩余总数,空组填 FF)" : "A([2] = 本包颗数)")}";
            string note3 = spread == null ? "" : $";空格另外 {spread.Count} 颗灯按位置取色:" + string.Join(" ", spread.Keys.OrderBy(k => k).Select(l => $"{l}←" + string.Join("/", spread[l].Select(x => $"{x.LedIdx}×{x.Weight:F2}"))));
            Log(msg + note + note2 + note3);
            if (rxS96 && s96ZSource is int z) Log($"RX98 Z兼容候选：逻辑槽{z}同时取色到既有地址20，未实机验证；校准扫描不复制");
            return true;
        }

        public bool Send(byte[] rgb)
        {
            int[] act;
            lock (io)
            {
                if (!EnsureOpen()) return false;
                act = RawAll ? All : lights;
                // 底灯 / 空格分段:取若干源槽颜色的加权平均
                bool uw = !RawAll && under != null && SideBar.Follow(prefix);
                // Spread is used only when no SpaceSegments is set.
                bool sp = !RawAll && Space == null && spread != null;
                if (uw) act = withUnder;
                if (uw || sp)
                {
                    // A new buffer of at least slots × 3 bytes leaves the caller's array untouched
                    // and leaves room for under-glow slots past the end of rgb.
                    var q = new byte[Math.Max(rgb.Length, slots * 3)];
                    Array.Copy(rgb, q, rgb.Length);
                    foreach (var (u, w) in (uw ? under : Enumerable.Empty<KeyValuePair<int, (int LedId, double Share)[]>>())
                                               .Concat(sp ? spread : Enumerable.Empty<KeyValuePair<int, (int LedId, double Weight)[]>>()))
                    {
                        double r = 0, g2 = 0, b = 0;
                        foreach (var (li, sh) in w)
                            if (rgb.Length >= (li + 1) * 3) { r += rgb[li * 3] * sh; g2 += rgb[li * 3 + 1] * sh; b += rgb[li * 3 + 2] * sh; }
                        q[u * 3] = (byte)Math.Min(255, Math.Round(r));
                        q[u * 3 + 1] = (byte)Math.Min(255, Math.Round(g2));
                        q[u * 3 + 2] = (byte)Math.Min(255, Math.Round(b));
                    }
                    rgb = q;
                }
                if (!RawAll && s96EnterSource is int eSrc) rgb = AsusKb.S96EnterColors(rgb, eSrc);
                if (s96ZSource is int zSrc) rgb = AsusKb.S96ZColors(rgb, zSrc, rxS96, RawAll);
                var pkts = omni ? AsusKb.Packets(act, rgb, 14, 63, ledOf)
                                : AsusKb.Packets(act, rgb, 15, 64, ledOf, styleB);
                var flat = pkts.SelectMany(p => p).ToArray();
                // An unchanged frame is skipped, but it is resent once 0.3 s have passed since the
                // last write, as a keep-alive.
                if (prev != null && flat.AsSpan().SequenceEqual(prev))
                    if ((DateTime.UtcNow - lastSend).TotalSeconds < KeepAlive) return true;

                try
                {
                    for (int i = 0; i < pkts.Count; i++)
                    {
                        var p = pkts[i];
                        // A rejected packet aborts the frame but keeps the stream open. Packets
                        // before it may already have been written.
                        if (!(omni ? AsusKb.OmniAllowed(p, omniX, omniFal, omniS96) : styleB ? AsusKb.AllowedB(p) : AsusKb.Allowed(p)))
                        { Log("白名单拦下一包,不发"); return false; }
                        if (i > 0) wait.Ms(1);                        // 包间留 1 毫秒
                        var o = new byte[p.Length + 1];
                        Array.Copy(p, 0, o, 1, p.Length);
                        if (omni) o[0] = 2;                           // 报告号 2
                        stream.Write(o);
                    }
                }
                catch (Exception e) { Log("发送失败:" + e.Message + ",停发 3 秒再重连"); RestoreEx20(); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
                // prev changes only after every packet was written, so a failed frame is never
                // treated as already sent.
                prev = flat; lastSend = DateTime.UtcNow;
                AsusLightsGate.Pushed(tag);
                if (omni) BatteryTick();             // 每 60 秒发一次电量读取
                // At most three statistics lines are logged per connection. The counters reset in
                // EnsureOpen.
                if (statLines < 3) { statN++; double s = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (s >= 10) { Log($"10 秒统计:发了 {statN} 帧({statN / s:F1} 帧/秒)"); statN = 0; statAt = DateTime.UtcNow; statLines++; } }
                return true;
            }
        }

        // 软件模式下 Armoury Crate 也会推色,两边交织时设备上显示的是后发那一路(Peldera 的帧被盖掉,
        // 表现为间歇性颜色丢失)。起一个后台线程持续读 FF00 / 1,识别出别人的 C0 82 带色帧就提醒;
        // 读到的状态回包一律丢弃。流关闭 / 换代时线程自行退出
        private void StartWatch(HidStream s)
        {
            new Thread(() =>
            {
                var buf = new byte[65];
                try { s.ReadTimeout = 500; } catch { }
                while (true)
                {
                    // The thread ends once Drop or a reconnect replaces the stream it was started
                    // with.
                    lock (io) { if (stream != s) break; }
                    int n;
                    try { n = s.Read(buf, 0, buf.Length); }
                    catch (TimeoutException) { continue; }
                    catch { break; }
                    // Non-omni reads shorter than 65 bytes have no leading report byte.
                    int off = (!omni && n < 65) ? 0 : 1;    // 跳过报告号
                    // omni 的回包带报告号 2
                    if (omni && n > 0 && buf[0] == 2 && AsusBattery.NoteOmni(buf, n)) continue;
                    if (n - off >= 4 && buf[off] == 0xC0 && buf[off + 1] == 0x82)
                    {
                        // 只有声明的颗数 > 15 才算别人的带色帧,状态回包不算
                        if ((buf[off + 2] | buf[off + 3] << 8) > 15 && !warnedGrab)
                        {
                            // Static, so the warning appears once per process across all links.
                            warnedGrab = true;
                            Log($"Armoury Crate 在抢灯:收到 C0 82 {buf[off + 2]:X2} {buf[off + 3]:X2}" +
                                $"(颗数 {buf[off + 2] | buf[off + 3] << 8} > 15,不是 Peldera 发的),请彻底退出 Armoury Crate(含 LightingService)和 Gear Link 网页");
                        }
                    }
                }
            }) { IsBackground = true, Name = "azothx-watch" }.Start();
        }

        // 退出软件模式 + 关流
        public void Release()
        {
            lock (io)
            {
                // Restore and leaving software mode both need the stream, so they come before
                // Drop.
                if (stream != null) RestoreEx20();
                if (stream != null && swOn) { try { WriteMode(false); Log("退出软件控灯模式(74 00)"); } catch (Exception e) { Log($"退出软件控灯模式(74 00)发送失败:{e.Message}"); } }
                Drop();
            }
        }
    }
}
