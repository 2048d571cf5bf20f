/*
 * Builds diagnostics for why keyboard and mouse input might not reach this process, reading
 * Windows token integrity levels, the foreground and focused windows, and the running process
 * list. Foreground opens the foreground window's process and compares its integrity RID with the
 * lazily cached SelfRid to decide whether it is blocked. ForegroundKindCached reduces that verdict
 * to a small code cached per pid in static fields. Describe joins several independently guarded
 * probes into one line of text. Rid and Level both read the integrity label from a process token;
 * Level also reports the elevation type.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DeviceBattery;

/// <summary>键鼠通路的环境探针:完整度、前台窗口、焦点窗口和在跑的安全软件。
///   查不到的项降级成「读不到」,不抛异常。</summary>
internal static class KMEnv
{
    /// <summary>Windows 不把键鼠分给完整度更高的窗口:Peldera 得和目标进程同等或更高,
    ///   不然在管理员/安全软件窗口里「满灰不叫」,Peldera 自己看着是好的。
    ///   查不到就当不低,默认 8192(中完整度 = 普通桌面应用)。</summary>
    public static int SelfRid
    {
        get
        {
            // selfRid starts at -1 as a not-yet-read sentinel. A -1 returned by Rid is stored as
            // is, so the next read queries again; only a thrown exception pins the 8192 default.
            if (selfRid < 0)
            {
                try { selfRid = Rid(Process.GetCurrentProcess().Handle, out _); }
                catch { selfRid = 8192; }
            }
            return selfRid;
        }
    }

    /// <summary>前台窗口:谁有权拿到键鼠。完整度比 Peldera 高,键鼠就绕过了它(UIPI)。
    ///   Self = 前台就是 Peldera 自己。</summary>
    public sealed record Fg(int Pid, string Name, string Level, int Rid, bool UiAccess, bool Self,
        bool Blocked)
    { public bool Skip => Blocked || Self; }

    public static Fg Foreground()
    {
        nint w = GetForegroundWindow();
        // No foreground window gives pid 0 with Self and Blocked both false, so Skip is false.
        if (w == 0) return new(0, "(没有前台窗口)", "", 0, false, false, false);
        GetWindowThreadProcessId(w, out uint pid);
        // Our own window short-circuits, so Peldera never opens its own process here and reports the
        // cached SelfRid.
        if (pid == (uint)Environment.ProcessId) return new((int)pid, "Peldera", "", SelfRid, false, true, false);
        string name = "?";
        int rid = -1;
        bool ui = false;
        // If the open fails, rid stays -1 and the window counts as blocked below.
        nint h = OpenProcess(0x1000, false, pid);
        if (h != 0)
        {
            try
            {
                var sb = new StringBuilder(1024);
                int n = sb.Capacity;
                // n goes in as the buffer size in characters and comes back as the written length;
                // only the file name part is kept.
                if (QueryFullProcessImageName(h, 0, sb, ref n)) name = Path.GetFileName(sb.ToString());
                rid = Rid(h, out ui);
            }
            finally { CloseHandle(h); }
        }
        else name = $"pid {pid}(打不开 err={Marshal.GetLastWin32Error()})";
        string lvl = rid < 0 ? "完整度读不到" : "完整度 " + IlName(rid);
        // Example: a target at 0x3000 (12288) against a self RID of 8192 is blocked; an unreadable
        // target (-1) is blocked; an equal RID is reachable unless the target has uiAccess.
        bool blocked = rid < 0 || rid > SelfRid || ui;
        return new((int)pid, name, lvl, rid, ui, false, blocked);
    }

    /// <summary>同 pid 的 10 秒内复用前一次的判定 —— 前台没变就没必要每次再开进程查一遍。</summary>
    public static int ForegroundKindCached()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        // Example: pid 1234 cached at second 100 is reused at 105 but looked up again at 110. A
        // different pid always misses the cache.
        if (pid == cachePid && Now.Seconds - cacheAt < 10) return cacheKind;
        cachePid = (int)pid; cacheAt = Now.Seconds;
        // The pid and timestamp are stored before the lookup, so a throw still caches 0 for this
        // pid for the next 10 seconds. 2 = Peldera itself, 1 = blocked, 0 = reachable.
        try { var f = Foreground(); cacheKind = f.Self ? 2 : (f.Blocked ? 1 : 0); }
        catch { cacheKind = 0; }
        return cacheKind;
    }

    /// <summary>键鼠不切换时的环境说明:Peldera 自己的完整度、焦点窗口、前台窗口、
    ///   在跑的安全软件和 AutoHotkey。</summary>
    public static string Describe()
    {
        var parts = new List<string>();
        // Each probe has its own try, so a failure drops only its own piece of the message.
        try { parts.Add("Peldera " + Level(Process.GetCurrentProcess().Handle)); } catch { }
        try { parts.Add(FocusInfo()); } catch { }
        try
        {
            var f = Foreground();
            parts.Add($"前台「{f.Name}」{f.Level}{(f.UiAccess ? " · uiAccess" : "")}" +
                      (f.Self ? "(Peldera 自己)" : f.Blocked ? "(比 Peldera 高或读不到:Windows 不把它的按键交给 Peldera)" : ""));
        }
        catch { }
        try
        {
            var all = Process.GetProcesses();
            // Reading ProcessName can throw for a process that has exited; it becomes an empty
            // string so the set still builds.
            var names = all.Select(p => { try { return p.ProcessName; } catch { return ""; } })
                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Several exe names share one display label, hence Distinct before joining.
            var hits = Guards.Where(g => names.Contains(g.exe)).Select(g => g.name).Distinct().ToList();
            parts.Add(hits.Count > 0
                ? "在跑的安全软件:" + string.Join("、", hits) + "(可能拦全局键盘钩子,要把 Peldera 加白名单)"
                : "没看到常见的安全软件");
            // The set uses OrdinalIgnoreCase, so these three names match in any casing.
            if (names.Contains("AutoHotkey") || names.Contains("AutoHotkey64") || names.Contains("AutoHotkeyU64"))
                parts.Add("AutoHotkey 在跑");
        }
        catch { }
        // If every probe failed, this returns an empty string.
        return string.Join(";", parts);
    }

    /// <summary>
    /// The exe values are compared with Process.ProcessName, which has no extension; the second
    /// value is only the display label.
    /// </summary>
    static readonly (string exe, string name)[] Guards =
    {
        ("360Tray", "360 安全卫士"), ("ZhuDongFangYu", "360 主动防御"), ("360sd", "360 杀毒"),
        ("HipsTray", "火绒"), ("HipsDaemon", "火绒"), ("wsctrl", "火绒"),
        ("QQPCTray", "腾讯电脑管家"), ("QQPCRTP", "腾讯电脑管家"),
        ("kxetray", "金山毒霸"), ("kxescore", "金山毒霸"), ("2345SafeTray", "2345 安全卫士"),
        ("avp", "卡巴斯基"), ("ekrn", "ESET"), ("bdagent", "Bitdefender"),
        ("AvastUI", "Avast"), ("mcshield", "McAfee"),
    };


    /// <summary>前台窗口的焦点控件 = 按键实际投递到的 HWND:它的类名、所属进程和完整度。</summary>
    public static string FocusInfo()
    {
        nint fg = GetForegroundWindow();
        if (fg == 0) return "焦点:没有前台窗口";
        // GUITHREADINFO requires cbSize to be set before the call.
        var gi = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        // GetWindowThreadProcessId returns the thread id, which GetGUIThreadInfo needs; its pid
        // output is discarded here.
        if (!GetGUIThreadInfo(GetWindowThreadProcessId(fg, out _), ref gi) || gi.hwndFocus == 0)
            return "焦点:读不到";
        // The pid is taken from the focus window itself, so it can differ from the foreground
        // window's process.
        GetWindowThreadProcessId(gi.hwndFocus, out uint pid);
        var cls = new StringBuilder(128);
        // The class name is cut to the 128-character buffer.
        GetClassName(gi.hwndFocus, cls, cls.Capacity);
        string name = "?";
        int rid = -1;
        bool ui = false;
        nint h = OpenProcess(0x1000, false, pid);
        if (h != 0)
        {
            try
            {
                var sb = new StringBuilder(1024);
                int n = sb.Capacity;
                if (QueryFullProcessImageName(h, 0, sb, ref n)) name = Path.GetFileName(sb.ToString());
                rid = Rid(h, out ui);
            }
            finally { CloseHandle(h); }
        }
        return $"焦点窗口「{cls}」属于「{name}」(pid {pid}{(pid == Environment.ProcessId ? ",Peldera 自己" : "")}," +
               $"{(rid < 0 ? "完整度读不到" : "完整度 " + IlName(rid))}{(ui ? " · uiAccess" : "")})";
    }

    /// <summary>
    /// Bands by threshold: for example 0x2100 is medium, and anything below 0x2000, including 0, is
    /// low.
    /// </summary>
    static string IlName(int rid) => rid >= 0x4000 ? "系统" : rid >= 0x3000 ? "高(管理员)" : rid >= 0x2000 ? "中(普通)" : "低";

    /// <summary>从令牌取完整度 RID 和 UIAccess。打不开令牌或读不到完整度返回 -1 —— 调用方把 -1 算作「碰不到」。</summary>
    static int Rid(nint proc, out bool uiAccess)
    {
        uiAccess = false;
        if (!OpenProcessToken(proc, 8, out nint tok)) return -1;   // TOKEN_QUERY
        try
        {
            // TokenUIAccess returns a 4-byte value, so a fixed 4-byte buffer is enough.
            nint u = Marshal.AllocHGlobal(4);
            try
            {
                if (GetTokenInformation(tok, 26, u, 4, out _)) uiAccess = Marshal.ReadInt32(u) != 0;   // TokenUIAccess
            }
            finally { Marshal.FreeHGlobal(u); }
            // This sizing call with a null buffer is expected to fail but reports the required
            // length in len.
            GetTokenInformation(tok, 25, 0, 0, out int len);                      // TokenIntegrityLevel
            if (len <= 0) return -1;
            nint buf = Marshal.AllocHGlobal(len);
            try
            {
                if (!GetTokenInformation(tok, 25, buf, len, out _)) return -1;
                // The buffer begins with the mandatory label structure, whose first field points
                // to the label SID.
                nint sid = Marshal.ReadIntPtr(buf);
                // The integrity RID is the last sub-authority of that SID, at index count minus
                // one.
                int cnt = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                return Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(cnt - 1)));
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { CloseHandle(tok); }
    }

    /// <summary>
    /// Uses the same integrity read as Rid, rendered as text, plus the token elevation type; any
    /// step that fails shows "?".
    /// </summary>
    static string Level(nint proc)
    {
        if (!OpenProcessToken(proc, 8, out nint tok)) return "权限读不到";
        try
        {
            string il = "?";
            GetTokenInformation(tok, 25, 0, 0, out int n);   // TokenIntegrityLevel
            if (n > 0)
            {
                nint buf = Marshal.AllocHGlobal(n);
                try
                {
                    if (GetTokenInformation(tok, 25, buf, n, out _))
                    {
                        nint sid = Marshal.ReadIntPtr(buf);
                        int cnt = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                        int rid = Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(cnt - 1)));
                        il = rid >= 0x4000 ? "系统" : rid >= 0x3000 ? "高(管理员)" : rid >= 0x2000 ? "中(普通)" : "低";
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            nint b = Marshal.AllocHGlobal(4);
            string el;
            try
            {
                // Elevation type 1, 2 or 3 maps to the labels below; a failed read or any other
                // value gives "?".
                el = GetTokenInformation(tok, 18, b, 4, out _)      // TokenElevationType
                    ? Marshal.ReadInt32(b) switch { 1 => "默认(UAC 关或内置管理员)", 2 => "已提升", 3 => "受限", _ => "?" }
                    : "?";
            }
            finally { Marshal.FreeHGlobal(b); }
            return "完整度 " + il + " · 令牌 " + el;
        }
        finally { CloseHandle(tok); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int l, t, r, b; }

    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO
    { public int cbSize, flags; public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret; }

    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint tid, ref GUITHREADINFO gi);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, StringBuilder s, int n);

    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(nint p, int flags, StringBuilder name, ref int size);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint p, uint access, out nint tok);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(nint tok, int cls, nint info, int len, out int ret);
    [DllImport("advapi32.dll")] static extern nint GetSidSubAuthorityCount(nint sid);
    [DllImport("advapi32.dll")] static extern nint GetSidSubAuthority(nint sid, uint i);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    /// <summary>
    /// cacheKind holds 0 for reachable, 1 for blocked and 2 for self; cacheAt is in the units of
    /// Now.Seconds.
    /// </summary>
    static int cacheKind;
    static double cacheAt;
    static int selfRid = -1;
    /// <summary>
    /// -1 matches no real foreground pid, so the first ForegroundKindCached call always performs a
    /// lookup.
    /// </summary>
    static int cachePid = -1;
}
