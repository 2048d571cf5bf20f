using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace DeviceBattery;

/// 按软件列出在放的声音:枚举**播放**设备上的音频会话(WASAPI),按进程归到对应软件上,
/// 电平取会话的峰值(MasterPeakValue)。供「只亮在这些软件声音下」使用。
/// 会话创建 / 枚举 / 读峰值都包进 try:软件随时可能退出,留下失效的会话接口是常态。
internal static class AppAudio
{
    /// 当前用户保存的软件名单。
    public static string[] Saved => (Settings.String("lights.audioApps") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
    /// 「只亮在这些软件声音下」开关。
    public static bool OnlyApps => Settings.Bool("lights.audioOnlyApps", false);
    /// 生效中的软件名单:开关没开或没有专业版 / 试用 → 空(= 不按软件过滤)。
    public static string[] Active => OnlyApps && (Pro.Unlocked || Pro.TrialLeft > 0) ? Saved : [];
    /// 当前放声的软件:同名多个会话合成一行,**以最响那一行为准**;
    /// 电平大于 0.002 的排在前面。
    public static List<App> List()
    {
        var byName = new Dictionary<string, App>();
        try
        {
            foreach (var s in AllSessions())
            {
                try
                {
                    if (s.IsSystemSoundsSession) continue;          // 系统提示音,列出来只会添噪音
                    var pid = (int)s.GetProcessID;
                    if (pid == 0 || pid == Environment.ProcessId) continue;
                    var (name, title) = Name(pid);                  // 先认名字,**没有名字就不读电平**
                    if (name is null) continue;
                    var lv = Peak(s);
                    // 最响的那一行留下,弱的不覆盖
                    if (!byName.TryGetValue(name, out var old) || old.Level < lv) byName[name] = new(name, title, lv, true);
                }
                catch (Exception e) { Diagnostic("identity", e); }
            }
        }
        catch (Exception e) { Diagnostic("enumeration", e); }
        // 名单里没放声的也列出来(标 Running=false),不然关了的软件就勾不回去
        foreach (var s in Saved) if (!byName.ContainsKey(s)) byName[s] = new(s, Pretty(s), 0, false);
        // There are only two groups: levels above 0.002 first, then the rest. Within each group
        // the order is by title, not by level.
        return [.. byName.Values.OrderByDescending(a => a.Level > 0.002).ThenBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase)];
    }
    /// List() 给设置页的形状:(进程名, 显示名, 现在是否在放声)。
    public static List<(string id, string name, bool now)> Running() => List().Select(a => (a.Id, a.Title, a.Level > 0.002)).ToList();
    /// 进程名 + 显示名。进程名小写作为键,显示名取 `FileVersionInfo.FileDescription`,没有就用 Pretty。
    /// 进程已退出(GetProcessById 抛 ArgumentException)就两样都返回 null;其它异常记诊断。
    static (string? name, string? title) Name(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            long start = 0; try { start = p.StartTime.ToUniversalTime().Ticks; } catch { }   // 读不到启动时间 → 不缓存,照常每次认
            // now is in seconds since boot, which matches the 5-second expiry in ResolveName.
            return ResolveName(pid, start, Environment.TickCount64 / 1000.0, () =>
            {
                var proc = p.ProcessName?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(proc)) return (null, null);
                string? desc = null; try { desc = p.MainModule?.FileVersionInfo.FileDescription; } catch { }
                return (proc, string.IsNullOrWhiteSpace(desc) ? Pretty(proc) : desc.Trim());
            });
        }
        catch (ArgumentException) { return (null, null); }
        catch (Exception e) { Diagnostic("process", e); return (null, null); }
    }
    /// pid 与进程启动时间相同且缓存项未过期(5 秒)即用缓存,否则重新读取。
    /// 启动时间用来识别被复用的 pid;缓存超过 500 项就清空。
    internal static (string? name, string? title) ResolveName(int pid, long start, double now, Func<(string? name, string? title)> read)
    {
        lock (names)
        {
            // A start of 0 means the start time was unreadable, and such entries are never served
            // from or stored in the cache. An entry cached at now=100.0 stays valid until 105.0.
            if (start is > 0 && names.TryGetValue(pid, out var c) && c.Start == start && now < c.Exp)
                return (c.Name, c.Title);
            names.Remove(pid);   // 该项已失效(退出 / 复用)
        }
        // The read happens outside the lock so a slow process query does not block other callers.
        // Two callers can read the same pid at once, and the later write wins.
        var r = read();
        if (start is > 0 && !string.IsNullOrWhiteSpace(r.name))
            lock (names) { if (names.Count > 500) names.Clear(); names[pid] = (start, now + 5.0, r.name, r.title); }
        return r;
    }
    static readonly Dictionary<int, (long Start, double Exp, string Name, string Title)> names = [];
    /// 该会话的当前峰值电平(0..1);读失败记诊断并返回 0。
    static double Peak(AudioSessionControl s)
    {
        try
        {
            var p = s.AudioMeterInformation.MasterPeakValue;
            // NaN or infinite readings count as silence.
            return double.IsFinite(p) ? Math.Clamp(p, 0, 1) : 0;
        }
        catch (Exception e) { Diagnostic("meter", e); return 0; }
    }
    /// COM 异常写进日志,免得"静默以为软件没在放声"。
    static void Diagnostic(string phase, Exception e)
    {
        AudioMeter.Log($"软件音频会话 {phase} 失败 0x{e.HResult:X8} ({e.GetType().Name})");
    }
    public static string Title(string id) => Pretty(id);
    /// 常见软件的进程名 → 显示名(经本地化);其它原样返回。
    static string Pretty(string id) => L10n.L(id switch
    {
        "cloudmusic" => "网易云音乐",
        "qqmusic" => "QQ 音乐",
        "kugou" => "酷狗音乐",
        "kwmusic" => "酷我音乐",
        "spotify" => "Spotify",
        "chrome" => "Google Chrome",
        "msedge" => "Microsoft Edge",
        "firefox" => "Firefox",
        "potplayermini64" => "PotPlayer",
        "vlc" => "VLC",
        "applemusic" => "Apple Music",
        "itunes" => "iTunes",
        "foobar2000" => "foobar2000",
        "wechat" or "weixin" => "微信",
        _ => id,
    });
    /// 名单内软件当前各会话的 {pid, 电平}。读失败的会话跳过。
    public static List<(int pid, double peak)> Sessions(string[] apps)
    {
        var r = new List<(int, double)>();
        // An empty list returns at once without touching the audio devices.
        if (apps.Length == 0) return r;
        try
        {
            foreach (var s in AllSessions())
            {
                try
                {
                    if (s.IsSystemSoundsSession) continue;
                    var pid = (int)s.GetProcessID;
                    if (pid == 0 || pid == Environment.ProcessId) continue;
                    // The match is exact and case-sensitive against the lowercased process name.
                    if (Array.IndexOf(apps, Name(pid).name) >= 0) r.Add((pid, Peak(s)));
                }
                catch (Exception e) { Diagnostic("identity", e); }
            }
        }
        catch (Exception e) { Diagnostic("enumeration", e); }
        return r;
    }
    /// 所有启用中的播放端点上的**所有会话**,逐个交出。
    ///
    /// ⚠️ 每个 `AudioSessionControl` 用完就 Dispose,端点和枚举器也在结束时释放,免得 COM 代理越积越多。
    static IEnumerable<AudioSessionControl> AllSessions()
    {
        using var en = new MMDeviceEnumerator();
        // The list is built up front so every endpoint can be disposed in the finally, including
        // when the caller stops early.
        var devs = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        try
        {
            foreach (var d in devs)
            {
                SessionCollection? ss = null;
                var count = 0;
                // A failing endpoint leaves count at 0 and is skipped, so ss is non-null whenever
                // the loop below runs.
                try { ss = d.AudioSessionManager.Sessions; count = ss?.Count ?? 0; }
                catch (Exception e) { Diagnostic("endpoint", e); }
                for (var i = 0; i < count; i++)
                {
                    AudioSessionControl? s = null;
                    try { s = ss![i]; } catch (Exception e) { Diagnostic("session", e); }
                    if (s is null) continue;
                    // The session is disposed when the caller advances or leaves the loop, so
                    // callers must finish with it within the same iteration.
                    try { yield return s; }
                    finally { try { s.Dispose(); } catch { } }
                }
            }
        }
        finally
        {
            foreach (var d in devs)
                try { d.Dispose(); } catch { }
        }
    }

    /// 一个软件的一行:进程名、显示名、峰值电平、是否正在放声。
    public sealed record App(string Id, string Title, double Level, bool Running);
}
