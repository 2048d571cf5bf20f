/*
 * Describes the keyboard variants that share one vendor ID, and the protocol helpers used to
 * recognise them. Each G5Spec names a product ID, the expected identification bytes (PSD), a
 * colour order and a key map. Present decides whether the connected device is that variant, and
 * MakeBoard wraps the spec into a Board whose link factory opens an F87V1Link. B75.Find picks the
 * interface, Rid derives the feature report ID, and ReadPsd queries the six PSD bytes once per
 * path, caching the result and giving up after three failures. Several specs share a product ID
 * (0x01B9 appears three times), so only the PSD tells them apart.
 */
using HidSharp;
using HidSharp.Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DeviceBattery
{
    internal sealed class G5Spec
    {
        public int Vid;
        public int Pid;
        public int Model;
        public string Tag;
        public byte[] Psd;
        public int[] Order;
        public bool AnyPsd;
        public double FailPauseS;
        public double TickS;
        public (KeySlot[], (int, int)[]) Map;
        /// <summary>
        /// These are defaults handed to the link. Specs can override them in their initializers,
        /// e.g. 50 ms for the spec with Pid 0x019D and Model 66.
        /// </summary>
        public int MinGapMs = 40;
        public double KeepAlive = 1.0;

        public HidDevice Find() => B75.Find(Vid, Pid);

        public bool Present()
        {
            var d = Find();
            if (d == null) return false;
            string owner = DevGate.Owner(d.DevicePath);
            // If this spec's tag already appears among the owners, its own link holds the device,
            // so reading the PSD is skipped. While anyone owns the path, ReadPsd would return null
            // anyway.
            if (owner != null && owner.Contains(Tag)) return true;
            var psd = B75.ReadPsd(d, Vid, Pid);
            if (psd == null) return false;
            if (AnyPsd) return true;
            // Without an exact PSD, the model code alone decides, read big-endian from bytes 4 and
            // 5. For example, bytes 00 12 give 0x12, which matches the default spec.
            if (Psd == null) return ((psd[4] << 8) | psd[5]) == Model;
            // Otherwise all six bytes must match, e.g. 0A 00 00 00 00 15 for the spec with Model
            // 0x15.
            return psd.SequenceEqual(Psd);
        }

        /// <summary>
        /// DeviceTag uses the same VID_xxxx&amp;PID_xxxx text that DevGate.Busy(vid, pid) searches
        /// for in claimed paths. Every link built here gets B75.Head and B75.Rid, whatever the
        /// spec.
        /// </summary>
        public Board MakeBoard(string title) => new Board
        {
            Id = Tag,
            Title = title,
            P = "lights." + Tag + ".",
            DeviceTag = $"VID_{Vid:X4}&PID_{Pid:X4}",
            Keys = Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V1Link(Find, Map.Item1, Tag, B75.Head, MinGapMs, KeepAlive, null, B75.Rid, Order, false, FailPauseS, TickS),
            Present = this.Present
        };
    }

    internal static class B75
    {
        public const int Vid = 0x258A, Pid = 0x01E7;
        public const int Model = 0x12;
        public const string Tag = "ilovbee-b75";
        /// <summary>
        /// Apart from the AnyPsd spec, only this one leaves Psd null, so it is recognised by model
        /// code alone.
        /// </summary>
        public static readonly G5Spec Spec = new G5Spec
        { Vid = Vid, Pid = Pid, Model = Model, Tag = Tag,
          Order = new[] { 1, 0, 2 }, Map = CMK87.Load("b75_map.json") };

        public static readonly G5Spec LingbaoK98Pro = new G5Spec
        {
            Vid = Vid, Pid = 0x019D, Model = 66, Tag = "lingbao-k98pro",
            Psd = new byte[] { 6, 0, 0, 0, 0, 0x42 },
            Order = new[] { 0, 1, 2 },
            Map = CMK87.Load("lingbao_k98pro_map.json"),
            MinGapMs = 50
        };
        public static readonly G5Spec MchoseZ75 = new G5Spec
        {
            Vid = Vid, Pid = 0x01B9, Model = 1, Tag = "mchose-z75",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 1 },
            Order = new[] { 0, 1, 2 }, Map = CMK87.Load("z75_map.json")
        };
        public static readonly G5Spec RkT75 = new G5Spec
        {
            Vid = Vid, Pid = 0x01F4, Model = 0x15, Tag = "rk-t75",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 0x15 },
            Order = new[] { 1, 0, 2 }, Map = CMK87.Load("rk_t75_map.json")
        };
        public static readonly G5Spec VgnV98v3 = new G5Spec
        {
            Vid = Vid, Pid = 0x024E, Model = 44, Tag = "vgn-v98pro-v3",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 0x2C },
            Order = new[] { 0, 1, 2 }, Map = CMK87.Load("vgn98v3_map.json")
        };
        public static readonly G5Spec VgnV98v3b = new G5Spec { Vid = Vid, Pid = 0x027E, Model = 44, Tag = "vgn-v98pro-v3b", Psd = new byte[] { 0x0A, 0, 0, 0, 0, 0x2C }, Order = new[] { 0, 1, 2 }, Map = CMK87.Load("vgn98v3_map.json") };
        /// <summary>
        /// Model -1 is never compared, because AnyPsd accepts any PSD that could be read.
        /// </summary>
        public static readonly G5Spec VgnV87v2 = new G5Spec
        {
            Vid = Vid, Pid = 0x026A, Model = -1, Tag = "vgn-v87-v2",
            AnyPsd = true,
            Order = new[] { 0, 1, 2 }, Map = CMK87.Load("vgnv87v2_map.json")
        };
        /// <summary>
        /// Static fields initialise in textual order, so this must stay below VgnV87v2. Placed
        /// above it, MakeBoard would run on a null spec.
        /// </summary>
        public static readonly Board VgnV87v2Board = VgnV87v2.MakeBoard("VGN V87 V2 · 测试");
        /// <summary>
        /// Only this spec sets FailPauseS and TickS; the others pass 0 to the link.
        /// </summary>
        public static readonly G5Spec GravastarK98 = new G5Spec     // 重力星球 K98
        {
            Vid = Vid, Pid = 0x019D, Model = 179, Tag = "gravastar-k98",
            Psd = new byte[] { 0x06, 0, 0, 0, 0, 0xB3 },
            Order = new[] { 0, 1, 2 },
            Map = CMK87.Load("gravastar_k98_map.json"), KeepAlive = 1.0,
            FailPauseS = 1.0, TickS = 6.0
        };
        public const string GravastarK98Hint =
    "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先关掉重力星球网页驱动（support.gravastar.com/1khub）；屏幕和旋钮 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
        public const string VgnV87v2Hint =
    "只支持插线，2.4G 接收器不支持；先关掉 VGN V HUB 网页 / 桌面驱动；颜色顺序或灯位不对的话请用校准；装饰灯 / Logo 灯 Peldera 控制不了";
        public static readonly G5Spec MchoseG98Pro = new G5Spec     // 迈从 G98 Pro,03
        {
            Vid = Vid, Pid = 0x01B9, Model = 0x03, Tag = "mchose-g98pro",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 3 },
            Order = new[] { 0, 1, 2 },
            Map = CMK87.Load("g98pro_map.json")
        };
        public static readonly G5Spec RkR87ProRF = new G5Spec        // RK R87 Pro RF,04
        {
            Vid = Vid, Pid = 0x01CB, Model = 0x04, Tag = "rk-r87pro-rf",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 4 },
            Order = new[] { 1, 0, 2 },
            Map = CMK87.Load("rk_r87pro_rf_map.json")
        };
        // 迈从 Z75S(型号码 0x09)
        public static readonly G5Spec MchoseZ75S = new G5Spec
        {
            Vid = Vid, Pid = 0x01B9, Model = 0x09, Tag = "mchose-z75s",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 9 },
            Order = new[] { 0, 1, 2 }, Map = MchoseZ75.Map  // RGB 顺序 + 灯位表和 MchoseZ75 一样
        };
        public static readonly G5Spec KzziK75v2Pro = new G5Spec     // 珂芝 K75 V2 Pro
        {
            Vid = Vid, Pid = 0x024D, Model = 0x2D, Tag = "kzzi-k75v2pro",
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 45 },
            Order = new[] { 0, 1, 2 }, Map = CMK87.Load("kzzi_k75v2pro_map.json")
        };

        /// <summary>
        /// Frame header passed unchanged to every link built by MakeBoard.
        /// </summary>
        public static readonly byte[] Head = { 0x09, 0x08, 0x00, 0x00, 0x01, 0x00, 0x7A, 0x01 };
        /// <summary>
        /// Rid accepts an interface only if some descriptor item carries one of these usages.
        /// </summary>
        static readonly uint[] Usages = { 0xFF000001u, 0xFF020001u, 0xFF020002u };
        /// <summary>
        /// Keyed by device path. An empty array marks a path that failed three times and is not
        /// queried again.
        /// </summary>
        static readonly Dictionary<string, byte[]> modelCache = new Dictionary<string, byte[]>();
        /// <summary>
        /// Per path: the number of failed reads and the time of the last failure.
        /// </summary>
        static readonly Dictionary<string, (int, DateTime)> modelTries = new Dictionary<string, (int, DateTime)>();
        /// <summary>
        /// Guards both dictionaries and also covers the whole PSD exchange, so only one device is
        /// queried at a time.
        /// </summary>
        static readonly object modelLock = new object();

        // 型号码 → 日志里显示的名字
        private static string ModelName(int m) => m switch
        {
            0x0012 => "(ilovbee B75)",
            0x002C => "(VGN V98Pro V3)",
            0x0010 => "(ilovbee B98,还没开)",
            0x0042 => "(凌豹 K98 Pro)",
            0x00B3 => "(重力星球 K98)",
            0x0001 => "(迈从 Z75)",
            0x0009 => "(迈从 Z75S)",
            0x0015 => "(RK T75)",
            0x0003 => "(迈从 G98 Pro)",
            0x0004 => "(RK R87 Pro RF)",
            0x002D => "(珂芝 K75 V2 Pro)",
            _ => "(不认得,不接)"
        };

        /// <summary>
        /// Returns 0 unless the largest feature report is exactly 520 bytes, a listed usage is
        /// present, and a non-zero report ID of length 520 or 519 exists. Any exception also gives
        /// 0, which Find treats as unusable.
        /// </summary>
        public static byte Rid(HidDevice d)
        {
            try
            {
                if (d.GetMaxFeatureReportLength() != 520) return 0;
                var desc = d.GetReportDescriptor();
                if (!desc.DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => Usages.Contains(u)))) return 0;
                var rep = desc.FeatureReports.FirstOrDefault(x => x.ReportID != 0 && (x.Length == 520 || x.Length == 519));
                return rep == null ? (byte)0 : rep.ReportID;
            }
            catch { return 0; }
        }

        public static HidDevice Find(int vid, int pid)
        {
            try
            {
                var all = DeviceList.Local.GetHidDevices(vid, pid).ToList();
                // A claimed interface comes first, so ReadPsd and new links land where a link
                // already runs. Otherwise Find takes the first interface with a usable report ID.
                var busy = all.FirstOrDefault(d => DevGate.Busy(d.DevicePath));
                if (busy != null) return busy;
                return all.FirstOrDefault(d => Rid(d) != 0);
            }
            catch { return null; }
        }

        public static int? ReadModel(HidDevice d, int vid = Vid, int pid = Pid)
        {
            var psd = ReadPsd(d, vid, pid);
            if (psd == null) return null;
            return (psd[4] << 8) | psd[5];
        }

        public static byte[] CachedPsd(string path)
        {
            // Returns a copy, so callers cannot change the cached bytes. A path that has given up
            // yields null, like one never read.
            lock (modelLock)
                return modelCache.TryGetValue(path ?? "", out var c) && c.Length != 0 ? (byte[])c.Clone() : null;
        }

        public static byte[] ReadPsd(HidSharp.HidDevice d, int vid, int pid)
        {
            string path = d.DevicePath ?? "";
            lock (modelLock)
            {
                // A cache hit returns the stored array itself, not a copy.
                if (modelCache.TryGetValue(path, out var cached)) return cached.Length == 0 ? null : cached;
                // Within 10 seconds of a failure, no new request is sent.
                if (modelTries.TryGetValue(path, out var t) && (DateTime.UtcNow - t.Item2).TotalSeconds < 10) return null;
                // Skipped while any link owns the path, so the query never interleaves with frame
                // traffic.
                if (DevGate.Owner(path) != null) return null;
                try
                {
                    byte rid = Rid(d);
                    if (rid == 0) throw new Exception("没有 520 字节的 Feature");
                    using (var f = new F87V1.Dev(d, null, "读型号"))
                    {
                        byte[] r;
                        // Set, the 30 ms pause and Get run under the path's Io lock, so a link on
                        // the same interface cannot send between request and reply.
                        lock (DevGate.Io(path))
                        {
                            // PSD 6 字节,[4..5] 是型号码
                            f.Set(new byte[] { rid, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06, 0x00 });
                            Thread.Sleep(30);
                            r = f.Get(rid);
                        }
                        // Byte 0 may or may not hold the report ID. When it does not, off is -1
                        // and every index shifts down by one, so the PSD comes from bytes 8–13 or
                        // 7–12.
                        int off = r[0] == rid ? 0 : -1;
                        // The byte after the report ID must echo the 0x82 request.
                        if (r.Length < 14 || r[1 + off] != 0x82)
                            throw new Exception($"回包不对 {r[0]:X2} {r[1]:X2}");
                        var psd = Enumerable.Range(8, 6).Select(i => r[i + off]).ToArray();
                        modelCache[path] = psd;
                        int code = (psd[4] << 8) | psd[5];
                        Log(vid, pid, $"psd {string.Concat(psd.Select(b => b.ToString("x2")))},型号 0x{code:X4}{ModelName(code)}");
                        return psd;
                    }
                }
                catch (Exception ex)
                {
                    // Failures count up per path. On the third one (n = 3), the empty array is
                    // cached, and nothing here removes it.
                    int n = (modelTries.TryGetValue(path, out var e) ? e.Item1 : 0) + 1;
                    modelTries[path] = (n, DateTime.UtcNow);
                    if (n >= 3) modelCache[path] = Array.Empty<byte>();
                    Log(vid, pid, $"读型号失败({ex.Message}),第 {n} 次" + (n >= 3 ? ",不再读,这次连接不认" : ""));
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes to the same file as DevGate's log, but without throttling, tagged vid:pid G5.
        /// </summary>
        static void Log(int vid, int pid, string s)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{vid:X4}:{pid:X4} G5] {s}\n");
            }
            catch { }
        }
    }
}
