using System.Runtime.InteropServices;
using HidSharp;
using Microsoft.Win32.SafeHandles;

namespace DeviceBattery;

/// <summary>576-byte feature-report keyboards: CM/K87 family. 灯发送用 overlapped I/O + CancelIoEx，
/// 避免我们这边同步调用卡死</summary>
internal static class F87V1
{
    public const int Vid = 0x258A, Pid = 0x010C;
    // 棘轮心跳 40ms,K916 空闲约 3 秒掉灯;200ms 一帧和反复改帧会把上电释放刚亮起来的灯打回逻辑值。
    public const double K916KeepAlive = 0.2;
    private static bool busySkipLogged;
    private static int pruneHooked;
    private const uint IOCTL_HID_SET_FEATURE = 0x000B0191;
    private const uint IOCTL_HID_GET_FEATURE = 0x000B0192;
    private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    private const int ERROR_IO_PENDING = 997;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec,
                                                    uint disp, uint flags, IntPtr tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        IntPtr inBuf, int inLen, IntPtr outBuf, int outLen, out int ret, IntPtr ov);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetOverlappedResult(SafeFileHandle h, IntPtr ov, out int n, bool wait);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle h, IntPtr ov);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateEvent(IntPtr sec, bool manual, bool initial, IntPtr name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);

    [DllImport("kernel32.dll")] private static extern bool ResetEvent(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    public static HidDevice? Find()
        // 258A:010C is the common F87/K87/GP005 control interface.
        => DevGate.FindFeat(Vid, Pid, 0x0208);

    /// <summary>F-5S 和 K87 都是 258A:010C,VID/PID 看不出来;型号在返回接口前确认(forLink 时单接口不查型号)。</summary>
    public static HidDevice? FindFor(Func<int?, bool> match, bool forLink)
    {
        List<HidDevice> all;
        // Interfaces in use are kept without the feature-length check; the others must report a
        // large enough feature report.
        try { all = DeviceList.Local.GetHidDevices(Vid, Pid).Where(d => DevGate.Busy(d.DevicePath) || FeatOk(d)).ToList(); }
        catch { return null; }
        if (all.Count <= 1)
        {
            // 没重复: 一个就用,交给 Model() 去读型号
            var d = Find(); if (d is null) return null;
            // For a link, a single interface is taken without reading its model.
            if (!forLink && !match(Model(d))) return null;
            return d;
        }
        // 已经被某个键盘占着的,不用重新判定就先给它
        return all.FirstOrDefault(d => DevGate.Busy(d.DevicePath) && match(Cached(d.DevicePath)))
            ?? all.FirstOrDefault(d => !DevGate.Busy(d.DevicePath) && match(Model(d)));
    }
    private static bool FeatOk(HidDevice d)
    {
        // 0x208 is 520 bytes. Any failure to read the length rules the interface out.
        try { return d.GetMaxFeatureReportLength() >= 0x208; } catch { return false; }
    }

    /// <summary>推帧用到的槽位:内置映射的键 + 校准文件里的键 + 附加槽位,交给 F87Used.Union 合并</summary>
    public static (int[] keys, int frame, int cr, int rgb) Used(string? boardId,
        (KeySlot[] keys, (int frame, int cr)[] extra) map)
    {
        var cal = Calibration.Load(boardId);
        IEnumerable<int> calSlots = cal?.Keys ?? Enumerable.Empty<int>();
        IEnumerable<int> boardSlots = Calibration.Apply(boardId, map.keys).Select(k => k.Slot);
        IEnumerable<int> keys = calSlots.Concat(boardSlots);
        IEnumerable<int> xs = map.extra.SelectMany(e => new[] { e.frame, e.cr })
            .Concat(Calibration.Extras(boardId, map.keys).Select(e => e.Item1));
        return F87Used.Union(map.keys.Select(k => k.Slot), keys, xs);
    }

    /// <summary>同一接口上由别的类认领(或已知不推灯)的型号,不记「还没适配」</summary>
    private static bool IsOther(int m)
        => m is 0x31 or 0x1B5 or 0x1BC
        || GravastarK1.IsK1(m) || WelnoraF99.IsF99(m) || WelnoraF75.IsF75(m)
        || LeobogHi98.IsHi98(m) || InphicK87.IsK87(m) || LeobogHi8.IsHi8(m)
        || SG75.IsSG75(m) || LeobogHi75.IsHi75(m) || LingbaoK98.IsK98(m)
        || K99V2.IsK99V2(m) || MchoseG98.IsG98(m) || KX75.IsKX75(m)
        || MchoseX75V1.IsX75V1(m) || MchoseX75V2.IsX75V2(m) || XinmengX75.IsX75(m) || AusdomH75.IsH75(m) || MxrsScc100.IsSCC100(m) || InphicK87Pro.IsK87Pro(m)
        || WelnoraF108.IsF108(m) || WelnoraF99Pro.IsF99Pro(m) || HpGt75.IsGT75(m) || HpGt98.IsGT98(m) || HpGt87.IsGT87(m) || MchoseG75Pro.IsG75Pro(m) || AusdomH87.IsH87Plus(m) || GeekzbStory65.IsStory65(m);

    /// <summary>键盘在不在、型号是不是 f87pro 认的。连读失败过的接口,只要不被 welnora-f99 占着也算在</summary>
    public static bool Present()
    {
        var d = Find(); if (d is null) return false;
        // With no model, the board only counts as present after three failed reads, and only if
        // welnora-f99 does not own the interface.
        if (Model(d) is not int m)
            return GaveUp(d.DevicePath) && DevGate.Owner(d.DevicePath ?? "") != "welnora-f99";
        if (Models.ContainsKey(m)) return true;
        bool first;
        // Each unknown model is logged once, and only if no other class claims it.
        lock (unknownLogged) first = unknownLogged.Add(m);
        if (first && !IsOther(m)) LogRaw($"258A:010C 型号 0x{m:X4} 还没适配,不推灯光");
        return false;
    }

    /// <summary>读型号时记下的 6 字节身份数据(副本);没有就 null</summary>
    public static byte[]? Psd(string? path)
    {
        // The stored bytes are cloned, so a caller cannot change the cached identity.
        lock (modelLock) return identities.TryGetValue(path ?? "", out var id) ? (byte[])id.Clone() : null;
    }

    /// <summary>这条路径连读 3 次型号都失败过</summary>
    public static bool GaveUp(string? path)
    {
        lock (modelLock) return modelCache.TryGetValue(path ?? "", out int m) && m == -1;
    }

    /// <summary>缓存里的型号,不读键盘;没有就 null</summary>
    public static int? Cached(string? path)
    {
        // Both "never read" and -1 come back as null; use GaveUp to tell them apart.
        lock (modelLock) return modelCache.TryGetValue(path ?? "", out int m) && m >= 0 ? m : null;
    }

    /// <summary>这条路径读到过型号</summary>
    public static bool Greeted(string? path)
    {
        lock (modelLock) return greeted.Contains(path ?? "");
    }

    /// <summary>f87pro 认的型号,按 F87 Pro 的映射推灯</summary>
    public static readonly Dictionary<int, string> Models = new()
    {
        [0x8F] = "狼蛛 F87（K87）· 测试",
        [0x10B] = "狼蛛 F87 Pro 一代",
        [0xAA] = "狼蛛 F65",
        [0x174] = "迈从 GX87 一代",
    };

    /// <summary>F87 Pro 的键位映射(f87pro_map.json)</summary>
    public static readonly KeySlot[] Keys = CMK87.Load("f87pro_map.json").Item1;
    public static readonly (KeySlot[] keys, (int frame, int cr)[] extra) Map = CMK87.Load("f87pro_map.json");
    private static readonly HashSet<int> unknownLogged = [];

    // 路径 → 读型号时回包里的 6 字节身份数据
    private static readonly Dictionary<string, byte[]> identities = [];
    // 路径 → 型号(-1 = 连读 3 次都失败)
    private static readonly Dictionary<string, int> modelCache = [];
    private static readonly Dictionary<string, (int tries, DateTime at)> modelTries = [];
    private static readonly object modelLock = new();

    /// <summary>读到过型号的路径</summary>
    private static readonly HashSet<string> greeted = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>设备列表变化时在后台清掉已拔走接口的型号缓存,插回来时重新读;只挂一次</summary>
    private static void HookPrune()
    {
        // Only the first caller subscribes, even if several threads arrive at once.
        if (Interlocked.Exchange(ref pruneHooked, 1) != 0) return;   // 挂一次就行了
        try
        {
            // Pruning runs on the thread pool, not on the thread that raises Changed.
            DeviceList.Local.Changed += (_, _) => Task.Run(PruneGone);
        }
        catch { }   // HidSharp 监视线程起不来 = 不清缓存,不影响现有路径
    }

    private static void PruneGone()
    {
        HashSet<string> live;
        try { live = DeviceList.Local.GetHidDevices().Select(d => d.DevicePath ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch { return; }   // 枚举失败当没发生,别把缓存全清了
        List<string> gone;
        lock (modelLock)
        {
            // Every path known to any of the caches is checked against the live list, ignoring
            // case.
            gone = F87Session.Gone(modelCache.Keys.Concat(modelTries.Keys).Concat(greeted).Distinct(StringComparer.OrdinalIgnoreCase), live);
            foreach (string p in gone) { modelCache.Remove(p); modelTries.Remove(p); identities.Remove(p); greeted.Remove(p); }
        }
        if (gone.Count > 0) Log($"接口不在了(拔掉 / 掉线重新枚举),清掉 {gone.Count} 个接口的型号缓存,插回来时重新读(别的设备插拔不影响已连好的键盘)");
    }

    /// <summary>重新连上时先发 06 82 握手读型号并登记。返回 (这次读到的型号, 上一次确认过的型号);
    /// 读失败时这次为 null,上一次的型号留在缓存里</summary>
    public static (int? model, int? prev) Greet(Dev dev)
    {
        string path = dev.Path;
        int? prev;
        lock (modelLock)
        {
            // Read the previous model before querying, because a successful query overwrites the
            // entry.
            prev = modelCache.TryGetValue(path, out int m) && m >= 0 ? m : null;
        }
        HookPrune();
        try
        {
            int m = Query(dev, path);
            lock (modelLock) { modelCache[path] = m; modelTries.Remove(path); greeted.Add(path); }
            Log($"重新连上:先发 06 82 握手(同刚启动),型号 0x{m:X4}{Note(m)}");
            return (m, prev);
        }
        catch (Exception e)
        {
            // On failure, the last confirmed model is put back only if the entry vanished
            // meanwhile, for example through pruning. An entry that is already there is left
            // untouched.
            if (prev is int last) lock (modelLock) { if (!modelCache.ContainsKey(path)) modelCache[path] = last; }
            Log($"重新连上:06 82 握手没回({e.Message}),照旧推帧");
            return (null, prev);
        }
    }

    /// <summary>推帧中途的型号重读:成功更新缓存并登记 <see cref="greeted"/>;失败返回 null</summary>
    public static int? Recheck(Dev dev)
    {
        string path = dev.Path;
        try
        {
            int m = Query(dev, path);
            lock (modelLock) { modelCache[path] = m; modelTries.Remove(path); greeted.Add(path); }
            Log($"推帧中重读到型号 0x{m:X4}{Note(m)}");
            return m;
        }
        catch (Exception e)
        {
            // A failed recheck leaves the cache and the retry state as they are.
            Log($"推帧中重读型号失败({e.Message}),继续按 F87 Pro 推,60 秒后再试");
            return null;
        }
    }

    /// <summary>f87pro 读到的型号不归它:在后台找认这块键盘的那一类,然后在 UI 线程停掉 f87pro 的播放,
    /// 把上一次的方案递给对方并让它接着播</summary>
    public static void HandOff()
        => Task.Run(() =>
        {
            Lights? self = Lights.All.FirstOrDefault(l => l.Id == "f87pro");
            if (self is null) return;
            Lights? next = null;
            foreach (Lights l in Lights.All)
            {
                // Only other handlers tagged with this VID/PID are tried. The first one in
                // Lights.All order whose Present returns true takes over.
                if (l == self || l.Board.DeviceTag is null
                    || !l.Board.DeviceTag.Contains($"VID_{Vid:X4}&PID_{Pid:X4}", StringComparison.OrdinalIgnoreCase)) continue;
                try { if (l.Board.Present()) { next = l; break; } }
                catch (Exception) { /* 型号/VID 检查失败 = 没谁认这块键盘,当没有 */ }
            }
            Log(next is null ? "f87pro 让出接口后没有别的键盘认领这个型号(还没适配的型号不推)"
                             : $"f87pro 交给 {next.Id}({next.Title})");
            TrayApp.Instance?.Post(() =>
            {
                // f87pro's scheme is read before it is stopped.
                string? dying = Settings.String(self.P + "last");   // f87pro 上一次的方案
                self.Player.Stop(false);
                // A handler that is already playing or held by someone is not disturbed.
                if (next is null || next.Player.Playing || next.Player.HeldBy is not null) return;
                // 对方还没有自己的上一次方案时,接着用 f87pro 的
                if (Settings.String(next.P + "last") is null && dying is not null) Settings.Set(next.P + "last", dying);
                next.ResumeLast();
            });
        });

    /// <summary>读这个接口的型号(每条路径缓存)。读失败 10 秒后重试,连败 3 次记成 -1,之后每 60 秒
    /// 且没别的程序占着接口才重读;别的程序正在推帧时不读。返回 null = 这次没读到</summary>
    public static int? Model(HidDevice d)
    {
        string path = d.DevicePath ?? "";
        lock (modelLock)
        {
            if (modelCache.TryGetValue(path, out var m))
            {
                if (m >= 0) return m;
                // 连读 3 次都失败过:过了 60 秒且没别的程序占着接口才重读
                if (!modelTries.TryGetValue(path, out var last) || (DateTime.UtcNow - last.at).TotalSeconds <= 60 || (DevGate.Owner(path)) is not null) return null;
                modelCache.Remove(path); modelTries.Remove(path);
                Log("上次读型号失败已过 60 秒,重新读");
            }
            if (modelTries.TryGetValue(path, out var lt))
            {
                // 读失败重试间隔 10 秒,期间每次返回 null
                if ((DateTime.UtcNow - lt.at).TotalSeconds < 10) return null;
            }
            string? owner = DevGate.Owner(path);
            if (owner is not null)
            {
                // This message is written once per process; the flag is never cleared here.
                if (!busySkipLogged) { busySkipLogged = true; Log(owner + " 正在推帧,不读型号"); }   // 推帧中
                return null;
            }
            try
            {
                // No owner is passed, so this handle only touches the path and does not claim it;
                // Dispose has nothing to release.
                using var dev = new Dev(d, who: "读型号");
                // Query runs while modelLock is held. Concurrent Model calls wait behind this I/O,
                // and Query's own identity write re-enters the same lock on this thread.
                int model = Query(dev, path);
                modelCache[path] = model; greeted.Add(path);
                HookPrune();           // 读出型号后再挂(拔走要在再次 Model() 之前处理)
                Log($"型号 0x{model:X4}{Note(model)}");
                return model;
            }
            catch (Exception e)
            {
                // The failure time is stored with the count. It drives both the 10 s backoff and
                // the 60 s retry after the third failure marks the path -1.
                int tries = (modelTries.TryGetValue(path, out var lt2) ? lt2.tries : 0) + 1;
                modelTries[path] = (tries, DateTime.UtcNow);
                if (tries >= 3) modelCache[path] = -1;
                Log($"读型号失败({e.Message}),第 {tries} 次{(tries >= 3 ? ",不再读,按 F87 Pro 算(推帧中每 60 秒重读一次)" : ",10 秒后再读,这期间先不推")}");
                return null;
            }
        }
    }

    /// <summary>发 06 82 握手读身份回包:记下 6 字节身份数据,返回型号 ID</summary>
    private static int Query(Dev dev, string key)
    {
        byte[] rsp = [];
        int off = 0;
        for (int k = 0; k < 3; k++)   // 读回的是 06 08 推帧就再重读,最多 3 次
        {
            if (k > 0) Thread.Sleep(80);   // 歇一下再重读
            // The IO lock keeps this write, pause and read together, so another writer on the same
            // path cannot slip a frame between request and reply.
            lock (DevGate.Io(key)) { dev.Set([0x06, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06]); Thread.Sleep(30); rsp = dev.Get(0x06); }
            // The reply normally starts with report ID 06, so off is 0. Otherwise off is -1 and
            // every field sits one byte earlier, for example the model at bytes 11 and 12 instead
            // of 12 and 13.
            off = rsp.Length != 0 && rsp[0] == 0x06 ? 0 : -1;
            if (rsp.Length < 14 || rsp[1 + off] != 0x08) break;
            Log($"读型号读回的是 06 08 推帧(别的程序在推灯?),重读第 {k + 1} 次");
        }
        if (rsp.Length < 14 || rsp[1 + off] != 0x82) throw new Exception(rsp.Length < 2 ? "回包太短" : $"回包不对 {rsp[0]:X2} {rsp[1]:X2}");
        // 第 8 字节起 6 字节身份数据
        lock (modelLock) identities[key] = rsp.Skip(8 + off).Take(6).ToArray();
        // For example, bytes 0x01 and 0x0B give model 0x10B.
        return (rsp[12 + off] << 8) | rsp[13 + off];   // 型号 ID(高字节在前)
    }

    public static string Note(int m)
        => GravastarK1.IsK1(m) ? "(重力星球 Mercury K1)"
        : WelnoraF99.IsF99(m) ? "(狼蛛 F99，独立99键)"
        : WelnoraF75.IsF75(m) ? "(狼蛛 F75 一代)"
        : LeobogHi98.IsHi98(m) ? "(莱奥伯格 Hi98C Pro)"
        : InphicK87.IsK87(m) ? "(英菲克 K87)"
        : LeobogHi8.IsHi8(m) ? "(莱奥伯格 Hi8)"
        : SG75.IsSG75(m) ? "(三巨 SG75)"
        : LeobogHi75.IsHi75(m) ? "(莱奥伯格 Hi75 系列)"
        : LingbaoK98.IsK98(m) ? "(凌豹 K98)"
        : K99V2.IsK99V2(m) ? "(迈从 K99 V2)"
        : MchoseG98.IsG98(m) ? "(迈从 G98 一代)"
        : KX75.IsKX75(m) ? "(迈从 KX75)"
        : MchoseX75V1.IsX75V1(m) ? "(迈从 X75 一代)"
        : MchoseX75V2.IsX75V2(m) ? "(迈从 X75 V2)"
        : XinmengX75.IsX75(m) ? (m == 0x25 ? "(新盟 X75 三模 RGB)" : "(新盟 X75 RGB)")
        : AusdomH75.IsH75(m) ? "(阿斯盾 H75)"
        : MxrsScc100.IsSCC100(m) ? "(火星之钥 SCC100)"
        : InphicK87Pro.IsK87Pro(m) ? "(英菲克 K87 Pro)"
        : WelnoraF108.IsF108(m) ? "(狼蛛 F108)"
        : WelnoraF99Pro.IsF99Pro(m) ? "(狼蛛 F99 Pro)"
        : HpGt75.IsGT75(m) ? "(惠普 GT75)"
        : HpGt98.IsGT98(m) ? "(惠普 GT98)"
        : HpGt87.IsGT87(m) ? "(惠普 GT87)"
        : MchoseG75Pro.IsG75Pro(m) ? "(迈从 G75 Pro)"
        : AusdomH87.IsH87Plus(m) ? "(阿斯盾 H87+)"
        : GeekzbStory65.IsStory65(m) ? "(GEEKZB Story65 R3)"
        : Models.TryGetValue(m, out var name) ? $"({name},按 F87 Pro 推)"
        : "(还没适配,不推灯光)";

    private static void Log(string s) => LogRaw("[258A:010C] " + s);

    private static void LogRaw(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n");
        }
        catch { }
    }

    /// <summary>一条 HID 句柄:Feature 报告走 overlapped I/O,超时就 CancelIoEx,不让调用方卡死</summary>
    public sealed class Dev : IDisposable
    {
        private readonly SafeFileHandle h;
        private readonly int len;
        private readonly string path;
        private readonly string? owner;
        private readonly object io;
        private readonly IntPtr buf;
        private readonly IntPtr ov;
        private readonly IntPtr evt;
        private bool disposed;
        private bool leaked;
        public const int SetTimeoutMs = 1000;
        public const int GetTimeoutMs = 500;

        public Dev(HidDevice d, string? owner = null, string? who = null)
        {
            len = d.GetMaxFeatureReportLength();
            path = d.DevicePath ?? "";
            io = DevGate.Io(path);
            this.owner = owner;
            if (owner is null) DevGate.Touch(path, who ?? "其他代码");   // 读型号的那条 Dev 也算在占
            // Share mode 3 lets other handles keep reading and writing; disposition 3 opens an
            // existing device only.
            h = CreateFile(d.DevicePath!, 0, 0x3, IntPtr.Zero, 3, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (h.IsInvalid) throw new Exception("打不开键盘接口,错误 " + Marshal.GetLastWin32Error());
            // Allocate at least one byte, even if the interface reports a zero-length feature
            // report.
            buf = Marshal.AllocHGlobal(Math.Max(len, 1));
            // OVERLAPPED 留 64 字节
            ov = Marshal.AllocHGlobal(64);
            evt = CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero);
            // The claim is taken only after the handle and buffers exist, so a failed open leaves
            // nothing to release.
            if (owner is not null) DevGate.Claim(path, owner);
        }
        public string Path => path;

        private int Io(uint code, bool output, int timeoutMs)
        {
            // After an ignored cancel, buf and ov may still belong to the driver, so they are not reused.
            if (leaked) return 1460;
            // Zero all 64 bytes on every call so no status or offset from the previous request
            // carries over.
            for (int k = 0; k < 64; k += 8) Marshal.WriteInt64(ov, k, 0);
            // The event is manual-reset, so it stays signalled after the last completion until
            // reset. Without this reset the wait below would return at once.
            ResetEvent(evt);
            // OVERLAPPED starts with two pointer-sized fields and an 8-byte offset union, then
            // hEvent. On x64 that is 8 + 8 + 8 = 24; on x86 it is 4 + 4 + 8 = 16.
            Marshal.WriteIntPtr(ov, IntPtr.Size == 8 ? 24 : 16, evt);   // hEvent:x64 偏移 24,x86 偏移 16
            // Immediate completion counts as success. For reads, the same buffer serves as input
            // and output.
            if (DeviceIoControl(h, code, buf, len, output ? buf : IntPtr.Zero, output ? len : 0, out _, ov)) return 0;
            int err = Marshal.GetLastWin32Error();
            if (err != ERROR_IO_PENDING) return err;
            // A return of 0 means the event fired. The request is already done, so
            // GetOverlappedResult does not need to wait.
            if (WaitForSingleObject(evt, (uint)timeoutMs) == 0)
                return GetOverlappedResult(h, ov, out _, false) ? 0 : Marshal.GetLastWin32Error();
            // The wait after cancelling uses SetTimeoutMs even for reads, so a stuck Get can block
            // for up to 500 + 1000 = 1500 ms before returning 1460.
            CancelIoEx(h, ov);
            // If the driver ignores the cancel too, the kernel may still write into buf and ov.
            // Setting leaked makes Dispose keep them, and the event, allocated rather than free
            // memory that is still in use.
            if (WaitForSingleObject(evt, Dev.SetTimeoutMs) != 0) { leaked = true; return 1460; }   // 驱动不理:buf/ov 故意泄漏留给驱动
            GetOverlappedResult(h, ov, out _, false);
            return 1460;   // ERROR_TIMEOUT
        }

        /// <summary>写一条 Feature 报告,补零到接口长度;硬超时 1 秒</summary>
        public void Set(byte[] p) { lock (io) { if (disposed) throw new ObjectDisposedException("键盘接口已关闭"); if (p.Length > len || p[0] == 8 && p.Length != 382) throw new InvalidDataException("Feature logical frame length invalid"); var tmp = new byte[len]; Array.Copy(p, tmp, p.Length); Marshal.Copy(tmp, 0, buf, len); int err = Io(IOCTL_HID_SET_FEATURE, false, Dev.SetTimeoutMs); if (err != 0) throw new Exception($"写 {p[1]:X2} 失败,错误 {err}" + (err == 1460 ? $"(超过 {Dev.SetTimeoutMs}ms 没回,已取消)" : err == 995 ? "(被取消:键盘拔掉了)" : "")); } }

        /// <summary>读一条 Feature 报告(整条接口长度);硬超时 500 毫秒</summary>
        public byte[] Get(byte rid = 0x06) { lock (io) { if (disposed) throw new ObjectDisposedException("键盘接口已关闭"); var tmp = new byte[len];  tmp[0] = rid; Marshal.Copy(tmp, 0, buf, len); int err = Io(IOCTL_HID_GET_FEATURE, true, Dev.GetTimeoutMs); if (err != 0) throw new Exception($"读失败,错误 {err}"); Marshal.Copy(buf, tmp, 0, len); return tmp; } }

        /// <summary>取消这个句柄上所有未完成的 I/O</summary>
        public void Cancel() { try { if (!h.IsClosed) CancelIoEx(h, IntPtr.Zero); } catch { } }

        /// <summary>关句柄;I/O 泄漏过就不释放 buf/ov/evt,留给驱动</summary>
        public void Dispose()
        {
            lock (io)
            {
                if (disposed) return;
                disposed = true;
                h.Dispose();
                if (!leaked) { Marshal.FreeHGlobal(buf); Marshal.FreeHGlobal(ov); CloseHandle(evt); }
            }
            // Release runs once, because a second Dispose returns early at the disposed check.
            if (owner is not null) DevGate.Release(path, owner);
        }
    }
}
