/*
 * Mirrors the speaker's settings in a locked K20State and drives the speaker over a serial link.
 * Setters change the local copy first, raise Changed, and then hand the matching Set command to
 * link.Async. Reload queries several setting blocks and replaces the whole state in one step.
 * Notifications from the device are merged on the UI context into a single Reload 0.5 s later. A
 * 50 ms timer polls now-playing info, fetches lyrics once per track, and sends the due line in
 * 45-byte chunks. Image upload runs in three phases: a start packet, one acknowledged packet per
 * chunk, and a CRC check.
 */
using System.Text;

namespace DeviceBattery;

/// 音箱的状态与操作。
/// 持有 K20Link(全部串口 IO)、K20State、歌词推送;状态变了发 <see cref="Changed"/>(已在 UI 线程)。
/// 切换类操作乐观地改本地状态并立刻刷新 UI,再静默下发给音箱(见 Apply)。
internal sealed class Speaker
{
    // MARK: - 状态

    private readonly K20Link link = new();
    /// <summary>
    /// Guards state and loaded. Readers get a Clone, so no caller ever holds the live object
    /// outside the lock.
    /// </summary>
    private readonly object lk = new();
    private K20State state = new();
    /// <summary>
    /// While true, LyricTick returns at once, so no polling or lyric sends happen.
    /// </summary>
    public static volatile bool Asleep;
    private readonly SynchronizationContext ui;
    private bool loaded;
    /// <summary>
    /// Keeps a burst of notifications down to one pending delayed Reload.
    /// </summary>
    private bool notifyPending;

    // 歌词
    private readonly System.Windows.Forms.Timer lyricTimer = new() { Interval = 50 };
    /// <summary>
    /// The lookup takes the last entry whose Time is at or below the position, so it relies on
    /// entries being in ascending time order.
    /// </summary>
    private List<(double Time, string Text)> lines = [];
    private string lyricKey = "";
    private NowPlaying? np;
    /// <summary>
    /// Text currently on the speaker's lyric screen; null when cleared.
    /// </summary>
    private string? lyricShown;
    private DateTime lastPlaying = DateTime.MinValue, lastLyricSent = DateTime.MinValue, lastPoll = DateTime.MinValue;
    private bool polling;

    // 在位检查每 5 秒才做一次
    private DateTime presentAt = DateTime.MinValue;
    private bool presentVal;

    // 每小时校一次时间
    private DateTime lastTimeSync = DateTime.MinValue;

    // 板子发来歌词动画退出的通知后置位,下一条歌词先补一条重置。
    private bool lyricExited;

    public event Action? Changed;
    public int? Uploading { get; private set; }
    public K20State State { get { lock (lk) return state.Clone(); } }
    public bool Loaded { get { lock (lk) return loaded; } }
    public bool LyricsEnabled { get; private set; }
    public bool IsPresent => K20.Present();    // 只看端点在不在,状态查询另算
    /// 开着歌词且读到曲目时,给托盘菜单用。
    public string? NowPlayingLine
    {
        get
        {
            if (!LyricsEnabled || np is null) return null;
            // Example: title "A", artist "B", no lyric lines, paused gives "A - B(没找到歌词,显示歌名)  ·
            // 暂停中".
            return $"{np.Title} - {np.Artist}{(lines.Count == 0 ? "(没找到歌词,显示歌名)" : "")}{(np.Playing ? "" : "  · 暂停中")}";
        }
    }

    public Speaker(SynchronizationContext ui)
    {
        this.ui = ui;
        // The handler posts to ui, so lyricExited and notifyPending are only touched on that
        // context.
        link.OnNotify += cmd =>
        {
            // 音箱那边改了设置会发通知;隔 0.5 秒合并成一次重读。
            // 命令 32 是歌词动画退出,记一笔,待会补一条重置。
            ui.Post(_ =>
            {
                if (cmd == 32) lyricExited = true;
                if (notifyPending) return;
                notifyPending = true;
                // The delay continuation does not run on ui, so it posts back before clearing the
                // flag and reloading.
                Task.Delay(500).ContinueWith(_ => ui.Post(_ => { notifyPending = false; Reload(); }, null));
            }, null);
        };
        LyricsEnabled = Settings.Bool("k20.lyrics", false);
        lyricTimer.Tick += (_, _) => LyricTick();
    }

    private void Fire() => Changed?.Invoke();

    /// 串口在才拉取;每小时顺带校一次时间。
    public void Refresh()
    {
        if (!IsPresent) return;
        // lastTimeSync starts at MinValue, so the first Refresh always syncs the clock.
        if ((DateTime.Now - lastTimeSync).TotalHours > 1) { lastTimeSync = DateTime.Now; SyncTime(); }
        Reload();
        if (LyricsEnabled) StartLyrics();
    }

    /// 一次读回整机设置。
    public void Reload()
    {
        link.Async(() =>
        {
            // Parsing into a clone and swapping it in under the lock means readers never see a
            // half-parsed state. If the base query fails, nothing changes and loaded stays as it
            // was.
            var s = State;
            var b = link.Query(0);
            if (b is null) return;
            s.ParseBase(b);
            var z = link.Query(1); if (z is not null) s.ParseScreen(z);
            var ls = link.Query(17); if (ls is not null) s.ParseLyricSettings(ls);
            var t = link.Query(18); if (t is not null) s.ParseText(t);
            var im = link.Query(16);
            // The first byte is a length prefix, clamped to the bytes actually received. Example:
            // [5,'h','e','l','l','o'] gives "hello".
            if (im is { Length: > 0 }) s.ImageName = Encoding.UTF8.GetString(im, 1, Math.Min(im[0], im.Length - 1));
            lock (lk) { state = s; loaded = true; }
            ui.Post(_ => Fire(), null);
        });
    }

    // MARK: - 下发设置(乐观更新 + 后台写)

    private void Apply(Action<K20State> f, Action<K20Link, K20State> send)
    {
        K20State s;
        // f runs under the lock, and send gets a snapshot that later edits cannot change.
        lock (lk) { f(state); s = state.Clone(); }
        // The UI updates before the write. The send result is not checked, and nothing is rolled
        // back.
        Fire();
        link.Async(() => send(link, s));
    }

    /// 托盘右键菜单里那行摘要字符。
    public string MenuStatus
    {
        get
        {
            if (!Loaded) return "读取中…";
            if (Uploading is int p) return $"传图 {p}%";
            var s = State;
            // LightMode 0 means off; otherwise it indexes LightModes at mode minus one. Example:
            // LightMode 3 reads LightModes[2].
            return (s.EqMode < K20.EqModes.Length ? K20.EqModes[s.EqMode] : "?").Replace("模式", "")
                + " · " + (s.LightMode == 0 ? "灯光关" : s.LightMode - 1 < K20.LightModes.Length ? K20.LightModes[s.LightMode - 1] : "?");
        }
    }

    public void SetEq(int v) => Apply(s => s.EqMode = v, (l, _) => l.Set(1, [(byte)v]));
    public void SetVoice(bool on) => Apply(s => s.Voice = on, (l, _) => l.Set(2, [(byte)(on ? 1 : 0)]));
    public void SetSmartLight(bool on) => Apply(s => s.SmartLight = on, (l, _) => l.Set(6, [(byte)(on ? 1 : 0)]));
    public void SetLightMode(int m) => Apply(s => s.LightMode = m, (l, _) => l.Set(7, [(byte)m]));

    /// 亮度/流速合一条(流速是 <see cref="K20.Cycles"/> 下标加一),和灯光模式一起发。
    public void SetLightDetail(int? brightness = null, int? speed = null)
        => Apply(s => { if (brightness is { } b) s.Brightness = b; if (speed is { } sp) s.Cycle = K20.Cycles[sp - 1]; },
                 (l, s) => l.Set(3, [(byte)s.LightMode, (byte)s.Brightness, (byte)s.Cycle, 0]));
    /// <summary>
    /// Sends two commands, 14 and 31, both with the colour in G, R, B order.
    /// </summary>
    public void SetLightColor(byte r, byte g, byte b) => Apply(s => s.Color = (r, g, b),
        (l, _) => { l.Set(14, [0, 1, g, r, b]); l.Set(31, [g, r, b]); });

    /// <summary>
    /// Theme is clamped into 0..8 before it indexes ThemeIndex. Colour bytes go in G, R, B order.
    /// </summary>
    private static byte[] ScreenParams(K20State s) => [
        (byte)(s.ScreenOn ? 1 : 0), s.ScreenColor.G, s.ScreenColor.R, s.ScreenColor.B,
        (byte)s.ScreenMode,
        (byte)s.Theme,
        (byte)s.ThemeIndex[Math.Clamp(s.Theme, 0, 8)],
    ];

    public void SetScreen(Action<K20State> f) => Apply(f, (l, s) => l.Set(9, ScreenParams(s)));

    /// 轮换名单:板子用 0 表示不轮换、1..9 表示槽位,界面里存的是
    /// bool[9],发送前在这里换算一次。
    public void SetThemeRotation(bool[] on) =>
        Apply(s => s.ThemeOn = (bool[])on.Clone(),
              (l, _) => l.Set(10, on.Select((x, i) => (byte)(x ? i + 1 : 0)).ToArray()));

    public void SyncTime()
    {
        link.Async(() =>
        {
            var n = DateTime.Now;
            // The year goes big-endian in two bytes. DayOfWeek is sent as .NET numbers it, with
            // Sunday as 0.
            link.Set(15, [(byte)(n.Year >> 8), (byte)(n.Year & 0xFF), (byte)n.Month, (byte)n.Day, (byte)(int)n.DayOfWeek, (byte)n.Hour, (byte)n.Minute, (byte)n.Second]);
        });
    }

    public void SetText(string text, bool dynamic, int align, int scroll, bool large)
    {
        // Text is cleaned and passed to K20.Utf8 with a limit of 48. The stored Text is decoded
        // from those same bytes, so local state matches what was sent.
        byte[] b = K20.Utf8(Lyrics.Clean(text), 48);
        Apply(s => { s.Text = Encoding.UTF8.GetString(b); s.TextDynamic = dynamic; s.TextAlign = align; s.TextScroll = scroll; s.TextLarge = large; s.ScreenMode = 1; s.ScreenOn = true; },
              (l, s) => { l.Set(40, [(byte)(dynamic ? 1 : 0), 0, (byte)(large ? 1 : 0), (byte)align, 0, (byte)(dynamic ? scroll : 0), (byte)b.Length, .. b]); l.Set(9, ScreenParams(s)); });
    }

    public void Shutdown() => link.Async(() => link.Set(8, [0x02]));

    /// 点缩略图:有图可传且不是当前那张就下传,否则直接切。
    public void SelectPreset(int theme, int i)
    {
        var s = State;
        // Uploads only when a send image exists and the slot does not already show that index;
        // otherwise it just switches the screen to that preset.
        if (K20.HasSend(theme, i) && s.ThemeIndex[theme] != i)
        {
            // A click during an upload is ignored.
            if (Uploading is not null) return;
            using var img = K20.Preset(theme, i, "send");
            if (img is not null && DotImage.Load(img, DotImage.Fit.Stretch, true) is { } d)
                Upload(DotImage.Make(d.Item1, d.Item2, false, false, 10 / 255f), theme, i);
        }
        else
        {
            SetScreen(st => { st.ScreenOn = true; st.ScreenMode = 0; st.Theme = theme; st.ThemeIndex[theme] = i; });
        }
    }

    /// 把一张图下到音箱上。theme/index 决定落在哪个槽位。
    public void Upload(DotImage img, int theme = 8, int index = 1)
    {
        // Setting 0 blocks re-entry and shows 0% at once.
        if (Uploading is not null) return;
        Uploading = 0; Fire();
        var data = img.Frames.Select(DotImage.Paged).ToList();
        link.Async(() =>
        {
            var err = DoUpload(data, img.Delay, theme, index, p => ui.Post(_ => { Uploading = p; Fire(); }, null));
            // Only the default slot, theme 8 and index 1, gets a name registered after a
            // successful upload.
            if (err is null && theme == 8 && index == 1)
            {
                // 默认槽位传完再登记一个图片名。
                var nm = K20.Utf8($"win_{DateTimeOffset.Now.ToUnixTimeSeconds()}", 54);
                link.Send(K20.UpImg, 5, [(byte)nm.Length, .. nm], false, null, 1.5);
            }
            // Uploading is always cleared and state reloaded; any error is shown in a message box.
            ui.Post(_ => { Uploading = null; Fire(); Reload(); if (err is not null) MessageBox.Show(err, "图片上传失败"); }, null);
        });
    }

    // 每一包都要应答;校验那步板子要算一遍 CRC,等得更久。
    private string? DoUpload(List<byte[]> frames, int delay, int theme, int index, Action<int> progress)
    {
        // Each frame is cut into 51-byte pieces tagged with its frame index. Example: a 120-byte
        // frame gives pieces of 51, 51 and 18 bytes.
        var chunks = new List<(int F, byte[] D)>();
        for (int i = 0; i < frames.Count; i++)
            for (int j = 0; j < frames[i].Length; j += 51)
                chunks.Add((i, [.. frames[i].Skip(j).Take(51)]));
        int length = frames.Sum(f => f.Length);
        // The delay is capped to fit the two delay bytes.
        int delayed = Math.Min(delay, 0xFFFF);

        // The start packet holds the slot (theme + 3), index, frame count, delay as 16 bits, total
        // length as 32 bits big-endian, fixed bytes, and the chunk count in one byte.
        var start = new byte[] { (byte)(theme + 3), (byte)index, (byte)frames.Count,
                                (byte)(delayed >> 8), (byte)(delayed & 0xFF),
                                (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length,
                                1, 0, 32, (byte)chunks.Count };
        var resp = link.Send(K20.UpImg, 1, start, true, K20.UpImg, 3);
        if (resp is null) return "音箱没有应答(开始阶段)";
        // The first reply byte decides the outcome: 0 continues, 3 means busy, anything else is a
        // rejection. An empty reply is reported as code 0xFF.
        if (resp is [3, ..]) return "音箱正在处理别的图片,稍后再试";
        if (resp is not [0, ..]) return $"音箱拒绝了上传(代码 {(resp.Length > 0 ? resp[0] : 0xFF)})";

        for (int i = 0; i < chunks.Count; i++)
        {
            var c = chunks[i];
            // The body holds the frame index, a 16-bit packet number counted across all frames,
            // the data length, and the data.
            byte[] body = [(byte)c.F, (byte)(i >> 8), (byte)(i & 0xFF), (byte)c.D.Length, .. c.D];
            bool ok = false;
            // Each packet gets up to three attempts; the first reply starting with 0 ends the
            // loop.
            for (int k = 0; k < 3 && !ok; k++)
            {
                var r = link.Send(K20.UpImg, 2, body, true, K20.UpImg, 3);
                ok = r is [0, ..];
            }
            if (!ok) return $"第 {i + 1}/{chunks.Count} 包没有成功";
            // Example: with 10 packets, finishing the third reports 30.
            progress((i + 1) * 100 / chunks.Count);
        }

        // The CRC covers all paged frames joined in order. It uses a 5-second wait instead of 3.
        uint crc = Crc32.Of(frames.SelectMany(f => f).ToArray());
        var verify = link.Send(K20.UpImg, 3, [(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc], true, K20.UpImg, 5);
        if (verify is null) return "音箱没有应答(校验阶段)";
        if (verify is not [0, ..]) return $"校验失败(代码 {(verify.Length > 0 ? verify[0] : 0xFF)})";
        return null;
    }

    // MARK: - 歌词

    public void SetLyrics(bool on)
    {
        // The choice is stored under "k20.lyrics" and read back by the constructor.
        LyricsEnabled = on;
        Settings.Set("k20.lyrics", on);
        if (on) StartLyrics(); else StopLyrics();
        Fire();
    }
    /// <summary>
    /// Resends the current line so the new animation or size shows at once.
    /// </summary>
    public void SetLyricAnim(int a) { lock (lk) state.LyricAnim = a; if (lyricShown is not null) SendLyric(lyricShown); Fire(); }
    public void SetLyricLarge(bool on) { lock (lk) state.LyricSize = on ? 1 : 0; if (lyricShown is not null) SendLyric(lyricShown); Fire(); }

    private void StartLyrics() { if (!lyricTimer.Enabled) lyricTimer.Start(); }
    /// <summary>
    /// Sends a clear only if something is on screen.
    /// </summary>
    private void StopLyrics() { lyricTimer.Stop(); np = null; if (lyricShown is not null) SendLyric(null); }

    /// 按动画种类提前多少秒切到下一行。
    private static double AnimLead(int a) => a switch { 3 => 0.5, 8 => 0.5, 9 => 0.85, 10 => 0.8, 0 => 0.3, _ => 0.5 };
    // 上一条动画还在跑时别发新的:动画 0 和 10 的时长跟字数走,其余比提前量多一点。
    private static double AnimBusy(int a, string text)
    {
        if (a != 0 && a != 10) return AnimLead(a) + 0.1;
        // Example: 12 characters gives 1.5 s; 5 characters gives max(1.0, 0.8) = 1.0 s.
        return Math.Max(1.0, text.Length * 0.1 + 0.3);
    }

    private void LyricTick()
    {
        if (Asleep) return;
        // Presence is checked at most every 5 seconds, and the cached value gates the rest of the
        // tick.
        if ((DateTime.Now - presentAt).TotalSeconds > 5) { presentAt = DateTime.Now; presentVal = IsPresent; }
        if (!presentVal) return;
        // Polls at most every 0.5 seconds, with only one read in flight at a time.
        if (!polling && (DateTime.Now - lastPoll).TotalSeconds > 0.5)
        {
            polling = true; lastPoll = DateTime.Now;
            NowPlaying.ReadAsync().ContinueWith(t => ui.Post(_ => { polling = false; GotNowPlaying(t.Result); }, null));
        }
        if (np is null || !np.Playing)
        {
            // The screen is cleared only after 5 seconds without playback, so short pauses keep
            // the line.
            if (lyricShown is not null && (DateTime.Now - lastPlaying).TotalSeconds > 5) SendLyric(null);
            return;
        }
        lastPlaying = DateTime.Now;
        var s = State;

        // Example: position 10.0 with animation 9 looks up lines at 10.85, so a line timed at 10.8
        // is chosen early.
        double pos = np.Position + AnimLead(s.LyricAnim);
        // With lyrics loaded but no line reached yet, text is empty and shows "♪". With no lyrics,
        // it shows title and artist.
        string text = lines.LastOrDefault(x => x.Time <= pos).Text ?? (lines.Count == 0 ? np.Title + " - " + np.Artist : "");
        var shown = text.Length == 0 ? "♪" : text;
        // Skips when the text is unchanged, during uploads, or while the previous line's animation
        // is still running. Busy time is measured from the previously shown text.
        if (shown == lyricShown || Uploading is not null || (DateTime.Now - lastLyricSent).TotalSeconds < AnimBusy(s.LyricAnim, lyricShown ?? "")) return;
        SendLyric(shown);
    }

    private void GotNowPlaying(NowPlaying? n)
    {
        // Only a change in title or playing state raises Changed; a position change alone does
        // not.
        bool changed = n?.Title != np?.Title || n?.Playing != np?.Playing;
        np = n;
        if (changed) Fire();
        if (n is null) return;
        string key = n.Title + "\u0001" + n.Artist;
        if (key == lyricKey) return;
        // Clears the old lines so the previous track's lyrics are not shown while fetching.
        lyricKey = key; lines = [];
        Lyrics.FetchAsync(n).ContinueWith(t => ui.Post(_ => { if (lyricKey == key) { lines = t.Result; Fire(); } }, null));
    }

    private void SendLyric(string? text)
    {
        lyricShown = text;
        lastLyricSent = DateTime.Now;
        var s = State;
        // Cleaned text is limited to 200 bytes and cut into 45-byte chunks. Example: 100 bytes
        // gives 45, 45 and 10, so the chunk count is 3.
        byte[] b = K20.Utf8(Lyrics.Clean(text ?? ""), 200);
        var chunks = new List<byte[]>();
        for (int i = 0; i < b.Length; i += 45) chunks.Add([.. b.Skip(i).Take(45)]);
        // A clear still sends one empty chunk so the header reaches the device.
        if (chunks.Count == 0) chunks.Add([]);
        // 第一字节:有歌词为 1,清屏为 0。
        var hdr = new byte[] { (byte)(text is null ? 0 : 1), (byte)s.LyricFont, (byte)s.LyricSize, (byte)s.LyricAlign, (byte)s.LyricDir, (byte)s.LyricAnim, (byte)chunks.Count, (byte)b.Length };
        // 板子发过歌词动画退出的通知后,先发一条关掉的把它重置,再发新歌词。
        bool rearm = lyricExited && text is not null;
        // The flag is reset even on a clear, but the resetting packet is sent only before real
        // text.
        lyricExited = false;
        link.Async(() =>
        {
            if (rearm)
            {
                // The reset packet has flag 0, copies font through animation from the header, then
                // fixed bytes.
                link.Set(39, [0, .. hdr.Skip(1).Take(5), 1, 0, 1, 0]);
                Thread.Sleep(50);                     // 隔开一点再发内容
            }
            for (int i = 0; i < chunks.Count; i++)
            {
                // Chunk numbers are 1-based and follow the shared header.
                link.Set(39, [.. hdr, (byte)(i + 1), (byte)chunks[i].Length, .. chunks[i]]);
                if (i < chunks.Count - 1) Thread.Sleep(10);   // 块之间稍隔一下
            }
        });
    }
}
