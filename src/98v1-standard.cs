/*
 * Identifies keyboards that share one USB VID/PID by their cached, normalized product names, and
 * builds a Board descriptor for each model. Vgn98, Lio87 and Rainy75 each enumerate the HidSharp
 * devices with that pair and filter them by name through Vgn98.Name. A device is accepted only
 * when HidFind.Find, given the same name predicate, returns that same device path. Each Board's
 * Present delegate wraps that lookup. Rainy75 also tracks lock-key states: StartCapsMonitor seeds
 * them and starts a 50 ms timer running PollLocks, and RawKey records pending toggles that
 * PollLocks applies when the system state lags behind.
 */
namespace DeviceBattery;

/// <summary>VGN V98 Pro（v1 / v2）。</summary>
internal static class Vgn98
{
    /// <summary>USB VID / PID。</summary>
    public const int Vid = 0x320F, Pid = 0x5055, Rx = 0x5088;
    /// <summary>V1 键表。</summary>
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("vgn98v1_map.json");
    /// <summary>V2（产品名 "VGN V98PRO V2"）键表，128 槽。</summary>
    public static readonly (KeySlot[], int, (int, int)[]) MapV2 = UnitMap.Load("vgn98v2_map.json");
    /// <summary>灯位复制对。</summary>
    private static readonly (int, int)[] Twins = [(78, 13), (79, 14), (81, 29)];
    /// <summary>
    /// Product names keyed by DevicePath, stored without spaces and upper-cased. Only Name fills
    /// this cache and nothing removes entries, so a path keeps the first name read for it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> names = new();
    /// <summary>
    /// Names already logged as unrecognized by Find, so each distinct name is logged at most once
    /// per process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> loggedUnknown = new();
    /// <summary>
    /// The V1 board takes its LED count from the map file, builds its link with EvModes.V98 and
    /// reports presence only for a device without the V2 name.
    /// </summary>
    public static Board Board = new()
    {
        Id = "vgn98", Title = "V98Pro", P = "lights.vgn98.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Item1, Leds = Map.Item2,
        MakeLink = () => new Vgn98Link(EvModes.V98),
        Present = () => Present(false),
    };
    /// <summary>
    /// The V2 board uses a fixed 128 LEDs, builds its link with a true flag instead of an effect
    /// mode, and looks only for a name containing V98PROV2.
    /// </summary>
    public static Board BoardV2 = new()
    {
        Id = "vgn98v2", Title = "V98Pro V2", P = "lights.vgn98v2.", DeviceTag = "VID_320F&PID_5055",
        Keys = MapV2.Item1, Leds = 128,
        MakeLink = () => new Vgn98Link(true),
        Present = () => Present(true),
    };
    /// <summary>
    /// Static field initializers run before this body, so Map is already loaded when its key list
    /// and the 84→230 entry are passed to KeyFit.HeartAs.
    /// </summary>
    static Vgn98() => KeyFit.HeartAs(Map.Item1, new Dictionary<int, int> { [84] = 230 });
    /// <summary>把 13/14/29 的颜色复制到 78/79/81。</summary>
    public static void FillTwins(byte[] rgb)
    {
        // Each pair copies one RGB triple from src to dst. The bound uses the larger index, so
        // pair (81, 29) needs 81*3+3 = 246 bytes; a shorter buffer skips that pair instead of
        // throwing.
        foreach (var (dst, src) in Twins)
            if (Math.Max(src, dst) * 3 + 3 <= rgb.Length)
                for (int ch = 0; ch < 3; ch++) rgb[dst * 3 + ch] = rgb[src * 3 + ch];
    }
    public static string Name(HidSharp.HidDevice d)
    {
        if (names.TryGetValue(d.DevicePath, out var v)) return v;
        // A failed read returns empty without caching, so the next call retries. A null name is
        // cached as empty, and "V98 Pro V2" is stored as "V98PROV2".
        try { v = (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant(); } catch { return ""; }
        names[d.DevicePath] = v;
        return v;
    }
    private static bool IsV2(HidSharp.HidDevice d) => Name(d).Contains("V98PROV2");
    private static bool IsV98(HidSharp.HidDevice d)
    {
        var n = Name(d);
        // All these models share one VID/PID, so a name must contain V98PRO and must not contain
        // RECCAZR or R102. It must also fail the Lio87, Rainy75, Crush80, AtkV75x and VgnN75Pro
        // predicates.
        return n.Contains("V98PRO") && !n.Contains("RECCAZR") && !n.Contains("R102") && !Lio87.IsLio87(d) && !Rainy75.IsRainy75(d)
            && !Crush80.IsCrush80(d) && !AtkV75x.IsV75x(d) && !VgnN75Pro.IsN75Pro(d);
    }
    /// <summary>按产品名与版本找 V98Pro 的亮灯接口。</summary>
    public static HidSharp.HidDevice Find(bool v2)
    {
        foreach (var d in HidSharp.DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            // A non-empty name that no known model claims is logged once and then skipped. An
            // empty (unreadable) name is skipped silently.
            if (!IsV98(d))
            { var nm = Name(d); if (nm != "" && !Lio87.IsLio87(d) && !Rainy75.IsRainy75(d) && !Crush80.IsCrush80(d) && !AtkV75x.IsV75x(d) && !VgnN75Pro.IsN75Pro(d) && loggedUnknown.TryAdd(nm, true)) SideBar.Log("[vgn98] 320F:5055 产品名 \"" + nm + "\" 不是 VGN V98Pro(也不是 Lio87 / 雨75 / Crush 80 / V75X),不接、不切模式不写记录"); continue; }
            // Separates the versions: a V2 interface is skipped when v2 is false, and the reverse.
            if (IsV2(d) != v2) continue;
            // One keyboard can expose several interfaces. This one is returned only when
            // HidFind.Find, searching with the constant usage argument and IsV98, lands on its
            // exact path.
            var hit = HidFind.Find(Vid, Pid, 0xFF1C0092u, null, null, IsV98);
            if (hit != null && hit.DevicePath == d.DevicePath) return d;
        }
        return null;
    }
    /// <summary>
    /// Any exception during enumeration or lookup counts as absent.
    /// </summary>
    public static bool Present(bool v2) { try { return Find(v2) != null; } catch { return false; } }
}

/// <summary>GEEK&GAMER Lio87：与 VGN V98Pro 同 VID/PID，按产品名区分。</summary>
internal static class Lio87
{
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("lio87_map.json");
    /// <summary>
    /// Path of the first accepted interface. Nothing resets it; if that path stops being
    /// enumerated, each call falls back to a full search.
    /// </summary>
    private static string path;
    public static bool IsLio87(HidSharp.HidDevice d)
    {
        var n = Vgn98.Name(d);
        return n.Contains("GEEK") || n.Contains("LIO87") || n.Contains("LEO87");
    }
    /// <summary>首次命中后记住 DevicePath，之后直接取。</summary>
    public static HidSharp.HidDevice Find()
    {
        var all = HidSharp.DeviceList.Local.GetHidDevices(Vgn98.Vid, Vgn98.Pid).ToArray();
        // Fast path: a remembered path that is still enumerated is returned without name checks or
        // HidFind.
        if (path != null) { var d = all.FirstOrDefault(d => d.DevicePath == path); if (d != null) return d; }
        // Same acceptance rule as Vgn98.Find, using IsLio87 as the predicate. The winning path is
        // remembered.
        foreach (var d in all)
            if (IsLio87(d) && HidFind.Find(Vgn98.Vid, Vgn98.Pid, 0xFF1C0092u, null, null, IsLio87) is var hit && hit != null && hit.DevicePath == d.DevicePath)
            { path = d.DevicePath; return d; }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static Board Board = new()
    {
        Id = "geekelite-lio87", Title = "Lio87", P = "lights.geekelite-lio87.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Item1, Leds = EvStream.Lio87.Leds,
        MakeLink = () => new Vgn98Link(EvModes.Lio87),
        Present = Present,
    };
}

/// <summary>WOB KEY 雨75：与 VGN V98Pro 同 VID/PID，按产品名区分。
/// 锁定灯状态取系统键状态，并用原始按键补上系统未及时反映的切换。</summary>
internal static class Rainy75
{
    /// <summary>大写锁定灯的槽位。</summary>
    public const int CapsSlot = 45;
    private const int VkCapital = 0x14, VkNumLock = 0x90, VkScroll = 0x91;
    private const ushort ScanCaps = 0x3A, ScanNum = 0x45, ScanScroll = 0x46;
    /// <summary>
    /// Published lock states. Only PollLocks and StartCapsMonitor write them; volatile makes the
    /// latest write visible to readers on other threads.
    /// </summary>
    private static volatile bool capsOn, numOn, scrollOn;
    private static System.Windows.Forms.Timer capsTimer;
    /// <summary>
    /// The last system toggle bits seen, plus whether the previous raw event carried the E1 flag.
    /// </summary>
    private static bool lastC, lastN, lastS, lastE1;
    private static int capsLogN;
    /// <summary>
    /// Tick time of a raw press not yet reflected by the system state; 0 means nothing is pending.
    /// </summary>
    private static long capsPend, numPend, scrollPend;
    private static string path;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("wobkey_rainy75_map.json");
    /// <summary>
    /// Scan codes currently held down and the tick of each key's latest press. Both are guarded by
    /// locking rawDown.
    /// </summary>
    private static readonly HashSet<int> rawDown = new();
    private static readonly Dictionary<int, long> rawLast = new();
    public static Board Board = new()
    {
        Id = "wobkey-rainy75", Title = "雨75", P = "lights.wobkey-rainy75.", DeviceTag = "VID_320F&PID_5055",
        Keys = Map.Item1, Leds = 128,
        MakeLink = () => new Vgn98Link(Find, "rainy75", true),
        Present = Present,
    };

    /// <summary>
    /// For toggle keys, the low bit of the result is the on/off state.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    public static bool IsRainy75(HidSharp.HidDevice d) => Vgn98.Name(d).Contains("RAINY");

    /// <summary>启动 50ms 一次的锁定键轮询；重复调用无效。</summary>
    public static void StartCapsMonitor()
    {
        // A second call is a no-op because capsTimer is never cleared.
        if (capsTimer != null) return;
        lastC = (GetKeyState(VkCapital) & 1) != 0;
        lastN = (GetKeyState(VkNumLock) & 1) != 0;
        lastS = (GetKeyState(VkScroll) & 1) != 0;
        // Seeding last and published states from the current bits means the first poll sees no
        // change.
        capsOn = lastC; numOn = lastN; scrollOn = lastS;
        PollLocks();
        // A Windows Forms timer ticks on the thread that runs the message loop, so this must be
        // started from a thread with a message pump.
        capsTimer = new System.Windows.Forms.Timer { Interval = 50 };
        capsTimer.Tick += (_, _) => PollLocks();
        capsTimer.Start();
    }
    public static bool CapsOn() => capsOn;
    public static bool NumOn() => numOn;
    public static bool ScrollOn() => scrollOn;

    /// <summary>原始键盘输入：Caps/Num/Scroll 的按下记为待定切换（带 E0/E1 前缀的不算）。</summary>
    public static void RawKey(ushort make, ushort flags)
    {
        // The flag bits follow RAWKEYBOARD: 1 is key break (up), 2 is the E0 prefix and 4 is the
        // E1 prefix.
        bool up = (flags & 1) != 0, e0 = (flags & 2) != 0, e1 = (flags & 4) != 0;
        bool prevE1 = lastE1; lastE1 = e1;
        // Also skips the event right after an E1-flagged one, so the second part of an E1 sequence
        // isn't read as a lock key.
        if (e0 || e1 || prevE1 || (make != ScanCaps && make != ScanNum && make != ScanScroll)) return;
        long now = Environment.TickCount64;
        lock (rawDown)
        {
            if (up) { rawDown.Remove(make); return; }
            // A press is fresh if the key wasn't already down or its last press is over 1100 ms
            // old. Example: down at 0 is fresh; a repeat at 500 is not, and rawLast moves to 500.
            bool fresh = rawDown.Add(make) || !rawLast.TryGetValue(make, out var last) || now - last > 1100;
            rawLast[make] = now;
            if (!fresh) return;
        }
        // Only the three lock scan codes reach this point, so the final fallthrough is NumLock.
        if (make == ScanCaps) { capsPend = Environment.TickCount64; return; }
        if (make == ScanScroll) { scrollPend = Environment.TickCount64; return; }
        numPend = Environment.TickCount64;
    }

    /// <summary>把大写锁定灯点成白色。</summary>
    public static void CapsLamp(byte[] rgb)
    {
        // Slot 45 uses bytes 135–137, so a buffer of 137 bytes or fewer is left unchanged.
        int i = CapsSlot * 3;
        if (i + 2 < rgb.Length) rgb[i] = rgb[i + 1] = rgb[i + 2] = 255;
    }

    /// <summary>首次命中后记住 DevicePath，之后直接取。</summary>
    public static HidSharp.HidDevice Find()
    {
        var all = HidSharp.DeviceList.Local.GetHidDevices(Vgn98.Vid, Vgn98.Pid).ToArray();
        // Same remembered-path lookup as Lio87.Find, using IsRainy75 as the predicate.
        if (path != null) { var d = all.FirstOrDefault(d => d.DevicePath == path); if (d != null) return d; }
        foreach (var d in all)
            if (IsRainy75(d) && HidFind.Find(Vgn98.Vid, Vgn98.Pid, 0xFF1C0092u, null, null, IsRainy75) is var hit && hit != null && hit.DevicePath == d.DevicePath)
            { path = d.DevicePath; return d; }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }

    /// <summary>系统键状态变化时直接采用；否则待定切换超过 150ms 后翻转。</summary>
    internal static void PollLocks()
    {
        try
        {
            bool caps = (GetKeyState(VkCapital) & 1) != 0;
            bool num = (GetKeyState(VkNumLock) & 1) != 0;
            bool scroll = (GetKeyState(VkScroll) & 1) != 0;
            // A system change wins and drops the pending toggle. Otherwise, a press pending for
            // more than 150 ms flips the published state.
            if (scroll != lastS) { lastS = scroll; scrollOn = scroll; scrollPend = 0; }
            else if (scrollPend != 0 && Environment.TickCount64 - scrollPend > 150) { scrollOn = !scrollOn; scrollPend = 0; }
            long now = Environment.TickCount64;
            bool was = capsOn;
            // Example: Caps is pressed at 1000 while the system still reports off. A poll at 1160
            // flips capsOn to on; when the system then reports on, capsOn is set to on again with
            // no visible change.
            if (caps != lastC) { lastC = caps; capsOn = caps; capsPend = 0; }
            else if (capsPend != 0 && now - capsPend > 150) { capsOn = !capsOn; capsPend = 0; }
            // At most 40 caps changes are logged. The reason logged is "system" when the system
            // bit differs from the previous published value.
            if (capsOn != was && capsLogN < 40)
            {
                capsLogN++;
                KMLog.Write($"大写 {(capsOn ? "开" : "关")}(系统 {(caps ? "开" : "关")},{(caps != was ? "系统状态" : "按键记录")})", "[锁定灯]");
            }
            if (num != lastN) { lastN = num; numOn = num; numPend = 0; }
            else if (numPend != 0 && now - numPend > 150) { numOn = !numOn; numPend = 0; }
        }
        catch { }
    }
}
