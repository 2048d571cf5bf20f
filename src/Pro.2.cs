/*
 * Decides whether Pro features are unlocked and meters a daily free trial for everything else. A
 * license code is verified locally against an embedded public key; when a server API is
 * configured, the code must also be activated for this device, and it is the locally verified
 * activation token that sets Owner. Activate, Deactivate and the startup and six-hourly rechecks
 * post the code and device id to the server, keep the code, token and last-check time in Settings,
 * and call Refresh, which recomputes Owner and raises Changed only on a real change. Trial seconds
 * are counted per local day under a lock, held in memory and written to Settings with an HMAC
 * signature at intervals and on exit, suspend or session end.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>授权与免费额度。</summary>
internal static class Pro
{
    /// <summary>授权码验签公钥。</summary>
    private const string PublicKey = "9gOjh1uvfwjA8FbD3aAmMiJk8o5Sh7Ty+l6cc9cZbLg6Atj2xZWkP9cAj4f2nWC9a/C86DV4KeD73F3ROukqVA==";

    /// <summary>激活响应验签公钥，和授权码的签名密钥分开。</summary>
    private const string ActivationKey = "CwIaG9NcWRrJqDwiTaulAarcwvcq38R62lrfLC9dd2c443p47g0Ldstv5KWV0/mjI2A8zvKTaLHnEx540ugqOw==";

    /// <summary>
    /// Settings keys for the stored license code, the activation token, and the Unix-seconds time
    /// of the last successful server check.
    /// </summary>
    private const string Key = "peldera.license";
    private const string TokenKey = "peldera.activation";
    private const string CheckedKey = "peldera.activation.checked";
    /// <summary>
    /// Cached DeviceId, computed on first access and reused for the process lifetime.
    /// </summary>
    private static string? deviceId;

    /// <summary>
    /// Reads the machine GUID from the 64-bit registry view; a missing key or value, or any
    /// exception, falls back to the machine name, so DeviceId can always be computed.
    /// </summary>
    private static string MachineGuid()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { return Environment.MachineName; }
    }
    /// <summary>
    /// Unix seconds of the last recheck attempt, accessed with Interlocked because the recheck
    /// timer fires on a thread-pool thread.
    /// </summary>
    private static long lastTry;
    /// <summary>
    /// Kept in a static field so the six-hourly timer is created once and stays referenced.
    /// </summary>
    private static System.Threading.Timer? recheckTimer;

    /// <summary>
    /// Static field initializers, including Api and Http further down, run before this body, so
    /// CurrentOwner already sees the configured API.
    /// </summary>
    static Pro()
    {
        Owner = CurrentOwner();
    }

    public const string Fallback = "环绕·光谱";

    public static event Action? Changed;

    private static string? Str(JsonElement? o, string k) => ProToken.Str(o, k);

    /// <summary>
    /// Returns the "n" field of the verified payload, or null when the code fails verification
    /// against the prefix and public key; a null code is checked as an empty string.
    /// </summary>
    public static string? Check(string? code) => Str(ProToken.Verify(code ?? "", "PELDERA1", PublicKey), "n");

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Lowercase hex SHA-256 of a fixed prefix plus the machine GUID, always 64 characters and
    /// stable for this machine.
    /// </summary>
    public static string DeviceId => deviceId ??= Hex(SHA256.HashData(
        Encoding.UTF8.GetBytes("peldera-device|" + MachineGuid())));

    /// <summary>
    /// Yields the token payload only when it verifies with the activation key and matches this
    /// code, the "win" platform and this DeviceId; otherwise null.
    /// </summary>
    private static JsonElement? Activation(string? token, string? code) => ProToken.Activation(token, code, "win", DeviceId, ActivationKey);

    /// <summary>
    /// Without an API, a valid code alone yields the owner name; with an API, a locally valid
    /// activation token is also required, so a cleared or foreign token gives null and
    /// NeedsActivation becomes true.
    /// </summary>
    private static string? CurrentOwner()
    {
        string? code = StoredCode, n = Check(code);
        if (n == null || Api == null) return n;
        return Activation(Settings.String(TokenKey), code) is { } o ? ProToken.ShownName(o, n) : null;
    }

    /// <summary>token 在本地验签就能确认这台电脑激活着并看出签给谁；服务器可能正好宕了。</summary>
    private static bool TokenValid(string? token, string? code) => Activation(token, code) != null;

    /// <summary>
    /// String inequality compares values, so Changed fires only on a real transition such as null
    /// to a name or a name to null.
    /// </summary>
    private static void Refresh()
    {
        var v = CurrentOwner();
        if (v != Owner) { Owner = v; Changed?.Invoke(); }
    }

    public enum ActivateError { None, Invalid, Bound, Revoked, TooMany, Network, Server }

    /// <summary>
    /// None and Server both fall through to the generic server-error text.
    /// </summary>
    public static string Message(ActivateError e) => e switch
    {
        ActivateError.Invalid => "授权码不对，检查一下有没有复制完整（以 PELDERA1. 开头）。",
        ActivateError.Bound => "这个授权码已经在另一台 Windows 电脑上激活了。每个授权码可用于 1 台 Mac 和 1 台 Windows 电脑。\n\n换电脑：先在旧电脑上点「解除本机授权」再来激活；旧电脑无法使用时请联系作者（B 站私信：profile.example/author）。",
        ActivateError.Revoked => "这个授权码已停用，如有疑问请联系作者（B 站私信：profile.example/author）。",
        ActivateError.TooMany => "今年的自助解绑次数已用完，请联系作者处理（B 站私信：profile.example/author）。",
        ActivateError.Network => "连不上激活服务器，检查一下网络后再试。" + Compat.TlsHint,
        _ => "激活服务器暂时出错了，稍后再试。",
    };

    /// <summary>
    /// Returns the HTTP status and the parsed JSON body, cloned so it stays usable after parsing; a
    /// non-JSON body gives a null body, and any thrown exception, including the 15-second timeout,
    /// is reported and gives status -1, which callers map to Network.
    /// </summary>
    private static async Task<(int Status, JsonElement? Body)> Post(string path, string code)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { code = code.Trim(), platform = "win", deviceId = DeviceId });
            using var r = await Http.PostAsync(Api + path, new StringContent(body, Encoding.UTF8, "application/json"));
            var text = await r.Content.ReadAsStringAsync();
            try { return ((int)r.StatusCode, JsonDocument.Parse(text).RootElement.Clone()); }
            catch { return ((int)r.StatusCode, null); }
        }
        catch (Exception e) { Compat.NoteNetError(e, "授权" + path); return (-1, null); }
    }

    /// <summary>
    /// True only when the body has an "ok" property that is the JSON literal true; a string "true"
    /// does not count.
    /// </summary>
    private static bool Ok(JsonElement? o) => o is { } j && j.TryGetProperty("ok", out var b) && b.ValueKind == JsonValueKind.True;

    public static async Task<ActivateError> Activate(string input)
    {
        var code = (input ?? "").Trim();
        if (Check(code) == null) return ActivateError.Invalid;
        // Without an API the verified code is stored and takes effect with no network call.
        if (Api == null) { Settings.Set(Key, code); Refresh(); return ActivateError.None; }
        var (status, o) = await Post("/v1/activate", code);
        // A response counts as success only if its token also verifies locally for this code and
        // device; anything else falls through to the error mapping.
        if (ProToken.Str(o, "token") is { } token && TokenValid(token, code))
        {
            // Stamping the check time makes RecheckCore skip the next 24 hours.
            Settings.Set(Key, code); Settings.Set(TokenKey, token); Settings.Set(CheckedKey, (double)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Refresh(); return ActivateError.None;
        }
        // An unknown or missing error string is classified by status: -1 from Post means Network,
        // any other status Server.
        return ProToken.Str(o, "error") switch
        {
            "invalid_code" => ActivateError.Invalid,
            "bound" => ActivateError.Bound,
            "revoked" => ActivateError.Revoked,
            _ => status < 0 ? ActivateError.Network : ActivateError.Server,
        };
    }

    public static async Task<ActivateError> Deactivate()
    {
        // On success, or with no API, dlv clears both the code and the token.
        if (Api == null) { dlv(); return ActivateError.None; }
        var (status, o) = await Post("/v1/deactivate", StoredCode);
        if (Ok(o)) { dlv(); return ActivateError.None; }
        return ProToken.Str(o, "error") == "too_many" ? ActivateError.TooMany : status < 0 ? ActivateError.Network : ActivateError.Server;
    }

    /// <summary>启动时和每 6 小时各查一回；被永久踢掉的（换设备已超限/码停用/码不存在）立即退回试用。断网一律先用着。</summary>
    public static async void Startup()
    {
        // Exceptions are caught here because an async void method would otherwise rethrow them on
        // the synchronization context; they are reported as non-fatal.
        try { await StartupCore(); }
        catch (Exception e) { CrashGuard.Report("授权启动检查出错(接着跑)", e, false); }
    }

    private static async Task StartupCore()
    {
        // With no valid stored code there is nothing to check, and no timer is started.
        if (Api == null || Check(StoredCode) == null) return;
        // The ??= keeps retried Startup calls from creating more timers; the first tick comes six
        // hours after creation.
        recheckTimer ??= new System.Threading.Timer(_ => Recheck(), null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));
        // A stored code without a valid token is activated again; Network or Server failures retry
        // after five minutes, repeating until success or a definitive answer such as Bound or
        // Revoked.
        if (NeedsActivation)
        {
            var e = await Activate(StoredCode);
            if (e == ActivateError.Network || e == ActivateError.Server)
            {
                await Task.Delay(TimeSpan.FromMinutes(5));
                Startup();
            }
            return;
        }
        await RecheckCore();
    }

    public static async void Recheck()
    {
        try { await RecheckCore(); }
        catch (Exception e) { CrashGuard.Report("授权复查出错(接着跑)", e, false); }
    }

    /// <summary>
    /// Throttled twice: skipped if the last success was under 86400 s ago, or the last attempt
    /// under 600 s ago. Example: success at t=1000 and a tick at t=22600 gives 21600 &lt; 86400, so
    /// no request. Failed posts never update CheckedKey, so later calls keep retrying, at most once
    /// per ten minutes.
    /// </summary>
    private static async Task RecheckCore()
    {
        if (Api == null || Check(StoredCode) == null) return;
        if (NeedsActivation) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now - Settings.Double(CheckedKey, 0) < 86400) return;
        if (now - Interlocked.Read(ref lastTry) < 600) return;
        Interlocked.Exchange(ref lastTry, now);
        var code = StoredCode;
        var (_, o) = await Post("/v1/check", code);
        // If the code was changed by activation or deactivation during the await, the answer
        // belongs to the old code and is dropped.
        if (code != StoredCode) return;
        if (Ok(o))
        {
            Settings.Set(CheckedKey, (double)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var tok = ProToken.Str(o, "token");
            // The token is replaced only when it is new, differs from the stored one and verifies
            // locally.
            if (tok != null && tok != Settings.String(TokenKey) && TokenValid(tok, code))
            {
                Settings.Set(TokenKey, tok); Refresh();
            }
        }
        else if (ProToken.Str(o, "error") is "moved" or "revoked" or "invalid_code")
        {
            // Only these definitive errors clear the token; network failures and other errors
            // leave it in place, so the app keeps working offline. The code is kept, so
            // NeedsActivation turns true.
            Settings.Set(TokenKey, ""); Refresh();
        }
    }

    /// <summary>
    /// Local date, so the trial allowance resets at local midnight.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");
    /// <summary>磁盘要走 HmacSHA256 也防不住内存里改，够得着电脑这一步的人本就都能改程序。</summary>
    public const double TrialPerDay = 900;
    private static readonly object trialLk = new();
    private static bool trialLoaded, trialDirty, trialHooked;
    private static string? trialDay;
    /// <summary>
    /// trialSavedAt is NaN until the first save and uses the same clock as Now.Seconds.
    /// </summary>
    private static double trialUsed, trialSavedAt = double.NaN;
    private const double TrialSaveEvery = 15;
    public static bool TrialNoticePending;

    /// <summary>
    /// Callers hold trialLk. A stored amount that is NaN, infinite, negative or whose signature
    /// does not match is treated as the full 900 seconds already used for that day.
    /// </summary>
    private static void TrialLoad()
    {
        if (trialLoaded) return;
        trialLoaded = true;
        trialDay = Settings.String("peldera.trial.day");
        trialUsed = Settings.Double("peldera.trial.used", 0);
        if (trialDay is not null && (double.IsNaN(trialUsed) || double.IsInfinity(trialUsed) || trialUsed < 0 || Settings.String("peldera.trial.sig") != TrialSig(trialDay, trialUsed))) trialUsed = TrialPerDay;
    }
    /// <summary>
    /// HMAC-SHA256 over "day|floor(used)", truncated to the first 12 bytes as 24 lowercase hex
    /// characters; 123.7 seconds signs as 123, so the fractional part never affects the check.
    /// </summary>
    private static string TrialSig(string day, double used)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes("TRIAL_SIGNING_KEY_PLACEHOLDER"));
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes($"{day}|{(long)Math.Floor(used)}")), 0, 12).ToLowerInvariant();
    }

    /// <summary>今天剩余试用秒数。</summary>
    public static double TrialLeft
    {
        get
        {
            var today = Today;
            // A stored day other than today means a full 900 seconds remain.
            lock (trialLk) { TrialLoad(); return trialDay == today ? Math.Max(0, TrialPerDay - trialUsed) : TrialPerDay; }
        }
    }

    /// <summary>一天合计最多试用 15 分钟。</summary>
    public static void ConsumeTrial(double s)
    {
        // Adds s seconds, capped at TrialPerDay.
        var today = Today;
        bool write;
        lock (trialLk)
        {
            TrialLoad();
            HookTrialFlush();
            var newDay = trialDay != today;
            if (newDay) { trialDay = today; trialUsed = 0; }
            trialUsed = Math.Min(TrialPerDay, trialUsed + s);
            trialDirty = true;
            // Writes on a new day, on the first save, after 15 s since the last save, when the
            // clock went backwards, or when the allowance is exhausted. Example: saved at 100, now
            // 114 gives no write; at 115 it writes.
            var secs = Now.Seconds; write = newDay || double.IsNaN(trialSavedAt) || secs - trialSavedAt >= TrialSaveEvery || secs < trialSavedAt || trialUsed >= TrialPerDay;
        }
        // The write runs after the lock is released, so settings I/O never happens while holding
        // it.
        if (write) FlushTrial();
    }

    public static void FlushTrial()
    {
        string day;
        double used;
        // Values are snapshotted and the dirty flag cleared under the lock; if the writes then
        // fail, they are retried only after the next consumption marks the state dirty again.
        lock (trialLk) { if (!trialLoaded || !trialDirty) return; trialDirty = false; day = trialDay!; used = trialUsed; trialSavedAt = Now.Seconds; }
        try { if (Settings.String("peldera.trial.day") != day) Settings.Set("peldera.trial.day", day); Settings.Set("peldera.trial.used", used); Settings.Set("peldera.trial.sig", TrialSig(day, used)); } catch { }
    }

    /// <summary>退出、会话结束和休眠时各补一刀收尾磁盘。</summary>
    private static void HookTrialFlush()
    {
        if (trialHooked) return;
        trialHooked = true;
        try { Application.ApplicationExit += (_, _) => FlushTrial(); } catch { }
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushTrial(); } catch { }
        try { SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Suspend) FlushTrial(); }; } catch { }
        try { SystemEvents.SessionEnding += (_, _) => FlushTrial(); } catch { }
    }

    /// <summary>
    /// Minutes are rounded up, so 61 seconds left shows as 2 minutes.
    /// </summary>
    public static string TrialText => TrialLeft > 0 ? $"今天还能试用 Pro {(int)Math.Ceiling(TrialLeft / 60)} 分钟" : "今天的 Pro 试用用完了，明天再来或解锁 Pro";

    /// <summary>
    /// A null feature name gives the trial-expired wording; Yes opens the unlock dialog.
    /// </summary>
    public static void LockedPrompt(string? what, IWin32Window? owner = null)
    {
        var msg = (what == null ? "今天的 Pro 试用时间到了，已经换回免费灯效。\n\n" : $"「{what}」是 Pro 功能。\n\n")
            + $"每天可以免费试用 Pro {(int)TrialPerDay / 60} 分钟。{TrialText}。\n解锁后全部 163 个灯效和配色、按键叠加、翻转与倒放都能用。\n\n现在解锁吗？";
        if (MessageBox.Show(owner, msg, "Peldera Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ShowActivate(owner);
    }

    public static void ShowActivate(IWin32Window? owner = null)
    {
        // Fire-and-forget and throttled, so its result may arrive after the dialog below is
        // already shown.
        Recheck();
        if (Unlocked)
        {
            if (Api == null)
            {
                MessageBox.Show(owner, "已解锁 Peldera Pro\n授权给：" + Owner + "\n谢谢支持！", "Peldera Pro");
                return;
            }
            // The default button is No (Button2); the deactivation runs without being awaited and
            // reports through its own message box.
            if (MessageBox.Show(owner, "已解锁 Peldera Pro\n授权给：" + Owner + "\n谢谢支持！\n\n每个授权码可用于 1 台 Mac 和 1 台 Windows 电脑。\n要解除这台电脑的授权（换电脑前）吗？", "Peldera Pro",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                _ = DeactivateAndReport(owner);
            return;
        }
        // When a stored code still awaits activation, the dialog is titled for activation and
        // prefilled with that code.
        using var f = new Form
        {
            Text = NeedsActivation ? "激活这台电脑" : "解锁 Peldera Pro",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new System.Drawing.Size(440, 190),
            Font = new Font("Microsoft YaHei UI", 9f),
            Icon = Program.AppIcon,
        };
        var info = new Label
        {
            Text = (NeedsActivation ? "授权码还没在这台电脑上激活（需要联网一次）。" : "全部 174 种灯效和配色、按键叠加、翻转与倒放。一次买断，Mac 与 Windows 各可激活一台。") + "\n" + TrialText,
            Bounds = new System.Drawing.Rectangle(16, 14, 408, 48),
        };
        var tb = new TextBox { Bounds = new System.Drawing.Rectangle(16, 72, 408, 26), PlaceholderText = "粘贴授权码 PELDERA1.…", Text = NeedsActivation ? StoredCode : "" };
        var ok = new Button { Text = NeedsActivation ? "激活" : "解锁", Bounds = new System.Drawing.Rectangle(176, 140, 76, 30) };
        var buy = new Button { Text = "去购买", Bounds = new System.Drawing.Rectangle(260, 140, 76, 30) };
        var cancel = new Button { Text = "取消", Bounds = new System.Drawing.Rectangle(344, 140, 80, 30), DialogResult = DialogResult.Cancel };
        var err = new Label { Bounds = new System.Drawing.Rectangle(16, 104, 408, 34), ForeColor = Color.Firebrick };
        ok.Click += async (_, _) =>
        {
            // The button stays disabled while the request runs, preventing duplicate activations.
            ok.Enabled = false;
            err.ForeColor = Color.Gray;
            err.Text = "正在激活…";
            var e = await Activate(tb.Text);
            ok.Enabled = true;
            if (e == ActivateError.None)
            {
                MessageBox.Show(f, "解锁成功，授权给：" + Owner + "。全部功能已打开。", "Peldera Pro");
                f.Close();
            }
            else
            {
                err.ForeColor = Color.Firebrick;
                // Paragraph breaks are collapsed so the message fits the two-line error label.
                err.Text = Message(e).Replace("\n\n", " ");
            }
        };
        buy.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true }); } catch { }
        };
        f.Controls.AddRange(new Control[] { info, tb, err, ok, buy, cancel });
        // Enter triggers unlock and Esc cancels.
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        f.ShowDialog(owner);
    }

    private static async Task DeactivateAndReport(IWin32Window? owner)
    {
        var e = await Deactivate();
        MessageBox.Show(owner, e == ActivateError.None ? "已解除本机授权，这台电脑回到免费版。" : Message(e), "Peldera Pro");
    }

    /// <summary>
    /// Clears token and code, and Refresh then drops Owner and raises Changed.
    /// </summary>
    internal static void dlv()
    {
        Settings.Set(TokenKey, "");
        Settings.Set(Key, "");
        Refresh();
    }
    public const string BuyUrl = "https://license.example/go/afdian";

    /// <summary>
    /// Show effects defer to ShowStore; an ambient effect with a family is free only when both its
    /// family and its palette are in the free sets; other effects are checked by exact name.
    /// </summary>
    public static bool Locked(ReactiveEffect r)
    {
        if (Unlocked) return false;
        if (ShowStore.DisplayName(r.Name) is { } show)
            return ShowStore.Locked(show, ShowStore.IsMusic(r.Name));
        if (r.Ambient)
        {
            if (ReactiveEffect.Family(r.Name) is var (f, _, p)) return !(FreeFamilies.Contains(f) && FreePalettes.Contains(p));
            return !FreeAmbient.Contains(r.Name);
        }
        return !FreeReactive.Contains(r.Name);
    }

    public static readonly HashSet<string> FreeAmbient = new()
    {
        "霓虹渐变", "跑马灯", "彩虹雨", "雷达扫描", "心跳", "极光", "海浪", "星云", "全板火焰", "星空", "流星", "代码雨", "雨滴",
        "扫描光带", "色彩擦除", "贪吃蛇", "扎染", "丝绸",
        "纯色", "纯白", "暖白", "复古键帽",
    };

    public static readonly HashSet<string> FreeFamilies = new() { "波浪", "环绕", "旋转", "循环", "呼吸", "渐变", "频谱柱", "节拍闪光" };
    public static readonly HashSet<string> FreePalettes = new() { "光谱", "彩虹", "霓虹" };
    public static readonly HashSet<string> FreeReactive = new() { "余辉(彩虹)", "涟漪", "扩散", "十字", "烟花", "飘雪" };

    /// <summary>
    /// PELDERA_API overrides the default server base; paths such as /v1/activate are appended to
    /// it.
    /// </summary>
    private static readonly string? Api = Environment.GetEnvironmentVariable("PELDERA_API") ?? "https://license.example/api";
    /// <summary>
    /// One shared client with a 15-second timeout.
    /// </summary>
    private static readonly HttpClient Http = Compat.NewHttp(TimeSpan.FromSeconds(15), null);

    /// <summary>
    /// An unset code reads as an empty string, which Check rejects.
    /// </summary>
    private static string StoredCode => Settings.String(Key) ?? "";
    public static bool Unlocked => Owner is not null;
    public static string? Owner { get; private set; }
    /// <summary>能否给背板送灯：激活，或今天还有试用时间。</summary>
    public static bool BgOK => Unlocked || TrialLeft > 0;
    /// <summary>
    /// True only when a valid code is stored but no owner resulted, meaning its activation token is
    /// missing or invalid.
    /// </summary>
    public static bool NeedsActivation => Owner == null && Api != null && Check(StoredCode) != null;

    /// <summary>
    /// Draws a right-aligned "PRO" pill, inset 8 px and vertically centered; the font is 2.2 pt
    /// smaller than the base but at least 6.5 pt, so 9 pt becomes 6.8 pt.
    /// </summary>
    public static void DrawTag(Graphics g, System.Drawing.Rectangle bounds, Font baseFont)
    {
        using var f = new Font(baseFont.FontFamily, Math.Max(6.5f, baseFont.Size - 2.2f), FontStyle.Bold);
        var sz = TextRenderer.MeasureText(g, "PRO", f, System.Drawing.Size.Empty, TextFormatFlags.NoPadding);
        var w = sz.Width + 10;
        var h = sz.Height + 4;
        var chip = new System.Drawing.Rectangle(bounds.Right - w - 8, bounds.Y + (bounds.Height - h) / 2, w, h);
        var accent = Color.FromArgb(255, 149, 0);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pill = new GraphicsPath();
        // Two half-circle arcs with diameter equal to the chip height, joined by CloseFigure, form
        // the rounded ends.
        int d = h;
        pill.AddArc(chip.X, chip.Y, d, d, 90f, 180f);
        pill.AddArc(chip.Right - d, chip.Y, d, d, 270f, 180f);
        pill.CloseFigure();
        using (var fill = new SolidBrush(Color.FromArgb(36, accent)))
            g.FillPath(fill, pill);
        using (var stroke = new Pen(Color.FromArgb(90, accent)))
            g.DrawPath(stroke, pill);
        TextRenderer.DrawText(g, "PRO", f, chip, accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
