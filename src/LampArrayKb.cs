using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;
using Microsoft.Win32;

namespace DeviceBattery;

// LampArray(HID 标准灯光接口)的键盘:枚举设备、读灯表(按 VID/PID 缓存成 json)、排键位,列成可推灯的设备。
// 灯表/字段解析、固件兜底、键码兜底见 LampArrayProto.cs。
internal static class LampArrayKb
{
    public const string HintBase = "测试版：Windows 设置 → 个性化 → 动态光效：关掉『在我的设备上使用动态光效』（开着时系统占着键盘灯，会盖掉 Peldera 的颜色）；ROG 笔记本先退出 Armoury Crate 的灯光接管（G-Helper 的灯光也关掉）；停止后交还设备自己的灯效；启动时连接的动态光效设备按 USB 型号分别列出";

    private const int StartupWaitMs = 3000;

    /// <summary>按 8F 读到的型号号查写死的标题;不认识的返回 null。</summary>
    public static string TitleForDid(int vid, int pid, int did) =>
        vid == 14763 && pid == 36886 && Ry9016Names.TryGetValue(did, out var n) ? n : null;

    /// <summary>按设备路径缓存解完的描述符格式;拔插变化时清空(Changed 事件只挂一次)。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, LampArrayProto.Layout> layouts = new();

    private static int hooked;

    private static readonly HashSet<int> NotKeyboard = [2, 3, 8, 9, 10];

    private static readonly int[] Rt60Codes =
    [
        41, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 57, 4,
        22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 224, 227, 226, 44, 230, 101, 228, 0,
    ];

    public static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Log swallows every failure so that logging can never break probing.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [动态光效] {s}\n");
        }
        catch { }
    }

    private static string CachePath(int vid, int pid) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", $"lamparray-{vid:x4}-{pid:x4}.json");

    public static LampArrayProto.Layout LayoutOf(HidDevice d)
    {
        // Exchange attaches the Changed handler exactly once, even when LayoutOf runs from several
        // parallel tasks. Any device change clears every cached layout.
        if (Interlocked.Exchange(ref hooked, 1) == 0)
        {
            try { DeviceList.Local.Changed += static (_, _) => { lock (layouts) layouts.Clear(); }; } catch { }
        }
        string key;
        try { key = d.DevicePath; }
        catch { return null; }

        lock (layouts)
            if (layouts.TryGetValue(key, out var cached)) return cached;

        LampArrayProto.Layout l = null;
        try
        {
            var x = LampArrayProto.Parse(d.GetRawReportDescriptor());
            if (x.Usable) l = x;
        }
        catch { }

        // A null result is cached too, so an unusable descriptor is not parsed again until the
        // next device change.
        lock (layouts) layouts[key] = l;
        return l;
    }

    /// <summary>按厂商/产品号重新枚举,优先取登记时的设备路径。</summary>
    public static HidDevice Find(Found f)
    {
        if (f is null) return null;
        try
        {
            var devs = DeviceList.Local.GetHidDevices(f.Vid, f.Pid)
                .Where(d => LayoutOf(d) is not null).ToList();
            // The registered path wins. After a replug gives a new path, this falls back to the
            // first interface of that model with a usable layout.
            return devs.FirstOrDefault(d => d.DevicePath == f.Path) ?? devs.FirstOrDefault();
        }
        catch { return null; }
    }

    public static IEnumerable<Board> Boards()
    {
        if (!OperatingSystem.IsWindows()) yield break;

        // 打开设备 + 解析灯表合在一个并行任务里,最多等 StartupWaitMs。
        var ready = new System.Collections.Concurrent.ConcurrentDictionary<string, Found>();
        try
        {
            // Grouping by VID/PID gives each model one task. The return after the first success
            // lists at most one interface per model. Id depends only on VID/PID anyway.
            var t = Task.Run(() => System.Threading.Tasks.Parallel.ForEach(
                DeviceList.Local.GetHidDevices().Where(d => LayoutOf(d) is not null)
                    .GroupBy(d => (d.VendorID, d.ProductID)).ToArray(), group =>
            {
                foreach (var d in group)
                    try
                    {
                        var f = Load(d);
                        // continue moves on to the next interface of the same model when this one
                        // has a rejected kind or maps to no key slots.
                        if (f is null || NotKeyboard.Contains(f.A.Kind) || f.Slots.Length == 0) continue;
                        ready.TryAdd(f.Id, f);
                        Log($"发现 {f.Id}，{f.Lamps.Length} 颗灯，{f.Slots.Length} 个位置");
                        return;
                    }
                    catch (Exception e) { Log($"读取 {d.VendorID:X4}:{d.ProductID:X4} 灯位失败：{e.Message}"); }
            }));
            // On timeout the parallel work keeps running and still writes its cache files.
            // Interfaces it finishes later are not listed now, because ready is read below.
            if (!t.Wait(StartupWaitMs)) Log("部分灯表读取超时，先列出已读型号；后台完成的灯表在下次启动时可用");
        }
        catch (Exception e) { Log("启动探测出错：" + e.Message); }

        foreach (var f in ready.Values.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            SpaceSegments.RegisterLampArray(f.Id, f.Space.Item1, f.Space.Item2 ?? Array.Empty<int>());
            var slots = f.Slots
                .Select(s => new KeySlot(s.Index, s.Name, s.Code, s.Rect)).ToArray();
            var presence = new Presence(f);
            yield return new Board
            {
                Id = f.Id,
                Title = LampArrayProto.ProductTitle(f.Vid, f.Pid, f.Product) ?? f.Title
                    ?? (string.IsNullOrWhiteSpace(f.Product) ? "动态光效设备 · 测试"
                        : $"动态光效设备（{f.Product.Trim()}）· 测试"),
                P = $"lights.{f.Id}.",
                DeviceTag = f.Tag,
                Keys = slots,
                Leds  = slots.Length + Math.Max(0, (f.Space.Item2?.Length ?? 0) - 1),
                MakeLink = () => new LampArrayLink(f),
                Present = presence.Check,
            };
        }
    }

    /// <summary>打开一把 LampArray 键盘读灯位:灯表先读缓存,缓存没有再读设备。</summary>
    private static Found Load(HidDevice d)
    {
        var f = new Found { Vid = d.VendorID, Pid = d.ProductID, Path = d.DevicePath, L = LayoutOf(d) };
        f.Rog = f.Vid == 0x0B05 && AuraIface(f.Vid, f.Pid) is not null;
        f.Title = KnownTitle(f.Vid, f.Pid);

        var cached = ReadCache(f);
        if (!cached && !ReadDevice(d, f)) return null;
        var fresh = !cached;
        // When a cached table puts code 44 on two or more lamps, the device is read again. fresh
        // then records whether that re-read worked. If it fails, the cached lamps stay in f.Lamps.
        if (cached && f.Lamps.Count(l => l.Code == 44) >= 2)
            fresh = ReadDevice(d, f); // 缓存里空格键对着多颗灯,重新读一遍设备

        // 可编程灯全报 0 的固件:按全部可编程发。
        var lamps = LampArrayProto.ProgrammableFallback(f.Lamps);
        // ProgrammableFallback hands back the same array when nothing changes. The reference check
        // is how a change is detected.
        if (!ReferenceEquals(lamps, f.Lamps))
        {
            f.Lamps = lamps;
            Log($"{f.Vid:X4}:{f.Pid:X4} 固件 {lamps.Length} 颗灯 IsProgrammable 全报 0:按全部可编程发(12-02,以前这种一包都不发)");
        }

        // 固件不报键码的键盘按官方灯号表补。
        var withCodes = KnownBindings(f.Vid, f.Pid, f.Lamps);
        // Same reference rule as above: KnownBindings returns its input untouched when the table
        // is not applied.
        if (!ReferenceEquals(withCodes, f.Lamps))
        {
            f.Lamps = withCodes;
            Log($"{f.Vid:X4}:{f.Pid:X4} 固件没报键码:按联想极光官方灯号表补上 {withCodes.Count(l => l.Code != 0)} 颗键码(GK10 RT60,Fn 留空)");
        }

        // 键位外框取 K99 键码表键位的外沿。
        var outer = KeyMap.K99.Length != 0
            ? KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union)
            : new RectangleF(21f, 21f, 613f, 198f);

        (f.Slots, f.LampSlot) = LampArrayProto.BuildKeys(f.Lamps, outer, KMKeys.Name, 128);

        (f.Slots, f.LampSlot) = LampArrayProto.Ym75Keys(f.Vid, f.Pid, f.Title ?? f.Product, f.Slots, f.LampSlot);

        // Space is only computed after a fresh device read where every lamp echoed its own id.
        // ReadCache never sets ExactLampIds, so cached loads always skip this. Space then stays
        // (0, null), which Boards turns into an empty array and no extra LEDs.
        if (fresh && f.ExactLampIds && f.A.Kind == 1 && f.L.Resp.Has(0x59002Cu))
            f.Space = LampArrayProto.HorizontalSpace(f.Lamps, f.Slots, f.LampSlot, 128);

        var binding = f.L.Resp?.First(0x59002Du);
        Log($"{f.Vid:X4}:{f.Pid:X4} 前 8 颗灯 Binding 原值:{string.Join(" ", f.Lamps.Take(8).Select(l => $"0x{l.Binding:X}"))}(描述符{(binding is null ? "没有 InputBinding 字段" : $" InputBinding {binding.Size} 位")};认出键码 {f.Lamps.Count(l => l.Code != 0)} / {f.Lamps.Length} 颗;用途 {string.Join(" ", f.Lamps.Take(8).Select(l => l.Purposes))})");
        return f;
    }

    /// <summary>固件没报键码、按官方灯号表补键码的键盘(14502:10073);灯表形状对不上的原样返回。</summary>
    public static LampArrayProto.Lamp[] KnownBindings(int vid, int pid, LampArrayProto.Lamp[] lamps)
    {
        // The table is applied only when the lamp count equals the table length and the firmware
        // reported no codes at all. If any code is present, the firmware's codes are kept.
        if (vid != LenovoRt60.Vid || pid != LenovoRt60.Pid || lamps is null || lamps.Length != Rt60Codes.Length
            || lamps.Any(l => l.Code != 0))
            return lamps;
        // 灯号 id 在表内且互不相同时才套上
        if (lamps.Any(l => l.Id < 0 || l.Id >= Rt60Codes.Length)
            || lamps.Select(l => l.Id).Distinct().Count() != lamps.Length) return lamps;
        // A 0 entry in the table leaves that lamp as it was.
        return lamps.Select(l => Rt60Codes[l.Id] == 0 ? l : l with { Binding = Rt60Codes[l.Id] }).ToArray();
    }

    /// <summary>从厂商接口(FFFF 用途页)读 8F 报告,按型号号给出标题。</summary>
    private static string KnownTitle(int vid, int pid)
    {
        if (vid != 14763 || pid != 36886) return null;
        try
        {
            foreach (var dev in DeviceList.Local.GetHidDevices(vid, pid))
            {
                bool vendorIface;
                try
                {
                    // Only interfaces with a vendor-page usage and feature reports of at least 65
                    // bytes are queried.
                    vendorIface = dev.GetMaxFeatureReportLength() >= 65 && dev.GetReportDescriptor().DeviceItems
                        .Any(i => i.Usages.GetAllValues().Any(u => u >> 16 == 0xFFFFu));
                }
                catch { vendorIface = false; }
                if (!vendorIface) continue;

                byte[] resp;
                lock (Air108.Io)
                    using (var s = dev.Open())
                        resp = Air108.Query(s, Math.Max(65, dev.GetMaxFeatureReportLength()), 0x8F);
                // A null reply tries the next vendor interface. The first interface that answers
                // decides the title, even when the title is null.
                if (resp is null) continue;

                var did = Air108.DidOf(resp);
                var title = TitleForDid(vid, pid, did);
                // The firmware number is little-endian over resp[7..8]. Example: 0x34, 0x12 gives
                // 0x1234 = 4660.
                Log($"{vid:X4}:{pid:X4} FFFF 接口读 8F:型号号 {did}{(title is not null ? "(" + title + ")" : "(不认识,标题用产品名)")},灯光同步位 8F[11] = {resp[11]},固件 {resp[7] | resp[8] << 8};推灯走 LampArray");
                return title;
            }
        }
        catch (Exception e) { Log($"{vid:X4}:{pid:X4} 读 8F 出错:{e.Message}(标题用产品名)"); }
        return null;
    }

    /// <summary>校准后按键码把格子换成 K99 的键名和位置;模板本身有键码时不动。</summary>
    public static KeySlot[] Relayout(KeySlot[] template, KeySlot[] cal)
    {
        try
        {
            // cal is returned unchanged when either input is null, both are the same array, or the
            // template already carries codes.
            if (cal is null || template is null || cal == template || template.Any(k => k.Code != 0)) return cal;

            // When K99 lists a code more than once, the first rect is used.
            var refs = KeyMap.K99.Where(k => k.Code > 0).GroupBy(k => k.Code)
                .ToDictionary(g => g.Key, g => g.First().Rect);
            var spaceParts = KeyMap.K99.Where(k => k.Code == 0 && (k.Name == "Space" || k.Name.StartsWith("Light")))
                .Select(k => k.Rect).ToArray();
            // If K99 has no key with code 44, the union of its Space/Light parts stands in for it.
            if (spaceParts.Length != 0 && !refs.ContainsKey(44))
                refs[44] = spaceParts.Aggregate(RectangleF.Union);
            var bounds = KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union);

            var placed = LampArrayProto.Relayout(cal.Select(k => (k.Code, k.Name, k.Rect)).ToArray(),
                c => refs.TryGetValue(c, out var r) ? r : null, KMKeys.Name, bounds, 10);
            if (placed is null) return cal;

            Log($"校准后重排键位:{cal.Count(k => k.Code > 0)} 格换成键名 / K99 位置,其余 {cal.Count(k => k.Code <= 0 || !refs.ContainsKey(k.Code))} 格排在底下");
            // placed lines up index-for-index with cal. Index and Code are kept; only Name and
            // Rect change.
            return cal.Select((k, i) => k with { Name = placed[i].Item1, Rect = placed[i].Item2 }).ToArray();
        }
        catch (Exception e)
        {
            Log("校准后重排出错(保持方格):" + e.Message);
            return cal;
        }
    }

    private static bool ReadDevice(HidDevice d, Found f)
    {
        var layout = f.L;
        try
        {
            try { f.Product = d.GetProductName(); }
            catch { f.Product = ""; }

            using var s = d.Open();
            // The timeouts keep one silent device from holding its task indefinitely.
            s.ReadTimeout = 1000;
            s.WriteTimeout = 1000;
            // The buffer is the larger of the descriptor's feature length and the device's
            // maximum.
            var len = Math.Max(layout.FeatureLen, d.GetMaxFeatureReportLength());
            var attr = LampArrayProto.New(layout.Attr, len);
            s.GetFeature(attr);
            attr = LampArrayProto.FixId(attr, layout.Attr.Id);
            f.A = LampArrayProto.ReadAttributes(layout, attr);
            // Only 1..1024 lamps are accepted. The loop below sends two feature reports per lamp.
            if (f.A.Count <= 0 || f.A.Count > 1024)
            {
                Log($"{f.Vid:X4}:{f.Pid:X4} 灯数 {f.A.Count} 不对,不接");
                return false;
            }

            var lamps = new LampArrayProto.Lamp[f.A.Count];
            var mismatched = 0;
            for (var i = 0; i < lamps.Length; i++)
            {
                // Each lamp is a request followed by a read, in that order. Reading first would
                // return the previous lamp's data.
                s.SetFeature(LampArrayProto.Request(layout, i, len));
                var resp = LampArrayProto.New(layout.Resp, len);
                s.GetFeature(resp);
                var lamp = LampArrayProto.ReadLamp(layout, LampArrayProto.FixId(resp, layout.Resp.Id));
                // Lamps are stored by request index, so lamps[i].Id == i always holds.
                // ExactLampIds records whether the firmware echoed every id itself.
                if (lamp.Id != i)
                {
                    mismatched++;
                    lamp = lamp with { Id = i };
                }
                lamps[i] = lamp;
            }
            if (mismatched > 0) Log($"有 {mismatched} 颗灯回应里的灯号和请求的不一样(按请求的灯号用)");

            f.ExactLampIds = mismatched == 0;
            f.Lamps = lamps;
            // The cache is written only after the whole table has been read.
            WriteCache(f);
            return true;
        }
        catch (Exception e)
        {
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
            var root = JsonNode.Parse(File.ReadAllText(path));
            f.Product = root["product"]?.GetValue<string>() ?? "";
            f.A = new LampArrayProto.Attributes(root["count"].GetValue<int>(), root["w"].GetValue<int>(), root["h"].GetValue<int>(),
                root["d"].GetValue<int>(), root["kind"].GetValue<int>(), root["minUs"].GetValue<int>());
            f.Lamps = root["lamps"].AsArray().Select(n =>
            {
                var v = n.AsArray().Select(x => x.GetValue<int>()).ToArray();
                // Fields are positional and must match WriteCache's 12-value order. Index 10 is
                // the programmable flag stored as 0/1.
                return new LampArrayProto.Lamp(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10] != 0, v[11]);
            }).ToArray();
            // A cache counts only when it is non-empty and matches count. Anything else, including
            // a parse error, falls back to reading the device.
            return f.Lamps.Length == f.A.Count && f.Lamps.Length != 0;
        }
        catch { return false; }
    }

    private static void WriteCache(Found f)
    {
        try
        {
            var lamps = new JsonArray(f.Lamps.Select(l => (JsonNode)new JsonArray(
                l.Id, l.X, l.Y, l.Z, l.Purposes, l.LatencyUs, l.RedLv, l.GreenLv, l.BlueLv, l.IntensityLv,
                l.Programmable ? 1 : 0, l.Binding)).ToArray());
            var root = new JsonObject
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
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, root.ToJsonString());
        }
        catch { }
    }

    public static void DropCache(Found f)
    {
        try { File.Delete(CachePath(f.Vid, f.Pid)); }
        catch { }
    }

    /// <summary>带 0x5D 特性报告和 FF31:0079 用途的那个接口(ROG 灯光接管用)。</summary>
    public static HidDevice AuraIface(int vid, int pid)
    {
        try
        {
            foreach (var dev in DeviceList.Local.GetHidDevices(vid, pid))
            {
                try
                {
                    var desc = dev.GetReportDescriptor();
                    if (desc.FeatureReports.Any(r => r.ReportID == 0x5D)
                        && desc.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF310079u)))
                        return dev;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>只放行 RogTake / RogGive 两种包(后面只许补 0)。</summary>
    public static bool RogAllowed(byte[] b)
    {
        if (b is null) return false;
        foreach (var p in new[] { RogTake, RogGive })
        {
            // The buffer must begin with exactly one of the two packets, and every byte after it
            // must be zero. Shorter buffers are rejected.
            if (b.Length >= p.Length && b.AsSpan(0, p.Length).SequenceEqual(p) && b.Skip(p.Length).All(x => x == 0))
                return true;
        }
        return false;
    }

    /// <summary>Windows 动态光效开关;读不到返回 null。</summary>
    public static bool? DynamicLightingOn()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Lighting");
            // A missing key or a non-int value gives null.
            return key?.GetValue("AmbientLightingEnabled") is int v ? v != 0 : null;
        }
        catch { return null; }
    }

    private static readonly Dictionary<int, string> Ry9016Names = new()
    {
        [0x1021] = "NDIY YM75 HE · 测试",
        [0x10EF] = "NDIY YM75 HE B · 测试",
    };

    public static readonly byte[] RogTake = [0x5D, 0xC0, 0x03, 0x01];
    public static readonly byte[] RogGive = [0x5D, 0xC0, 0x04, 0x01, 0x01];

    public static string Hint
    {
        get
        {
            var ambient = DynamicLightingOn();
            return (ambient == true ? "Windows 动态光效现在是开着的，会和 Peldera 抢灯。" : "") + HintBase;
        }
    }

    /// <summary>LampArray 设备的 Id 以 lamparray- 开头。</summary>
    public static bool Is(string id) => id != null && id.StartsWith("lamparray-");

    public sealed class Found
    {
        /// <summary>
        /// Id and the cache file depend only on VID/PID, so two units of the same model share both.
        /// </summary>
        public string Id => $"lamparray-{Vid:x4}-{Pid:x4}";
        public string Tag => $"VID_{Vid:X4}&PID_{Pid:X4}";
        public int Vid, Pid;
        public string Path, Product;
        public LampArrayProto.Layout L;
        public LampArrayProto.Attributes A;
        public LampArrayProto.Lamp[] Lamps;
        public LampArrayProto.Slot[] Slots;
        public int[] LampSlot;
        public (int W, int[] Y) Space;
        public bool ExactLampIds;
        public bool Rog; // ASUS 键盘且找得到 Aura 接口
        public string Title;
    }

    /// <summary>在线判定:设备找得到即在线;同型号有专用设备在线时让给它(专用设备的判定每 5 s 以上才重算一次)。</summary>
    private sealed class Presence(Found found)
    {
        private bool dedicatedOnline;
        private Board[] dedicated;
        private DateTime checkedAt = DateTime.MinValue;

        public bool Check()
        {
            // If this device cannot be found, it is offline whatever the dedicated boards report.
            if (Find(found) is null) return false;
            lock (this)
            {
                // The dedicated list is built once, on the first check. Only the online test is
                // repeated, and at most once every 5 s.
                if ((DateTime.UtcNow - checkedAt).TotalSeconds > 5)
                {
                    dedicated ??= [.. Board.All.Where(b => !Is(b.Id) && b.Present is not null && b.TagMatches(found.Tag))];
                    // An exception from another board's Present counts as not yielding.
                    dedicatedOnline = dedicated.Any(b => { try { return LampArrayProto.Yields(found.Vid, found.Pid, b.Id, found.Vid, found.Pid, b.Present()); } catch { return false; } });
                    checkedAt = DateTime.UtcNow;
                }
                return !dedicatedOnline;
            }
        }
    }
}
