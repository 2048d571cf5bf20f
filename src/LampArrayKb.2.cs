/*
 * Finds the first HID interface whose report descriptor parses as a usable LampArray layout, gets
 * its attributes and per-lamp records, places the lamps on a key grid, and exposes the result as
 * one lighting Board. Boards runs Discover on a background task under a time limit. Discover tries
 * each LampArray interface in turn through Load, which reads the JSON cache first and queries the
 * device with feature reports only when the cache is missing or invalid. The static fields cur and
 * me are set by Boards and read by Present, which also hides this board while another board with
 * the same device tag reports itself present. Parsed layouts are cached per device path and
 * cleared whenever the HID device list changes.
 */
using HidSharp;
using HidSharp.Reports;
using System.Drawing;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>
/// 标准动态光效设备的灯光:按 HID Lighting and Illumination 的 LampArray 报文
/// 读每颗灯的属性和坐标,排成键位格子后当作一块灯光板。
/// 读过的灯表存成 JSON 缓存,下次启动直接用。
/// </summary>
internal static class LampArrayKb
{
    /// <summary>
    /// Shown through Hint, which prepends a warning when the system dynamic lighting switch reads
    /// as on.
    /// </summary>
    public const string HintBase =
        "测试版：Windows 设置 → 个性化 → 动态光效：关掉『在我的设备上使用动态光效』或把 Peldera 设为优先；ROG 笔记本先退出 Armoury Crate 的灯光接管（G-Helper 的灯光也关掉）；停止后交还设备自己的灯效；只认 Peldera 启动时插着的第一个动态光效设备";

    // 启动期读灯表的上限。
    private const int StartupWaitMs = 3000;

    /// <summary>
    /// cur stays null until Boards yields a board, and Present returns false until then.
    /// </summary>
    private static Found? cur;
    private static Board? me;
    /// <summary>
    /// Holds 0 or 1; the Interlocked swap in LayoutOf lets exactly one caller subscribe to
    /// device-list changes.
    /// </summary>
    private static int hooked;
    /// <summary>
    /// dedOn is the last result of the other-backend check, and dedicated is built once on first
    /// use and never rebuilt.
    /// </summary>
    private static bool dedOn;
    private static Board[]? dedicated;
    /// <summary>
    /// Starts at MinValue so the first Present call runs the check immediately.
    /// </summary>
    private static DateTime dedAt = DateTime.MinValue;

    /// <summary>
    /// RogAllowed accepts only a buffer that starts with one of these two arrays and is zero after
    /// it.
    /// </summary>
    public static readonly byte[] RogTake = [0x5D, 0xC0, 0x03, 0x01];
    public static readonly byte[] RogGive = [0x5D, 0xC0, 0x04, 0x01, 0x01];

    /// <summary>
    /// Every exception is swallowed, so a failed log write never reaches the caller.
    /// </summary>
    public static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [动态光效] {s}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// One cache file per VID/PID in lowercase hex; VID 0x1234 and PID 0xAB give
    /// "lamparray-1234-00ab.json".
    /// </summary>
    private static string CachePath(int vid, int pid)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Peldera", $"lamparray-{vid:x4}-{pid:x4}.json");
    }

    // 同一个接口的报告描述符只解析一次;设备列表变了就清空。
    private static readonly Dictionary<string, LampArrayProto.Layout?> layouts = [];

    /// <summary>这个接口上的 LampArray 布局;不是 LampArray 接口时为 null。</summary>
    public static LampArrayProto.Layout? LayoutOf(HidDevice d)
    {
        // Exchange returns the old value, so only the first caller sees 0 and adds the handler.
        if (Interlocked.Exchange(ref hooked, 1) == 0)
        {
            try
            {
                DeviceList.Local.Changed += (_, _) =>
                {
                    lock (layouts) layouts.Clear();
                };
            }
            catch
            {
            }
        }

        string? path;
        try
        {
            // The device path is the cache key; if it can't be read, null is returned and nothing
            // is cached.
            path = d.DevicePath;
        }
        catch
        {
            return null;
        }

        lock (layouts)
        {
            // Negative results are cached as null too, so interfaces that are not LampArray are
            // not parsed again.
            if (layouts.TryGetValue(path, out var hit)) return hit;
        }

        LampArrayProto.Layout? l = null;
        try
        {
            // Parsing runs outside the lock, so two threads may parse the same path; the later
            // write replaces the earlier one.
            var x = LampArrayProto.Parse(d.GetRawReportDescriptor());
            if (x.Usable) l = x;
        }
        catch
        {
        }

        lock (layouts)
        {
            layouts[path] = l;
        }

        return l;
    }

    /// <summary>
    /// 找回当初那个接口:先按 <see cref="Found.Path"/> 找,找不到就用同 VID/PID 的第一个 LampArray 接口。
    /// </summary>
    public static HidDevice? Find(Found? f)
    {
        if (f == null) return null;
        try
        {
            // Only LampArray interfaces of the same VID/PID count. The stored path is preferred,
            // and the first match is the fallback if the device came back under a new path.
            var same = DeviceList.Local.GetHidDevices(f.Vid, f.Pid).Where(d => LayoutOf(d) != null)
                .ToList();
            return same.FirstOrDefault(d => d.DevicePath == f.Path) ?? same.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    public static IEnumerable<Board> Boards()
    {
        // 启动期读灯表:后台线程上来,最多等 StartupWaitMs。
        Found? f = null;
        KeySlot[] keys;
        try
        {
            // If the wait times out, the task keeps running. A successful device read still writes
            // the cache for the next start, but the result is not used here.
            var b = Task.Run(Discover);
            if (b.Wait(StartupWaitMs))
            {
                f = b.Result;
            }
            else
            {
                Log($"启动时读灯表超过 {StartupWaitMs / 1000} 秒,这次先不列;后台读完会存缓存,下次启动直接用");
            }
        }
        catch (Exception e)
        {
            Log("启动探测出错:" + e.Message);
        }

        // Boards is an iterator, so discovery runs only when it is enumerated, and each
        // enumeration runs it again and replaces cur and me.
        if (f == null || f.Slots.Length == 0) yield break;

        cur = f;
        keys = f.Slots.Select(s => new KeySlot(s.Index, s.Name, s.Code, s.Rect)).ToArray();
        // MakeLink captures this Found, so every link it creates targets the same device record.
        me = new Board
        {
            Id = f.Id,
            Title = string.IsNullOrWhiteSpace(f.Product)
                ? "动态光效设备 · 测试"
                : "动态光效设备（" + f.Product.Trim() + "）· 测试",
            P = "lights." + f.Id + ".",
            DeviceTag = f.Tag,
            Keys = keys,
            Leds = keys.Length,
            MakeLink = () => new LampArrayLink(f),
            Present = Present,
        };
        yield return me;
    }

    private static Found? Discover()
    {
        List<HidDevice> all;
        try
        {
            // The LayoutOf call in the log loop below hits the layout cache instead of parsing
            // again.
            all = DeviceList.Local.GetHidDevices().Where(d => LayoutOf(d) != null).ToList();
        }
        catch (Exception e)
        {
            Log("列 HID 设备出错:" + e.Message);
            return null;
        }

        if (all.Count == 0) return null;

        foreach (var d in all)
        {
            Log($"找到 LampArray 接口 {d.VendorID:X4}:{d.ProductID:X4} {LayoutOf(d)!.Describe()}({d.DevicePath})");
        }

        // The first interface whose Load succeeds is used; later ones are ignored.
        foreach (var d in all)
        {
            var h = Load(d);
            if (h != null)
            {
                Log($"用这个:{h.Vid:X4}:{h.Pid:X4}「{h.Product}」{h.Lamps.Length} 颗灯 → {h.Slots.Length} 格(有键码的 {h.Slots.Count(s => s.Code != 0)} 格),{LampArrayProto.KindName(h.A.Kind)},最短刷新间隔 {h.A.MinIntervalUs}µs{(h.Rog ? ",ROG 笔记本(先发 5D C0 03 01)" : "")}");
                return h;
            }
        }

        return null;
    }

    private static Found? Load(HidDevice d)
    {
        var f = new Found
        {
            Vid = d.VendorID,
            Pid = d.ProductID,
            Path = d.DevicePath,
            L = LayoutOf(d)!,
        };
        // Set only when the VID equals this constant and AuraIface finds a matching interface on
        // the same VID/PID.
        f.Rog = f.Vid == 0x0B05 && AuraIface(f.Vid, f.Pid) != null;
        // A valid cache is used without contacting the device; DropCache deletes it so the next
        // Load reads the device.
        if (!ReadCache(f) && !ReadDevice(d, f)) return null;

        // The lamp area maps onto the union of all K99 key rectangles; the fixed rectangle is used
        // only when K99 is empty.
        var board = KeyMap.K99.Length != 0
            ? KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union)
            : new RectangleF(21f, 21f, 613f, 198f);
        (f.Slots, f.LampSlot) = LampArrayProto.BuildKeys(f.Lamps, board, KMKeys.Name, 128);
        return f;
    }

    private static bool ReadDevice(HidDevice d, Found f)
    {
        var l = f.L;
        try
        {
            try
            {
                f.Product = d.GetProductName();
            }
            catch
            {
                f.Product = "";
            }

            using var s = d.Open();
            s.ReadTimeout = 1000;
            s.WriteTimeout = 1000;
            // The larger of the descriptor's feature length and the device-reported maximum, so
            // buffers fit both.
            var len = Math.Max(l.FeatureLen, d.GetMaxFeatureReportLength());
            var attr = LampArrayProto.New(l.Attr, len);
            s.GetFeature(attr);
            f.A = LampArrayProto.ReadAttributes(l, attr);
            // Accepts 1 to 1024 lamps; zero, a negative count or more than 1024 rejects the
            // device.
            if (f.A.Count <= 0 || f.A.Count > 1024)
            {
                Log($"{f.Vid:X4}:{f.Pid:X4} 灯数 {f.A.Count} 不对,不接");
                return false;
            }

            var lamps = new LampArrayProto.Lamp[f.A.Count];
            var mismatch = 0;
            for (var i = 0; i < lamps.Length; i++)
            {
                // Each lamp is a request/response pair: SetFeature selects lamp i, then GetFeature
                // reads its record, so the two calls must stay in this order.
                s.SetFeature(LampArrayProto.Request(l, i, len));
                var resp = LampArrayProto.New(l.Resp, len);
                s.GetFeature(resp);
                var lamp = LampArrayProto.ReadLamp(l, resp);
                if (lamp.Id != i)
                {
                    mismatch++;
                    // The Id is forced to i, so lamps[i].Id always equals i whatever the device
                    // answered.
                    lamp = lamp with { Id = i };
                }

                lamps[i] = lamp;
            }

            if (mismatch > 0)
            {
                Log($"有 {mismatch} 颗灯回应里的灯号和请求的不一样(按请求的灯号用)");
            }

            f.Lamps = lamps;
            // The cache is written only after every lamp was read without an exception.
            WriteCache(f);
            return true;
        }
        catch (Exception e)
        {
            // Any failure, including a timeout, returns false, and Load then gives up on this
            // interface.
            Log($"{f.Vid:X4}:{f.Pid:X4} 读灯表失败:{e.Message}(动态光效服务占着?)");
            return false;
        }
    }

    private static bool ReadCache(Found f)
    {
        try
        {
            var path = CachePath(f.Vid, f.Pid);
            if (!File.Exists(path)) return false;
            // Expects the shape WriteCache produces. A missing key, a null or a lamp array shorter
            // than 12 throws, and the catch returns false.
            var j = JsonNode.Parse(File.ReadAllText(path))!;
            f.Product = j["product"]?.GetValue<string>() ?? "";
            f.A = new LampArrayProto.Attributes(j["count"]!.GetValue<int>(), j["w"]!.GetValue<int>(),
                j["h"]!.GetValue<int>(), j["d"]!.GetValue<int>(), j["kind"]!.GetValue<int>(),
                j["minUs"]!.GetValue<int>());
            f.Lamps = j["lamps"]!.AsArray().Select(n =>
            {
                var v = n!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
                // Index 10 is stored as 0/1 and becomes the programmable flag; the order must
                // match WriteCache.
                return new LampArrayProto.Lamp(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9],
                    v[10] != 0, v[11]);
            }).ToArray();
            // Rejected when the lamp list is empty or its length differs from the stored count.
            return f.Lamps.Length == f.A.Count && f.Lamps.Length != 0;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteCache(Found f)
    {
        try
        {
            // Twelve integers per lamp in a fixed order; ReadCache reads them back by index 0 to
            // 11.
            var lamps = new JsonArray(f.Lamps.Select(l => (JsonNode)new JsonArray(
                l.Id, l.X, l.Y, l.Z, l.Purposes, l.LatencyUs, l.RedLv, l.GreenLv, l.BlueLv, l.IntensityLv,
                l.Programmable ? 1 : 0, l.Binding)).ToArray());
            var j = new JsonObject
            {
                ["vid"] = f.Vid,
                ["pid"] = f.Pid,
                ["product"] = f.Product ?? "",
                ["count"] = f.A.Count,
                ["w"] = f.A.W,
                ["h"] = f.A.H,
                ["d"] = f.A.D,
                ["kind"] = f.A.Kind,
                ["minUs"] = f.A.MinIntervalUs,
                ["lamps"] = lamps,
            };
            var path = CachePath(f.Vid, f.Pid);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, j.ToJsonString());
        }
        catch
        {
        }
    }

    public static void DropCache(Found f)
    {
        try
        {
            // Errors are ignored, so a missing or locked file leaves nothing to report.
            File.Delete(CachePath(f.Vid, f.Pid));
        }
        catch
        {
        }
    }

    /// <summary>同 VID/PID 下带 0x5D 特性报告和 Aura 私有用途的接口(ROG 笔记本)。</summary>
    public static HidDevice? AuraIface(int vid, int pid)
    {
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
            {
                try
                {
                    // Errors on one interface only skip that interface; the first match is
                    // returned.
                    var rd = d.GetReportDescriptor();
                    if (rd.FeatureReports.Any(r => r.ReportID == 0x5D) &&
                        rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF310079u)))
                    {
                        return d;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>只放行接管/交还这两条报文(后面全是 0)。</summary>
    public static bool RogAllowed(byte[]? b)
    {
        if (b == null) return false;
        foreach (var p in new[] { RogTake, RogGive })
        {
            // Also true when b is exactly the pattern, since Skip then yields nothing and All is
            // true. For example 5D C0 03 01 00 00 passes but 5D C0 03 01 02 fails.
            if (b.Length >= p.Length && b.AsSpan(0, p.Length).SequenceEqual(p) &&
                b.Skip(p.Length).All(x => x == 0))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>设备还在,且同一设备没有专门的后端在线。</summary>
    public static bool Present()
    {
        // False when nothing was discovered or the device can no longer be found.
        if (cur == null || Find(cur) == null) return false;
        // Rechecks other boards at most every 5 seconds; in between the last dedOn is reused.
        if ((DateTime.UtcNow - dedAt).TotalSeconds > 5)
        {
            dedAt = DateTime.UtcNow;
            try
            {
                // Collects the other boards that have a Present delegate and match this device's
                // tag, once.
                dedicated ??= Board.All
                    .Where(b => b != me && b.Present != null && b.TagMatches(cur.Tag))
                    .ToArray();
                var on = dedicated.Any(b =>
                {
                    try
                    {
                        // A board whose Present throws counts as absent.
                        return b.Present!();
                    }
                    catch
                    {
                        return false;
                    }
                });
                // Logs only when the state flips, not on every check.
                if (on != dedOn)
                {
                    Log(on
                        ? "同一个设备有专门的后端在线(" + string.Join(" / ", dedicated.Select(b => b.Id)) + "),动态光效这块让出来"
                        : "专门后端不在线,动态光效这块恢复显示");
                }

                dedOn = on;
            }
            catch
            {
            }
        }

        return !dedOn;
    }

    /// <summary>Windows 动态光效总开关;读不到为 null。</summary>
    public static bool? DynamicLightingOn()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Lighting");
            // Only an integer value counts; a missing key or a value of another type gives null.
            return k?.GetValue("AmbientLightingEnabled") is int v ? v != 0 : null;
        }
        catch
        {
            return null;
        }
    }

    public static string Hint =>
        (DynamicLightingOn().GetValueOrDefault() ? "Windows 动态光效现在是开着的，会和 Peldera 抢灯。" : "") + HintBase;

    /// <summary>
    /// Matches the prefix that Found.Id produces.
    /// </summary>
    public static bool Is(string? id) => id != null && id.StartsWith("lamparray-");

    /// <summary>
    /// Mutable record filled step by step by Load. Its Id names the board, and its Tag is what
    /// other boards are matched against.
    /// </summary>
    public sealed class Found
    {
        public int Vid;
        public int Pid;
        public string? Path;
        public string? Product;
        public LampArrayProto.Layout L;
        public LampArrayProto.Attributes A;
        public LampArrayProto.Lamp[] Lamps;
        public LampArrayProto.Slot[] Slots;
        public int[] LampSlot;
        public bool Rog;

        /// <summary>
        /// VID 0x1234 and PID 0xAB give "lamparray-1234-00ab".
        /// </summary>
        public string Id => $"lamparray-{Vid:x4}-{Pid:x4}";

        /// <summary>
        /// Uppercase hex, for example "VID_1234&amp;PID_00AB" for the same IDs.
        /// </summary>
        public string Tag => $"VID_{Vid:X4}&PID_{Pid:X4}";
    }
}
