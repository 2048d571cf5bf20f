/*
 * Finds a 258A:010C keyboard's feature-report interface, reads and caches its model number,
 * decides whether to push lighting to it as an F87 Pro, and hands lighting to another board that
 * claims the same interface. Query reads the model through a Dev, which wraps an overlapped Win32
 * handle with timed SET/GET_FEATURE ioctls and takes its lock from DevGate.Io, the same source
 * frame pushing uses. Model keeps a per-path cache and failure count under modelLock. A cached -1
 * means reading was given up, and Present then treats the board as an F87 Pro. Recheck lets a
 * running pusher refresh that cache through its own handle.
 */
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;
using HidSharp;
namespace DeviceBattery;

/// <summary>狼蛛 F87 Pro [258A:010C] 的灯光接口:找接口、读型号(带缓存)、把灯光交给同 PID 的其它键盘。</summary>
static class F87V1
{
    public const int Vid = 0x258A, Pid = 0x010C;
    public const double K916KeepAlive = 0.2; // 秒，1/0.2=5FPS
    /// <summary>
    /// Set the first time any path is skipped because another owner is pushing, and never reset, so
    /// that message appears once per process.
    /// </summary>
    static bool busySkipLogged = false;
    /// <summary>
    /// Loads the same map file as Map in a separate call and keeps only its slot array.
    /// </summary>
    public static readonly KeySlot[] Keys = CMK87.Load("f87pro_map.json").Item1;
    /// <summary>
    /// Key slots plus fixed HID cells, each cell given as a position and the slot that turns it on.
    /// </summary>
    public static readonly (KeySlot[] slots, (int pos, int onSlot)[] fixedHid) Map = CMK87.Load("f87pro_map.json");

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string s, uint a, uint sh, nint sec,
        uint disp, uint flags, nint t);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, nint inBuf, int inL, nint outBuf, int outL, out int ret, nint ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetOverlappedResult(SafeFileHandle h, nint ov, out int n, bool wait);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CancelIoEx(SafeFileHandle h, nint ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint CreateEvent(nint sec, bool manual, bool initial, nint name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll")] static extern bool ResetEvent(nint h);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    /// <summary>
    /// CTL_CODE layout: device type 0x0b, function 100 and any access, with transfer method 1 for
    /// set and method 2 for get.
    /// </summary>
    const uint IOCTL_HID_SET_FEATURE = (0x0b << 16) | (100 << 2) | 1;
    const uint IOCTL_HID_GET_FEATURE = (0x0b << 16) | (100 << 2) | 2;
    const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    const int ERROR_IO_PENDING = 997;

    /// 找 258A:010C 上能收发 feature 报告的那个接口
    public static HidDevice? Find() => DevGate.FindFeat(Vid, Pid, 520);

    /// 用到的槽位 = 键表 ∪ 本机键位微调(calibration) ∪ 固定 HID 格。
    public static (int[] slots, int onSlot, int offSlot, int mirrorFrom) Used(string? boardId, (KeySlot[] slots, (int pos, int onSlot)[] fixedHid) map)
    {
        var cal = Calibration.Load(boardId);
        // Calibration keys followed by the slot of every key after Calibration.Apply; a null
        // calibration adds no keys.
        var slot = (cal?.Keys ?? []).Concat(Calibration.Apply(boardId, map.slots).Select(k => k.Slot));
        // Each fixed HID entry contributes both its position and its on-slot, followed by the
        // positions of calibration extras.
        var hid = map.fixedHid.SelectMany(e => new[] { e.pos, e.onSlot }).Concat(Calibration.Extras(boardId, map.slots).Select(e => e.pos));
        return F87Used.Union(map.slots.Select(k => k.Slot), slot, hid);
    }
    /// 已记过"还没适配"日志的型号
    static readonly HashSet<int> unknownLogged = [];

    /// <summary>同用 258A:010C、由别的类处理的已知型号,这些不记"还没适配"</summary>
    static bool IsOther(int m) => WelnoraF99.IsF99(m) || WelnoraF75.IsF75(m) || LeobogHi98.IsHi98(m) || LeobogHi8.IsHi8(m) || SG75.IsSG75(m) || LeobogHi75.IsHi75(m) || LingbaoK98.IsK98(m) || K99V2.IsK99V2(m) || MchoseG98.IsG98(m) || KX75.IsKX75(m) || AusdomH75.IsH75(m) || MxrsScc100.IsSCC100(m) || InphicK87Pro.IsK87Pro(m) || WelnoraF108.IsF108(m) || WelnoraF99Pro.IsF99Pro(m) || HpGt75.IsGT75(m) || MchoseG75Pro.IsG75Pro(m) || AusdomH87.IsH87Plus(m) || GeekzbStory65.IsStory65(m);

    /// 接口在且型号已适配时推;读型号已放弃时按 F87 Pro 算,只要接口没被 welnora-f99 占着
    public static bool Present()
    {
        var d = Find();
        if (d == null) return false;
        // If reading the model was given up, the keyboard is pushed as an F87 Pro unless welnora-f99
        // owns the interface.
        int m; if (Model(d) is int dm) m = dm; else if (GaveUp(d.DevicePath)) return DevGate.Owner(d.DevicePath ?? "") != "welnora-f99";
        else return false;
        // Only models listed in Models pass; models owned by other classes also land on false
        // here.
        if (Models.ContainsKey(m)) return true;
        // HashSet.Add is true only on the first sighting, so each unknown model is logged at most
        // once per process.
        bool first; lock (unknownLogged) first = unknownLogged.Add(m);
        if (first && !IsOther(m)) LogRaw($"258A:010C 型号 0x{m:X4} 还没适配,不推灯光");
        return false;
    }
    /// <summary>这块键盘读型号已经失败满 3 次,不再读</summary>
    public static bool GaveUp(string? path) { lock (modelLock) return modelCache.TryGetValue(path ?? "", out int m) && m == -1; }
    /// <summary>缓存里读到过的型号;没读到或读失败返回 null。</summary>
    public static int? Cached(string? path) { lock (modelLock) return modelCache.TryGetValue(path ?? "", out int m) && m >= 0 ? m : null; }

    /// <summary>型号已知时补一句按什么档推,未知时提示不推。</summary>
    public static string Note(int m)
    {
        // Checked in order and the first match wins; the fallback separates models in Models
        // (pushed as F87 Pro) from unadapted ones.
        if (WelnoraF99.IsF99(m)) return "(狼蛛 F99，独立99键)";
        if (WelnoraF75.IsF75(m)) return "(狼蛛 F75 一代)";
        if (LeobogHi98.IsHi98(m)) return "(莱奥伯格 Hi98C Pro)";
        if (LeobogHi8.IsHi8(m)) return "(莱奥伯格 Hi8)";
        if (SG75.IsSG75(m)) return "(三巨 SG75)";
        if (LeobogHi75.IsHi75(m)) return "(莱奥伯格 Hi75 系列)";
        if (LingbaoK98.IsK98(m)) return "(凌豹 K98)";
        if (K99V2.IsK99V2(m)) return "(迈从 K99 V2)";
        if (MchoseG98.IsG98(m)) return "(迈从 G98 一代)";
        if (KX75.IsKX75(m)) return "(迈从 KX75)";
        if (AusdomH75.IsH75(m)) return "(阿斯盾 H75)";
        if (MxrsScc100.IsSCC100(m)) return "(火星之钥 SCC100)";
        if (InphicK87Pro.IsK87Pro(m)) return "(英菲克 K87 Pro)";
        if (WelnoraF108.IsF108(m)) return "(狼蛛 F108)";
        if (WelnoraF99Pro.IsF99Pro(m)) return "(狼蛛 F99 Pro)";
        if (HpGt75.IsGT75(m)) return "(惠普 GT75)";
        if (MchoseG75Pro.IsG75Pro(m)) return "(迈从 G75 Pro)";
        if (AusdomH87.IsH87Plus(m)) return "(阿斯盾 H87+)";
        if (GeekzbStory65.IsStory65(m)) return "(GEEKZB Story65 R3)";
        return Models.TryGetValue(m, out var nm) ? $"({nm},按 F87 Pro 推)" : "(还没适配,不推灯光)";
    }

    /// <summary>读型号的一次事务:写【06 82 01 00 01 00 06】再读,回包第 2 字节是 82 才对,型号在 12/13 字节。
    /// 读回 06 08 推帧时说明别的程序在推灯,最多重读 3 次。</summary>
    static int Query(Dev dev, string key)
    {
        // off is 0 when the reply keeps report id 6 in byte 0, otherwise -1, which shifts every
        // field index down by one.
        byte[] r = []; int off = 0;
        // Up to three attempts; the loop breaks early on any reply that is not an 08 push frame,
        // including a short one.
        for (int tries = 0; tries < 3; tries++)
        {
            if (tries > 0) Thread.Sleep(80);
            // 和推帧共用同一把接口锁,写和读之间不会被推帧插进来
            lock (DevGate.Io(key)) { dev.Set([6, 0x82, 1, 0, 1, 0, 6]); Thread.Sleep(30); r = dev.Get(6); }
            off = r.Length > 0 && r[0] == 6 ? 0 : -1;
            if (r.Length < 14 || r[1 + off] != 8) break;
            Log($"读型号读回的是 06 08 推帧(别的程序在推灯?),重读第 {tries + 1} 次");
        }
        // A short reply or a third 08 frame ends here as an exception, which Model counts as a
        // failure.
        if (r.Length < 14 || r[1 + off] != 0x82)
            throw new Exception(r.Length < 2 ? "回包太短" : $"回包不对 {r[0]:X2} {r[1]:X2}");
        // Big-endian: bytes 0x01 then 0x0B give 0x010B.
        return (r[12 + off] << 8) | r[13 + off];
    }
    /// <summary>
    /// Path to model number; -1 marks a path whose reads were given up.
    /// </summary>
    static readonly Dictionary<string, int> modelCache = [];
    /// <summary>
    /// Failure count and time of the last failure per path; cleared by a successful Recheck or a
    /// 60-second retry.
    /// </summary>
    static readonly Dictionary<string, (int n, DateTime when)> modelTries = [];
    /// <summary>
    /// Guards both dictionaries above.
    /// </summary>
    static readonly object modelLock = new();
    public static readonly Dictionary<int, string> Models = new()
    {
        [0x010B] = "狼蛛 F87 Pro 一代",
        [0x00AA] = "狼蛛 F65",
        [0x0174] = "迈从 GX87 一代",
    };

    /// <summary>读型号,带缓存:读到过直接返回;两次失败之间隔 10 秒;失败满 3 次记为放弃,
    /// 60 秒后且没人推帧时再重读;别的程序占着接口推帧时不读。</summary>
    public static int? Model(HidDevice d)
    {
        // Devices with no path all share the empty-string entry.
        var path = d.DevicePath ?? "";
        lock (modelLock)
        {
            if (modelCache.TryGetValue(path, out int cached))
            {
                if (cached >= 0) return cached;
                // A given-up path stays null until more than 60 s have passed since the last
                // failure and no owner holds the interface.
                if (!modelTries.TryGetValue(path, out var last) || (DateTime.UtcNow - last.when).TotalSeconds <= 60 || DevGate.Owner(path) != null) return null;
                // Both entries are dropped so the retry starts again at failure count 0.
                modelCache.Remove(path); modelTries.Remove(path);
                Log("上次读型号失败已过 60 秒,重新读");
            }
            // Ten-second backoff: after a failure at t=0, a call at t=5 returns null and one at
            // t=12 reads again.
            if (modelTries.TryGetValue(path, out var prev) && (DateTime.UtcNow - prev.when).TotalSeconds < 10) return null;
            var busy = DevGate.Owner(path);
            if (busy != null)
            {
                if (!busySkipLogged) { busySkipLogged = true; Log(busy + " 正在推帧,不读型号"); }
                return null;
            }
            try
            {
                // Opened without an owner, so it only touches DevGate under this name and never
                // claims the path.
                using var dev = new Dev(d, null, "读型号");
                // The read runs while modelLock is held, so concurrent Model calls wait for it,
                // including its timeouts.
                int m = Query(dev, path);
                modelCache[path] = m;
                Log($"型号 0x{m:X4}{Note(m)}");
                return m;
            }
            catch (Exception e)
            {
                int n = (modelTries.TryGetValue(path, out var t) ? t.n : 0) + 1;
                modelTries[path] = (n, DateTime.UtcNow);
                // The third failure stores -1, which GaveUp reports and Present treats as F87 Pro.
                if (n >= 3) modelCache[path] = -1;
                Log($"读型号失败({e.Message}),第 {n} 次" + (n >= 3 ? ",不再读,按 F87 Pro 算(推帧中每 60 秒重读一次)" : ",10 秒后再读,这期间先不推"));
                return null;
            }
        }
    }

    /// <summary>推帧中用推帧自己的接口重读一次型号,读到就更新缓存;失败返回 null。</summary>
    public static int? Recheck(Dev dev)
    {
        var path = dev.Path;
        try
        {
            // Reuses the pusher's open handle, so this path skips the owner check that Model
            // applies.
            var m = Query(dev, path);
            // Success clears the failure count; failure leaves the cache alone, so a -1 stays and
            // Model's 60-second rule still applies.
            lock (modelLock) { modelCache[path] = m; modelTries.Remove(path); }
            Log($"推帧中重读到型号 0x{m:X4}{Note(m)}");
            return m;
        }
        catch (Exception e)
        {
            Log("推帧中重读型号失败(" + e.Message + "),继续按 F87 Pro 推,60 秒后再试");
            return null;
        }
    }

    /// <summary>把 f87pro 的灯光交给认领同一 258A:010C 接口的其它键盘:挑 Present 为真的那个(没适配就不推),
    /// 停掉 f87pro,对方空闲就沿用原来的灯光接着推。</summary>
    public static void HandOff() => Task.Run(() =>
    {
        // Runs on the thread pool; nothing happens if no f87pro light is registered.
        var f87 = Lights.All.FirstOrDefault(l => l.Id == "f87pro");
        if (f87 == null) return;
        Lights? to = null;
        foreach (var c in Lights.All)
        {
            // Candidates are boards other than f87pro whose device tag names this VID/PID,
            // compared case-insensitively.
            if (ReferenceEquals(c, f87) || c.Board.DeviceTag == null || !c.Board.DeviceTag.Contains("VID_258A&PID_010C", StringComparison.OrdinalIgnoreCase)) continue;
            // A board whose Present throws is skipped instead of ending the scan.
            try { if (c.Board.Present()) { to = c; break; } } catch { }
        }
        Log(to == null ? "f87pro 让出接口后没有别的键盘认领这个型号(还没适配的型号不推)" : $"f87pro 交给 {to!.Id}({to.Title})");
        // The stop and resume are posted to the tray app; if no instance exists, none of it runs.
        TrayApp.Instance?.Post(() =>
        {
            // 原来的灯光,在停掉之前记下来
            var before = Settings.String(f87.P + "last");
            // f87pro is stopped even when there is no target.
            f87.Player.Stop();
            // 对方没有认领或正忙就只关了
            if (to == null || to.Player.Playing || to.Player.HeldBy != null) return;
            // The previous lighting is copied only when the target has no saved lighting of its
            // own.
            if (Settings.String(to.P + "last") == null && before != null) Settings.Set(to.P + "last", before);
            to.ResumeLast();
        });
    });
    /// <summary>
    /// Adds the VID:PID tag; the unadapted-model line in Present uses LogRaw and carries no tag.
    /// </summary>
    static void Log(string s) => LogRaw("[258A:010C] " + s);
    static void LogRaw(string s)
    { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d);
            // Any file or folder error is swallowed, so logging never throws to callers.
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n"); } catch { } }

    /// <summary>一块键盘一条接口:重叠 I/O 句柄,读写 feature 报告带超时,和 DevGate 共用接口锁。</summary>
    public sealed class Dev : IDisposable
    {
        /// <summary>
        /// io comes from DevGate.Io for this path, which Query also locks, so model reads and
        /// pushes on one path take their lock from the same place.
        /// </summary>
        readonly SafeFileHandle h; readonly int len; readonly string path, owner; readonly object io;
        /// <summary>
        /// Unmanaged memory: buf holds len report bytes for both directions, ov is an OVERLAPPED
        /// block and evt is its manual-reset event.
        /// </summary>
        readonly nint buf, ov, evt;
        bool disposed;
        /// <summary>
        /// Set when a cancelled request does not finish within 1 s; Io then refuses work and
        /// Dispose leaves buf, ov and evt allocated.
        /// </summary>
        bool leaked;
        public const int SetTimeoutMs = 1000, GetTimeoutMs = 500;
        public string Path => path;
        public Dev(HidDevice d, string? owner = null, string? who = null)
        {
            len = d.GetMaxFeatureReportLength(); path = d.DevicePath ?? "";
            io = DevGate.Io(path); 
            this.owner = owner;
            // Without an owner the path is only touched under the caller's name; with one it is
            // claimed below and released in Dispose.
            if (owner == null) DevGate.Touch(path, who ?? "其他代码");
            // Share mode 3 is read and write, and disposition 3 is OPEN_EXISTING; the overlapped
            // flag makes the timed waits in Io possible.
            h = CreateFile(d.DevicePath, 0, 3, 0, 3, FILE_FLAG_OVERLAPPED, 0);
            // Throws before any allocation or claim, so nothing needs undoing.
            if (h.IsInvalid) throw new Exception("打不开键盘接口,错误 " + Marshal.GetLastWin32Error());
            // Max(len, 1) keeps the allocation valid even when the report length is 0.
            buf = Marshal.AllocHGlobal(Math.Max(len, 1));
            ov = Marshal.AllocHGlobal(64);
            evt = CreateEvent(0, true, false, 0);
            if (owner != null) DevGate.Claim(path, owner);   // 有 owner 就占位
        }
        int Io(uint code, bool output, int timeoutMs)
        {
            // After an ignored cancel, buf and ov may still belong to the driver, so they are not reused.
            if (leaked) return 1460;
            // Clears 64 bytes, which covers an OVERLAPPED on both 32-bit and 64-bit processes.
            for (int i = 0; i < 64; i += 8) Marshal.WriteInt64(ov, i, 0);
            ResetEvent(evt);
            // hEvent follows two pointer-sized fields and two DWORDs: offset 24 on 64-bit, 16 on
            // 32-bit.
            Marshal.WriteIntPtr(ov, nint.Size == 8 ? 24 : 16, evt);
            // GET uses buf as both input and output; SET passes it as input only.
            if (output ? DeviceIoControl(h, code, buf, len, buf, len, out _, ov)
                       : DeviceIoControl(h, code, buf, len, 0, 0, out _, ov))
                return 0;
            int e = Marshal.GetLastWin32Error();
            if (e != ERROR_IO_PENDING) return e;
            // A return of 0 means the event was signalled within the timeout.
            if (WaitForSingleObject(evt, (uint)timeoutMs) == 0)
                return GetOverlappedResult(h, ov, out _, false) ? 0 : Marshal.GetLastWin32Error();
            // 超时:取消请求,等它真正结束
            CancelIoEx(h, ov);
            // If the cancel is not acknowledged within 1 s, the driver may still write to buf and
            // ov, so they are marked leaked.
            if (WaitForSingleObject(evt, 1000) != 0) { leaked = true; return 1460; }  // 连 1 秒都不回:缓冲区就不释放了
            GetOverlappedResult(h, ov, out _, false);
            // Every timeout path returns 1460, which Set's message reports as a cancelled timeout.
            return 1460;                                         // ERROR_TIMEOUT
        }
        /// <summary>发一帧。</summary>
        public void Set(byte[] p)
        {
            lock (io)
            {
                // The check sits under io so it cannot race Dispose freeing buf.
                if (disposed) throw new ObjectDisposedException("键盘接口已关闭");
                // Pads with zeros or truncates to len; a 7-byte command on a 65-byte report leaves
                // 58 trailing zeros.
                var b = new byte[len]; Array.Copy(p, b, Math.Min(len, p.Length));
                Marshal.Copy(b, 0, buf, len);
                int e = Io(IOCTL_HID_SET_FEATURE, false, SetTimeoutMs);
                // 995 is the aborted-operation code that a cancel produces.
                if (e != 0) throw new Exception($"写 {p[1]:X2} 失败,错误 {e}" + (e == 1460 ? $"(超过 {SetTimeoutMs}ms 没回,已取消)" : e == 995 ? "(被取消:键盘拔掉了)" : ""));
            }
        }
        public byte[] Get(byte rid = 0x06)
        {
            lock (io)
            {
                if (disposed) throw new ObjectDisposedException("键盘接口已关闭");
                // Byte 0 carries the requested report id and the rest of the buffer is zeroed.
                var b = new byte[len]; b[0] = rid; Marshal.Copy(b, 0, buf, len);
                int e = Io(IOCTL_HID_GET_FEATURE, true, GetTimeoutMs);
                if (e != 0) throw new Exception($"读失败,错误 {e}");
                // Returns the full len-byte report, report id byte included.
                Marshal.Copy(buf, b, 0, len); return b;
            }
        }
        /// <summary>取消卡死的读/写,句柄不在这里关,也不碰锁。</summary>
        public void Cancel() { try { if (!h.IsClosed) CancelIoEx(h, 0); } catch { } }

        /// <summary>
        /// Frees under io so no Set or Get can be using buf; the owner release happens outside the
        /// lock.
        /// </summary>
        public void Dispose()
        {
            lock (io)
            {
                if (disposed) return;
                disposed = true;
                h.Dispose();
                if (!leaked) { Marshal.FreeHGlobal(buf); Marshal.FreeHGlobal(ov); CloseHandle(evt); }
            }
            if (owner != null) DevGate.Release(path, owner);
        }
    }
}
