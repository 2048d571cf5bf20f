using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>
/// 远程控制的 Win 宿主(规范 docs/design/remote_config_spec.md)。
///
/// 全部不确定性走 <c>RemoteConfigCore</c>(<c>app/RemoteConfigCore.cs</c>),
/// 本类只管:UI 线程调度、拉取(11.3 短条件)、HTTP、本地设置、菜单/公告/横幅/强制更新提示。
///
/// 硬约束:
/// - 跑在独立线程,绝不阻塞 USB/UI(拉取在池线程,刷新通过 SynchronizationContext 回 UI)
/// - 熔断落日志,横幅常驻可关闭
/// - 拉不到静默用旧的
/// - 只 HTTPS
///</summary>
static class RemoteConfig
{
    /// <summary>聚合文档正文上限 128 KB,超出视为拉错页</summary>
    const int MaxBody = 128 * 1024;

    /// <summary>注册表里本机见过的最大 seq(防回滚靠这个)</summary>
    const string MaxSeqKey = "rc.maxSeq";

    /// <summary>已关闭的公告 id 集合(以 | 分隔)</summary>
    const string DismissedKey = "rc.dismissed";

    /// <summary>已关掉的建议版本 "20260712.1"</summary>
    const string DismissSuggestKey = "rc.dismissSuggest";

    static readonly string[] Urls =
    {
        "https://rc-a.example/api/v1/rc",
        "https://rc-b.example/api/v1/rc",
    };

    // 单快照:整表原子换代(UI/拉取/写线程读一致的一代,§3.8)。
    sealed class Snap
    {
        public readonly RemoteConfigCore.Applied A;
        public readonly int Gen;
        public readonly string Token;   // 服务端原始 token:写缓存逐字保存(§11)
        public Snap(RemoteConfigCore.Applied a, int gen, string token) { A = a; Gen = gen; Token = token; }
    }

    /// <summary>
    /// Starts as an empty document with Gen 0 and no token, so readers never see null before Start.
    /// </summary>
    static volatile Snap cur = new Snap(
        new RemoteConfigCore.Applied(RemoteConfigCore.Doc.Empty, Client()), 0, null);

    static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldera", "remote-config.txt");

    /// <summary>变换代次(键盘屏每次读都刷一遍四色遮罩必须低成本,§3.8)</summary>
    public static int Generation => cur.Gen;

    /// <summary>远程文档变了(联网/缓存/退避命中均触发)</summary>
    public static event Action Changed;

    /// <summary>远程文档里的社区入口开关</summary>
    public static bool Community => cur.A.Doc.Community;

    /// <summary>
    /// The first accepted document gets Gen 1.
    /// </summary>
    static int gen;                     // 快照代次

    // 拉取节流:规范 11.3 全套(短条件 / 抖动 / 退避 / 网络切换与唤醒补拉)
    static SynchronizationContext ui;
    static System.Threading.Timer timer;
    static int running;                 // 拉取单飞:正在拉时不叠请求
    static long lastReq;                // 上次真发请求时刻(TickCount64),60 秒节流下限 §11.3
    static bool started;

    // 12.9 平滑停服:拿到 404/405 先静默退避一段时间,日志每小时最多落一次。
    // 退避不做持久化,进程生命周期 = 状态窗口。
    static long missingUntil;           // TickCount64:在它之前 Tick 不拉接口
    static long missingLoggedAt;        // 上次落日志时刻(同上)

    public static void Refresh() => RaiseChanged();

    static RemoteConfigCore.ClientInfo Client()
    {
        string ver = "0";
        long built = 0;
        string lang = "zh";
        bool beta = false;
        // Each lookup is guarded on its own, so a failing source keeps its default above.
        try { ver = Updater.Current; } catch { }
        try { built = Updater.Built; } catch { }
        try { lang = L10n.Lang; } catch { }
        try { beta = UpdateCore.EmbeddedBetaTag != null; } catch { }
        return new RemoteConfigCore.ClientInfo("win", ver, built, beta, lang);
    }

    static void Log(string s) { try { KMLog.Write(s, "[远程控制]"); } catch { } }

    /// <summary>
    /// 启动:先读本地缓存文档(按缓存生成的开关当次生效,rc.md 第 5 节),然后跑拉取循环。
    /// 循环天然承担重试 / 退避 / 网络切换 / 睡眠唤醒时机(§11.3 Win 侧对应关系)。
    /// </summary>
    public static void Start(SynchronizationContext ctx)
    {
        // Later calls are ignored, so the timer and system events are hooked only once.
        if (started) return;
        started = true;
        ui = ctx;
        try { LoadCache(); } catch (Exception e) { Log("读缓存出错:" + e.Message); }

        try
        {
            // Created disarmed. Schedule arms it.
            timer = new System.Threading.Timer(_ => Tick(), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // 启动后先快拉一次抢 kill_all,之后走 1 小时定时。
            Schedule(TimeSpan.FromSeconds(5));
            // 睡眠唤醒后 15 秒补拉(§11.3)
            Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                    Schedule(TimeSpan.FromSeconds(15));
            };
            // 网络恢复时补拉(退避中由 Tick 跳过,退避优先 §11.3)
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            {
                if (e.IsAvailable) Schedule(TimeSpan.FromSeconds(5));
            };
        }
        catch (Exception e) { Log("启动出错:" + e.Message); }
    }

    static void Schedule(TimeSpan due)
    {
        // The period is infinite, so the timer fires once per call. A later call replaces a
        // pending due time, which is how resume and network events pull the next fetch forward.
        try { timer?.Change(due, System.Threading.Timeout.InfiniteTimeSpan); } catch { }
    }

    static async void Tick()
    {
        // 11.3 节流下限(最刚性的一条):60 秒内绝不重复拉
        if (Interlocked.CompareExchange(ref running, 1, 0) == 1) return;
        // Next(-600, 601) yields -600..600, so the regular next pull lands 3000–4200 s out. The
        // early returns below overwrite it with a shorter wait.
        TimeSpan next = TimeSpan.FromSeconds(3600 + System.Random.Shared.Next(-600, 601)); // 3000~4200 秒
        try
        {
            long now = Environment.TickCount64;
            long since = now - Interlocked.Read(ref lastReq);
            // lastReq stays 0 until the first real request, so the first Tick is never throttled.
            if (Interlocked.Read(ref lastReq) != 0 && since < 60_000)
            {
                // Waits out the rest of the 60 s floor plus 500 ms. For example, 20 s since the
                // last request gives 40.5 s.
                next = TimeSpan.FromMilliseconds(60_000 - since + 500);
                return;
            }
            long mu = Interlocked.Read(ref missingUntil);
            // missingUntil is 0 until a 404/405 is seen, which makes the difference negative and
            // lets the pull through.
            if (mu - now > 0)
            {
                // 接口没上线的平滑停服退避中:不拉,落在退避截止后再说(下一次自己复位)
                next = TimeSpan.FromMilliseconds(mu - now + 500);
                return;
            }
            // Stamped before the request, so a failing or slow fetch still counts against the 60 s
            // floor.
            Interlocked.Exchange(ref lastReq, Environment.TickCount64);
            await FetchOnce();
            // Raised after every real pull, even when nothing was fetched or Accept rejected the
            // document.
            RaiseChanged();
        }
        catch (Exception e) { Log("拉取出错:" + e.Message); }
        finally
        {
            Interlocked.Exchange(ref running, 0);
            // The finally also runs on the early returns, so every Tick that got past the
            // single-flight check arms exactly one next Tick.
            Schedule(next);
        }
    }

    static async System.Threading.Tasks.Task FetchOnce()
    {
        // 依次试各域名:超时 15 秒 × 双域名 = 持有 running 锁最长 30 秒,
        // Schedule(下次拉取 3000~4200 秒)远大于此
        string body = null;
        string lastErr = null;
        foreach (string url in Urls)
        {
          try
          {
            using HttpClient http = Compat.NewHttp(TimeSpan.FromSeconds(15), null);
            http.DefaultRequestHeaders.UserAgent.TryParseAdd($"Peldera/{Client().Ver} win");
            // The token also covers the body read, so the header wait and the download together
            // are capped at 15 s per host.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using HttpResponseMessage res = await http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, cts.Token);

            int code = (int)res.StatusCode;
            if (code == 404 || code == 405)
            {
                // 路由没上线:平滑停服(12.9),退避一段时间再拉;日志每小时最多落一次
                long now = Environment.TickCount64;
                // 2,900,000 ms is about 48 minutes, under the 3000 s minimum of the regular
                // interval, so the next scheduled Tick already finds the backoff over. Resume or
                // network pulls inside the window are skipped by Tick.
                Interlocked.Exchange(ref missingUntil, now + 2_900_000);
                if (Interlocked.Read(ref missingLoggedAt) == 0 || now - Interlocked.Read(ref missingLoggedAt) >= 3_600_000)
                {
                    Interlocked.Exchange(ref missingLoggedAt, now);
                    Log($"接口还没上线(HTTP {code}),继续用现有文档,下次定时再试");
                }
                // A 404/405 from either host ends this round without trying the other. Non-success
                // codes below also return, and only exceptions fall through to the next URL.
                return;
            }
            if (!res.IsSuccessStatusCode)
            {
                Log($"拉取 {url} 回 HTTP {code},继续用现有文档");
                return;
            }

            long? len = res.Content.Headers.ContentLength;
            // Content-Length is only a first check. Responses without it are bounded by the read
            // loop below.
            if (len is long l && l > MaxBody)
            {
                Log($"拉取 {url} 响应太大({l} 字节),丢弃");
                return;
            }

            using Stream st = await res.Content.ReadAsStreamAsync(cts.Token);
            // One byte over the limit makes an oversized body detectable. Filling all 131,073
            // bytes gives n > MaxBody, and the body is dropped.
            var buf = new byte[MaxBody + 1];
            int n = 0, r;
            // A single ReadAsync may return fewer bytes. The loop ends at end of stream or when
            // the buffer is full.
            while (n < buf.Length && (r = await st.ReadAsync(buf.AsMemory(n, buf.Length - n), cts.Token)) > 0)
                n += r;
            if (n > MaxBody) { Log("拉取 " + url + " 响应超过 128 KB,丢弃"); return; }
            body = Encoding.UTF8.GetString(buf, 0, n);
            break;
          }
          catch (Exception e)
          {
            lastErr = e.GetType().Name + " " + e.Message;
            Log($"拉取 {url} 没有回应({lastErr})");
          }
        }
        if (body == null) return;   // 全域名不可达 → 保持现状(§3.9)

        string rc = null;
        try
        {
            using JsonDocument root = JsonDocument.Parse(body);
            if (root.RootElement.ValueKind == JsonValueKind.Object
                && root.RootElement.TryGetProperty("rc", out JsonElement el)
                && el.ValueKind == JsonValueKind.String)
                rc = el.GetString();
        }
        catch { }
        // Invalid JSON, a non-object root or a missing or non-string "rc" all leave the current
        // document in force.
        if (rc == null) { Log("响应不是 {rc: …},继续用现有文档"); return; }
        Accept(rc, "联网");
    }

    /// <summary>验一份 token,通过且不回滚就生效;返回是否生效(调用方据此决定写不写缓存)</summary>
    static bool Accept(string token, string src)
    {
        RemoteConfigCore.Doc doc = RemoteConfigCore.Parse(token, UpdaterVerify.Pub);
        if (doc == null) { Log($"{src}的文档验签 / 格式不对,丢弃(继续用 seq={cur.A.Doc.Seq})"); return false; }

        long maxSeq = MaxSeq;
        if (!RemoteConfigCore.AcceptSeq(doc.Seq, maxSeq))
        {
            Log($"{src}的文档 seq={doc.Seq} 比本机见过的 {maxSeq} 旧,丢弃(防回滚)");
            return false;
        }
        // A token equal to the current one reports success but skips the settings, cache, snapshot
        // swap and Changed.
        if (cur.Token == token) return true;   // 同样的文档:不重绑不重发事件

        // maxSeq is only ever raised, and it survives restarts, so an older document stays
        // rejected later too.
        if (doc.Seq > maxSeq) { try { Settings.Set(MaxSeqKey, doc.Seq); } catch { } }
        // A document loaded from the cache is not written back to it.
        if (src != "缓存") SaveCache(token);

        var applied = new RemoteConfigCore.Applied(doc, Client());
        // Applied is built completely before the volatile swap, so readers see the old or the new
        // generation, never a mix. Interlocked.Increment keeps Gen unique and rising.
        cur = new Snap(applied, Interlocked.Increment(ref gen), token);   // 整表进快照才交换
        // A note computed concurrently from the old snapshot may land after this clear. It carries
        // the old Gen and is ignored on lookup.
        lock (boardCache) boardCache.Clear();   // 按 Gen 缓存,换代即失效(§3.8)

        string msg = $"文档 seq={doc.Seq}({src}) 熔断 {doc.Kill.Count} 条(本机适用 {applied.Kills.Length}:键盘 {applied.BoardKills.Length} / 灯效 {applied.Effects.Count} / 功能 {applied.Features.Count})"
                   + $"/ 公告 {doc.Notices.Count} 条 / 更新判定 {applied.Update.Decision}";
        string note = applied.Update.Min != null ? $" 最低 {applied.Update.Min}" : "";
        string sugg = applied.Update.Suggest != null ? $" 建议 {applied.Update.Suggest}" : "";
        Log(msg + note + sugg + $"(本机 v{applied.Client.Ver} 构建 {applied.Client.Built}{(applied.Client.Beta ? " 测试版" : "")})");
        foreach (var e in applied.Effects) Log($"灯效「{e}」已暂停");
        foreach (var f in applied.Features) Log($"功能 {f.Key} 已暂停:{f.Value.By}");
        RaiseChanged();
        return true;
    }

    // ---------- 防回滚状态(本地设置,不进远程文档 §8) ----------

    static long MaxSeq { get { try { return (long)Settings.Double(MaxSeqKey, 0); } catch { return 0; } } }

    static void LoadCache()
    {
        if (!File.Exists(CachePath)) return;
        string s = File.ReadAllText(CachePath).Trim();
        // 先按缓存更新 maxSeq 再比,缓存文档一定能生效
        RemoteConfigCore.Doc probe = RemoteConfigCore.Parse(s, UpdaterVerify.Pub);
        // If settings already hold a higher seq than the cache, Accept still rejects the cached
        // document.
        if (probe != null && probe.Seq > MaxSeq) Settings.Set(MaxSeqKey, probe.Seq);
        Accept(s, "缓存");
    }

    static void SaveCache(string token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
            string tmp = CachePath + ".tmp";   // 写后移动,避免半截文件
            File.WriteAllText(tmp, token);
            // Overwriting Move replaces the cache file in one step.
            File.Move(tmp, CachePath, true);
        }
        catch (Exception e) { Log("写缓存失败:" + e.Message); }
    }

    // ---------- UI 侧刷新(回 UI 线程,§3.7.2) ----------

    static void RaiseChanged()
    {
        // 社区入口灰度独立刷新:每次触发刷新都重算一次
        try { CommunityForm.GateRefresh(false); } catch (Exception e) { Log("社区入口刷新出错:" + e.Message); }
        // Copying the delegate first means handlers added or removed meanwhile don't affect this
        // round.
        var h = Changed;
        if (h == null) return;
        // Each handler gets its own try, so one failure doesn't stop the rest. With a context they
        // run later on the UI thread, otherwise synchronously on the calling thread.
        if (ui != null) ui.Post(_ => { foreach (Action a in h.GetInvocationList()) { try { a(); } catch (Exception e) { Log("刷新界面出错:" + e.Message); } } }, null);
        else foreach (Action a in h.GetInvocationList()) { try { a(); } catch (Exception e) { Log("刷新界面出错:" + e.Message); } }
    }

    // ---------- 键盘熔断(§6.7~6.9、§3.8) ----------

    static RemoteConfigCore.BoardInfo Info(Board b) =>
        new RemoteConfigCore.BoardInfo(b.Id ?? "", b.Title ?? "", RemoteConfigCore.VidPidsOf(b.DeviceTag, b.Pids));

    static readonly Dictionary<string, (int gen, string note)> boardCache = new Dictionary<string, (int, string)>();

    /// <summary>
    /// 某键盘被远程熔断的说明文字(null=没这回事),键盘自有信息只用 id+VID/PID(隐私契约)。
    /// 查表按 (机型 × 代次) 缓存(§3.8)。
    /// </summary>
    public static string BoardBlockNote(Board b)
    {
        if (b == null) return null;
        var s = cur;   // 一次读快照(代次与适用集必须同一代)
        // With no board kills in this snapshot, both the lock and the cache are skipped.
        if (s.A.BoardKills.Length == 0) return null;
        lock (boardCache)
            if (boardCache.TryGetValue(b.Id ?? "", out var hit) && hit.gen == s.Gen) return hit.note;
        string note = null;
        try
        {
            RemoteConfigCore.Kill k = s.A.BoardBlock(Info(b));
            if (k != null)
            {
                string reason = RemoteConfigCore.PickText(k.Reason, s.A.Client.Lang);
                note = L10n.Fill("Peldera 已暂停支持这款键盘：{0}，等待修复版本",
                    reason.Length > 0 ? reason : L10n.L("暂停原因未说明"));
                Log(b.Id + " 已暂停:" + k.Id);
            }
        }
        catch { }
        // A null note is cached too, so unaffected boards aren't re-evaluated until the next
        // generation. Boards without Id all share the "" key.
        lock (boardCache) boardCache[b.Id ?? ""] = (s.Gen, note);
        return note;
    }

    /// <summary>灯效是否被熔断(§3.8:引擎侧挡)</summary>
    public static bool EffectKilled(string name) => name != null && cur.A.EffectKilled(name);

    public static bool AnyEffectKilled => cur.A.Effects.Count > 0;

    /// <summary>某灯效被熔断的说明文字(null=没这回事)</summary>
    public static string EffectNote(string name)
    {
        if (name == null || !cur.A.EffectReason.TryGetValue(name, out string reason)) return null;
        return L10n.L("这个灯效已暂停使用：{0}", reason.Length > 0 ? reason : L10n.L("暂停原因未说明"));
    }

    /// <summary>某功能被熔断的说明文字(null=没这回事)。features 功能开关（规范 第 6 节）</summary>
    public static string FeatureNote(string feature)
    {
        if (feature == null || !cur.A.Features.TryGetValue(feature, out RemoteConfigCore.FeatureResult r)) return null;
        return L10n.L("这个功能已暂停使用：{0}", r.Msg.Length > 0 ? r.Msg : L10n.L("暂停原因未说明"));
    }

    /// <summary>
    /// 现场挡校准(灯位校准被 features.calibration / 机型熔断,规范 第 7.1 节)。
    /// true=被挡(调用方整体跳过)。
    /// </summary>
    public static bool BlockCalibration(Lights l)
    {
        try
        {
            // The calibration feature switch takes precedence over a board kill. The board note
            // goes through L10n.Msg before display.
            string note = FeatureNote("calibration") ?? (l == null ? null : BoardBlockNote(l.Board) is string bn ? L10n.Msg(bn) : null);
            if (note == null) return false;
            Log((l?.Id) + " 灯位校准被挡:" + note);
            MessageBox.Show(note, "Peldera", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 配置上传的板载写入挡(features.onboard_write,规范 第 7.2 节):
    /// 硬保存 / 设为当前 / 恢复 / 恢复出厂(含 answer 回复里的恢复与恢复出厂)。
    /// true=这条写入被挡(调用方跳过不下发)。
    /// </summary>
    public static bool OnboardWriteMessage(JsonElement m)
    {
        try
        {
            string t = m.GetProperty("t").GetString();
            // A missing or non-string "t" throws and counts as not a write. "answer" counts only
            // when its id names restore or factory reset.
            return t == "hardSave" || t == "hardSetCurrent" || t == "hardFactoryFn" || t == "hardRestore" || t == "hardFactory"
                || (t == "answer" && m.TryGetProperty("id", out JsonElement id)
                    && (id.GetString() is "hardRestore" or "hardFactory" or "hardFactoryFn"));
        }
        catch { return false; }
    }

    // ---------- 更新判定(§10) ----------

    public static RemoteConfigCore.UpdateResult Update => cur.A.Update;
    public static bool Required => cur.A.Update.Decision == "required";

    /// <summary>建议横幅可见性(托盘菜单注入与读 UI 状态块共用,§6.6 口径)</summary>
    public static bool SuggestShown
    {
        // Hidden only while the dismissed version equals the current suggestion, so a different
        // suggested version shows the banner again.
        get { var u = cur.A.Update; return u.Decision == "suggested" && u.Suggest != null && Settings.String(DismissSuggestKey) != u.Suggest; }
    }

    public static void DismissSuggest()
    {
        var u = cur.A.Update;
        if (u.Suggest != null) { Settings.Set(DismissSuggestKey, u.Suggest); Log("关掉了建议更新横幅(" + u.Suggest + ")"); RaiseChanged(); }
    }

    /// <summary>下载入口 URL(规范 第 10 节):远程 update.url 经 HttpsUrl(挡 file/javascript);缺失/不合格
    /// → 本地内置下载页</summary>
    public static string DownloadUrl => RemoteConfigCore.HttpsUrl(cur.A.Update.Url) ?? SiteLinks.Download;

    public static void OpenDownload() => OpenUrl(DownloadUrl);

    /// <summary>浏览器打开:只放行 HttpsUrl 认可的链接或内置下载页</summary>
    static void OpenUrl(string u)
    {
        // Notice URLs also come through here. Only links HttpsUrl accepts, or the built-in
        // download page, reach the shell.
        string safe = RemoteConfigCore.HttpsUrl(u) ?? (u == SiteLinks.Download ? u : null);
        if (safe == null) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(safe) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// 应用内更新:已拿到新版本就直接提示安装,否则先检查一次;
    /// 检查不到或出错时打开下载页
    /// </summary>
    public static void RunUpdate(IWin32Window owner)
    {
        try
        {
            TrayApp app = TrayApp.Instance;
            if (app == null) { OpenDownload(); return; }

            if (Updater.Shared.Available != null)   // 静默检查已经拿到新版本
            {
                Updater.Shared.PromptInstall(owner, app.InstallUpdate);
                return;
            }
            Updater.Shared.Check(found =>
            {
                try
                {
                    // 拿结果时调用方的窗口可能已关
                    if (owner is Control c && (c.IsDisposed || c.Disposing)) owner = null;
                    if (found == true && Updater.Shared.Available != null)
                        Updater.Shared.PromptInstall(owner, app.InstallUpdate);
                    else
                    {
                        // found == false means no newer version. Anything else that is not true
                        // counts as unreachable.
                        Log("应用内更新" + (found == false ? "没有更新的版本" : "连不上") + ",打开下载页");
                        OpenDownload();       // §3.9:拿不到更新源时仍落回下载页,不让按钮死掉
                    }
                }
                catch (Exception e) { Log("更新出错:" + e.Message); OpenDownload(); }
            });
        }
        catch (Exception e) { Log("更新出错:" + e.Message); OpenDownload(); }
    }

    /// <summary>强制更新对话框正文(§10.3):版本口径取自本次文档 update.min</summary>
    public static string RequiredBody()
    {
        var u = cur.A.Update;
        string tag = UpdateCore.EmbeddedBetaTag;
        string ver = "v" + cur.A.Client.Ver + (tag != null ? " · " + L10n.L("测试版 {0}", tag) : "");
        return L10n.L("当前版本 {0} 已停止支持，请更新到 {1} 或更新的版本", ver, u.Min ?? "");
    }

    // ---------- 公告(§7):关闭 == 记住关闭 ----------

    static HashSet<string> Dismissed() =>
        new HashSet<string>((Settings.String(DismissedKey) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);

    public static void DismissNotice(string id)
    {
        // Ids are capped at 40 characters. With at most 200 entries the setting stays within 200 ×
        // 40 + 199 separators = 8,199 characters.
        if (string.IsNullOrEmpty(id) || id.Length > 40) return;
        // Removing an existing entry first makes re-dismissing move it to the end instead of
        // duplicating it.
        var list = (Settings.String(DismissedKey) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).Where(x => x != id).ToList();
        list.Add(id);
        // Keeps the 200 most recent. Notices dismissed earlier than that can show again.
        if (list.Count > 200) list = list.Skip(list.Count - 200).ToList();
        Settings.Set(DismissedKey, string.Join("|", list));
        Log("关掉了公告 " + id);
        RaiseChanged();
    }

    /// <summary>按本机设备筛选后的可见公告(隐私:键盘自有信息只 id+VID/PID)</summary>
    public static List<RemoteConfigCore.NoticeResult> Notices()
    {
        try
        {
            var a = cur.A;
            if (a.Doc.Notices.Count == 0) return new List<RemoteConfigCore.NoticeResult>();
            // A null online set is treated as no devices.
            var devs = (Lights.OnlineCache ?? new HashSet<Lights>()).Select(l => Info(l.Board)).ToList();
            return a.Notices(devs, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Dismissed());
        }
        catch { return new List<RemoteConfigCore.NoticeResult>(); }
    }

    /// <summary>点公告:带链接打开链接;否则开定位面板(§7.2:打开键盘界面,不给复杂设置)</summary>
    public static void OpenNotice(string id, Action openLights = null)
    {
        var n = Notices().FirstOrDefault(x => x.Id == id)
             ?? cur.A.Doc.Notices.Where(x => x.Id == id).Select(x => new RemoteConfigCore.NoticeResult(x.Id, x.Level, "", x.Url, x.Tray)).FirstOrDefault();
        if (n?.Url != null) OpenUrl(n.Url);
        else openLights?.Invoke();
    }

    /// <summary>
    /// 托盘菜单插位(§6.6/§7.3/§10.4.2):强制更新 → 建议更新 → 托盘公告;无这些条目则不加分隔线。
    /// </summary>
    public static void AddTrayItems(System.Windows.Forms.ToolStripItemCollection items, Action openLights)
    {
        try
        {
            int before = items.Count;
            // Required and suggested are exclusive, and required wins.
            if (Required)
            {
                var miReq = new System.Windows.Forms.ToolStripMenuItem(L10n.L("需要更新 Peldera…"), null,
                    (_, _) => RunUpdate(null));
                // 红字(#C83C28)
                miReq.ForeColor = System.Drawing.Color.FromArgb(200, 60, 40);
                miReq.ToolTipText = RequiredBody();
                items.Add(miReq);
            }
            else if (SuggestShown)
            {
                var miSugg = new System.Windows.Forms.ToolStripMenuItem(L10n.L("建议更新 Peldera…"), null,
                    (_, _) => RunUpdate(null));
                miSugg.ToolTipText = Update.Reason;
                items.Add(miSugg);
            }
            foreach (var n in Notices().Where(x => x.Tray))
            {
                string id = n.Id;
                string txt = n.Text.Replace('\n', ' ');
                // The label is capped at 48 characters plus an ellipsis. The full text stays in
                // the tooltip.
                var mi = new System.Windows.Forms.ToolStripMenuItem(txt.Length > 48 ? txt.Substring(0, 48) + "…" : txt, null,
                    (_, _) => OpenNotice(id, openLights));
                mi.ToolTipText = n.Text;
                items.Add(mi);
            }
            // 只在本方法加了东西时补分隔线
            if (items.Count > before) items.Add(new System.Windows.Forms.ToolStripSeparator());
        }
        catch (Exception e) { Log("托盘菜单出错:" + e.Message); }
    }

    /// <summary>
    /// 读 UI 状态(规范 第 4.6 节 ③④):公告横幅与 update 横幅同一渲染位,
    /// 建议优先于公告、强制单独一条。
    /// </summary>
    public static object UiState()
    {
        var u = cur.A.Update;
        object banner = null;
        if (u.Decision == "suggested" && SuggestShown)
            banner = new
            {
                kind = "suggest", id = (string)null, v = u.Suggest,
                level = "info",
                title = L10n.L("建议更新 Peldera"),
                text = u.Reason ?? "",
                go = L10n.L("更新"),
                x = L10n.L("关闭这条公告"),
            };
        else
        {
            var n = RemoteConfigCore.PickBanner(Notices());
            if (n != null)
                banner = new
                {
                    kind = "notice", id = n.Id, v = (string)null,
                    level = n.Level,
                    title = "",
                    text = n.Text,
                    go = n.Url != null ? L10n.L("查看详情") : null,
                    x = L10n.L("关闭这条公告"),
                };
        }
        // The overlay exists only for a required update.
        object overlay = u.Decision == "required"
            ? new { title = L10n.L("需要更新 Peldera"), body = RequiredBody(), reason = u.Reason ?? "",
                    upd = L10n.L("立即更新"), dl = L10n.L("打开下载页"), quit = L10n.L("退出 Peldera") }
            : null;
        // feat:三项功能开关的暂停说明(null=未暂停)
        return new
        {
            t = "rc",
            gen = Generation,
            bar = banner, req = overlay,
            community = CommunityForm.FeatureOn,
            feat = new
            {
                calibration = FeatureNote("calibration"),
                he_params_write = FeatureNote("he_params_write"),
                onboard_write = FeatureNote("onboard_write"),
            },
        };
    }
}
