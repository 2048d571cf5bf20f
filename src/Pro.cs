using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Timer = System.Threading.Timer;
namespace DeviceBattery;

/// <summary>Pro entitlement. A PELDERA1 code is verified against the build's public key; activation additionally
/// checks with the server and binds the code to this device.</summary>
internal static class Pro
{
    /// <summary>Free tier: effects, families and palettes usable without Pro.</summary>
    public static readonly HashSet<string> FreeAmbient = ["霓虹渐变", "跑马灯", "彩虹雨", "雷达扫描", "心跳", "极光", "海浪", "星云", "全板火焰", "星空", "流星", "代码雨", "雨滴",
        "扫描光带", "色彩擦除", "贪吃蛇", "扎染", "丝绸", "纯色", "纯白", "暖白", "复古键帽"];
    public static readonly HashSet<string> FreeFamilies = ["波浪", "环绕", "旋转", "循环", "呼吸", "渐变", "频谱柱", "节拍闪光"];
    public static readonly HashSet<string> FreePalettes = ["光谱", "彩虹", "霓虹"];
    public static readonly HashSet<string> FreeReactive = ["余辉(彩虹)", "涟漪", "扩散", "十字", "烟花", "飘雪"];
    public const string Fallback = "环绕·光谱";

    /// <summary>Base64 public key that verifies PELDERA1 license codes.</summary>
    internal const string PublicKey = "9gOjh1uvfwjA8FbD3aAmMiJk8o5Sh7Ty+l6cc9cZbLg6Atj2xZWkP9cAj4f2nWC9a/C86DV4KeD73F3ROukqVA==";
    internal const string ActivationKey = "CwIaG9NcWRrJqDwiTaulAarcwvcq38R62lrfLC9dd2c443p47g0Ldstv5KWV0/mjI2A8zvKTaLHnEx540ugqOw==";
    internal const string RemoteConfigKey = "CwIaG9NcWRrJqDwiTaulAarcwvcq38R62lrfLC9dd2c443p47g0Ldstv5KWV0/mjI2A8zvKTaLHnEx540ugqOw==";
    private const ulong W1 = 13227201019856166480UL; // Probe(1)
    private const ulong W2 = 13626065995567718844UL; // Probe(2)
    private const ulong W3 = 3873435769112989067UL;  // Probe(3)
    private const ulong W4 = 3354343067629918179UL;  // Probe(4)

    /// <summary>
    /// Pro is required unless both the owner and the probe check pass.
    /// </summary>
    public static bool Locked(ReactiveEffect r) => (Owner is null || PelderaSeal.Probe(2) != W2) && RequiresPro(r);

    public static bool RequiresPro(ReactiveEffect r)
    {
        // Agent effects and named shows always need Pro. An ambient family effect is free only
        // when both its family and its palette are free.
        if (r.Name.StartsWith("Agent:", StringComparison.Ordinal)) return true;
        if (ShowStore.DisplayName(r.Name) is not null) return true;
        if (r.Ambient)
            return ReactiveEffect.Family(r.Name) is { } fam
                ? !FreeFamilies.Contains(fam.Item1) || !FreePalettes.Contains(fam.Item3)
                : !FreeAmbient.Contains(r.Name);
        return !FreeReactive.Contains(r.Name);
    }

    internal static bool SealProbesOk() => PelderaSeal.Probe(1) == W1 && PelderaSeal.Probe(2) == W2
                                                  && PelderaSeal.Probe(3) == W3 && PelderaSeal.Probe(4) == W4;

    /// <summary>Real API host when configured. Dev builds may leave this unset to test Pro use locally.</summary>
    internal static readonly string EnvApi = AppConfig.ProApi;
    private static readonly string Api = EnvApi;
    /// <summary>All activation server entries, tried in turn.</summary>
    private static readonly string[] Apis = [.. Distribution.ProEntitlementApis];

    /// <summary>Index into Apis of the last endpoint that answered; it is tried first next time.</summary>
    private static int apiIdx = 0;

    public const string ChannelKey = "activation.channel";
    public static readonly string[] Channels = { "auto", "line1", "line2" };

    private const string Key = "peldera.license";
    private const string TokenKey = "peldera.activation";
    private const string CheckedKey = "peldera.activation.checked";

    /// <summary>This run's last successful online verification per token tag, on the trusted clock.</summary>
    private static readonly ConcurrentDictionary<string, double> sessionVerified = new();
    private static string? deviceId;
    private const string GraceKey = "peldera.grace";
    private const string GraceMigrated = "peldera.grace.migrated";
    internal static bool HoldOff;
    private const string HoldKey = "peldera.grace.hold";
    private static readonly object verifyLock = new();
    private static readonly object accountLock = new();
    private static double verifyStarted = 0;
    private static int verifyRun = 0;

    private static readonly HttpClient Http = new();
    private static long lastTry = 0;
    private static Timer? graceTimer;
    private static Timer? recheckTimer;
    private static int checkGeneration = 0;
    public static int AccountWithdrawal = 0;
    private static JsonElement accountLicense;
    private static bool verifyHooks = false;

    /// <summary>
    /// A missing or unknown setting reads as "auto".
    /// </summary>
    public static string Channel => Settings.String(ChannelKey) is { } c && Channels.Contains(c) ? c : "auto";

    public static void SetChannel(string c)
    {
        if (!Channels.Contains(c) || c == Channel) return;
        Settings.Set(ChannelKey, c);
        Compat.Log("授权:激活线路改成 " + c);
    }

    public static string ChannelTitle(string c) => c switch
    {
        "line1" => L10n.L("线路 1（{0}）", Host(0)),
        "line2" => L10n.L("线路 2（{0}）", Host(1)),
        _ => L10n.L("自动"),
    };

    public static string Host(int i)
    {
        // The index is clamped to the last entry. With one entry, Host(1) returns the same host as
        // Host(0).
        string a = Apis[Math.Min(i, Apis.Length - 1)];
        try { return new Uri(a).Host; }
        catch { return a; }
    }

    public static bool CanSwitchChannel => Apis.Length > 1;

    /// <summary>
    /// An explicit line overrides the last working endpoint. line2 falls back to 0 when only one
    /// endpoint exists.
    /// </summary>
    private static int StartIdx => Channel switch
    {
        "line1" => 0,
        "line2" => Math.Min(1, Apis.Length - 1),
        _ => apiIdx,
    };

    public static string[] LastTried { get; private set; } = [];

    public static string? Owner { get; private set; }
    public static bool Unlocked => Owner is not null && PelderaSeal.Probe(1) == W1;
    /// <summary>
    /// Time left in the trial also counts.
    /// </summary>
    public static bool BgOK => (Owner is not null && PelderaSeal.Probe(3) == W3) || TrialLeft > 0;
    /// <summary>
    /// A code that passes the signature check and a real API host, but no current owner.
    /// </summary>
    public static bool NeedsActivation => Owner is null && Api is not null && Check(StoredCode) is not null;
    private static string StoredCode => Settings.String(Key) ?? "";
    public static event Action? Changed;     // activation state (Owner) changed

    private static string? Str(JsonElement? o, string k) => ProToken.Str(o, k);

    /// <summary>
    /// A null code is checked as an empty string. The result is the token's "n" field.
    /// </summary>
    public static string? Check(string code) => Str(ProToken.Verify(code ?? "", "PELDERA1", PublicKey), "n");

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    public static string DeviceId =>
        deviceId ??= Hex(SHA256.HashData(Encoding.UTF8.GetBytes("peldera-device|" + MachineGuid())));

    private static string MachineGuid()
    {
        try
        {
            // The 64-bit view gives a 32-bit process the same key a 64-bit one reads. If the value
            // is missing or unreadable, the machine name is used.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { return Environment.MachineName; }
    }

    private static JsonElement? Activation(string? token, string code) =>
        ProToken.Activation(token, code, "win", DeviceId, ActivationKey);

    private static bool TokenValid(string? token, string code) => Activation(token, code) is not null;

    /// <summary>
    /// Account licenses are used only when there is no local code. The newer account token is
    /// checked against AccountHash first, then a legacy record holding the raw code and token.
    /// OfflineExpired and GraceLeftNow are reset first so a path that returns early leaves no stale
    /// values.
    /// </summary>
    private static string? CurrentOwner()
    {
        OfflineExpired = false;
        GraceLeftNow = null;
        // 没有本机授权码时，改用账号承载的授权。
        if (StoredCode.Length == 0 && accountLicense.ValueKind == JsonValueKind.Object)
        {
            string? wt = Str(accountLicense, "token");
            var wast = ProToken.AccountActivation(wt, AccountHash,
                "win", DeviceId, ActivationKey);
            if (wast is not null) return Graced(wt, wast, ProToken.ShownName(wast, "Peldera Pro"));
            // 旧式账号记录：带原始授权码与令牌。
            string? wc = Str(accountLicense, "code");
            string? wct = Str(accountLicense, "token");
            string? wn = Check(wc!);
            var was = Activation(wct, wc!);
            if (wn is not null && was is not null) return Graced(wct, was, ProToken.ShownName(was, wn));
        }
        string code = StoredCode;
        string? name = Check(code);
        // With no API host, a code that passes the signature check unlocks on its own.
        if (name is null || Api is null) return name; // invalid code, or pre-activation dev build
        string? tok = Settings.String(TokenKey);
        var tp = Activation(tok, code);
        return tp is not null ? Graced(tok, tp, ProToken.ShownName(tp, name)) : null;
    }

    /// <summary>True when the latest decision found the offline grace used up:
    /// the menu then asks for a connection instead of silently reverting to the free lamp.</summary>
    public static bool OfflineExpired { get; private set; }

    private static string HoldSig(string tag, double at, double hs) => ProToken.GraceSig(
        $"hold|{tag}|{(long)at}", hs, DeviceId);

    /// <summary>解释并选择较新的一条保持记录（文件与设置镜像）。</summary>
    private static (bool Valid, double? HeldSeconds) HoldRecord(string tag, double? graceAt)
    {
        static double? P(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        if (graceAt is not { } rawGat) return (false, null);
        // Floored to match the value SaveHold signed. A start of 1700.9 is compared as 1700.
        double gat = Math.Floor(rawGat);
        Dictionary<string, JsonElement>? file = AccountSecure.Read("gracehold");
        double? Ok(string? th, double? at, double? hs, string? sig)
        {
            if (th != tag || at != gat || hs is not { } value
                || !double.IsFinite(value) || value < 0 || sig != HoldSig(tag, gat, value)) return null;
            return value;
        }
        string? S(string name) => file is not null && file.TryGetValue(name, out JsonElement v)
                                  && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        double? D(string name) => file is not null && file.TryGetValue(name, out JsonElement v)
                                  && v.TryGetDouble(out double n) ? n : null;
        // There are two copies, the secure file and the settings mirror. A copy whose tag, start
        // or signature does not match is ignored. The larger valid value wins. If neither copy is
        // valid the result is (false, null).
        var parts = (Settings.String(HoldKey) ?? "").Split('|');
        double? newest = null;
        foreach (var candidate in new[] { Ok(S("th"), D("at"), D("hs"), S("s")),
            parts.Length == 4 ? Ok(parts[0], P(parts[1]), P(parts[2]), parts[3]) : null })
        {
            if (candidate is { } value && (newest is null || value > newest)) newest = value;
        }
        if (newest is not { } held) return (false, null);
        // 0 means "recorded, no hold taken yet". It is reported as valid with no held time, which
        // is different from having no record at all.
        return (true, held > 0 ? held : null);
    }

    private static void SaveHold(string tag, double at, double hs)
    {
        // Both values are floored so the signed text and the stored numbers agree. 1700.6 becomes
        // 1700 in both.
        at = Math.Floor(at); hs = Math.Floor(hs);
        string sig = HoldSig(tag, at, hs);
        AccountSecure.Save("gracehold", new Dictionary<string, object?>
        {
            ["th"] = tag, ["at"] = at, ["hs"] = hs, ["s"] = sig
        });
        // Mirror format is tag|at|hs|sig. HoldRecord accepts it only with exactly 4 parts.
        Settings.Set(HoldKey, $"{tag}|{(long)at}|{(long)hs}|{sig}");
    }

    /// <summary>The grace countdown that was in force during the latest decision (display only).</summary>
    internal static double? GraceLeftNow { get; private set; }

    /// <summary>
    /// Decides whether a verified token still grants Pro. The offline window is 259200 s (72 h).
    /// OfflineLeft counts it from the token's signed time, this run's last online success, or a
    /// local record. Once the window is used up, OfflineExpired is set. Unless HoldOff is on,
    /// HoldDecision may keep Pro for 600 s more while a connection is retried.
    /// </summary>
    private static string? Graced(string? token, JsonElement? payload, string name)
    {
        string tag = ProToken.TokenTag(token);
        double? signed = ProToken.SignedTime(payload);
        // The signed issue time is fed to TrustedClock before Now is read, so Now is taken after
        // that observation.
        if (signed is { } issued) TrustedClock.Observe(issued);
        double now = TrustedClock.Now();
        double? session = sessionVerified.TryGetValue(tag, out var t) ? t : null;
        double left = ProToken.OfflineLeft(signed, session,
            signed is null && session is null ? LocalRecord(tag, now) : null, now, 259200, 1_803_859_200);
        GraceLeftNow = left;
        if (left > 0) return name;                                    // Pro 现在在生效
        OfflineExpired = true;
        if (HoldOff) return null;                                     // 关闭保持：直接下线
        double? graceAt = StoredGraceAt(tag, now);
        var hold = HoldRecord(tag, graceAt);
        var (deliver, write) = ProToken.HoldDecision(hold.Valid, hold.HeldSeconds, now, 600);
        // A hold is stored against the grace start, with the hold's start time in the hs slot. It
        // is written only when a grace start exists; with no start there is nothing to key the
        // hold to.
        if (write && graceAt is { } held) { SaveHold(tag, held, now);
            Compat.Log("授权:离线宽限已过,先保持 Pro 10 分钟等联网确认(这段过期期只给一次)"); }
        return deliver ? name : null;      // 等计时器下一拍真正下线，不当场飞走
    }

    private static double? LocalRecord(string tag, double now)
    {
        double? stored = StoredGraceAt(tag, now);
        if (stored is { } t) return t;
        // No new local start is created once any grace record was written (GraceMigrated) or once
        // now reaches the fixed cutoff. OfflineLeft then gets no local record.
        if (Settings.Bool(GraceMigrated) || now >= 1_803_859_200) return null;
        SaveGrace(tag, now);                                         // first cutover sighting: grace starts now
        Compat.Log("授权:离线宽限:老凭证第一次登记,从现在起算 3 天");
        // SaveGrace also sets GraceMigrated, so this first-sighting path writes at most once per
        // settings store.
        return now;
    }

    /// <summary>本机宽限起点记录的只读解释（文件与设置镜像中取较新的一条）。</summary>
    private static double? StoredGraceAt(string tag, double now)
    {
        Dictionary<string, JsonElement>? file = AccountSecure.Read("grace");
        double? Ok(string? th, double? at, string? sig) =>
            th == tag && at is { } value && double.IsFinite(value) && value > 0
            && sig == ProToken.GraceSig(tag, value, DeviceId) ? value : null;
        string? S(string name) => file is not null && file.TryGetValue(name, out JsonElement v)
                                  && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        double? D(string name) => file is not null && file.TryGetValue(name, out JsonElement v)
                                  && v.TryGetDouble(out double n) ? n : null;
        var parts = (Settings.String(GraceKey) ?? "").Split('|');
        double? newest = null;
        foreach (double? candidate in new[] { Ok(S("th"), D("at"), S("s")),
            parts.Length == 3 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                ? Ok(parts[0], a, parts[2]) : null })
        {
            // A grace start more than 600 s ahead of now is ignored. With now = 1000, starts up to
            // 1600 are accepted.
            if (candidate is { } value && value <= now + 600 && (newest is null || value > newest))
                newest = value;
        }
        return newest;
    }

    private static void SaveGrace(string tag, double at)
    {
        at = Math.Floor(at);
        string sig = ProToken.GraceSig(tag, at, DeviceId);
        AccountSecure.Save("grace", new Dictionary<string, object?>
            { ["th"] = tag, ["at"] = at, ["s"] = sig });
        // Mirror format is tag|at|sig. StoredGraceAt accepts it only with exactly 3 parts.
        Settings.Set(GraceKey, $"{tag}|{(long)at}|{sig}");
        Settings.Set(GraceMigrated, true);
        // A new grace start writes hs 0. HoldRecord reads that as valid but not yet held, so every
        // fresh grace start allows a hold again.
        SaveHold(tag, at, 0);
    }

    /// <summary>Records a verified Pro token on this run's trusted clock and persists it as the new grace start.</summary>
    public static void NoteVerified(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        string tag = ProToken.TokenTag(token);
        double now = TrustedClock.Now();
        // The in-memory session time and the persisted grace start are both moved to now.
        sessionVerified[tag] = now;
        SaveGrace(tag, now);
    }

    // MARK: - Offline 72h grace

    /// <summary>Every 10 minutes: re-evaluates the offline grace and retries activation once it ran out.</summary>
    private static async void GraceTick()
    {
        try
        {
            bool was = Unlocked;
            // Unlocked is compared before and after Refresh, so AccountWithdrawal is raised only
            // when Pro was actually lost through grace expiry.
            Refresh();
            if (was && !Unlocked && OfflineExpired) { Interlocked.Exchange(ref AccountWithdrawal, 1); Compat.Log("授权:离线超过 3 天,凭证待联网续期,先按免费版"); }
            // 宽限已过且需要激活时,最多每 5 分钟联网重试一次;码被拒才清掉凭证。
            long t0 = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Retries at most every 300 s. Only a definitive rejection clears the token; network
            // and server errors keep it for the next try.
            if (OfflineExpired && NeedsActivation && t0 - Interlocked.Read(ref lastTry) > 300)
            {
                Interlocked.Exchange(ref lastTry, t0);
                var err = await Activate(StoredCode);
                if (err is ActivateError.Invalid or ActivateError.Bound or ActivateError.Revoked)
                { Settings.Set(TokenKey, ""); Refresh(); }
            }
        }
        catch (Exception x) { CrashGuard.Report("授权离线宽限检查出错(接着跑)", x); }
    }

    private static void Refresh()
    {
        string? o = CurrentOwner();
        if (o is not null && PelderaSeal.Probe(4) != W4) o = null;
        // Changed fires only when Owner actually differs.
        if (o != Owner) { Owner = o; Changed?.Invoke(); }
    }

    public static void VerifyOnline(string why, bool debounce = true)
    {
        if (Api is null) return; // dev build
        int run;
        lock (verifyLock)
        {
            double m = TrustedClock.Mono;
            // Debounced to 30 s on the monotonic clock. Passing debounce false always starts a new
            // run.
            if (debounce && m - verifyStarted < 30) return;
            verifyStarted = m; run = ++verifyRun;
        }
        // Fire-and-forget; VerifyLoop reports its own exceptions.
        _ = VerifyLoop(run, why);
    }

    private static async Task VerifyLoop(int run, string why)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            foreach (double x in ProToken.VerifyRetryDelays)
            {
                // Delays are offsets from loop start, so time spent in Activate counts against the
                // next wait. With offsets 0 and 30 s, a 12 s first attempt leaves an 18 s wait.
                double d = x - sw.Elapsed.TotalSeconds;
                if (d > 0) await Task.Delay(TimeSpan.FromSeconds(d));
                // Each accepted VerifyOnline bumps verifyRun, so an older loop stops at its next
                // step.
                if (run != Volatile.Read(ref verifyRun)) return;   // a fresh sighting restarted the schedule
                Refresh();
                // Stops when no decision produced a countdown, or when NeedsVerify, given the 72 h
                // window and 21600 s (6 h), reports no verify is needed.
                if (GraceLeftNow is not { } left || !ProToken.NeedsVerify(left, 259200, 21600))
                    return;
                Compat.Log($"授权:联网确认({why}),宽限剩 {(int)(left / 60)} 分钟");
                Interlocked.Exchange(ref lastTry, 0);              // bypass Recheck's throttle
                // 本机码:原生在线激活。账号绑定:服务器重发凭证并检查禁用/解绑。
                if (NeedsActivation)
                {
                    var err = await Activate(StoredCode);
                    if (err is ActivateError.Invalid or ActivateError.Bound or ActivateError.Revoked)
                    { Settings.Set(TokenKey, ""); Refresh(); }
                }
                else await RecheckCore(true);
            }
            // Waits until 601 s after start, one second past the 600 s hold, before settling
            // status.
            double c = 601 - sw.Elapsed.TotalSeconds;
            if (c > 0) await Task.Delay(TimeSpan.FromSeconds(c));
            if (run == Volatile.Read(ref verifyRun)) GraceTick();  // settle status at the window edge
        }
        catch (Exception x) { CrashGuard.Report("授权联网确认出错(接着跑)", x); }
    }

    private static string WalletFullMessage =>
        L10n.Lang == "zh" ? "一个账号最多绑定 5 个激活码。"
        : L10n.Lang == "ja" ? "1アカウントに最大5個のコードを登録できます。"
        : "An account can hold up to 5 activation codes.";

    public static string Message(ActivateError e) => e switch
    {
        ActivateError.Invalid => L10n.L("授权码不对，检查一下有没有复制完整（以 PELDERA1. 开头）。"),
        ActivateError.Bound => L10n.L("这个授权码已经在另一台 Windows 电脑上激活了。每个授权码可用于 1 台 Mac 和 1 台 Windows 电脑。") + "\n\n" + L10n.L("换电脑：先在旧电脑上点「解除本机授权」再来激活；旧电脑无法使用时请联系作者（B 站私信：author.example）。"),
        ActivateError.Revoked => L10n.L("这个授权码已停用，如有疑问请联系作者（B 站私信：author.example）。"),
        ActivateError.TooMany => L10n.L("今年的自助解绑次数已用完，请联系作者处理（B 站私信：author.example）。"),
        ActivateError.Network => NetworkText() + Compat.TlsHint,
        _ => L10n.L("激活服务器暂时出错了，稍后再试。"),
    };

    private static string NetworkText()
    {
        var t = LastTried;
        if (t.Length >= 2)
            return L10n.L("两个地址都连不上（{0}）。检查一下网络；也可以在授权窗口里换个线路再试。", string.Join(" / ", t));
        return L10n.L("连不上激活服务器（{0}），检查一下网络后再试。", t.Length > 0 ? t[0] : Host(0));
    }

    /// <summary>
    /// Tries each endpoint once, starting at StartIdx and wrapping around. Any HTTP status (&gt;=
    /// 0), even an error status, ends the loop and makes that index the next default. No answer at
    /// all returns (-1, null). An unreadable body returns (status, null).
    /// </summary>
    private static async Task<(int status, JsonElement? body)> Post(string path, string code)
    {
        // Never let an unexpected exception escape: activation failure is expected in offline use.
        try
        {
            var body = new Dictionary<string, string> { ["code"] = code.Trim(), ["platform"] = "win", ["device"] = DeviceId }; // 推荐码只在激活请求上带
            // Referral.Code is read off the calling thread and sent only with activation.
            if (path == "/v1/activate" && await Task.Run(() => Referral.Code) is { } rc)
                body["ref"] = rc;
            var payload = JsonSerializer.Serialize(body);
            int status = -1; string? data = null; Exception? lastEx = null;
            int start = StartIdx;
            var tried = new List<string>();
            LastTried = [];
            for (int k = 0; k < Apis.Length && status < 0; k++)
            {
                int idx = (start + k) % Apis.Length;
                // LastTried is updated as each host is tried so NetworkText can list them even if
                // the loop throws.
                tried.Add(Host(idx)); LastTried = tried.ToArray();
                (status, data, lastEx) = await ProNet.Post(Http, Apis[idx] + path, payload, s => Compat.Log("授权" + path + (idx > 0 ? "(备用地址)" : "") + " " + s));
                if (status >= 0) apiIdx = idx;
            }
            if (status < 0)
            {
                if (lastEx is not null) Compat.NoteNetError(lastEx, "授权" + path);
                return (-1, null);
            }
            try
            {
                var doc = JsonDocument.Parse(data!).RootElement.Clone();
                // The server time calibrates the trial clock.
                if (doc.TryGetProperty("serverTime", out var st) && st.TryGetDouble(out var t)) AccountTrial.Calibrate(t);
                return (status, doc);
            }
            catch { return (status, null); }
        }
        catch (Exception x) { Compat.NoteNetError(x, "授权" + path); return (-1, null); }
    }

    private static bool Ok(JsonElement? o) => o is JsonElement e && e.TryGetProperty("ok", out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Activates the code on this device.
    /// Returns the activation error, or None when the server confirmed the code.</summary>
    public static async Task<ActivateError> Activate(string input)
    {
        string code = (input ?? "").Trim();
        if (Check(code) is null) return ActivateError.Invalid;
        if (Api is null)
        {               // dev build without activation
            Settings.Set(Key, code); Refresh(); return ActivateError.None;
        }
        // Snapshot of the account generation. If an account change happened while the request was
        // in flight, a reply without a valid token is reported as Server instead of being mapped
        // from its error.
        int generation = Volatile.Read(ref checkGeneration);
        var (st, b) = await Post("/v1/activate", code);
        string? tok = Str(b, "token");
        if (generation != Volatile.Read(ref checkGeneration) && (tok is null || !TokenValid(tok, code)))
            return ActivateError.Server;
        if (tok is not null && TokenValid(tok, code))
        {
            // Code, token and check time are stored before NoteVerified and Refresh, so
            // CurrentOwner sees the new values.
            Settings.Set(Key, code); Settings.Set(TokenKey, tok); Settings.Set(CheckedKey, (double)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            NoteVerified(tok);       // a fresh activation is a successful online verification
            Refresh(); return ActivateError.None;
        }
        return Str(b, "error") switch
        {
            "invalid_code" => ActivateError.Invalid,
            "bound" => ActivateError.Bound,
            "revoked" => ActivateError.Revoked,
            _ when st >= 0 => ActivateError.Server,
            _ => ActivateError.Network,
        };
    }

    public static async Task<ActivateError> Deactivate()
    {
        if (Api is null)
        {
            Clear(); return ActivateError.None;
        }
        var (st, b) = await Post("/v1/deactivate", StoredCode);
        if (Ok(b)) { Clear(); return ActivateError.None; }
        return Str(b, "error") == "too_many" ? ActivateError.TooMany : st < 0 ? ActivateError.Network : ActivateError.Server;
    }

    /// <summary>Called at launch: starts the grace/recheck timers and verifies the stored code.</summary>
    public static async void Startup()
    {
        try
        {
            await StartupCore();
        }
        catch (Exception x) { CrashGuard.Report("授权启动检查出错(接着跑)", x); }
    }

    private static async Task StartupCore()
    {
        // ??= and the verifyHooks flag keep one timer and one set of hooks even though Startup
        // re-enters itself.
        graceTimer ??= new Timer(_ => GraceTick(), null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        if (!verifyHooks) { verifyHooks = true;              // wake-from-sleep / network-restore triggers
            try { SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Resume) VerifyOnline("唤醒", true); }; } catch { }
            try { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) VerifyOnline("网络恢复", true); }; } catch { }
            VerifyOnline("启动",false);                                       // the single launch-time sighting
        }
        // Timers for rechecks start only for a real API host and a stored code that passes the
        // signature check.
        if (Api is null || Check(StoredCode) is null) return; // dev build, or no valid stored code
        recheckTimer ??= new Timer(_ => { Recheck(false); VerifyOnline("定时", false); }, null,
            TimeSpan.FromHours(6), TimeSpan.FromHours(6));
        if (NeedsActivation)
        {
            var err = await Activate(StoredCode);
            if (err is ActivateError.Network or ActivateError.Server)
            {
                await Task.Delay(TimeSpan.FromMinutes(5));
                // Repeats only after Network or Server failures, every 5 minutes, until activation
                // succeeds or is rejected.
                Startup();      // one transient blip must not lock offline users out all day
            }
            return;
        }
        await RecheckCore(false);
    }

    /// <summary>Asks the server whether the stored code is still valid; force skips the throttle.</summary>
    public static async void Recheck(bool force = false)
    {
        try
        {
            await RecheckCore(force);
        }
        catch (Exception x) { CrashGuard.Report("授权复查出错(接着跑)", x); }
    }

    public static void AccountRecheck()
    {
        // Bumping the generation makes in-flight Activate, RecheckCore and account updates discard
        // their results. Zeroing lastTry and the check time removes both throttle inputs.
        Interlocked.Increment(ref checkGeneration);
        Interlocked.Exchange(ref lastTry, 0);
        Settings.Set(CheckedKey, 0d);
        Recheck(true);
    }

    public static string AccountHash => accountLicense.ValueKind == JsonValueKind.Object
                                           ? Str(accountLicense, "h") ?? (Str(accountLicense, "code") is { } code ? ProToken.CodeHash(code) : "")
                                           : "";
    public static bool LocalUnlocked => Unlocked && StoredCode.Length > 0;

    public static void RestoreAccountLicense(bool signedIn)
    {
        lock (accountLock)
        {
            if (!signedIn)
            {
                accountLicense = default;
                Refresh();
                return;
            }
            // A missing record serializes to a JSON null, which the Object checks elsewhere treat
            // as no account license.
            accountLicense = JsonSerializer.SerializeToElement(AccountSecure.Read("license"));
            Refresh();
        }
    }

    public static void ClearAccountLicense(int? expectedGeneration = null)
    {
        lock (accountLock)
        {
            // A caller holding an older generation is ignored.
            if (expectedGeneration is { } generation && generation != Volatile.Read(ref checkGeneration))
                return;
            // Nothing stored means no generation bump and no Changed event.
            if (accountLicense.ValueKind == JsonValueKind.Undefined
                && (AccountSecure.Read("license")?.Count ?? 0) == 0) return;
            Interlocked.Increment(ref checkGeneration);
            bool wasUnlocked = Unlocked;
            accountLicense = default;
            AccountSecure.Delete("license");
            // Withdrawal is flagged only when Pro came from the account alone.
            if (wasUnlocked && StoredCode.Length == 0) Interlocked.Exchange(ref AccountWithdrawal, 1);
            Refresh();
        }
    }

    public static bool AcceptAccountLicense(JsonElement o, int? expectedGeneration = null)
    {
        lock (accountLock)
        {
            if (expectedGeneration is { } generation && generation != Volatile.Read(ref checkGeneration))
                return false;
            string? code = Str(o, "code"), token = Str(o, "token");
            string? h = code is null ? Str(o,"h") : ProToken.CodeHash(code);
            // 账号凭证必须先通过公钥与本机激活校验。
            if (code is not null
                ? Check(code) is null || !TokenValid(token, code)
                : ProToken.AccountActivation(token, h, "win", DeviceId, ActivationKey) is null)
                return false;
            // A different code already unlocked locally is not replaced.
            if (LocalUnlocked && ProToken.CodeHash(StoredCode) != h) return false;
            var previous = AccountSecure.Read("license");
            var v = new Dictionary<string, object?> { ["h"] = h, ["token"] = token, ["source"] = "account" };
            if (code is not null) v["code"] = code;
            // Saves, reads back the token, then clears the local license. If any step fails, the
            // previous record is restored, or removed if there was none, and nothing in memory
            // changes.
            if (!AccountSecure.Save("license", v) || AccountSecure.Read("license") is not { } saved
                || !saved.TryGetValue("token", out var savedToken) || savedToken.GetString() != token
                || !Settings.ClearLocalLicense())
            {
                if ((previous?.Count ?? 0) == 0) AccountSecure.Delete("license");
                else AccountSecure.Save("license", previous!);
                return false;
            }
            // The generation is bumped only after the record is fully in place.
            Interlocked.Increment(ref checkGeneration);
            accountLicense = JsonSerializer.SerializeToElement(v);
            NoteVerified(token!);       // a changed/first account token is a successful online response
            Refresh(); return true;
        }
    }

    public static void RecheckLegacyAccount()
    {
        // Only legacy records that carry a raw code are rechecked.
        if (Str(accountLicense, "code") is not null) RecheckCore(true);
    }

    private static async Task RecheckCore(bool force = false)
    {
        string wall = Str(accountLicense, "code") ?? "";
        // Uses the local code, otherwise the account's legacy code. With neither, only the account
        // state is checked.
        if (StoredCode.Length == 0 && wall.Length == 0) { Account.Check(); return; }
        // Skipped while activation is pending; the activation path handles that case.
        if (Api is null || Check(StoredCode.Length == 0 ? wall : StoredCode) is null || NeedsActivation) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!ProToken.RecheckDue(now, Settings.Double(CheckedKey), Interlocked.Read(ref lastTry), force)) return;
        Interlocked.Exchange(ref lastTry, now);
        string localCode = StoredCode, code = localCode.Length == 0 ? wall : localCode;
        int generation = Volatile.Read(ref checkGeneration);
        var (_, b) = await Post("/v1/check", code);
        // The reply is dropped if the stored code or the account generation changed during the
        // request.
        if (localCode != StoredCode || generation != Volatile.Read(ref checkGeneration)) return;
        if (localCode.Length == 0)
        {
            // Account path: a returned token is accepted under the same generation, and a
            // definitive error clears the account license.
            if (Ok(b) && Str(b, "token") is { } wt)
                AcceptAccountLicense(JsonSerializer.SerializeToElement(new { code, token = wt }), generation);
            else if (Str(b, "error") is "moved" or "revoked" or "invalid_code") ClearAccountLicense(generation);
            return;
        }

        if (Ok(b))
        {
            Settings.Set(CheckedKey, (double)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // A returned token is stored only if it differs from the current one and validates for
            // this code.
            if (Str(b, "token") is { } t && t != Settings.String(TokenKey) && TokenValid(t, code))
                Settings.Set(TokenKey, t);
            // A freshly returned token is independently verified by TokenValid before saving.
            if (Settings.String(TokenKey) is { } verified && TokenValid(verified, code))
                NoteVerified(verified);
            Refresh();
        }
        else if (Str(b, "error") is "moved" or "revoked" or "invalid_code")
        {          // definitive only — network errors / maintenance keep current state
            if (Unlocked) Interlocked.Exchange(ref AccountWithdrawal, 1);
            Settings.Set(TokenKey, ""); Refresh();
        }
    }

    // ---- 每日 Pro 试用
    private static string Today => AccountTrial.Today;
    /// <summary>
    /// 900 s is 15 minutes per day.
    /// </summary>
    public const double TrialPerDay = 900;
    private static readonly object trialLk = new();
    private static bool trialLoaded, trialDirty, trialHooked;
    private static string? trialDay;
    private static double trialUsed, trialSavedAt;
    private const double TrialSaveEvery = 15;
    public static bool TrialNoticePending;
    private static string TodayCached {
        get { long t = Environment.TickCount64;
            // The day string is cached for 60 s. A tick count below the stamp forces a recompute.
            lock (trialLk) if (dayCache != null && t - dayCacheAt < 60000 && t >= dayCacheAt) return dayCache;
            string d = Today; lock (trialLk) { dayCache = d; dayCacheAt = t; } return d; }
    }
    private static void TrialLoad()
    {
        if (trialLoaded) return;
        trialLoaded = true;
        trialDay = Settings.String("peldera.trial.day");
        trialUsed = Settings.Double("peldera.trial.used");
        // A stored value that is not finite, is negative or fails its signature counts as the full
        // 900 s, leaving no trial that day.
        if (trialDay is not null &&
            (double.IsNaN(trialUsed) || double.IsInfinity(trialUsed) || trialUsed < 0 ||
             Settings.String("peldera.trial.sig") != TrialSig(trialDay, trialUsed))) trialUsed = TrialPerDay;
        // Local usage higher than the trial store's figure for today is pushed into the store.
        if (trialDay == Today && trialUsed > AccountTrial.Used(trialDay)) AccountTrial.Save(trialDay, trialUsed);
    }
    private static string TrialSig(string day, double used)
    {
        using var m = new HMACSHA256("TRIAL_SIGNING_KEY_PLACEHOLDER"u8.ToArray());
        // Only whole seconds are signed; 123.7 and 123 give the same signature. The first 12 bytes
        // give 24 hex characters.
        byte[] h = m.ComputeHash(Encoding.UTF8.GetBytes($"{day}|{(long)Math.Floor(used)}"));
        return Convert.ToHexString(h, 0, 12).ToLowerInvariant();
    }
    private static string? dayCache; private static long dayCacheAt;
    /// <summary>试用：每天 15 分钟，内存累加，按节流落盘。</summary>
    public static double TrialLeft { get {
        string today = TodayCached;
        lock (trialLk) { TrialLoad();
            // The larger of local and stored usage counts. A stored day other than today counts as
            // 0 locally. Local 300 and stored 420 leave 480 s.
            return Math.Max(0, TrialPerDay - Math.Max(trialDay == today ? trialUsed : 0,
                AccountTrial.Used(today))); } } }
    public static void ConsumeTrial(double s)
    {
        string today = Today;
        bool flush;
        lock (trialLk)
        {
            TrialLoad(); HookTrialFlush();                // 首次消费即注册退出落盘
            bool newDay = trialDay != today;
            if (newDay) { trialDay = today; trialUsed = 0; }
            // Usage is capped at 900 s, and negative amounts are ignored.
            trialUsed = Math.Min(TrialPerDay, Math.Max(trialUsed, AccountTrial.Used(today)) + Math.Max(0, s));
            trialDirty = true;
            // 时钟回拨时立即落盘，不只等 15 秒节流窗口。
            double clock = Now.Seconds;
            // Writes immediately on a new day, on the first save, after 15 s, when the clock goes
            // back, or when the trial is used up.
            flush = newDay || double.IsNaN(trialSavedAt) || clock - trialSavedAt >= TrialSaveEvery || clock < trialSavedAt
                    || trialUsed >= TrialPerDay;        // 用完那一刻立即存盘
        }
        if (flush) FlushTrial();
    }
    /// <summary>脏了就写盘（换天/15 秒节流/退出，外部也可调用）。</summary>
    public static void FlushTrial()
    {
        string day; double used;
        lock (trialLk)
        {
            if (!trialLoaded || !trialDirty) return;
            // Values are copied under the lock and written outside it. trialDirty is cleared first
            // so usage during the write marks it dirty again.
            trialDirty = false; day = trialDay!; used = trialUsed; trialSavedAt = Now.Seconds;
        }
        AccountTrial.Save(day, used);
        try
        {
            if (Settings.String("peldera.trial.day") != day) Settings.Set("peldera.trial.day", day);
            Settings.Set("peldera.trial.used", used);
            Settings.Set("peldera.trial.sig", TrialSig(day, used));
        }
        catch { }
    }
    /// <summary>
    /// Exit, suspend and session-end hooks are registered once, on the first use of the trial.
    /// </summary>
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
    /// Rounds up, so 61 s left shows as 2 minutes.
    /// </summary>
    public static string TrialText => TrialLeft > 0
        ? L10n.L("今天还能试用 Pro {0} 分钟", (int)Math.Ceiling(TrialLeft / 60.0))
        : L10n.L("今天的 Pro 试用用完了，明天再来或解锁 Pro");

    /// <summary>Opens the purchase page (server /buy redirects to the channel).</summary>
    public static string BuyUrl => SiteLinks.Buy;

    /// <summary>Shown when the user picks a locked effect/colour: explain, then offer Activate/Buy.</summary>
    public static void LockedPrompt(string? what, IWin32Window? owner = null)
    {
        string head = what is null ? L10n.L("今天的 Pro 试用时间到了，已经换回免费灯效。")
                                   : L10n.L("「{0}」是 Pro 功能。", L10n.L(what));
        string text = head + "\n\n"
                      + L10n.L("每天可以免费试用 Pro {0} 分钟。{1}。", TrialPerDay / 60, TrialText) + "\n"
                      + L10n.L("解锁后全部 {0} 种灯效和配色、按键叠加、翻转与倒放都能用。", ReactiveEffect.ListedCount) + "\n\n"
                      + L10n.L("现在解锁吗？");
        if (MessageBox.Show(owner, text, "Peldera Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information)
            == DialogResult.Yes)
            ShowActivate(owner);
    }

    /// <summary>已解锁页的标题 / 正文 / 动作按钮组合（纯函数）。
    /// 未登录 → 三动作；已登录 → 已绑当前账号 / 绑在别的账号 / 尚未绑定。</summary>
    internal static (string Title, string Body, string[] Actions) UnlockedAlert(string? email, string binding)
    {
        // Pure function. Signed out gives three actions; signed in depends on whether the code is
        // bound to this account, another account, or none.
        if (email is null)
            return (L10n.L("已解锁 Peldera Pro"),
                    L10n.L("谢谢支持！这台电脑用授权码解锁。登录账号并绑定后，换电脑只要登录就能用，不用先解除授权。"),
                    ["ok", "login", "deactivate"]);
        if (binding == "current")
            return (L10n.L("Peldera Pro 已绑定到账号"),
                    L10n.L("账号 {0}。在另一台 Mac / Windows 登录这个账号就能用 Pro（每个平台 1 台）。", email),
                    ["ok", "manage"]);
        if (binding == "other")
            return (L10n.L("已解锁 Peldera Pro"),
                    L10n.L("这个授权码绑在另一个账号上，本机照常使用。"),
                    ["ok", "deactivate"]);
        return (L10n.L("已解锁 Peldera Pro"),
                L10n.L("这台电脑用授权码解锁，还没绑定到账号 {0}。绑定后在另一台电脑登录就能用。", email),
                ["bind", "ok", "deactivate"]);
    }

    private static void ShowUnlocked(IWin32Window? owner)
    {
        var (title, body, actions) = UnlockedAlert(Account.SignedInEmail, Account.LocalBinding);

        using var f = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
            AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96f, 96f),
            ClientSize = new Size(520, 180),
            Font = L10n.UiFont(9.0f, FontStyle.Regular), Icon = Program.AppIcon
        };
        // Converts a measured pixel size back to 96-DPI layout units, since AutoScaleMode.Dpi
        // scales it up again. At 144 DPI, 150 px becomes 100. DPIs below 96 are treated as 96.
        int P(int px) => (int)Math.Ceiling(px * 96.0 / Math.Max(96, f.DeviceDpi));

        var lab = new Label { Text = body, AutoSize = true, MaximumSize = new Size(488, 0), Location = new Point(16, 18) };

        var row = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Location = new Point(16, Math.Max(94, P(lab.PreferredHeight) + 36))
        };
        string selected = "ok";
        // Deactivation is hidden when there is no API host.
        foreach (var action in actions.Where(x => x != "deactivate" || Api is not null))
        {
            string text = action switch
            {
                "bind" => L10n.L("绑定到账号…"),
                "manage" => L10n.L("管理账号…"),
                "login" => L10n.L("登录账号…"),
                "deactivate" => L10n.L("解除本机授权…"),
                _ => L10n.L("好")
            };
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(76, 32), DialogResult = DialogResult.OK };
            b.Click += (_, _) => { selected = action; f.Close(); };
            row.Controls.Add(b);
            // OK is both accept and cancel, so Esc leaves the choice at "ok".
            if (action == "ok") { f.AcceptButton = b; f.CancelButton = b; }
        }

        f.Controls.AddRange(new Control[] { lab, row });
        f.ClientSize = new Size(Math.Max(520, P(row.PreferredSize.Width) + 32), row.Top + P(row.PreferredSize.Height) + 18);
        f.ShowDialog(owner);
        switch (selected)
        {
            case "bind":
            case "manage":
            case "login":
                Account.Show(selected == "bind");
                break;
            case "deactivate" when MessageBox.Show(owner, L10n.L("解除后这台电脑回到免费版，授权码可以拿去另一台 Windows 电脑上激活。"), L10n.L("解除这台电脑的授权？"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK:
                DeactivateAndReport(owner);
                break;
        }
    }

    public static void ShowActivate(IWin32Window? owner = null)
    {
        Account.Check();                                           // sync sign-in state first
        // Pro that comes only from an account is managed in the account dialog.
        if (Unlocked && !LocalUnlocked) { Account.Show(false); return; } // account Pro: direct people to account

        // Fire-and-forget. The Unlocked read just below reflects the state before this completes.
        Recheck(true);
        if (Unlocked) { ShowUnlocked(owner); return; }
        string? signedEmail = Account.SignedInEmail;               // 已解锁早在上面返回；这里即“未解锁/已登录”
        string? session = Account.ActivationSession;              // 发起解锁时的身份（绑定只认它）
        bool ch = CanSwitchChannel;
        // Extra 30 px for the line row, shown only when more than one endpoint exists.
        int channelKeep = ch ? 30 : 0;

        using var f = new Form
        {
            Text = NeedsActivation ? L10n.L("激活这台电脑") : L10n.L("解锁 Peldera Pro"), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(440, (L10n.Zh ? 190 : 214) + channelKeep),
            Font = L10n.UiFont(9.0f, FontStyle.Regular), Icon = Program.AppIcon,
            AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96f, 96f)
        };
        int P(int px) => (int)Math.Ceiling(px * 96.0 / Math.Max(96, f.DeviceDpi));

        var lab = new Label
        {
            Text = (NeedsActivation
                        ? OfflineExpired
                            ? L10n.L("这台电脑已经超过 3 天没有联网验证授权，联网后点「激活」验证一次即可。")
                            : L10n.L("授权码还没在这台电脑上激活（需要联网一次）。")
                        : L10n.L("全部 {0} 种灯效和配色、按键叠加、翻转与倒放。一次买断，Mac 与 Windows 各可激活一台。", ReactiveEffect.ListedCount))
                   + "\n" + TrialText
        };
        lab.Bounds = new Rectangle(16, 14, 408, L10n.Zh ? 48 : 64);
        int dyNote = L10n.Zh ? 0 : 16;
        if (signedEmail is not null)
        {
            var note = new Label { Text = L10n.L("已登录 {0}：激活后会自动绑定到这个账号，在另一台 Mac / Windows 登录同一账号也能用。", signedEmail), AutoSize = true, MaximumSize = new Size(408, 0), Location = new Point(16, 14) };
            f.Controls.Add(note);
            int grow = P(note.PreferredHeight) + 12; lab.Top += grow; dyNote += grow; f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + grow);
        }

        var tb = new TextBox
        {
            Bounds = new Rectangle(16, 72 + dyNote, 408, 26),
            PlaceholderText = L10n.L("粘贴授权码 PELDERA1.…"),
            Text = NeedsActivation ? StoredCode : ""
        };
        var chLab = new Label { Text = L10n.L("线路："), AutoSize = true, Location = new Point(16, 109 + dyNote), Visible = ch };
        int chLabW = P(TextRenderer.MeasureText(chLab.Text, f.Font).Width) + 4;
        var chBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(16 + chLabW, 104 + dyNote, 190, 26), Visible = ch };
        foreach (string c in Channels) chBox.Items.Add(ChannelTitle(c));
        chBox.SelectedIndex = Math.Max(0, Array.IndexOf(Channels, Channel));
        var retry = new Button { Text = L10n.L("换个线路重试"), Bounds = new Rectangle(16 + chLabW + 198, 103 + dyNote, 424 - (16 + chLabW + 198), 28), Visible = false };
        var ok = new Button { Text = NeedsActivation ? L10n.L("激活") : L10n.L("解锁"), Bounds = new Rectangle(176, 140 + dyNote + channelKeep, 76, 30) };
        var buy = new Button { Text = L10n.L("去购买"), Bounds = new Rectangle(260, 140 + dyNote + channelKeep, 76, 30) };
        var cancel = new Button { Text = L10n.L("取消"), Bounds = new Rectangle(344, 140 + dyNote + channelKeep, 80, 30), DialogResult = DialogResult.Cancel };
        var err = new Label { Bounds = new Rectangle(16, 104 + dyNote + channelKeep, 408, 34), ForeColor = Color.Firebrick }; // wraps to 2 lines
        if (!L10n.Zh)
        {                                                 // right edge measured via the same DPI conversion
            int rx = 424;
            // Non-Chinese labels are laid out right to left from x = 424, each button widened to
            // its text, with 8 px gaps.
            foreach (var b in new[] { cancel, buy, ok })
            {
                int w = Math.Max(b.Width, P(TextRenderer.MeasureText(b.Text, f.Font).Width) + 24);
                rx -= w; b.Bounds = new Rectangle(rx, b.Top, w, b.Height); rx -= 8;
            }
        }

        async Task Go()
        {
            ok.Enabled = false; cancel.Enabled = false; tb.Enabled = false;
            retry.Visible = false; err.ForeColor = Color.Gray; err.Text = L10n.L("正在激活…");
            // The chosen line is saved before Activate so Post starts from it.
            if (ch) SetChannel(Channels[Math.Max(0, chBox.SelectedIndex)]);
            var r = await Activate(tb.Text);
            if (r == ActivateError.None)
            {                 // Pro 已开；若当前有账号会话，顺手把本机授权绑到账号
                // Binding uses the session captured when the dialog opened.
                string? bindErr = signedEmail is null ? null : await Account.BindActivated(tb.Text.Trim(), session);
                string extra = signedEmail is null ? L10n.L("全部功能已打开。")
                    : bindErr is null ? L10n.L("本机现在通过账号使用 Pro。")
                    : L10n.L("已在本机激活，绑定到账号失败，可稍后在账号页重试。")
                        + (bindErr == "bound_account"
                            ? "\n\n" + L10n.L("这个授权码已绑在另一个账号上。")
                            : bindErr == "wallet_full" ? "\n\n" + WalletFullMessage : "");
                MessageBox.Show(f, L10n.L("解锁成功") + "\n" + extra, "Peldera Pro");
                f.Close();
            }
            else
            {
                ok.Enabled = true; cancel.Enabled = true; tb.Enabled = true;
                // Paragraph breaks are collapsed so the message fits the two-line label.
                err.ForeColor = Color.Firebrick; err.Text = Message(r).Replace("\n\n", " ");
                if (r == ActivateError.Network && ch) retry.Visible = true;   // offer the other line
            }
        }
        ok.Click += async (_, _) => await Go();
        retry.Click += async (_, _) =>
        {                                  // try the other line: flip the combo, go
            // Picks the line other than the first host tried.
            string other = LastTried.Length > 0 && LastTried[0] == Host(1) ? "line1" : "line2";
            chBox.SelectedIndex = Math.Max(0, Array.IndexOf(Channels, other));
            await Go();
        };
        buy.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true }); } catch { } };

        f.Controls.AddRange(new Control[] { lab, tb, chLab, chBox, retry, err, ok, buy, cancel });
        if (signedEmail is null)
        {             // fresh machine: invite login so the license binds to the account
            // The login hint goes below all existing content, and the dialog grows to fit it.
            int gy = f.ClientSize.Height;
            var hint = new Label { Text = L10n.L("登录账号后，Pro 可在另一台电脑使用"), AutoSize = true, MaximumSize = new Size(408, 0), Location = new Point(16, gy) };
            var login = new Button { Text = L10n.L("登录账号"), AutoSize = true, Location = new Point(16, gy + P(hint.PreferredHeight) + 6) };
            login.Click += (_, _) => { f.Close(); Account.Show(false); };
            f.Controls.AddRange(new Control[] { hint, login });
            f.ClientSize = new Size(f.ClientSize.Width, login.Top + P(login.PreferredSize.Height) + 16);
        }
        f.AcceptButton = ok; f.CancelButton = cancel;
        f.ShowDialog(owner);
    }

    private static async Task DeactivateAndReport(IWin32Window? owner)
    {
        var r = await Deactivate();
        MessageBox.Show(owner, r == ActivateError.None ? L10n.L("已解除本机授权，这台电脑回到免费版。") : Message(r), "Peldera Pro");
    }

    // ---- "PRO" badge drawn after locked menu items -------------------------------------
    public static void DrawTag(Graphics g, Rectangle bounds, Font baseFont)
    {
        using var tf = new Font(baseFont.FontFamily, Math.Max(6.5f, baseFont.Size - 2.2f), FontStyle.Bold);
        var sz = TextRenderer.MeasureText(g, "PRO", tf, Size.Empty, TextFormatFlags.NoPadding);
        int w = sz.Width + 10, h = sz.Height + 4;
        // Right-aligned 8 px from the edge and vertically centered.
        var r = new Rectangle(bounds.Right - w - 8, bounds.Y + (bounds.Height - h) / 2, w, h);
        var orange = Color.FromArgb(0xFF, 0x95, 0x00);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = new GraphicsPath())
        {
            int d = h;
            // Two half circles of diameter h form the pill ends.
            path.AddArc(r.X, r.Y, d, d, 90, 180);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
            path.CloseFigure();
            using var fill = new SolidBrush(Color.FromArgb(36, orange));
            g.FillPath(fill, path);
            using var pen = new Pen(Color.FromArgb(90, orange));
            g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, "PRO", tf, r, orange,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    internal static void Clear()
    {
        Settings.Set(TokenKey, "");
        Settings.Set(Key, "");
        Refresh();
    }

    public enum ActivateError
    {
        None = 0,
        Invalid = 1,
        Bound = 2,
        Revoked = 3,
        TooMany = 4,
        Network = 5,
        Server = 6,
    }
}
