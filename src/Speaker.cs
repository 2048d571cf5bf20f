using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>九彩羽音箱:系统媒体信息+歌词 → 网络歌词 LRC → 推到音箱屏幕。</summary>
internal sealed class Speaker
{
    /// <summary>
    /// Guards state and loaded. Readers take a copy through State, so no caller holds the live
    /// object.
    /// </summary>
    private readonly SynchronizationContext ui;
    private readonly K20Link link = new();
    private readonly object lk = new();
    private K20State state = new();
    private bool loaded;
    public event Action? Changed;
    public int? Uploading { get; private set; }   // null 未在传
    public static volatile bool Asleep;   // 睡眠期间完全不碰音箱(驱动没有睡眠分支,反复找它只会报错弹窗)

    public Speaker(SynchronizationContext ui)
    {
        this.ui = ui;
        // Device notifications arrive off the UI thread and are handled on it, so lyricExited and
        // notifyPending are only touched there.
        link.OnNotify += cmd => ui.Post(_ =>
        {
            if (cmd == 32) lyricExited = true;
            // Notifications within 500 ms collapse into one Reload; only the first arms the timer.
            if (notifyPending) return;
            notifyPending = true;   // 合并到灯光键改完
            System.Threading.Tasks.Task.Delay(500).ContinueWith(_ => ui.Post(_ => { notifyPending = false; Reload(); }, null));
        }, null);
        LyricsEnabled = Settings.Bool("k20.lyrics", false);
        lyricTimer.Tick += (_, _) => LyricTick();
    }
    private bool notifyPending;

    /// <summary>
    /// Returns a clone each time, so editing the result never changes the shared state.
    /// </summary>
    public K20State State { get { lock (lk) return state.Clone(); } }
    public bool Loaded { get { lock (lk) return loaded; } }
    public bool IsPresent => K20.Present();
    private DateTime lastTimeSync = DateTime.MinValue;
    private void Fire() => Changed?.Invoke();

    /// <summary>插上时读全状态。</summary>
    public void Refresh()
    {
        if (!IsPresent) return;
        // At most one clock sync per hour. lastTimeSync starts at MinValue, so the first Refresh
        // always syncs.
        if ((DateTime.Now - lastTimeSync).TotalHours > 1) { lastTimeSync = DateTime.Now; SyncTime(); }
        Reload();
        if (LyricsEnabled) StartLyrics();
    }

    public void Reload() => link.Async(() =>
    {
        // Parses into a copy and swaps it in at the end. If the base query fails, the old state
        // and loaded flag stay as they were.
        var s = State;
        var b = link.Query(0);
        if (b == null) return;          // 没插音箱
        s.ParseBase(b);
        if (link.Query(1) is { } sc) s.ParseScreen(sc);
        if (link.Query(17) is { } ly) s.ParseLyricSettings(ly);
        if (link.Query(18) is { } tx) s.ParseText(tx);
        // The first byte is the name length, capped to the bytes actually received.
        if (link.Query(16) is { Length: > 0 } g16) s.ImageName = System.Text.Encoding.UTF8.GetString(g16, 1, Math.Min(g16[0], g16.Length - 1));
        lock (lk) { state = s; loaded = true; }
        ui.Post(_ => Fire(), null);
    });

    private void Apply(Action<K20State> f, Action<K20Link, K20State> send)
    {
        // The live state is changed at once so the menu updates before the device answers; the
        // sender gets its own snapshot.
        K20State s; lock (lk) { f(state); s = state.Clone(); }
        Fire();
        link.Async(() => send(link, s));
    }

    public string MenuStatus
    {
        get
        {
            if (!Loaded) return L10n.L("读取中…");
            var u = Uploading;
            if (u != null) return L10n.L("传图 {0}%", u.Value);
            var s = State;
            // LightMode 0 means off; other values index LightModes shifted by one.
            return (s.EqMode < K20.EqModes.Length ? L10n.Zh ? K20.EqModes[s.EqMode].Replace("模式", "") : L10n.L(K20.EqModes[s.EqMode]) : "?")
                 + " · " + (s.LightMode == 0 ? L10n.L("灯光关") : s.LightMode - 1 < K20.LightModes.Length ? L10n.L(K20.LightModes[s.LightMode - 1]) : "?");
        }
    }

    // ---- 发设置 ----
    public void SetEq(int v) => Apply(s => s.EqMode = v, (l, _) => l.Set(1, [(byte)v]));
    public void SetVoice(bool on) => Apply(s => s.Voice = on, (l, _) => l.Set(2, [(byte)(on ? 1 : 0)]));
    public void SetSmartLight(bool on) => Apply(s => s.SmartLight = on, (l, _) => l.Set(6, [(byte)(on ? 1 : 0)]));
    public void SetLightMode(int m) => Apply(s => s.LightMode = m, (l, _) => l.Set(7, [(byte)m]));
    public void SetLightDetail(int? brightness = null, int? speed = null) => Apply(
        s => { if (brightness != null) s.Brightness = brightness.Value; if (speed != null) s.Cycle = K20.Cycles[speed.Value - 1]; },
        (l, s) => l.Set(3, [(byte)s.LightMode, (byte)s.Brightness, (byte)s.Cycle, 0]));
    /// <summary>
    /// Colour bytes go out in G, R, B order, as in ScreenParams.
    /// </summary>
    public void SetLightColor(byte r, byte g, byte b) => Apply(s => s.Color = (r, g, b), (l, _) => { l.Set(14, [0, 1, g, r, b]); l.Set(31, [g, r, b]); });

    /// <summary>
    /// Theme is clamped only for the ThemeIndex lookup; the unclamped value is still sent.
    /// </summary>
    private static byte[] ScreenParams(K20State s) => [s.ScreenOn ? (byte)1 : (byte)0, s.ScreenColor.Item2, s.ScreenColor.Item1, s.ScreenColor.Item3, (byte)s.ScreenMode, (byte)s.Theme, (byte)s.ThemeIndex[Math.Clamp(s.Theme, 0, 8)]];
    public void SetScreen(Action<K20State> f) => Apply(f, (l, s) => l.Set(9, ScreenParams(s)));
    /// <summary>
    /// An enabled slot i is sent as i+1 and a disabled one as 0.
    /// </summary>
    public void SetThemeRotation(bool[] on) => Apply(s => s.ThemeOn = (bool[])on.Clone(), (l, _) => l.Set(10, on.Select((x, i) => x ? (byte)(i + 1) : (byte)0).ToArray()));
    /// <summary>把电脑时间同步给音箱。</summary>
    public void SyncTime() => link.Async(() =>
    {
        var n = DateTime.Now;
        // The year is two bytes, high first. DayOfWeek counts Sunday as 0.
        link.Set(15, [(byte)(n.Year >> 8), (byte)n.Year, (byte)n.Month, (byte)n.Day, (byte)(int)n.DayOfWeek, (byte)n.Hour, (byte)n.Minute, (byte)n.Second]);
    });
    public void SetText(string text, bool dynamic, int align, int scroll, bool large)
    {
        // Text is cut to 48 UTF-8 bytes, and the state keeps the cut text so the menu matches the
        // screen.
        var k = K20.Utf8(Lyrics.Clean(text), 48);
        Apply(s => { s.Text = System.Text.Encoding.UTF8.GetString(k); s.TextDynamic = dynamic; s.TextAlign = align; s.TextScroll = scroll; s.TextLarge = large; s.ScreenMode = 1; s.ScreenOn = true; },
              (l, s) =>
        {
            // The scroll value is only sent for dynamic text. A length byte precedes the text
            // bytes.
            l.Set(40, [dynamic ? (byte)1 : (byte)0, 0, large ? (byte)1 : (byte)0, (byte)align, 0, (byte)(dynamic ? scroll : 0), (byte)k.Length, .. k]);
            l.Set(9, ScreenParams(s));
        });
    }

    /// <summary>音箱关机:0x08 状态 2。</summary>
    public void Shutdown() => link.Async(() => link.Set(8, [2]));

    /// <summary>按主题+下标换主题图:本机有可上传的图就传上去,
    /// 否则(或已经是这张)直接切到它。</summary>
    public void SelectPreset(int theme, int i)
    {
        var s = State;
        // With no local image, or the index already selected, it only switches the screen.
        if (!K20.HasSend(theme, i) || s.ThemeIndex[theme] == i)
        {
            SetScreen(st => { st.ScreenOn = true; st.ScreenMode = 0; st.Theme = theme; st.ThemeIndex[theme] = i; });
            return;
        }
        // Only one upload may run at a time.
        if (Uploading != null) return;
        using var img = K20.Preset(theme, i, "send");
        if (img == null) return;
        var f = DotImage.Load(img, DotImage.Fit.Stretch, true);
        if (f == null) return;
        Upload(DotImage.Make(f.Value.Frames, f.Value.Delay, false, false, 0.039215688f), theme, i);
    }

    /// <summary>上传自定义图,结束后切到它。默认传到 8/1。</summary>
    public void Upload(DotImage img, int theme = 8, int index = 1)
    {
        if (Uploading != null) return;
        Uploading = 0;
        Fire();
        // Frames are paged on the calling thread before the background send.
        var data = img.Frames.Select(DotImage.Paged).ToList();
        link.Async(() =>
        {
            string? err = DoUpload(data, img.Delay, theme, index, pct => ui.Post(_ => { Uploading = pct; Fire(); }, null));
            // A name is sent only for the default custom slot 8/1. Its reply is not checked.
            if (err == null && theme == 8 && index == 1)
            {
                var name = K20.Utf8($"win_{DateTimeOffset.Now.ToUnixTimeSeconds()}", 54);
                link.Send(K20.UpImg, 5, [(byte)name.Length, .. name], check: false, want: null, timeout: 1.5);
            }
            ui.Post(_ =>
        {
            // Reload picks up the new image name and selection.
            Uploading = null; Fire(); Reload();
            if (err != null) MessageBox.Show(L10n.Msg(err), L10n.L("图片上传失败"));
        }, null);
        });
    }

    private string? DoUpload(List<byte[]> frames, int delay, int theme, int index, Action<int> progress)
    {
        // 每包 51 字节载荷
        var packets = new List<(int id, byte[] data)>();
        // Packets never span frames, so each frame's last packet may be short: 120 bytes give 51,
        // 51 and 18.
        for (int f = 0; f < frames.Count; f++)
            for (int o = 0; o < frames[f].Length; o += 51)
                packets.Add((f, frames[f].Skip(o).Take(51).ToArray()));
        int total = frames.Sum(f => f.Length);
        // Delay must fit the two bytes of the begin packet.
        int d = Math.Min(delay, 0xFFFF);
        // Byte 0 is theme+3. The total size is four bytes, high first. Frame count and packet
        // count are one byte each.
        var begin = new byte[] { (byte)(theme + 3), (byte)index, (byte)frames.Count, (byte)(d >> 8), (byte)d, (byte)(total >> 24), (byte)(total >> 16), (byte)(total >> 8), (byte)total, 1, 0, 32, (byte)packets.Count };
        var r0 = link.Send(K20.UpImg, 1, begin, check: true, want: K20.UpImg, timeout: 3);
        if (r0 == null) return "音箱没有应答(开始阶段)";
        // Status 3 means busy; any other non-zero value is a refusal. An empty reply is reported
        // as code 255.
        if (r0.Length > 0 && r0[0] == 3) return "音箱正在处理别的图片,稍后再试";
        if (r0.Length == 0 || r0[0] != 0) return $"音箱拒绝了上传(代码 {(r0.Length == 0 ? 255 : r0[0])})";
        for (int k = 0; k < packets.Count; k++)
        {
            var (id, d2) = packets[k];
            // Header: frame index, then the 16-bit packet sequence (high byte first), then the
            // data length.
            byte[] payload = [(byte)id, (byte)(k >> 8), (byte)(k & 255), (byte)d2.Length, .. d2];
            bool ok = false;
            // Up to three attempts per packet. A packet that fails all three aborts the whole
            // upload.
            for (int tries = 0; tries < 3 && !ok; tries++)
            {
                var r = link.Send(K20.UpImg, 2, payload, check: true, want: K20.UpImg, timeout: 3);
                ok = r is { Length: > 0 } && r[0] == 0;
            }
            if (!ok) return $"第 {k + 1}/{packets.Count} 包没有成功";
            // With 12 packets, finishing packet 3 reports 25.
            progress((k + 1) * 100 / packets.Count);
        }
        // The CRC covers all paged frames joined in order and is sent high byte first.
        uint crc = Crc32.Of(frames.SelectMany(f => f).ToArray());
        var r2 = link.Send(K20.UpImg, 3, [(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc], check: true, want: K20.UpImg, timeout: 5);
        if (r2 == null) return "音箱没有应答(校验阶段)";
        if (r2.Length == 0 || r2[0] != 0) return $"校验失败(代码 {(r2.Length == 0 ? 255 : r2[0])})";
        return null;
    }

    // ---- 屏幕显示系统媒体歌词(网络歌词,LRC 时间轴)----
    public bool LyricsEnabled { get; private set; }
    /// <summary>当前歌词(设置菜单顶部那行字)。开关关掉就是 null。</summary>
    public string? NowPlayingLine => LyricsEnabled && np is { } n
        ? $"{n.Title} - {n.Artist}{(lines.Count == 0 ? L10n.L("(没找到歌词,显示歌名)") : "")}{(n.Playing ? "" : L10n.L("  · 暂停中"))}"
        : null;

    public void SetLyrics(bool on)
    {
        LyricsEnabled = on;
        Settings.Set("k20.lyrics", on);
        if (on) StartLyrics(); else StopLyrics();
        Fire();
    }
    /// <summary>
    /// Resends the current line so the new animation shows at once.
    /// </summary>
    public void SetLyricAnim(int a) { lock (lk) state.LyricAnim = a; if (lyricShown != null) SendLyric(lyricShown); Fire(); }
    public void SetLyricLarge(bool on) { lock (lk) state.LyricSize = on ? 1 : 0; if (lyricShown != null) SendLyric(lyricShown); Fire(); }

    private void StartLyrics()
    {
        if (!lyricTimer.Enabled) lyricTimer.Start();
    }
    private void StopLyrics()
    {
        lyricTimer.Stop();
        np = null;
        // Disabling lyrics also clears the screen.
        if (lyricShown != null) SendLyric(null);
    }
    // 歌词要发得赶上显示时机:
    // 瞬间动画歌词已经显示时,新一句必须在当前可见时长之前到达。
    // 滚动/滚入动画需要一点播放器读取、序列化和传输余量。
    private static double AnimLead(int a) => a switch { 3 => 0.5, 8 => 0.5, 9 => 0.85, 10 => 0.8, 0 => 0.30, _ => 0.50 };
    private static double AnimBusy(int a, string text)
    {
        // Animations 0 and 10 are busy longer for longer text: 20 chars give 2.3 s, never below 1
        // s.
        return a is 0 or 10 ? Math.Max(1.0, text.Length * 0.10 + 0.3) : AnimLead(a) + 0.1;
    }

    private bool polling;
    private DateTime lastPlaying = DateTime.MinValue;
    private DateTime lastLyricSent = DateTime.MinValue, lastPoll = DateTime.MinValue;
    private DateTime presentAt = DateTime.MinValue;
    private bool presentVal;
    private void LyricTick()
    {
        if (Asleep) return;
        // 插拔检测每 5 秒一次
        if ((DateTime.Now - presentAt).TotalSeconds > 5) { presentAt = DateTime.Now; presentVal = IsPresent; }
        if (!presentVal) return;
        // Only one media read in flight, started at most every 0.5 s.
        if (!polling && (DateTime.Now - lastPoll).TotalSeconds > 0.5)
        {
            polling = true; lastPoll = DateTime.Now;
            NowPlaying.ReadAsync().ContinueWith(t => ui.Post(_ => { polling = false; GotNowPlaying(t.Result); }, null));
        }
        if (np is not { Playing: true })
        {
            // 暂停:5 秒内保留最后一句,之后清屏。
            if (lyricShown != null && (DateTime.Now - lastPlaying).TotalSeconds > 5) SendLyric(null);
            return;
        }
        lastPlaying = DateTime.Now;
        var s = State;
        // Looks ahead by the animation lead so a line arrives as it starts.
        double pos = np.Position + AnimLead(s.LyricAnim);
        // A null text means no line has started yet. With no lyrics the title and artist are
        // shown; before the first line, an empty string.
        string line = lines.LastOrDefault(x => x.t <= pos).text ?? (lines.Count == 0 ? np.Title + " - " + np.Artist : "");
        var show = line.Length == 0 ? "♪" : line;
        // 音箱还在传图/动画没播完就先等着——当前那句已经显示了
        if (show == lyricShown || Uploading != null || (DateTime.Now - lastLyricSent).TotalSeconds < AnimBusy(s.LyricAnim, lyricShown ?? "")) return;
        SendLyric(show);
    }

    private void GotNowPlaying(NowPlaying? n)
    {
        // Fires only when the title or play state changes, not on every poll.
        bool stateChanged = n?.Title != np?.Title || n?.Playing != np?.Playing;
        np = n;
        if (stateChanged) Fire();           // 歌词拿到/歌换了/暂停了 → 设置菜单顶部那行刷新
        if (n == null) return;
        // The \x01 separator keeps title and artist from merging into another song's key.
        string key = n.Title + "\x01" + n.Artist;
        if (key == lyricKey) return;
        lyricKey = key; lines = [];
        // A result that arrives after the song changed is dropped.
        Lyrics.FetchAsync(n).ContinueWith(t => ui.Post(_ => { if (lyricKey == key) { lines = t.Result; Fire(); } }, null));
    }

    private string? lyricKey = "", lyricShown;
    private bool lyricExited;   // 音箱发来 0x20 通知后,下一句前先重发一次文字显示模式
    private List<(double t, string text)> lines = [];
    private NowPlaying? np;
    private readonly System.Windows.Forms.Timer lyricTimer = new() { Interval = 50 };

    private void SendLyric(string? text)
    {
        lyricShown = text; lastLyricSent = DateTime.Now;
        var s = State;
        // Capped at 200 bytes, so 45-byte chunks give at most 5 packets: 100 bytes send as 45, 45
        // and 10.
        var buf = K20.Utf8(Lyrics.Clean(text ?? ""), 200);
        var chunks = new List<byte[]>();
        for (var o = 0; o < buf.Length; o += 45) chunks.Add(buf.Skip(o).Take(45).ToArray());
        if (chunks.Count == 0) chunks.Add([]);   // 清屏也发一包
        // Flag 1 shows text and 0 clears. The last bytes are the chunk count and total length.
        var hdr = new byte[] { text != null ? (byte)1 : (byte)0, (byte)s.LyricFont, (byte)s.LyricSize, (byte)s.LyricAlign, (byte)s.LyricDir, (byte)s.LyricAnim, (byte)chunks.Count, (byte)buf.Length };
        // The re-arm is used once, and only when there is text to show.
        bool rearm = lyricExited && text != null; lyricExited = false;
        link.Async(() =>
        {
            // Re-arm packet: flag 0 plus the five style fields, then a 50 ms pause before the
            // text.
            if (rearm) { link.Set(39, [0, .. hdr.Skip(1).Take(5), 1, 0, 1, 0]); Thread.Sleep(50); }
            for (int k = 0; k < chunks.Count; k++)
            {
                // Chunk numbers start at 1.
                link.Set(39, [.. hdr, (byte)(k + 1), (byte)chunks[k].Length, .. chunks[k]]);
                if (k < chunks.Count - 1) Thread.Sleep(10);
            }
        });
    }
}
