using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>Peldera 和厂商后台会同时改灯。这里盯住这类进程,免得发生"关灯关不掉"的事。</summary>
internal static class DriverConflict
{
    public const string IgnoreKey = "lights.driverIgnore";
    public const string SharedAsusTip =
        "奥创还会控制主板、内存和其他外设。退出它可能让这些灯效变化；只交给 Peldera 控制键盘时，可先在 Aura Sync 中取消这把键盘的同步。";
    public const string SharedAsusHelp =
        "在奥创 Aura Sync 的「同步设备」中仅取消这把键盘，保留主板、内存和其他设备。检查游戏灯光联动是否仍在控制键盘，再回到 Peldera 停止并重新播放。无需停止整机 LightingService。";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr h, uint access, out IntPtr tok);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    /// ROG 笔电或华硕 LampArray 灯,碰上奥创 / LightingService 时走共存的处理。
    public static bool AsusLaptopCoexist(string id, string proc) =>
        (RogLaptop.IsId(id) || id.StartsWith("lamparray-0b05-", StringComparison.OrdinalIgnoreCase))
            && (string.Equals(proc, "ArmouryCrate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(proc, "LightingService", StringComparison.OrdinalIgnoreCase));

    /// 进程是不是奥创或 LightingService —— 它们还同时控制主板、内存等其他设备。
    public static bool SharedAsusLighting(string proc) =>
        string.Equals(proc, "ArmouryCrate", StringComparison.OrdinalIgnoreCase)
            || string.Equals(proc, "LightingService", StringComparison.OrdinalIgnoreCase);

    /// <summary>进程名 → 厂商。先查 Map,其次是官方驱动进程(Ev),都不是则为 null。</summary>
    private static Vendor? Of(string proc)
    {
        // Map is checked first, so a name that is also an official driver process gets Map's
        // vendor and scope.
        if (Map.TryGetValue(proc, out var v)) return v;
        return Lio87Proto.OfficialProcs.Any(x => string.Equals(x, proc, StringComparison.OrdinalIgnoreCase)) ? Ev : null;
    }

    public static string NameOf(string proc)
    {
        var v = Of(proc);
        // Vendors with an empty Name show the raw process name instead.
        return v is null || string.IsNullOrEmpty(v.Name) ? proc : v.Name;
    }

    /// <summary>这把灯是不是雷蛇硬件(VID = 0x1532)。按设备标识里的 VID 判定。</summary>
    private static int VidOf(Lights l) =>
        Regex.Match(l.Board.DeviceTag ?? "", @"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase) is { Success: true } m
            ? Convert.ToInt32(m.Groups[1].Value, 16) : -1;
    /// <summary>
    /// VidOf gives -1 when the tag is null or has no VID_xxxx, so such lights never match a
    /// vendor's VID list.
    /// </summary>
    public static bool IsRazer(Lights l) => VidOf(l) == 0x1532;

    /// <summary>这把灯是否受这家软件影响(按 VID / 键前缀 / Extra 匹配)。未知厂商或没限定范围的一律算受影响。</summary>
    private static bool Affects(Vendor? v, Lights l) =>
        v is null || (v.Vids.Length == 0 && v.Ids.Length == 0 && v.Extra is null) ||
        v.Vids.Contains(VidOf(l)) || v.Ids.Any(p => l.Id.StartsWith(p, StringComparison.OrdinalIgnoreCase)) || (v.Extra?.Invoke(l) ?? false);

    /// <summary>冲突进程所在的宿主程序(提示里用);退出尝试结束后清空,下次检测重新认。</summary>
    public static string? HostedByApp;

    /// <summary>持久化"不再提示"的进程名列表。</summary>
    public static HashSet<string> Ignored
    {
        // Each read builds a new case-insensitive set. Changes to it are kept only when the set is
        // assigned back.
        get => new(Settings.String(IgnoreKey)?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [], StringComparer.OrdinalIgnoreCase);
        // Sorted so the same set always stores the same string.
        set => Settings.Set(IgnoreKey, string.Join(",", value.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
    }

    private static readonly Vendor Asus = new("ASUS Armoury Crate", [0x0B05], []);
    private static readonly Vendor Mchose = new("MCHOSE HUB", [], ["k99", "mchose", "g87", "ace75", "ace68", "mix87"]);
    /// <summary>
    /// Empty Name makes prompts fall back to the process name.
    /// </summary>
    private static readonly Vendor Sino = new("", [0x258A, 0x0C45, 0x05AC], ["welnora", "leobog", "lingbao", "ajazz"]);
    /// 官方驱动进程:ATK / geekelite 靠键前缀认,其余由 EvModes 判定。
    private static readonly Vendor Ev = new("", [], ["atk-", "geekelite-"], l => EvModes.Of(l.Id) is not null);
    private static readonly Vendor Awcc = new("Alienware Command Center (AWCC)", [], ["aw-darfon-"]);

    private static readonly string[] LaptopOnly = ["AWCC", "AWCC.Background.Server"];

    /// <summary>
    /// Map only supplies vendor and scope. Find checks a process only if its name is also in the
    /// known set built there.
    /// </summary>
    private static readonly Dictionary<string, Vendor> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["lghub"] = new("Logitech G HUB", [0x046D], []), ["lghub_agent"] = new("Logitech G HUB", [0x046D], []),
        ["iCUE"] = new("Corsair iCUE", [0x1b1c], []), ["RazerAppEngine"] = new("Razer Synapse", [0x1532], []),
        ["SignalRgb"] = new("SignalRGB", [], []), ["SignalRgbLauncher"] = new("SignalRGB", [], []),
        ["OpenRGB"] = new("OpenRGB", [], []),
        ["LightingService"] = Asus with { Name = "ASUS LightingService" }, ["ArmouryCrate"] = Asus,
        ["MCHOSE HUB"] = Mchose,
        ["MCHOSE HUB Agent"] = Mchose,
        ["MCHOSE HUB Launcher"] = Mchose,
        ["MCHOSE HUB Watcher"] = Mchose,
        ["MCHOSE HUB Notifier"] = Mchose,
        ["CHERRY-Utility-Software"] = new("CHERRY Utility", new[] { 0x046A }, []), ["CherryUtility"] = new("CHERRY Utility", new[] { 0x046A }, []),
        ["BrabeNor Hive"] = new("BrabeNor Hive", [], ["made68", "brabenor", "mad"]),
        ["F. L Driver v4"] = new("F. L Driver", [], ["fl", "cmk87", "mix87", "air108"]),
        ["ilovbee Hub"] = new("iLovbee Hub", [], ["ilovbee"]),
        ["LANGTU"] = new("LANGTU", [], ["langtu"]),
        ["OemDrv"] = Sino,
        ["DeviceDriver"] = Sino,
        ["AWCC"] = Awcc, ["AWCC.Background.Server"] = Awcc,
    };

    private sealed record Vendor(string Name, int[] Vids, string[] Ids, Func<Lights, bool>? Extra = null);

    public sealed class Hit
    {
        public string Proc;
        public string Name;
        /// 不在本用户会话里的进程 —— Quit 不会动它,只能提示用户自己处理。
        public bool Service;
        public int[] Pids;
    }

    /// <summary>找出正在跑的冲突厂商进程。本用户会话里的排在前面,其余标记 Service,供提示时说明。</summary>
    public static Hit? Find(Lights l)
    {
        var known = OfficialDrivers.Names.Concat(Lio87Proto.OfficialProcs).Concat(LaptopOnly).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ignored = Ignored;
        var mine = -1;
        // If the session query fails, mine stays -1 and the mine > 0 test treats every process as
        // not owned.
        try { using var me = Process.GetCurrentProcess(); mine = me.SessionId; } catch { }
        /// 同一进程名可能有多个实例 —— pid 收齐,一起动,给用户一行说清楚。
        var by = new Dictionary<string, Hit>(StringComparer.OrdinalIgnoreCase);
        Process[] all;
        // If processes cannot be listed, this reports no conflict rather than failing.
        try { all = Process.GetProcesses(); } catch { return null; }
        foreach (var p in all)
        {
            try
            {
                var n = p.ProcessName;
                if (!known.Contains(n) || ignored.Contains(n)) continue;
                var v = Of(n);
                if (!Affects(v, l)) continue;
                // Owned needs the same non-zero session and the same user token. Session 0
                // processes are never owned.
                bool owned = p.SessionId == mine && mine > 0 && OwnedByMe(p.Id);
                var name = string.IsNullOrEmpty(v?.Name) ? n : v.Name;
                if (string.IsNullOrEmpty(v?.Name) && l.Id.StartsWith("rk", StringComparison.OrdinalIgnoreCase) && n.Equals("DeviceDriver", StringComparison.OrdinalIgnoreCase))
                    name = "RK Keyboard Software (DeviceDriver.exe)";
                if (!by.TryGetValue(n, out var h)) by[n] = h = new Hit { Proc = n, Name = name, Pids = [] };
                h.Pids = h.Pids.Append(p.Id).ToArray();
                // One instance outside this user's reach marks the whole hit as Service.
                if (!owned) h.Service = true;
            }
            catch { /* 进程退出了 */ }
            finally { p.Dispose(); }
        }
        // false sorts before true, so hits wholly in this user's session are offered first.
        // Returns null when nothing matched.
        return by.Values.OrderBy(h => h.Service).FirstOrDefault();
    }

    /// <summary>关掉厂商软件:先关主窗口,3 秒不退再结束进程。
    /// 只动当前用户会话里的进程;已退出的不算失败。
    /// 返回 false:有进程不属于本用户会话,或没能结束。</summary>
    public static bool Quit(Hit h)
    {
        KMLog.Write($"用户点了「退出它」:{h.Name}({h.Proc}.exe,pid {string.Join("、", h.Pids)})", "[驱动冲突]");
        int mine;
        using (var me = Process.GetCurrentProcess()) mine = me.SessionId;
        var ok = true;
        foreach (var pid in h.Pids)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                // The pid may now belong to another program. Only a process with the expected name
                // is touched.
                if (!string.Equals(p.ProcessName, h.Proc, StringComparison.OrdinalIgnoreCase)) continue;
                // Ownership is checked again here because the process list may have changed since
                // Find.
                if (p.SessionId != mine || mine <= 0 || !OwnedByMe(pid))
                {
                    ok = false; KMLog.Write($"{h.Proc} pid {pid} 不属于当前用户会话(系统服务 / 管理员权限),不动它", "[驱动冲突]"); continue;
                }
                var closed = false;
                // Tray-only programs have no main window, so this returns false and the process is
                // killed below.
                try { closed = p.CloseMainWindow(); } catch { /* 无主窗口 / 对方拒绝 */ }
                if (closed && p.WaitForExit(3000)) { KMLog.Write($"{h.Proc} pid {pid} 已关闭窗口退出", "[驱动冲突]"); continue; }
                // The process may have exited by itself in the meantime. That is not a failure.
                if (p.HasExited) continue;
                p.Kill();
                var gone = p.WaitForExit(3000);
                KMLog.Write($"{h.Proc} pid {pid} {(closed ? "关窗口后 3 秒还在" : "没有主窗口(托盘程序)")},结束进程 → {(gone ? "已退出" : "还在")}", "[驱动冲突]");
                if (!gone) ok = false; // 结束失败,不算成功
            }
            catch (ArgumentException) { /* 进程已退出 */
            }
            catch (Exception ex) { ok = false; KMLog.Write($"{h.Proc} pid {pid} 退出失败:{ex.Message}", "[驱动冲突]"); }
        }
        return ok;
    }

    /// <summary>只允许动当前用户的进程 —— 别把别人的或系统的进程结束掉。</summary>
    private static bool OwnedByMe(int pid)
    {
        IntPtr h = IntPtr.Zero, tok = IntPtr.Zero;
        try
        {
            // 0x1000 is query-limited-information access and 8 is token-query. Both are enough to
            // read the owner without asking for more rights.
            h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero || !OpenProcessToken(h, 8, out tok)) return false;
            using var w = new WindowsIdentity(tok);
            using var me = WindowsIdentity.GetCurrent();
            // The process must run as the current user's SID and not as LocalSystem.
            return w.User is not null && w.User.Equals(me.User) && !w.IsSystem;
        }
        catch { return false; }
        finally { if (tok != IntPtr.Zero) CloseHandle(tok); if (h != IntPtr.Zero) CloseHandle(h); }
    }
}
