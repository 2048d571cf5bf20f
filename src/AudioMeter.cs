using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

namespace DeviceBattery;

public sealed class AudioMeter
{
    public static readonly AudioMeter Shared = new();

    private readonly object lk = new();
    private Music m = new();
    private readonly List<(double t, int n, double hit)> beatTimes = new();
    private string usedSelection = "";

    public string Mode { get; private set; } = "all";  // proc | gate | all | none
    private readonly object life = new();              // 开关串行：旧线程才停完，新线程不许起
    private volatile bool gateOpen = true;             // CAUTION: read on the WASAPI callback thread, written by the 120ms gate timer
    private readonly Dictionary<string, double> bad = new(); // 打不开或收不到声的设备 -> 到期前不再试
    private double lastAllZeroLog = -999;
    private readonly Dictionary<int, (ProcCapture cap, List<float> fifo)> procs = new();
    [ThreadStatic] public static bool LiveThread;

    double lastBeat, lastKick, lastTouch, lastData;
    bool running;
    WasapiCapture? cap;
    System.Threading.Timer? watchdog;
    long seq;
    int opens;
    double lastSound, soundStart;

    // 进程回环一直收到静音时改走整机回环 + 软件闸门的那组软件
    string? procMuteFor;
    int procMuteHits;
    float procPeak;

    int gating;
    double gateUntil;
    System.Threading.Timer? gate;

    static readonly Dictionary<string, string> names = new();
    static readonly Dictionary<string, double> logged = new();

    public static string SelectedDevice
    {
        get
        {
            string stored = Settings.String("lights.audioDevice");
            // A stored value that doesn't parse counts as no selection.
            return AudioPick.ParseDevice(stored).id == null ? "" : stored;
        }
    }

    // 播放设备走整机回环,录音设备直接采集
    public static CaptureDevice[] CaptureDevices()
    {
        var all = new List<CaptureDevice>();
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active))
                    using (d)
                        all.Add(new CaptureDevice(AudioPick.DeviceValue(flow == DataFlow.Capture, d.ID), Name(d), flow == DataFlow.Capture));
        }
        catch (Exception ex) { Log("枚举捕捉设备失败: " + ex.Message); }
        // false sorts before true, so playback devices come before recording devices.
        return all.OrderBy(d => d.input).ThenBy(d => d.title).ToArray();
    }

    public record CaptureDevice(string id, string title, bool input);

    private string? selectionNotice;
    public string? DeviceNotice => selectionNotice;

    private void DeviceStatus(string effective)
    {
        bool missing = SelectedDevice.Length > 0 && effective.Length == 0;
        string? note = missing ? "捕捉设备已断开，暂用系统默认；重新连接后自动恢复" : null;
        if (selectionNotice != note)
        {
            // A notice is posted only on disconnect, or on reconnect to a device. Returning to the
            // default with nothing selected stays silent.
            if (missing || effective.Length > 0)
            {
                string msg = note ?? "捕捉设备已重新连接";
                Log(msg);
                KeymapHud.Post(new KMHudInfo(L10n.L("音频捕捉"), "♪", L10n.L(msg), null));
            }
        }
        selectionNotice = note;
    }

    /// <summary>采集线程是否在跑。</summary>
    public bool Running { get { lock (lk) return running; } }
    public long Seq => Interlocked.Read(ref seq);

    /// <summary>系统计时器精度(ms),读不到时返回 0。</summary>
    public static double TimerResMs()
    {
        // The call reports 100 ns units, so 156250 becomes 15.625 ms. Failure or an exception
        // gives 0.
        try { return NtQueryTimerResolution(out _, out _, out uint cur) == 0 ? cur / 10000.0 : 0; } catch { return 0; }
    }
    [DllImport("ntdll.dll")] static extern int NtQueryTimerResolution(out uint min, out uint max, out uint cur);

    /// <summary>每个 tick 来一次。保鲜;30 秒没人来,采集自己停。</summary>
    public void Touch()
    {
        lock (lk)
        {
            lastTouch = Now.Seconds;
            if (running) return;
            // 刚失败过的 2 秒内不重试
            if (Now.Seconds - failedAt < 2) return;
            // running is set under the lock before the task starts, so concurrent Touch calls
            // start only one capture.
            running = true;
        }
        _ = Task.Run(Start);
    }

    // 这一刻人耳听得到的声音
    public bool Hearing { get { lock (lk) return running && Now.Seconds - lastData < 1 && Now.Seconds - lastSound < 1.5; } }

    /// <summary>已经响成这样过多久(0:没在响)。</summary>
    public double SoundFor
    {
        get { lock (lk)
            { double now = Now.Seconds;
              return running && now - lastData < 1 && now - lastSound < 0.8 ? now - soundStart : 0; } }
    }

    /// <summary>已经多久没有声音了(999:从没听过)。</summary>
    public double QuietFor { get { lock (lk) return running && lastData > 0 ? Now.Seconds - lastSound : 999; } }

    /// <summary>拿最近的 18 路频段,返回整段的电平;o 长度不够时只拷能拷的部分。</summary>
    public double Peek(double[] o)
    {
        lock (lk)
        {
            if (!running || lastData <= 0) { Array.Clear(o); return 0; }
            Array.Copy(m.Bands, o, Math.Min(o.Length, m.Bands.Length));
            return m.Level;
        }
    }

    /// <summary>一拍的当下状态。非实时线程给演示数据,还没听过返回只带 tune 的空状态。</summary>
    public Music Read(double now)
    {
        Music r; bool fresh; List<(double t, int n, double hit)> ts; double bt, kc;
        lock (lk) { fresh = running && lastData > 0; r = m.Clone(); ts = beatTimes.ToList(); bt = lastBeat; kc = lastKick; }
        // Threads that never set LiveThread always get the demo, since a ThreadStatic bool starts
        // false on each thread.
        if (!LiveThread) return Demo(now);
        if (!fresh) return new() { Tune = MusicStyle.Tune };
        r.Tune = MusicStyle.Tune;
        double wall = Now.Seconds;
        // Ages are measured against the clock at read time, not against the now parameter, which
        // only Demo uses.
        r.BeatAge = wall - bt;
        r.KickAge = wall - kc;
        r.Beats = ts.Select(b => (wall - b.t, b.n, b.hit)).ToArray();
        // Analyze stores the time of the newest history column in HistAge. Here it becomes an age.
        r.HistAge = Math.Max(0, wall - r.HistAge);  // 直方里最新那列已经滚了多久
        return r;
    }

    /// <summary>配置变了:在跑就停下,下一次 Touch 带着新配置起来。</summary>
    public void Reconfigure()
    {
        bool was;
        lock (lk) was = running;
        if (was) Stop();   // 下一次 Touch 带着新配置起来;idle 的灯不用现在拉一次
    }

    /// <summary>
    /// 进程回环模式下勾选的软件一直没有音频会话时,返回它们的名字,否则 null。
    /// </summary>
    public string? ProcIdleApps => procIdle != null && Running && Mode == "proc" ? procIdle : null;
    volatile string? procIdle;
    volatile string? procOpenFail;

    // 从混音线程起算,8 秒没有音频会话才报
    const double ProcIdleAfterS = 8;

    /// <summary>在跑就停下,下一次 Touch 重新起来。</summary>
    public void Wake() => Task.Run(() => { lock (lk) { if (!running) return; } Stop(); });


    // 开采集出错:记一笔,标记失败时间,别让线程挂掉
    void Start()
    {
        lock (life)
        {
            // Stop may have run while this call waited for life. Reopen relies on keepRunning
            // leaving running true.
            lock (lk) { if (!running) return; }   // 等锁期间被关掉了
            try { StartCore(); }
            catch (Exception ex)
            {
                CrashGuard.Report("音乐采集打开出错(接着跑)", ex, false);
                lock (lk) { running = false; failedAt = Now.Seconds; }
            }
        }
    }

    void StartCore()
    {
        string stored = SelectedDevice;
        // 选的设备不在了就回默认接着抓
        string selected = AudioPick.ResolveDevice(stored, CaptureDevices().Select(d => d.id));
        usedSelection = selected;
        DeviceStatus(selected);
        var (capture, want) = AudioPick.ParseDevice(selected);
        string[] apps = stored.Length == 0 ? AppAudio.Active : [];
        // In app-only mode with no active app, apps is empty, so no gate timer is created and
        // gateOpen stays false until StopCore. Capture runs but feeds only zeros, and Mode becomes
        // "none".
        bool onlyApps = stored.Length == 0 && apps.Length == 0 && AppAudio.OnlyApps && (Pro.Unlocked || Pro.TrialLeft > 0);
        // 进程回环要求 Windows ≥ 20348;这组软件进程回环只收到静音时改走整机回环 + 软件闸门
        if (apps.Length > 0 && Environment.OSVersion.Version.Build >= 20348 && procMuteFor != string.Join("|", apps))
        {
            StartProc(apps);
            return;
        }

        string? def = DefaultOutId();
        string? dev = want ?? def;
        try
        {
            // 上次默认设备收不到声时换过去的那台,默认设备没变就接着用它
            if (stored.Length == 0 && stick.dev != null && stick.dev == def && stick.use != null) dev = stick.use;
            usedDefault = def;
            usedOut = dev;
            outSeen = default;
            capLost = false;
            startedAt = Now.Seconds;
            lastRaw = 0; nextProbe = 0; silentLogged = false;

            capEn = new MMDeviceEnumerator();
            capDev = dev != null ? capEn.GetDevice(dev) : capEn.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // When dev is null the default endpoint is opened, so the ID is read back here.
            usedOut = capDev.ID;  // 钉死实际打开的设备 ID,watchdog 与它比对
            cap = capture
                ? new WasapiCapture(capDev)
                : new WasapiLoopbackCapture(capDev);
            sampleRate = cap.WaveFormat.SampleRate;

            // 浮点格式可能以 WaveFormatExtensible 的 SubFormat 给出;
            // FormatOf 对不支持的组合返回 None,回调里就什么都不读
            var wf = cap.WaveFormat;
            int ch = wf.Channels;
            bool isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat
                || (wf is WaveFormatExtensible ext
                    && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            var fmt = AudioPick.FormatOf(isFloat, wf.BitsPerSample);
            int frameBytes = AudioPick.BytesOf(fmt) * ch;
            gateOpen = apps.Length == 0 && !onlyApps;    // 有软件闸门时先关着,等闸门计时器开
            cap.DataAvailable += (_, e) =>
            {
                if (fmt == AudioPick.Fmt.None || ch <= 0) return;  // 不支持的位深:什么都不做,别读
                // A trailing partial frame is ignored.
                int f = e.BytesRecorded / frameBytes;
                // CAUTION: gateOpen read on the WASAPI callback thread; written by the 120ms gate timer thread
                bool open = gateOpen;  // 闸门关着就按 0 喂
                float peak = 0;
                for (int i = 0; i < f; i++)
                {
                    float v = AudioPick.Frame(e.Buffer, i, ch, fmt);
                    float a = v < 0 ? -v : v;
                    if (a > peak) peak = a;
                    Push(open ? v : 0f);
                }
                if (peak > 0.0003f) lastRaw = Now.Seconds;  // 设备活着的只看帧峰值,不看闸门
            };
            cap.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) { capLost = true; Log("采集被系统中断: " + e.Exception.Message); }
            };
            cap.StartRecording();
            Mode = onlyApps ? "none" : apps.Length == 0 ? "all" : "gate";
            int n = Interlocked.Increment(ref opens);
            Log($"{(capture ? "录音设备采集" : "整机回环")}已开启(第 {n} 次开):{Name(capDev)}"
                + (usedOut != def ? "(不是默认设备,默认是 " + Name(def) + ")" : "")
                + $" · {sampleRate:0} Hz {ch} 声道 {(isFloat ? "float" : "int")}{wf.BitsPerSample}"
                + (fmt == AudioPick.Fmt.None ? "(不支持的格式!)" : "")
                + " · " + Mode);
        }
        catch (Exception ex)
        {
            Log("采集打不开(" + Name(dev) + "): " + ex.Message);
            if (dev != null && dev != def)
            {
                // Only a non-default device is blacklisted, for 60 s. The default is always
                // retried.
                lock (bad) bad[dev] = Now.Seconds + 60;
                stick = default;
            }
            CloseCap();
            lock (lk) { running = false; failedAt = Now.Seconds; }
            return;
        }

        // 软件闸门:勾选的软件 1.5 秒内出过声才放行
        if (apps.Length > 0)
            gate = new System.Threading.Timer(_ =>
            {
                if (Interlocked.CompareExchange(ref gating, 1, 0) != 0) return;  // 上一次还没跑完
                try
                {
                    if (AppAudio.Sessions(apps).Any(x => x.peak > 0.002))
                        gateUntil = Now.Seconds + 1.5;
                    gateOpen = Now.Seconds < gateUntil;
                }
                catch { }
                finally { gating = 0; }
            }, null, 0, 120);

        watchdog = new System.Threading.Timer(_ =>
        {
            double touched;
            lock (lk) touched = lastTouch;
            // After 30 s without Touch, capture stops itself.
            if (Now.Seconds - touched > 30) { Stop(); return; }
            if (Interlocked.CompareExchange(ref reopening, 1, 0) != 0) return;  // 防重入
            try { CheckDevice(); }
            catch (Exception ex) { CrashGuard.Report("音乐采集 watchdog 出错(接着跑)", ex, false); }
            finally { reopening = 0; }
        }, null, 1000, 1000);
    }

    /// <summary>每秒查一次:设备选择变了、默认输出换了、采集断了、抓的设备一直没声音。</summary>
    void CheckDevice()
    {
        double now = Now.Seconds;
        string stored = SelectedDevice;
        string selected = AudioPick.ResolveDevice(stored, CaptureDevices().Select(d => d.id));
        if (selected != usedSelection) { Reopen("捕捉设备连接状态改变"); return; }

        string? def = DefaultOutId();
        // This only applies when following the default output. A new default must stay unchanged
        // for 1 s before capture reopens.
        if (selected.Length == 0 && def != null && def != usedDefault)
        {
            // 默认输出换了且稳住 1 秒再重开
            if (outSeen.id != def) outSeen = (def, now);
            else if (now - outSeen.at >= 1)
            {
                stick = default;
                Reopen($"默认输出设备换了({Name(usedDefault)} → {Name(def)})");
                return;
            }
        }
        else outSeen = default;

        // The 3 s grace keeps a stop raised during startup from causing an immediate reopen loop.
        if (capLost && now - startedAt > 3) { Reopen("采集断了"); return; }
        if (stored.Length > 0) return;   // 用户指定的设备不自动换

        // Silence counts from the later of the last loud frame and the start, so a fresh open gets
        // 3 s before probing.
        double quiet = now - Math.Max(lastRaw, startedAt);
        if (quiet < 3) { silentLogged = false; return; }
        if (now < nextProbe) return;
        nextProbe = now + 2;

        var meters = Meters();
        // With one device or none, and nothing loud, there is nothing to switch to.
        if (meters.Count < 2 && meters.All(e => e.peak <= 0.005)) return;
        bool broken = AudioPick.LoopbackBroken(usedOut, meters.Select(e => (e.id, e.peak)), 0.005);
        string? pick;
        lock (bad)
        {
            // A device whose meter moves while loopback stays silent is skipped for 60 s.
            if (broken) bad[usedOut!] = now + 60;
            pick = AudioPick.Choose(usedOut, meters.Select(e => (e.id, e.peak)), id => bad.TryGetValue(id, out var until) && until > now, 0.005);
        }
        string peaks = string.Join(" | ", meters.Select(e => $"{(e.id == usedOut ? "*" : "")}{e.name} {e.peak:0.000}"));
        if (pick != null)
        {
            Log($"抓的设备 {quiet:0} 秒没声音{(broken ? "(它的音量表在跳,回环收不到)" : "")},换去抓有声音的设备。各设备峰值:{peaks}");
            stick = (usedDefault, pick);
            Reopen("换设备");
            return;
        }
        bool anyLoud = meters.Any(e => e.peak > 0.005);
        // This logs once per silent stretch. When every device is quiet, it logs at most every 300
        // s.
        if (!silentLogged && (anyLoud || now - lastAllZeroLog > 300))
        {
            silentLogged = true;
            if (!anyLoud) lastAllZeroLog = now;
            Log($"抓的设备 {quiet:0} 秒没声音{(anyLoud ? ",没有可换的设备" : "")}。各设备峰值:{peaks}");
        }
    }

    /// <summary>各播放设备此刻的音量表峰值。</summary>
    static List<(string id, string name, double peak)> Meters()
    {
        var all = new List<(string id, string name, double peak)>();
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                try { all.Add((d.ID, Name(d), d.AudioMeterInformation.MasterPeakValue)); }
                catch { }
                finally { d.Dispose(); }
            }
        }
        catch { }
        return all;
    }

    static string Name(MMDevice d)
    {
        try
        {
            // ID itself can throw for a removed device, which gives "?".
            lock (names)
                if (names.TryGetValue(d.ID, out var known)) return known;
        }
        catch { return "?"; }
        string name;
        try { name = d.FriendlyName; } catch { name = "?"; }
        lock (names) names[d.ID] = name;
        return name;
    }

    static string Name(string? id)
    {
        if (id == null) return "默认设备";
        lock (names)
            if (names.TryGetValue(id, out var known)) return known;
        try
        {
            using var en = new MMDeviceEnumerator();
            using var d = en.GetDevice(id);
            return Name(d);
        }
        catch { return id.Length <= 12 ? id : id[^12..]; }
    }

    /// <summary>写灯光日志;同一句 60 秒内只写一次。</summary>
    internal static void Log(string s)
    {
        double now = Now.Seconds;
        lock (logged)
        {
            if (logged.TryGetValue(s, out var at) && now - at < 60) return;
            // Past 200 entries the whole cache is cleared, so recent lines may be written again
            // once.
            if (logged.Count > 200) logged.Clear();
            logged[s] = now;
        }
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [音乐] {s}\n");
        }
        catch { }
    }

    string? usedOut, usedDefault;
    (string? dev, string? use) stick;   // 默认设备是 dev 时改抓 use
    (string? id, double at) outSeen;
    volatile bool capLost;
    double startedAt, failedAt;
    double lastRaw, nextProbe;
    bool silentLogged;
    MMDeviceEnumerator? capEn;
    MMDevice? capDev;
    int reopening;   // 防 watchdog 重入
    string? procOut;
    Thread? mixer;
    volatile bool mixStop;
    ProcPacer? pacer;

    static string? DefaultOutId()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            using var d = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return d.ID;
        }
        catch { return null; }
    }

    /// <summary>
    /// 进程回环。每个程序的声音进各自的队列;混音线程按节拍器给的帧数把它们相加后送去分析。
    /// </summary>
    void StartProc(string[] apps)
    {
        // Process loopback is always analysed at 48000 Hz. Each queue is capped at 48000 samples,
        // one second.
        sampleRate = 48000;
        Mode = "proc";

        mixStop = false;
        procOut = null;
        lock (procs) pacer = new ProcPacer(48000);

        mixer = new Thread(() =>
        {
            // 只用单调时钟
            var sw = Stopwatch.StartNew();
            double nextScan = 0, nextLog = 10, lastLog = 0;
            int scanning = 0;
            long fed = 0;
            double idleSince = 0;   // 从什么时候起没有音频会话(-1 = 有会话)
            var precise = new HiResWait();

            while (!mixStop)
            {
                try
                {
                    double now = sw.Elapsed.TotalSeconds;
                    // The scanning flag allows only one Rescan at a time. A scan is due every 2 s.
                    if (now >= nextScan && Interlocked.CompareExchange(ref scanning, 1, 0) == 0)
                    {
                        nextScan = now + 2;
                        _ = Task.Run(() => { try { if (!mixStop) Rescan(apps); } catch (Exception ex) { CrashGuard.Report("进程回环重扫出错(接着跑)", ex, false); } finally { scanning = 0; } });
                    }

                    float[]? mixed = null;
                    int idle = 0;
                    lock (procs)
                    {
                        int backlog = 0;
                        foreach (var x in procs.Values) backlog = Math.Max(backlog, x.fifo.Count);
                        int n, drop;
                        (n, drop, idle) = pacer!.Tick(Now.Seconds, backlog);  // 这周期出几帧 / 丢积压几帧 / 补几帧静音
                        if (n > 0 || drop > 0)
                        {
                            if (n > 0) mixed = new float[n];
                            foreach (var (_, fifo) in procs.Values)
                            {
                                // The same drop is applied to every queue, so the apps stay
                                // aligned with each other. The mix is a plain sum, so it can
                                // exceed ±1.
                                if (drop > 0) fifo.RemoveRange(0, Math.Min(drop, fifo.Count));
                                int take = Math.Min(n, fifo.Count);
                                for (int i = 0; i < take; i++) mixed![i] += fifo[i];
                                fifo.RemoveRange(0, take);
                                // 每路最多留一秒
                                if (fifo.Count > 48000)
                                    fifo.RemoveRange(0, fifo.Count - 48000);
                            }
                        }
                    }
                    if (mixed != null)
                    {
                        float peak = 0;
                        foreach (float v in mixed)
                        {
                            Push(v);
                            float a = v < 0 ? -v : v;
                            if (a > peak) peak = a;
                        }
                        fed += mixed.Length;
                        if (peak > procPeak) procPeak = peak;
                    }
                    // Padding frames keep the analysis clock moving while the queues are empty, so
                    // levels fall instead of freezing.
                    for (int i = 0; i < idle; i++) Push(0f);
                    fed += idle;

                    if (now >= nextLog)
                    {
                        List<(int pid, ProcCapture.Stat st)> stats; long under, drops, pads; double target;
                        lock (procs)
                        {
                            stats = procs.Select(p => (pid: p.Key, st: p.Value.cap.TakeStat())).ToList();
                            under = pacer.Underruns; drops = pacer.Dropped; pads = pacer.Silence; target = pacer.TargetSec;
                            // All pacer counters restart after each log line, so every line covers
                            // only its own interval.
                            pacer.Underruns = pacer.Dropped = pacer.Silence = pacer.Out = 0;
                        }
                        double secs = now - lastLog;
                        string s = string.Join(" | ", stats.Select(x => x.st.Secs <= 0
                            ? $"pid {x.pid} 刚开"
                            : $"pid {x.pid} 实收 {x.st.Frames / x.st.Secs:0} 样本/秒(标称 48000)· {x.st.Packets / x.st.Secs:0.0} 包/秒、每包 {(x.st.Packets > 0 ? x.st.MinF : 0)}~{x.st.MaxF} 帧 · "
                              + $"间隔平均 {(x.st.Packets > 1 ? x.st.SumGapMs / (x.st.Packets - 1) : 0d):0.0} ms 最长 {x.st.MaxGapMs:0} ms · 静音包 {x.st.Silent} · 丢包标志 {x.st.Discont} · 位置跳 {x.st.PosJump} 帧"));
                        // drops * 1000 / 48000 turns frames into ms. For example, 4800 frames is
                        // 100 ms.
                        Log($"进程回环 {secs:0} 秒:{stats.Count} 路 · {s} · "
                            + $"匀速放:缓冲目标 {target * 1000:0} ms、见底重攒 {under} 次、丢积压 {drops * 1000 / 48000} ms、补静音 {pads * 1000 / 48000} ms、送分析 {fed / Math.Max(secs, 0.001):0} 样本/秒 · "
                            + $"计时器{(precise.HighRes ? "高精度 5ms" : "Sleep 10ms")}");
                        // 60 秒一行
                        nextLog = now + 60; lastLog = now; fed = 0;
                    }

                    int nSessions;
                    lock (procs) nSessions = procs.Count;
                    if (nSessions > 0) { if (procIdle != null) Log("勾选的软件有音频会话了,进程回环恢复"); idleSince = -1; procIdle = null; }
                    else if (idleSince < 0) { idleSince = now; }
                    else if (procIdle == null && now - idleSince >= ProcIdleAfterS)
                    {
                        string? fail = procOpenFail, apps2 = string.Join(", ", apps);
                        procIdle = string.Join(", ", apps.Select(AppAudio.Title));
                        Log(fail == null
                            ? $"进程回环 0 路:勾选的软件({apps2}){now - idleSince:0} 秒没有音频会话(没开 / 没在放;别的程序的声音按设置不听);音乐律动没有声音输入(不自动换来源,灯效窗口提示可改为跟随系统声音)"
                            : $"进程回环 0 路:勾选的软件({apps2})有音频会话但进程回环打不开:{fail};音乐律动没有声音输入(不自动换来源,灯效窗口提示可改为跟随系统声音)");
                    }
                }
                catch (Exception ex) { CrashGuard.Report("音乐混音线程出错(接着跑)", ex, false); Thread.Sleep(200); }
                if (precise.HighRes) precise.Ms(5);
                else Thread.Sleep(10);
                double touched;
                lock (lk) touched = lastTouch;
                // Stop runs on another task because StopCore joins this thread and waits on the
                // life lock. This thread just returns.
                if (Now.Seconds - touched > 30) { _ = Task.Run(Stop); return; }
            }
        }) { IsBackground = true, Name = "audio.mix" };
        mixer.Start();
        Log($"只抓勾选软件的声音(进程回环,第 {Interlocked.Increment(ref opens)} 次开):{string.Join(", ", apps)}");
    }

    /// <summary>每 2 秒刷一次:熄灭/新开会话的软件从 procs 里换进换出。</summary>
    void Rescan(string[] apps)
    {
        // 默认输出设备换了:已开的进程回环全部重开
        string? def = DefaultOutId();
        if (def != null && def != procOut)
        {
            // On the first scan procOut is null, so the output is only recorded.
            if (procOut != null)
            {
                Log("输出设备换了,进程回环重开");
                List<ProcCapture> old;
                lock (procs) { old = procs.Values.Select(p => p.cap).ToList(); procs.Clear(); }
                foreach (var c in old) c.Dispose();
            }
            procOut = def;
        }
        var list = AppAudio.Sessions(apps);
        var pids = list.Select(x => x.pid).ToHashSet();

        // 连续 3 次:进程回环只收到静音,而软件的音量表在跳 -> 这组软件改走整机回环 + 软件闸门
        float peak = Interlocked.Exchange(ref procPeak, 0);
        int running; lock (procs) running = procs.Count;
        if (running > 0 && peak < 0.00001f && list.Any(x => x.peak > 0.01))
        {
            // Three scans in a row, about 6 s, trigger the switch.
            if (++procMuteHits >= 3)
            {
                procMuteFor = string.Join("|", apps);
                procMuteHits = 0;
                Log("进程回环抓到的一直是静音,但勾选的软件(" + string.Join(", ", apps) + ")在出声:改用整机回环 + 软件闸门");
                // This runs on a task because Reconfigure joins the mixer. The next Touch restarts
                // capture, and StartCore then sees procMuteFor.
                _ = Task.Run(Reconfigure);
                return;
            }
        }
        else procMuteHits = 0;

        List<ProcCapture> gone;
        lock (procs)
        {
            gone = procs.Where(p => !pids.Contains(p.Key)).Select(p => p.Value.cap).ToList();
            foreach (var pc in gone) procs.Remove(pc.Pid);
        }
        foreach (var pc in gone) pc.Dispose();

        foreach (int pid in pids)
        {
            lock (procs) if (procs.ContainsKey(pid)) continue;
            if (mixStop) return;
            var c = ProcCapture.Open(pid, (pc, x) =>
            {
                lock (procs)
                {
                    // Data from a process already dropped from procs is discarded.
                    if (!procs.TryGetValue(pc.Pid, out var e)) return;
                    e.fifo.AddRange(x);
                    pacer?.Arrive(Now.Seconds, pc.LastGap);
                }
            }, out var why);
            if (c == null) { procOpenFail = $"pid {pid} {why}"; continue; }
            // 打开在锁外;开完再进锁看还要不要收
            procOpenFail = null;
            bool added;
            lock (procs)
            {
                // Stop or another scan may have acted while the capture was being opened. The
                // loser of that race is disposed below.
                added = !mixStop && !procs.ContainsKey(pid);
                if (added) procs[pid] = (c, new List<float>());
            }
            if (!added) c.Dispose();
        }
    }

    void Stop() => Stop(keepRunning: false);

    // keepRunning:重开时保持 running,免得 Touch 趁机再起一个采集
    void Stop(bool keepRunning)
    {
        lock (life) StopCore(keepRunning);
    }

    void StopCore(bool keepRunning)
    {
        // The watchdog and gate timers are disposed first so neither can reopen capture or reopen
        // the gate during teardown.
        watchdog?.Dispose(); watchdog = null;
        gate?.Dispose(); gate = null; gateOpen = true;  // CAUTION: written on gate timer thread, read on WASAPI callback thread
        CloseCap();
        mixStop = true;
        var t = mixer; mixer = null;
        // Join is skipped when StopCore runs on the mixer itself, which would otherwise wait on
        // its own exit. The 500 ms bound keeps Stop from hanging on a stuck mixer.
        if (t != null && t != Thread.CurrentThread) t.Join(500);
        List<ProcCapture> caps;
        lock (procs)
        {
            caps = procs.Values.Select(p => p.cap).ToList();
            procs.Clear();
        }
        foreach (var c in caps) c.Dispose();
        lock (lk)
        {
            if (!keepRunning) running = false;
            // Clearing lastData makes Peek, Read, Hearing and QuietFor report no data until the
            // next analysis.
            lastData = 0; m = new();
        }
        procIdle = null;
        Log($"采集已关闭(第 {opens} 次开的那次)");
        // 下次起来分析统计重新起算
        lock (analysisLock) anAt = -1;
    }

    void CloseCap()
    {
        try { cap?.StopRecording(); } catch { }
        try { cap?.Dispose(); } catch { }
        cap = null;
        try { capDev?.Dispose(); } catch { }
        capDev = null;
        try { capEn?.Dispose(); } catch { }
        capEn = null;
    }

    void Reopen(string why)
    {
        Log(why + ",重新开始采集");
        Stop(keepRunning: true);   // 保持 running,直接重开
        Start();
    }

    // ---- 分析 ----

    const int N = 2048;
    const int HopN = 512;
    double sampleRate = 48000;
    readonly float[] ring = new float[N];
    readonly double[] re = new double[N];
    readonly double[] im = new double[N];
    readonly double[] mag = new double[N / 2];
    int fill, sinceHop;
    /// <summary>
    /// This is the periodic Hann window, dividing by N rather than N − 1.
    /// </summary>
    static readonly double[] Win = Enumerable.Range(0, N).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N)).ToArray();

    double refDb = -40, refL = -30;
    double lastBass, fluxAvg, lastHist, prevBass;
    int histN;
    double histStep = 0.09;
    double lvl, bs, tr;
    double beatHit, kickHit;
    int beatN, kickN;
    double? bassSlow;
    double[]? prevDb;
    readonly double[] sm = new double[18];
    readonly double[] pk = new double[18];
    readonly double[] prevSm = new double[18];
    readonly double[] ownMax = Enumerable.Repeat(-40.0, 18).ToArray();
    readonly List<double> fluxHist = new();
    readonly List<double> bassHist = new();

    double colEdgeHz;
    (int from, int to)[] colEdges = [];
    double colRef = -40;
    readonly double[] colOwn = Enumerable.Repeat(-40.0, 24).ToArray();
    readonly double[] colSm = new double[24];
    readonly double[] colPk = new double[24];
    double[][] colHst = Enumerable.Range(0, 8).Select(_ => new double[24]).ToArray();
    double[][] hst = Enumerable.Range(0, 8).Select(_ => new double[18]).ToArray();

    readonly object analysisLock = new();
    double anAt = -1, anTop = -120, anPow;
    int anN, anSil, anBeat, anLines;
    float anPeak;
    readonly List<double> anDb = new();

    void Push(float v)
    {
        lock (analysisLock)
        {
            float a = v < 0 ? -v : v;
            if (a > anPeak) anPeak = a;
            ring[fill] = v;
            fill = (fill + 1) % N;
            // A 2048-sample window advanced every 512 samples overlaps by 75%.
            if (++sinceHop >= HopN)
            {
                sinceHop = 0;
                Analyze();
            }
        }
    }

    /// <summary>
    /// In-place radix-2 FFT. The length must be a power of two; N = 2048.
    /// </summary>
    static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal reordering, so the butterflies below can run in place.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int k = 0; k < n; k += len)
            {
                double cr = 1, ci = 0;
                for (int o = 0; o < len / 2; o++)
                {
                    int p = k + o, q = k + o + len / 2;
                    double tRe = re[q] * cr - im[q] * ci;
                    double tIm = re[q] * ci + im[q] * cr;
                    re[q] = re[p] - tRe;
                    im[q] = im[p] - tIm;
                    re[p] += tRe;
                    im[p] += tIm;
                    double nr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = nr;
                }
            }
        }
    }

    void Analyze()
    {
        double pow = 0;
        for (int i = 0; i < N; i++)
        {
            // fill always points at the oldest sample, so the window runs from oldest to newest.
            double v = ring[(fill + i) % N] * Win[i];
            re[i] = v;
            im[i] = 0;
            pow += v * v;
        }
        double rms = Math.Sqrt(pow / N);
        Fft(re, im);
        // Doubling gives a one-sided magnitude.
        for (int i = 0; i < N / 2; i++) mag[i] = 2 * Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
        // At 48000 Hz a bin is 48000 / 2048 = 23.4375 Hz. A hop is 512 / 48000 ≈ 10.7 ms, which
        // gives about 93.75 analyses per second.
        double binHz = sampleRate / N;
        double dt = HopN / sampleRate;

        // 18 路频段(40 Hz ~ 14 kHz),高频加一点补偿
        var db = new double[18];
        for (int b = 0; b < 18; b++)
        {
            // The bands are spaced logarithmically from 40 Hz (b = 0) to 40 * 350 = 14 kHz (b =
            // 18). At 48 kHz, band 0 spans 40–55 Hz and gets only bin 1.
            double lo = 40 * Math.Pow(350, b / 18.0), hi = 40 * Math.Pow(350, (b + 1) / 18.0);
            int from = Math.Max(1, (int)(lo / binHz)), to = Math.Max(from + 1, (int)(hi / binHz));
            double sum = 0;
            for (int k = from; k < Math.Min(to, N / 2); k++) sum += mag[k] * mag[k];
            sum /= to - from;
            // The + b * 2 tilt lifts band 17 by 34 dB relative to band 0.
            db[b] = 10 * Math.Log10(sum + 1e-12) + b * 2;
        }
        bool silent = rms < 0.0003;

        // 64 路原始谱(25 Hz ~ 16 kHz)
        var raw = Enumerable.Repeat(-120.0, 64).ToArray();
        if (!silent)
            for (int b = 0; b < 64; b++)
            {
                double lo = 25 * Math.Pow(640, b / 64.0), hi = 25 * Math.Pow(640, (b + 1) / 64.0);
                int from = Math.Max(1, (int)(lo / binHz)), to = Math.Max(from + 1, (int)(hi / binHz));
                double sum = 0;
                for (int k = from; k < Math.Min(to, N / 2); k++) sum += mag[k] * mag[k];
                raw[b] = 10 * Math.Log10(sum / (to - from) + 1e-12);
            }

        // 自动增益:整体参考 + 每路自己的参考
        double top = db.Max();
        var tune = MusicStyle.Tune;
        // The reference follows the loudest band instantly and sinks at RefDec dB per second.
        // Silent frames freeze it, so a pause doesn't inflate the gain.
        refDb = silent ? refDb : Math.Max(top, refDb - tune.RefDec * dt);
        refDb = Math.Max(refDb, 10);
        var rel = new double[18];
        for (int b = 0; b < 18; b++)
        {
            if (!silent) ownMax[b] = Math.Max(db[b], ownMax[b] - tune.RefDec * dt);
            rel[b] = db[b] - Math.Max(10, (1 - tune.Own) * refDb + tune.Own * ownMax[b]);
        }
        double relAvg = rel.Average();
        bool plain = tune.Own == 0 && tune.Con == 0;
        for (int b = 0; b < 18; b++)
        {
            double c = rel[b] + tune.Con * (rel[b] - relAvg);
            // In plain mode a band maps linearly from refDb − Win (0) to refDb (1). Otherwise the
            // contrast-adjusted rel is mapped over the same Win width. Gamma is applied after
            // clamping.
            double target = silent ? 0 : Math.Pow(Math.Max(0, Math.Min(1, plain ? (db[b] - (refDb - tune.Win)) / tune.Win : (c + tune.Win) / tune.Win)), tune.Gamma);
            if (tune.Gains != null) target = Math.Min(1, target * tune.BandGain(b));
            // The rise moves a fraction Attack of the gap per hop. The fall is linear at Fall
            // units per second, so its speed does not depend on the hop rate.
            sm[b] = target > sm[b] ? sm[b] + (target - sm[b]) * tune.Attack : Math.Max(target, sm[b] - tune.Fall * dt);
            pk[b] = Math.Max(sm[b], pk[b] - 0.55 * dt);
        }

        // 整体电平
        double levelDb = 20 * Math.Log10(Math.Max(rms, 1e-7));
        refL = silent ? refL : Math.Max(levelDb, refL - 2 * dt);
        refL = Math.Max(refL, -45);
        // The level maps a 20 dB window under refL onto 0..1. For example, levelDb = refL − 10
        // gives 0.5^1.5 ≈ 0.35.
        double level = silent ? 0 : Math.Pow(Math.Max(0, Math.Min(1, (levelDb - (refL - 20)) / 20)), 1.5);
        lvl += (level - lvl) * (level > lvl ? 0.5 : tune.Release);

        // 低音能量(40~160 Hz)与一秒的平均
        double bass = 0;
        // At 48 kHz this sums bins 1..5, about 23–140 Hz. Math.Max(2, …) keeps at least bin 1 at
        // any rate.
        for (int k = Math.Max(1, (int)(40 / binHz)); k < Math.Max(2, (int)(160 / binHz)); k++) bass += mag[k] * mag[k];
        bassHist.Add(bass);
        // (int)(1 / dt) is 93 entries at 48 kHz, so bassHist and fluxHist each cover about one
        // second.
        if (bassHist.Count > (int)(1 / dt)) bassHist.RemoveAt(0);
        double bassAvg = bassHist.Average();
        double now = Now.Seconds;
        double low = (sm[0] + sm[1] + sm[2]) / 3;
        bs += (low - bs) * (low > bs ? 0.8 : 0.15);
        tr += (sm.Skip(12).Sum() / 6 - tr) * 0.3;
        double bassDb = 10 * Math.Log10(bass + 1e-12);
        // The first frame seeds the average. After that it is an exponential average with a 0.33 s
        // time constant, and kick is how many dB the current bass sits above it.
        bassSlow = bassSlow is double slow ? slow + (bassDb - slow) * (1 - Math.Exp(-dt / 0.33)) : bassDb;
        double kick = bassDb - bassSlow.Value;

        // 频谱通量
        double flux = 0;
        if (prevDb != null)
            for (int b = 0; b < 18; b++) flux += Math.Max(0, db[b] - prevDb[b]);
        flux /= 18;
        prevDb = db;
        fluxHist.Add(flux);
        if (fluxHist.Count > (int)(1 / dt)) fluxHist.RemoveAt(0);
        double fluxMean = fluxHist.Average();
        double fluxSd = Math.Sqrt(fluxHist.Sum(f => (f - fluxMean) * (f - fluxMean)) / fluxHist.Count);
        double rise = 0;
        for (int b = 0; b < 18; b++)
        {
            rise += Math.Max(0, sm[b] - prevSm[b]);
            prevSm[b] = sm[b];
        }
        fluxAvg += (rise - fluxAvg) * 0.05;

        // 鼓点
        bool beat = false;
        if (tune.NewBeat)
        {
            if (!silent && now - lastBeat > tune.Gap)
            {
                if (kick > tune.KickDb && bass > prevBass)
                {
                    beat = true; beatN++;
                    // At the threshold the hit is 0.4. At KickDb + 3 dB it is 0.9, and from KickDb
                    // + 3.6 dB it is clamped to 1.
                    beatHit = Math.Min(1, 0.4 + (kick - tune.KickDb) / 6);
                    // Only bass-driven beats set lastBass. The old path suppresses flux beats for
                    // 1.5 s after one.
                    lastBass = now;
                }
                else if (flux > fluxMean + tune.FluxK * fluxSd && flux > tune.FluxMin)
                {
                    beat = true; beatN++;
                    beatHit = Math.Min(1, 0.3 + (flux - tune.FluxMin) / 10);
                }
            }
        }
        else
        {
            if (!silent && bass > bassAvg * tune.OldRatio && bass > prevBass && now - lastBeat > 0.22 && low > 0.25)
            {
                beat = true; beatN++;
                beatHit = Math.Min(1, (bass / Math.Max(bassAvg, 1e-12) - tune.OldRatio) / 2 + 0.4);
                lastBass = now;
            }
            if (!beat && !silent && now - lastBass > 1.5 && rise > Math.Max(tune.OldFluxMin, fluxAvg * tune.OldFluxK) && now - lastBeat > 0.3)
            {
                beat = true; beatN++;
                beatHit = Math.Min(1, rise / 3);
            }
        }

        // 底鼓
        bool kicked = false;
        if (!silent)
        {
            if (tune.NewBeat)
            {
                if (kick > tune.KickDb && bass > prevBass && now - lastKick > tune.Gap)
                {
                    kicked = true;
                    kickHit = Math.Min(1, 0.4 + (kick - tune.KickDb) / 6);
                }
            }
            else if (bass > bassAvg * tune.OldRatio && bass > prevBass && now - lastKick > 0.22 && low > 0.25)
            {
                kicked = true;
                kickHit = Math.Min(1, (bass / Math.Max(bassAvg, 1e-12) - tune.OldRatio) / 2 + 0.4);
            }
        }
        if (kicked) kickN++;
        prevBass = bass;

        // 24 列(40 Hz ~ 12 kHz),采样率变了才重算边界
        if (colEdgeHz != binHz)
        {
            colEdgeHz = binHz;
            var edges = new List<(int from, int to)>();
            int next = 1;
            for (int c = 0; c < 24; c++)
            {
                double lo = 40 * Math.Pow(300, c / 24.0), hi = 40 * Math.Pow(300, (c + 1) / 24.0);
                // Starting each column at the previous column's end keeps columns from overlapping
                // and gives each at least one bin. At 48 kHz the lowest columns are one bin wide.
                int from = Math.Max(next, (int)(lo / binHz));
                int to = Math.Min(N / 2, Math.Max(from + 1, (int)(hi / binHz)));
                edges.Add((from, to));
                next = to;
            }
            colEdges = edges.ToArray();
        }
        var colDb = new double[24];
        for (int c = 0; c < 24; c++)
        {
            var (from, to) = colEdges[c];
            double sum = 0;
            for (int k = from; k < Math.Max(from + 1, to); k++)
            {
                int bin = Math.Min(k, N / 2 - 1);
                sum += mag[bin] * mag[bin];
            }
            colDb[c] = 10 * Math.Log10(sum / Math.Max(1, to - from) + 1e-12) + c;
        }
        if (!silent) colRef = Math.Max(colDb.Max(), colRef - 6 * dt);
        colRef = Math.Max(colRef, 10);
        var colRel = new double[24];
        for (int c = 0; c < 24; c++)
        {
            if (!silent) colOwn[c] = Math.Max(colDb[c], colOwn[c] - 6 * dt);
            colRel[c] = colDb[c] - Math.Max(10, 0.3 * colRef + 0.7 * colOwn[c]);
        }
        double colAvg = colRel.Average();
        for (int c = 0; c < 24; c++)
        {
            double v = colRel[c] + 0.3 * (colRel[c] - colAvg);
            double target = silent ? 0 : Math.Pow(Math.Max(0, Math.Min(1, (v + tune.ColWin) / tune.ColWin)), 2.2);
            if (tune.Gains != null) target = Math.Min(1, target * tune.ColGain(c));
            colSm[c] = target > colSm[c] ? colSm[c] + (target - colSm[c]) * tune.Attack : Math.Max(target, colSm[c] - tune.Fall * dt);
            colPk[c] = Math.Max(colSm[c], colPk[c] - 0.55 * dt);
        }

        // 直方:最新一列在最前,留 8 列
        if (now - lastHist > 0.09)
        {
            histStep = Math.Max(0.09, Math.Min(0.25, now - lastHist));
            lastHist = now;
            histN++;
            // New outer arrays are built instead of shifting in place, and the head column is a
            // clone. A Music already published keeps its own history and never sees later columns.
            hst = new[] { (double[])sm.Clone() }.Concat(hst.Take(7)).ToArray();
            colHst = new[] { (double[])colSm.Clone() }.Concat(colHst.Take(7)).ToArray();
        }

        lock (lk)
        {
            if (kicked) lastKick = now;
            if (beat)
            {
                lastBeat = now;
                // Newest beat first, at most 6 kept.
                beatTimes.Insert(0, (now, beatN, beatHit));
                if (beatTimes.Count > 6) beatTimes.RemoveAt(6);
            }
            m = new Music
            {
                Bands = (double[])sm.Clone(),
                Raw = raw,
                Cols = (double[])colSm.Clone(),
                ColPeaks = (double[])colPk.Clone(),
                ColHist = colHst,
                Peaks = (double[])pk.Clone(),
                Hist = hst,
                Level = lvl,
                Bass = bs,
                Treble = Math.Min(1, tr * 1.3),
                BeatN = beatN,
                BeatHit = beatHit,
                KickN = kickN,
                KickHit = kickHit,
                HistN = histN,
                HistStep = histStep,
                HistAge = lastHist,
            };
            lastData = now;
            if (!silent)
            {
                // A gap of more than 0.8 s starts a new sound stretch for SoundFor.
                if (now - lastSound > 0.8) soundStart = now;
                lastSound = now;
            }
        }
        Interlocked.Increment(ref seq);
        AnStat(now, rms, silent, beat);
    }

    /// <summary>分析统计:前 40 行每 30 秒一行,之后每 5 分钟一行。</summary>
    void AnStat(double now, double rms, bool silent, bool hit)
    {
        // This is a percentile over the sorted anDb. With 100 entries, q = 0.5 reads index 50. An
        // empty list gives −120.
        double P(double q) => anDb.Count == 0 ? -120 : anDb[Math.Min(anDb.Count - 1, (int)(q * anDb.Count))];
        void Reset()
        {
            anN = anSil = anBeat = 0;
            anPow = 0;
            anTop = -120;
            anPeak = 0;
            anDb.Clear();
        }

        // The first call after a reset only stamps the start time, so each line covers a full
        // interval.
        if (anAt < 0)
        {
            anAt = now;
            Reset();
            return;
        }
        anN++;
        if (silent) anSil++;
        if (hit) anBeat++;
        double levelDb = 20 * Math.Log10(Math.Max(rms, 1e-7));
        anPow += rms * rms;
        if (levelDb > anTop) anTop = levelDb;
        if (!silent) anDb.Add(levelDb);
        double secs = now - anAt;
        if (secs < (anLines < 40 ? 30 : 300)) return;
        anDb.Sort();
        // This is the mean power over all updates, silent ones included, in dB.
        double avg = 10 * Math.Log10(Math.Max(anPow / Math.Max(1, anN), 1e-14));
        double peak = 20 * Math.Log10(Math.Max(anPeak, 1e-7));
        Log($"分析 {secs:0} 秒({(Mode == "proc" ? "进程回环" : Mode == "gate" ? "整机回环 + 软件闸门" : "整机回环")} · {sampleRate:0} Hz):更新 {anN / secs:0.0} 次/秒 · 电平 RMS 平均 {avg:0.0} dBFS、"
            + $"有声段 10%/50%/90% = {P(0.1):0}/{P(0.5):0}/{P(0.9):0} dBFS(动态 {P(0.9) - P(0.1):0} dB)、最响 {anTop:0.0}、峰值 {peak:0.0} dBFS · 静音跳 {anSil * 100.0 / Math.Max(1, anN):0}% · "
            + $"自动增益参考 响度 {refL:0} / 频谱 {refDb:0} dB · 鼓点 {anBeat} 次 · 计时精度 {TimerResMs():0.0} ms");
        anLines++;
        anAt = now;
        Reset();
    }

    /// <summary>演示用的合成节拍(122 BPM):底鼓每拍,军鼓隔拍。</summary>
    public static Music Demo(double now)
    {
        // This is 60 / 122 seconds, the length of one beat at 122 BPM.
        const double beatLen = 0.4918032786885246;
        var r = new Music();
        // The demo timeline wraps every 10000 s.
        double t = now % 10000;
        double bi = Math.Floor(t / beatLen);
        double age = t - bi * beatLen;
        double kickEnv = Math.Exp(-age * 7);
        double snareEnv = (int)bi % 2 == 1 ? Math.Exp(-age * 9) : 0;

        double Band(double tt, int b)
        {
            double f = b / 17.0;
            double n = Math.Floor(tt / beatLen);
            double a = tt - n * beatLen;
            double kick = Math.Exp(-a * 7);
            double snare = (int)n % 2 == 1 ? Math.Exp(-a * 9) : 0;
            double baseLine = 0.55 - 0.3 * f + 0.18 * Math.Sin(tt * 1.3 + f * 5) + 0.12 * Math.Sin(tt * 3.1 - f * 9);
            double noise = 0.18 * (Hash(tt * 14, b) - 0.5);
            return Math.Max(0, Math.Min(1, baseLine + noise + kick * 0.5 * Math.Exp(-f * 6) + snare * 0.45 * Math.Exp(-Math.Pow((f - 0.6) / 0.25, 2))));
        }

        r.Bands = Enumerable.Range(0, 18).Select(b => Band(t, b)).ToArray();
        r.Peaks = Enumerable.Range(0, 18).Select(b => Enumerable.Range(0, 6).Max(j => Band(t - j * 0.12, b))).ToArray();
        r.Hist = Enumerable.Range(0, 8).Select(j => Enumerable.Range(0, 18).Select(b => Band(t - j * 0.09, b)).ToArray()).ToArray();
        // Maps the 24 columns onto the 18 bands by rounding. For example, c = 0 gives band 0, c =
        // 12 gives round(8.87) = 9, and c = 23 gives band 17.
        int[] cb = Enumerable.Range(0, 24).Select(c => (int)Math.Round(c / 23.0 * 17)).ToArray();
        r.Cols = cb.Select(b => r.Bands[b]).ToArray();
        r.ColPeaks = cb.Select(b => r.Peaks[b]).ToArray();
        r.ColHist = r.Hist.Select(h => cb.Select(b => h[b]).ToArray()).ToArray();
        r.Level = 0.5 + 0.25 * kickEnv + 0.1 * Math.Sin(t * 0.7);
        r.Bass = 0.35 + 0.6 * kickEnv;
        r.Treble = 0.4 + 0.3 * snareEnv + 0.1 * Math.Sin(t * 2.3);
        r.BeatN = (int)bi;
        r.BeatAge = age;
        // Every fourth beat is accented.
        r.BeatHit = (int)bi % 4 == 0 ? 1 : 0.7;
        r.KickN = r.BeatN;
        r.KickAge = age;
        r.KickHit = r.BeatHit;
        // Four most recent beats, newest first, with ages one beat apart.
        r.Beats = Enumerable.Range(0, 4).Select(j => (age + j * beatLen, (int)bi - j, (int)(bi - j) % 4 == 0 ? 1.0 : 0.7)).ToArray();
        return r;
    }

    /// <summary>确定性的伪随机数,0..1。</summary>
    internal static double Hash(double x, int salt)
    {
        // The cast to long truncates x, so every x with the same integer part gives the same
        // value. Demo passes tt * 14, so its noise changes about 14 times a second.
        uint h = (uint)((long)x * 374761393L + salt * 668265263L);
        uint g = (h ^ h >> 13) * 1274126177u;
        // Dividing by uint.MaxValue maps the hash onto 0..1 with both ends included.
        return (g ^ g >> 16) / 4294967295.0;
    }
}
