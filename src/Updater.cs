using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DeviceBattery;

// ==========================================================
// Updater — 自更新
//   发布描述 /data/releases.json(官网) + /data/releases-beta.json(测试版线,开了才拉)。
//   挑一个比本机新的,按下载渠道排好下载源,测速、续传、换源,sha256 校验后解出 Peldera.exe
//   (和 WebView2Loader.dll)替换本机的;旧版留成 Peldera.old.exe。
// ==========================================================
sealed class Updater {
    public static readonly Updater Shared = new Updater();
    static readonly Uri Site = new Uri("https://updates.example/");
    static readonly Uri Feed = new Uri(Site, "data/releases.json");
    static readonly Uri BetaFeed = new Uri(Site, "data/releases-beta.json"); // 测试版线

    public UpdateCore.Entry? Available { get; private set; }
    public string State { get; private set; } = "";   // "" 空闲 | "下载 37%" | "安装" | "失败:接收失败"

    public event Action? Changed;

    /// <summary>用户的“下载渠道”(菜单里那个子菜单):auto 看时区 / china 国内优先 / global 海外优先</summary>
    public const string ChannelKey = "update.channel";

    /// <summary>用户是否开了“接收测试版更新”(管理菜单里那项)</summary>
    public const string BetaKey = "update.beta";

    static string Platform => "win";
    DateTime lastCheck = DateTime.MinValue;
    bool busy;
    CancellationTokenSource? dlCancel;   // 下载中改了“接收测试版更新”就取消它 — 否则下完一个用不到的包
    SynchronizationContext? ui;
    JsonArray? lastOfficial, lastBeta;            // 上一次拉到的两条线,生成更新记录用

    /// <summary>
    /// Must run before Check, Install or Set, since they post through ui.
    /// </summary>
    public void Start(SynchronizationContext ctx) {
        ui = ctx;
        // 上次更新后留下的文件(Windows 不让删正在跑的 exe):后台清 — 短时间删不掉就晚点删
        Task.Run(async () => {
            // Up to 20 tries 500 ms apart, about 10 seconds while the previous process may still
            // hold the file.
            for (int i = 0; i < 20 && File.Exists(OldExe); i++)
                try { File.Delete(OldExe); } catch { await Task.Delay(500); }
        });
        Task.Run(() => { try { if (File.Exists(OldLoader)) File.Delete(OldLoader); } catch { } });
        Task.Run(WebView2Native.CleanStaleRuntimes);
        Task.Run(CheckApplied);
        // 21600 seconds is a 6-hour poll.
        var timer = new System.Windows.Forms.Timer { Interval = 21600 * 1000 };
        timer.Tick += (_, _) => Check();
        timer.Start();
        // The first check waits 10 seconds after start and runs on the UI thread like the timer's.
        _ = Task.Delay(10000).ContinueWith(t => ui.Post(_ => Check(), null));
    }

    /// <summary>用户把管理菜单点开时调;距上次检查超过 1 小时就再查一次(“打开菜单即查”,不等下一次定时轮询)。</summary>
    public void CheckIfStale() { if ((DateTime.Now - lastCheck).TotalHours > 1) Check(); }

    /// <summary>外面改了<see cref="BetaKey"/>后调一下:立刻重新看一遍,而不是拖到 6 小时的下一次轮询。
    /// 关掉时如果提示的是测试版(且还没在安装),就取消下载、撤掉提示。</summary>
    public void SetBeta(bool on) {
        Settings.Set(BetaKey, on);
        Log($"接收测试版更新 {(on ? "开" : "关")}(本机 v{Current} 构建 {Build} {Built})");
        // A beta that is already installing is left to finish. The cancel makes Install's cancel
        // branch run Check again.
        if (!on && (Available?.Beta ?? false) && State != "安装") { dlCancel?.Cancel(); Available = null; State = ""; Changed?.Invoke(); }
        Check();
    }

    static HttpClient Http(TimeSpan? timeout = null) {
        var c = Compat.NewHttp(timeout ?? TimeSpan.FromMinutes(10), null);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Peldera/" + Current);
        return c;
    }

    // 抓一份,单个失败(404/没网/解析不了)就按没有:一条线挂了/没有,另一条还能给提示;都没拉到才算检查失败
    static async Task<JsonArray?> Fetch(Uri? u) {
        try {
            using var h = Http(TimeSpan.FromSeconds(15));
            return JsonNode.Parse(await h.GetStringAsync(u + "?t=" + DateTime.UtcNow.Ticks)) as JsonArray;   // 就想拿到最新
        } catch (Exception ex) { Compat.NoteNetError(ex, "检查更新"); return null; }   // 上报带上调用方,免得混在别的下载失败里猜
    }
    public void Check(Action<bool?>? done = null) {
        lastCheck = DateTime.Now;   // 手动点“检查更新”也会更新时间(反正刚查过不该立刻再自动查)
        // Captured once for the fetches. The current setting is checked again on the UI thread,
        // because it can change while the request is in flight.
        var beta = BetaOn;   // 算候选的阶段也得带着这个开关
        _ = Task.Run(async () => {
            // Both requests start before either is awaited, so they run in parallel.
            var offTask = Fetch(Feed);                                                // 官网发布描述
            var betTask = beta ? Fetch(BetaFeed) : Task.FromResult<JsonArray?>(null);   // 测试版线(只有开了才拉)
            var off = await offTask;
            var bet = await betTask;
            // done(null) means the check failed; done(false) means the feeds were read but nothing
            // newer was found.
            if (off == null && bet == null) { if (done != null) ui.Post(_ => done(null), null); return; }   // 两条线都没拉到 = 检查失败
            var cands = UpdateCore.Candidates(off, bet, Platform, Site);
            // A feed that failed this time keeps its previous copy for the changelog.
            if (off != null) lastOfficial = off;
            if (bet != null) lastBeta = bet;
            var pick = UpdateCore.Pick(cands, Current, Built, beta);
            ui.Post(_ => {
                // While an install runs, Available is left alone so the entry being installed is
                // not swapped out from under it.
                if (busy) { done?.Invoke(Available != null); return; }
                if (!BetaOn && (pick?.Beta ?? false)) pick = null;   // 拉取途中关掉了测试版:别再提示测试版
                // Entries are compared by sha256, so re-finding the same build neither logs nor
                // raises Changed again.
                var changed = Available?.Sha256 != pick?.Sha256;
                Available = pick;
                if (changed) {
                    // A failure message is cleared only when a different build is offered;
                    // otherwise it stays so the menu keeps showing "retry".
                    if (State.StartsWith("失败")) State = "";
                    var newestOff = cands.FirstOrDefault(c => !c.Beta);
                    var newestBet = cands.FirstOrDefault(c => c.Beta);
                    Log($"官网最新 {(newestOff != null ? "v" + newestOff.Version : off == null ? "读不到" : "无")}"
                        + (beta ? $",测试版最新 {(newestBet != null ? $"{newestBet.Tag}({newestBet.Built})" : bet == null ? "读不到" : "无")}" : "")
                        + $",本机 v{Current}({Built});提示 {(pick != null ? pick.Beta ? $"测试版 {pick.Tag}" : $"v{pick.Version}" : "无")}");
                    Changed?.Invoke();
                }
                done?.Invoke(Available != null);
            }, null);
        });
    }

    /// <summary>弹出更新记录窗口;已经在下载/安装/失败时直接执行 install。</summary>
    public void PromptInstall(IWin32Window owner, Action install) {
        var rel = Available; if (rel == null) return;
        if (State != "") { install(); return; }
        var changelog = UpdateCore.CollectLog(lastOfficial, rel.Beta ? lastBeta : null, Platform, Current, Built, rel);
        var localBeta = UpdateCore.LocalBetaTag(lastBeta, Platform, Current, Built);
        UpdateForm.Open(rel, changelog, localBeta != null ? L10n.L("测试版 {0}", localBeta) : "v" + Current, install, owner);
    }

    /// <summary>托盘菜单里更新那一项的标题;没有可用更新时为 null。</summary>
    public string? MenuTitle {
        get {
            if (Available == null) return null;
            if (State == "") return Available.Beta ? L10n.L("更新到测试版 {0}…", Available.Tag) : L10n.L("更新到 v{0}…", Available.Version);
            // The three-character "失败:" prefix is stripped, leaving the reason.
            if (State.StartsWith("失败")) return L10n.L("更新失败:{0},点这里重试", L10n.Msg(State[3..]));
            if (State == "安装") return Available.Beta ? L10n.L("正在安装测试版 {0}…", Available.Tag) : L10n.L("正在安装 v{0}…", Available.Version);
            // Strips "下载 " (three characters), leaving e.g. "37%".
            if (State.StartsWith("下载 ")) return L10n.L("正在下载 {0}", State[3..]);
            return "正在" + State;
        }
    }

    // ====== 在更新记录里写一行 ======
    static void Log(string s) {
        // Logging errors are swallowed so a log write can never fail an update.
        try {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [更新] {s}\n");
        } catch { }
    }

    /// <summary>本机的版本号(<c>3.8.2</c>),即产品版本里 '+' 之前的部分。</summary>
    public static string Current => Application.ProductVersion.Split('+')[0];

    /// <summary>本机构建的提交号(产品版本里 '+' 之后的部分,不带号退成“本地编译”)。</summary>
    public static string Build { get { var p = Application.ProductVersion; var i = p.IndexOf('+'); return i >= 0 ? p[(i + 1)..] : "本地编译"; } }

    /// <summary>本机构建时间:取程序集元数据 PelderaBuildTime,拿不到就用版本号里带的后缀。</summary>
    public static long Built {
        get {
            string? b = null; try { b = Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "PelderaBuildTime")?.Value; } catch { }
            var p = Application.ProductVersion; var i = p.IndexOf('+'); var suf = i >= 0 ? p[(i + 1)..] : null;
            return UpdateCore.BuildTime(b, suf, DateTime.Now);
        }
    }

    /// <summary>a 是不是比 b 新。</summary>
    public static bool Newer(string a, string b) => UpdateCore.Newer(a, b);

    /// <summary>按钮标题:正式版显示 <c>v3.9.0</c>,测试版显示“测试版”加它的提交号。</summary>
    public static string Label(UpdateCore.Entry r) => r.Beta ? L10n.L("测试版 {0}", r.Tag) : $"v{r.Version}";

    /// <summary>用户开了“接收测试版更新”(菜单里那项)</summary>
    public static bool BetaOn => Settings.Bool(BetaKey);

    /// <summary>下载渠道(菜单里那个“下载渠道”子菜单);没设过(或不在白名单里)就跟着 auto(按时区猜)</summary>
    public static string Channel {
        // A missing or unlisted value falls back to "auto".
        get { var c = Settings.String(ChannelKey); return c != null && UpdateCore.Channels.Contains(c) ? c : "auto"; }
    }

    /// <summary>写下渠道偏好(下次下载生效)。</summary>
    public void SetChannel(string c) {
        if (!UpdateCore.Channels.Contains(c)) return;
        Settings.Set(ChannelKey, c);
        Log($"下载渠道改成 {c}(下次下载生效)");
    }

    static string Exe => Application.ExecutablePath;           // 主程序.exe
    static string OldExe => Path.Combine(Path.GetDirectoryName(Exe)!, "Peldera.old.exe");  // 回退备份

    /// <summary>启动早期调一下:上次更新留下的 Peldera.old.exe 先藏起来,再在后台重试删掉。</summary>
    public static void CleanOldExeEarly() {
        try {
            var old = Path.Combine(AppContext.BaseDirectory, "Peldera.old.exe");
            if (!File.Exists(old)) return;
            try { File.SetAttributes(old, File.GetAttributes(old) | FileAttributes.Hidden); } catch { }
            _ = Task.Run(async () => {
                for (int i = 0; i < 20 && File.Exists(old); i++)
                    try { File.SetAttributes(old, FileAttributes.Normal); File.Delete(old); }
                    catch { await Task.Delay(500); }
            });
        } catch { }
    }

    // ====== 安装 ======

    public void Install(Action onReady) {
        var rel = Available; if (rel == null || busy) return;
        busy = true; Set("下载 0%");
        var cts = dlCancel = new CancellationTokenSource();
        _ = Task.Run(async () => {
            try {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "update");
                Directory.CreateDirectory(dir);

                var region = UpdateCore.LikelyChina(SafeRegion(), TimeZoneInfo.Local.Id);
                var ch = Channel;
                var order = UpdateCore.Ordered(rel.Mirrors, ch, region);   // 按渠道把下载源排一次
                Log($"下载渠道 {ch}{(ch == "auto" ? (region ? "(像在国内)" : "(像在海外)") : "")},顺序 {string.Join(" → ", order.Select(m => $"{m.Url.Host}({m.Region})"))}");

                var file = await Download(rel, order, dir, p => Set($"下载 {p}%"), cts.Token);

                Set("安装");
                // 安装前再对一遍整个包的 sha256
                if (Sha256(file) != rel.Sha256) { try { File.Delete(file); } catch { } throw new Exception("安装包校验不对"); }
                var dest = Path.Combine(Path.GetDirectoryName(Exe)!, "Peldera.new.exe");
                long expect;
                using (var zip = ZipFile.OpenRead(file)) {
                    var z = zip.Entries.FirstOrDefault(x => x.Name.Equals("Peldera.exe", StringComparison.OrdinalIgnoreCase))
                            ?? throw new Exception("安装包里没有 Peldera.exe");
                    try { z.ExtractToFile(dest, true); }
                    catch (UnauthorizedAccessException) { throw new Exception("没有权限写入 " + Path.GetDirectoryName(Exe)); }   // 装在只读目录时报出来
                    expect = z.Length;
                    // 解出来的长度要和包里记的一样,不完整就丢
                    if (new FileInfo(dest).Length != expect) { try { File.Delete(dest); } catch { } throw new Exception("解出的新版不完整"); }
                    var ld = zip.Entries.FirstOrDefault(x => x.Name.Equals("WebView2Loader.dll", StringComparison.OrdinalIgnoreCase));
                    if (ld != null) ReplaceLoader(ld);
                }
                try { File.Delete(file); } catch { }
                // Order matters: the running exe can be renamed but not overwritten, so it moves
                // aside first. If putting the new file in place fails, it is moved back so the
                // executable path never stays empty.
                if (File.Exists(OldExe)) File.Delete(OldExe);
                File.Move(Exe, OldExe);                          // 备份当前版(回退备份)
                try { File.SetAttributes(OldExe, File.GetAttributes(OldExe) | FileAttributes.Hidden); } catch { }   // 备份先藏起来
                try { File.Move(dest, Exe); } catch { File.Move(OldExe, Exe); throw; }
                long installed = -1; try { installed = new FileInfo(Exe).Length; } catch { }
                Log($"已更新到 {(rel.Beta ? $"测试版 {rel.Tag}" : $"v{rel.Version}")}({Exe} {installed} 字节,应为 {expect}),重启它");
                // The four lines are label, build time, install path and expected size, read back
                // by CheckApplied on the next start.
                try { File.WriteAllLines(Pending, new[] { Label(rel), rel.Built.ToString(CultureInfo.InvariantCulture), Exe, expect.ToString(CultureInfo.InvariantCulture) }); } catch { }   // 留下“我要核对”的记录(下次启动核对这一次)
                ui.Post(_ => onReady(), null);
            } catch (OperationCanceledException) when (cts.IsCancellationRequested) {
                // 关了测试版:下载中止,重新判一次
                Log("下载已取消(关掉了接收测试版更新)");
                busy = false; Set("");
                ui.Post(_ => Check(), null);   // 再看一遍有没有新的(关了测试版就会落到正式版那条线)
            } catch (Exception ex) {
                Compat.NoteNetError(ex, "下载更新");
                Log("更新失败:" + ex.Message);
                // Kept to 30 characters for the menu. MenuTitle strips the three-character "失败:"
                // prefix with State[3..].
                busy = false; Set("失败:" + (ex.Message.Length > 30 ? ex.Message[..30] + "…" : ex.Message));
            }
        });
    }

    static string Pending => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "update", "pending.txt");  // (版本, 构建号, 安装到哪, 包里 exe 字节数)

    /// <summary>替换 <c>WebView2Loader.dll</c>:先解到 .new,把旧的挪成 .old.dll 腾出位置,再把 .new 挪过去。
    /// 上次的 .old.dll 还删不掉(仍被占着)或任何一步失败,就不换,新版继续用本地那份。</summary>
    static void ReplaceLoader(ZipArchiveEntry w) {
        var loader = Path.Combine(Path.GetDirectoryName(Exe)!, "WebView2Loader.dll");
        var fresh = loader + ".new";
        var old = OldLoader;
        try {
            w.ExtractToFile(fresh, true);
            if (File.Exists(loader)) {
                try { File.Delete(old); } catch { }   // 上次替换没删掉的旧 DLL
                // The old DLL is still locked, so moving the current one there would fail; the new
                // copy is dropped and the current DLL kept.
                if (File.Exists(old)) { File.Delete(fresh); Log("WebView2Loader.dll 没换(上次的旧文件还占着),新版会用本地副本"); return; }
                File.Move(loader, old);
            }
            File.Move(fresh, loader);
        } catch (Exception ex) { try { File.Delete(fresh); } catch { } Log("WebView2Loader.dll 没换(" + ex.Message + "),新版会用本地副本"); }
    }
    static string OldLoader => Path.Combine(Path.GetDirectoryName(Exe)!, "WebView2Loader.old.dll");  // 替换时腾出的旧 DLL

    // 启动时核对一次 pending.txt:上次更新后跑起来的是不是那个新版,写进更新记录
    static void CheckApplied() {
        try {
            if (!File.Exists(Pending)) return;
            // The record is deleted as soon as it is read, so each update is reported only once,
            // even if parsing fails.
            var l = File.ReadAllLines(Pending); File.Delete(Pending);   // ver/build/path/size
            if (l.Length < 4 || !long.TryParse(l[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var built)) return;
            var here = string.Equals(Path.GetFullPath(l[2]), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);
            long size = -1; try { size = new FileInfo(Exe).Length; } catch { }
            // A build time of 0 or less was recorded without a known build, so only the path is
            // compared.
            if (here && (built <= 0 || Built == built)) Log($"上次更新到 {l[0]} 已生效(构建 {Build})");
            else Log($"上次更新到 {l[0]} 没生效:应该是构建时间 {built}、{l[2]}({l[3]} 字节),现在开的是 v{Current}(构建 {Build} {Built})、{Exe}({size} 字节)");
        } catch (Exception ex) { Log("核对上次更新出错:" + ex.Message); }
    }

    /// <summary>当前系统区域(ISO 3166 两字母代码,如 "CN"/"US"/"JP"/"HK";取不到则 null)</summary>
    static string? SafeRegion() { try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { return null; } }

    /// <summary>文件的 sha256(小写十六进制)</summary>
    static string Sha256(string path) {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    void Set(string s) => ui.Post(_ => { State = s; Changed?.Invoke(); }, null);

    /// <summary>按顺序从各下载源下载安装包:续传、测速、换源,下完校验 sha256,对不上就删掉换下一家。</summary>
    static async Task<string> Download(UpdateCore.Entry rel, UpdateCore.Mirror[] mirrors, string dir, Action<int> progress, CancellationToken ct) {
        // The resume file is named after the first 16 hex digits of the expected sha256, so every
        // mirror appends to the same partial download, and a different build never resumes into
        // this one's bytes.
        var part = Path.Combine(dir, "Peldera-" + rel.Sha256[..16] + ".part");   // 各源共用一个续传文件
        // Holds only mirrors whose finished file failed the hash; mirrors dropped by the speed
        // gate stay out of it, so the second round retries them without measuring.
        var done = new HashSet<int>();
        int lastPct = -1; bool fellBack = false;
        var clock = Stopwatch.StartNew();
        // No overall timeout; stalled mirrors are cut off by the speed gate instead.
        using var http = Http(Timeout.InfiniteTimeSpan);   // 整体不限时(大包),靠下面的测速防半死源拖住:起手 3 秒没收到 256KB、连续 5 秒低于 50KB/s、30 秒没新数据 就断开换下一家
        // 两轮:第一轮测速,第二轮不测速,把还没判死的源再试一遍
        for (int round = 0; round < 2; round++) {
            var measure = round == 0;
            for (int i = 0; i < mirrors.Length; i++) {
                if (done.Contains(i)) continue;
                ct.ThrowIfCancellationRequested();
                var m = mirrors[i]; var via = $"{m.Url.Host}({m.Region})";
                if (!fellBack && UpdateCore.FellBack(mirrors, i)) { fellBack = true; Log($"首选渠道({mirrors[0].Region})的源都没下成,改用 {via}"); }
                long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A partial file longer than the release cannot be resumed, so it is thrown away.
                if (rel.Size > 0 && existing > rel.Size) { File.Delete(part); existing = 0; }
                if (!(rel.Size > 0 && existing == rel.Size)) {   // 已经下完的直接去校验
                    Log($"从 {via} 下载{(measure ? "" : "(不测速)")}{(existing > 0 ? $",从 {existing} 字节续传" : "")}");
                    var gate = new UpdateCore.SpeedGate(measure, clock.Elapsed.TotalSeconds, rel.Size > 0 ? rel.Size - existing : 0);
                    using var gateCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    string? why = null;
                    var watchdog = Task.Run(async () => {
                        while (!gateCts.IsCancellationRequested) {
                            // The delay is cancelled when the transfer ends or fails, which ends
                            // the loop.
                            try { await Task.Delay(500, gateCts.Token); } catch { break; }
                            switch (gate.Check(clock.Elapsed.TotalSeconds)) {
                                case UpdateCore.SpeedGate.Verdict.ProbeFailed: why = "3 秒内没收到 256KB"; gateCts.Cancel(); return;
                                case UpdateCore.SpeedGate.Verdict.Slow: why = "连续 5 秒低于 50KB/s"; gateCts.Cancel(); return;
                                case UpdateCore.SpeedGate.Verdict.Ok: continue;
                                // Any verdict other than those above is treated as a stall.
                                default: why = "30 秒没有数据"; gateCts.Cancel(); return;
                            }
                        }
                    });   // finally 里 Cancel + await
                    try {
                        using var req = new HttpRequestMessage(HttpMethod.Get, m.Url);
                        if (existing > 0) req.Headers.Range = new RangeHeaderValue(existing, null);   // 续传
                        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, gateCts.Token);
                        int code = (int)res.StatusCode;
                        // A 416 on a file already at full size means nothing is left to fetch;
                        // skip the transfer and go straight to the hash check.
                        if (!(code == 416 && rel.Size > 0 && existing == rel.Size)) {
                            long offset = 0;
                            { var cr = res.Content.Headers.ContentRange;
                              offset = UpdateCore.ResumeOffset(code, cr?.From == null ? null : $"bytes {cr.From}-", existing)
                                       ?? throw new IOException("HTTP " + code); }
                            // The server ignored the Range header and sent the whole file, so
                            // count from zero again; FileMode.Create below truncates the old
                            // bytes.
                            if (offset == 0 && existing > 0) { Log($"{via} 不支持续传,丢掉已下的 {existing} 字节从头下"); existing = 0; gate.Restart(clock.Elapsed.TotalSeconds, rel.Size); }
                            using (var net = await res.Content.ReadAsStreamAsync(gateCts.Token))
                            using (var fs = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
                                var buf = new byte[65536]; int read;
                                while ((read = await net.ReadAsync(buf, gateCts.Token)) > 0) {
                                    await fs.WriteAsync(buf.AsMemory(0, read), gateCts.Token);
                                    existing += read; gate.Feed(read, clock.Elapsed.TotalSeconds);
                                    if (rel.Size > 0 && existing > rel.Size) throw new IOException("文件比应有的大");
                                    // For example, 3,500,000 of 7,000,000 bytes gives 50. Progress
                                    // is reported only when the whole percent changes, not once
                                    // per 64 KB buffer.
                                    int pct = rel.Size > 0 ? (int)(existing * 100 / rel.Size) : 0;
                                    if (pct != lastPct) { lastPct = pct; progress(pct); }
                                }
                            }
                            if (rel.Size > 0 && existing < rel.Size) throw new IOException($"连接提前断了({existing}/{rel.Size})");
                        }
                    } catch (Exception e) when (!ct.IsCancellationRequested) {
                        // Matched by message text, so it must stay identical to the throw below. A
                        // file larger than the release can never be a valid prefix, so it is
                        // discarded rather than resumed.
                        if (e.Message == "文件比应有的大") try { File.Delete(part); } catch { }
                        Log($"下载源 {via} 放弃:" + (why ?? e.Message));   // 测速断开的就记测速原因
                        continue;
                    } finally { gateCts.Cancel(); try { await watchdog; } catch { } }
                }
                // Reached after a fresh download and also when the part file was already complete.
                // On a mismatch the mirror goes into done and is never tried again.
                if (Sha256(part) == rel.Sha256) {
                    var final = Path.Combine(dir, "Peldera-" + rel.Version + (rel.Beta ? "-" + rel.Tag : "") + ".zip");
                    File.Move(part, final, true);
                    Log($"下载完成,用的是 {via},sha256 校验通过");
                    return final;
                }
                Log($"{via} 下载的文件校验不对,删掉换源重下");
                try { File.Delete(part); } catch { }
                done.Add(i);
            }
            // Ends early when every mirror has delivered a file that failed the hash, since a
            // second round would only repeat them.
            if (done.Count == mirrors.Length) break;
        }
        throw new Exception("所有下载源都失败了");
    }
}
