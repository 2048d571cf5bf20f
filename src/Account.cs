using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

// 账号层
internal static class Account
{
    // ---- 状态 ----
    static readonly SemaphoreSlim gate = new(1, 1);
    static readonly HttpClient http = Compat.NewHttp(TimeSpan.FromSeconds(20), ProNet.ShortPoolHandler());
    static string token = "", refresh = "", password = "", pendingPassword = "";
    /// <summary>
    /// remember defaults to true unless the setting is exactly "0". savePassword is on only for
    /// exactly "1".
    /// </summary>
    static bool remember = Settings.String("peldera.account.rememberPref") != "0";
    static bool savePassword = Settings.String("peldera.account.savePassword") == "1";
    static readonly HashSet<string> allowed = new() {
        "auth/send","auth/verify","auth/password/login","auth/password/reset","auth/password/set","auth/confirm",
        "auth/me","auth/logout",
        "license/bind","license/status","license/unbind","license/resolve","license/select","license/check"
    };
    static bool notified, started, didResolve;
    static System.Threading.Timer? timer;
    static AccountForm? form;
    static Control? dispatcher;
    static bool? walletBackend;
    static JsonElement walletChoice;
    static ProfileInfo? profile;
    static int profileGen;
    static long lastClock = -900000;
    public static string ActivationSession { get; private set; } = Guid.NewGuid().ToString();
    public static event Action? Changed;
    static void PostChanged() => UiSafe.Post(dispatcher, () => Changed?.Invoke());
    // 设置"计费方式"(局域网场景下钱包服务整体停用):不为"0"则经钱包
    static bool accountWallet => Settings.String("accountWallet") != "0";
    public static string? SignedInEmail => token.Length == 0 && refresh.Length == 0 ? null : currentEmail;
    internal static string? CommunityBearer => token;
    // 本机授权身份哈希(锁定与账号状态归属校验都用它):钱包在保留卡密时返回 h,纯账号态不返回
    static string LocalHash =>
        Settings.String("peldera.license") is { Length: > 0 } c
        ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(c))).ToLowerInvariant()
        : "";
    // 本机绑定状态按账号+本机授权分槽生策:切账号或换授权各看各的,
    // 旧的全局状态不迁移(状态会被绑定响应自动修正)
    static string? BindingKey => SignedInEmail is { } e ? "peldera.account.binding." + e.ToLowerInvariant() + "." + LocalHash : null;
    public static string LocalBinding => BindingKey is { } k ? Settings.String(k) ?? "unbound" : "unbound";

    static string? currentEmail;
    public static async Task<string?> BindActivated(string code, string session)
    {
        await gate.WaitAsync();
        try
        {
            // All four must hold: the caller's session matches, an email is known, the PC is
            // locally unlocked, and the code equals the stored license.
            if (session != ActivationSession || SignedInEmail is null || !Pro.LocalUnlocked ||
                Settings.String("peldera.license") != code) return "unauthorized";
            // Null means success. Otherwise the server's error string is returned.
            return Str(await Api("license/bind", new() { ["code"] = code }, true), "error");
        }
        finally { gate.Release(); }
    }

    // ---- 工具 ----
    static string? Str(Dictionary<string, JsonElement> d, string k) => d.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ---- 恢复 ----
    public static void Startup()
    {
        // Repeat calls do nothing, so the power and network handlers are attached only once.
        if (started) return;
        started = true;
        dispatcher = new Control();
        // Reading Handle creates the window handle on the calling thread. Later posts through this
        // control run on that thread.
        _ = dispatcher.Handle;
        var c = AccountSecure.Read("credentials");
        token = Str(c, "token") ?? ""; refresh = Str(c, "refreshToken") ?? "";
        password = Str(AccountSecure.Read("password"), "password") ?? "";
        currentEmail = Str(c, "email") ?? Settings.String("peldera.account.email");
        Pro.RestoreAccountLicense(token.Length > 0 || refresh.Length > 0);
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == Microsoft.Win32.PowerModes.Resume) Check(); };
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) Check(); };
        UpdateTimer();
        PostChanged();
        Check();
    }
    static void UpdateTimer()
    {
        // The timer exists only while a token or refresh token is held. It fires every 15 minutes,
        // the first time 15 minutes after creation.
        if (token.Length == 0 && refresh.Length == 0) { timer?.Dispose(); timer = null; }
        else timer ??= new System.Threading.Timer(_ => Check(), null, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
    }
    static void Clear(string reason, bool signal = true)
    {
        KMLog.Write("退出原因:" + reason, "[账号]");
        profile = null;
        profileGen++;
        if (signal) UiSafe.Post(dispatcher, () => form?.SignedOut());
        token = ""; refresh = ""; walletChoice = default; walletBackend = null; didResolve = false;
        // A new ActivationSession makes BindActivated reject any session an open activation window
        // captured before sign-out.
        ActivationSession = Guid.NewGuid().ToString();
        Pro.ClearAccountLicense(); AccountSecure.Delete("credentials"); UpdateTimer(); PostChanged();
    }
    // 凭据落盘:保存会话令牌、续期用的 refreshToken 和用于提示的邮箱
    static bool Persist(string newToken, string newRefresh, string? email = null)
    {
        // With remember off nothing is written and the session lives only in memory. A failed save
        // leaves the previous tokens in place and returns false.
        if (remember && !AccountSecure.Save("credentials",
            new { token = newToken, refreshToken = newRefresh, email = email ?? currentEmail }))
        {
            KMLog.Write("凭据保存失败:保留原会话", "[账号]");
            return false;
        }
        token = newToken; refresh = newRefresh;
        if (email != null) currentEmail = email;
        UpdateTimer();
        PostChanged();
        return true;
    }
    /// <summary>
    /// async void, so every exception is swallowed here. The gate serialises this with page
    /// requests and BindActivated.
    /// </summary>
    public static async void Check()
    {
        try
        {
            await gate.WaitAsync();
            try
            {
                // Runs at most once every 900000 ms (15 min) and only while nothing is unlocked.
                // lastClock starts at -900000, so the first Check always calibrates.
                if (!Pro.Unlocked && Environment.TickCount64 - lastClock >= 900000)
                {
                    lastClock = Environment.TickCount64;
                    var clk = await Raw("check", new() { ["code"] = "" });
                    if (clk.Item2.TryGetValue("serverTime", out var sv) && sv.TryGetDouble(out var st))
                        AccountTrial.Calibrate(st);
                }
                if (token.Length > 0 || refresh.Length > 0)
                {
                    if (Str(await Api("auth/me", new()), "error") is null
                        && SignedInEmail is not null)
                    {
                        // 确认身份后才能解析账号钱包:避免旧会话先吃到专业
                        bool resolve = !didResolve; didResolve = true;
                        if (resolve || Pro.AccountHash.Length > 0)
                        {
                            var r = await Api(resolve ? "license/resolve" : "license/check", new() { ["h"] = Pro.AccountHash });
                            // 冷启动第一次解析可能撞上网络故障:允许下次 Check 再试
                            if (resolve && Str(r, "error") == "network") didResolve = false;
                            // 同账号多张卡:钱包要求选择(check/resolve 的 need_select),弹出选择框
                            if (r.TryGetValue("license", out var lic) && lic.ValueKind == JsonValueKind.Object
                                && lic.TryGetProperty("need_select", out var ns) && ns.ValueKind == JsonValueKind.True
                                && accountWallet)
                                UiSafe.Post(dispatcher, () => Show());
                        }
                    }
                }
            }
            finally { gate.Release(); }
        }
        catch { }
    }
    static void Replaced()
    {
        Clear("被挤下线");
        Pro.AccountRecheck();
        // Only one balloon until the next successful login resets notified.
        if (notified) return;
        notified = true;
        UiSafe.Post(dispatcher, () =>
        {
            var ni = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = "Peldera" };
            ni.BalloonTipTitle = "Peldera";
            ni.BalloonTipText = L10n.L("账号已在另一台设备登录，本机已退出。") + "\n" + L10n.L("重新登录");
            ni.BalloonTipClicked += (_, _) => Show();
            ni.ShowBalloonTip(12000);
            // 定时清理:否则气泡的托盘图标常驻
            var cleanup = new System.Windows.Forms.Timer { Interval = 60000 };
            cleanup.Tick += (_, _) => { ni.Dispose(); cleanup.Dispose(); };
            cleanup.Start();
        });
    }

    // ---- 网络 ----
    static async Task<(int, Dictionary<string, JsonElement>)> Raw(string path, Dictionary<string, object?> body)
    {
        try
        {
            var apiBase = Pro.EnvApi ?? (Pro.Channel == "line2" ? "https://line2.service.example/api" : "https://service.example/api");
            // For GET paths the body is not sent. Only lang, plus local for license/status, goes
            // in the query.
            var get = path is "auth/me" or "license/status";
            using var req = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post,
                apiBase + "/v1/" + path + (get ? "?lang=" + L10n.Lang + (path == "license/status" ? "&local=" + LocalHash : "") : ""));
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("X-Peldera-Lang", L10n.Lang);
            var dict = new Dictionary<string, object?>(body) { ["lang"] = L10n.Lang, ["platform"] = "win", ["device"] = Pro.DeviceId,
                ["name"] = Environment.MachineName[..Math.Min(40, Environment.MachineName.Length)] };
            if (!get) req.Content = new StringContent(JsonSerializer.Serialize(dict), Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            return ((int)res.StatusCode, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text) ?? new());
        }
        catch { return (-1, Error("network")); }
    }
    static Dictionary<string, JsonElement> Error(string e) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(new { error = e }))!;

    static async Task<Dictionary<string, JsonElement>> Api(string path, Dictionary<string, object?> body, bool retry = true)
    {
        // Captured before the request so the binding update further down only happens when the
        // account and local license hash are unchanged. A login, refresh or sign-out during the
        // call changes the key, and then the response is not written to any slot.
        var bindingKey = BindingKey;
        var (status, data) = await Raw(path, body);
        // A "replaced" 401 never tries a refresh. The session is dropped at once and the raw
        // response goes back to the caller.
        if (status == 401 && Str(data, "error") == "replaced") { Replaced(); return data; }
        // Only these paths get one refresh-and-retry. The retried call passes retry false, so a
        // second 401 falls through to the plain sign-out below instead of looping.
        if (status == 401 && retry && refresh.Length > 0
            && path is "auth/me" or "license/status" or "license/unbind" or "license/select" or "license/bind" or "license/resolve" or "license/check")
        {
            var (rs, rd) = await Raw("auth/refresh", new() { ["refreshToken"] = refresh });
            if (rs == 200 && Str(rd, "token") is { } t && Str(rd, "refreshToken") is { } r2)
            {
                // When saving the renewed tokens fails, Persist keeps the old pair. The call is
                // reported as a network error rather than retried with tokens that were never
                // stored.
                if (!Persist(t, r2)) { KMLog.Write("续期失败:凭据保存失败", "[账号]"); return Error("network"); }
                return await Api(path, body, false);
            }
            // 续期失败:只有 401 才是服务器拒绝,网络问题不能当作账号被顶掉
            if (rs == 401)
            {
                if (Str(rd, "error") == "replaced") Replaced();
                else Clear("续期失败:服务器拒绝续期");
            }
            else KMLog.Write("续期失败:网络或服务器暂时不可用,保留会话", "[账号]");
            return rd;
        }
        // 会话失效(401:过期/被新登录挤掉/改了密码)等同登出:否则卡在"已登录"且每次请求都要重新续期
        if (status == 401) Clear("服务器要求重新登录(401)");
        // 钱包不认识账号接口:回退原有基于 license.key 的路径
        if ((status == 404 || status == 405) && path is "license/resolve" or "license/check" && walletBackend != true)
        {
            walletBackend = false;     // 局域网存储:基于 license.key 的原有路径
            Pro.RecheckLegacyAccount();   // 会话保留:管理器发的卡密下次解锁立即生效
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("{\"ok\":true}")!;
        }
        if (status == 200)
        {
            if (path == "auth/me") RefreshProfile();
            // A license/status reply with max equal to 5 marks the backend as the wallet.
            if (path == "license/status" && data.TryGetValue("max", out var mx) && mx.TryGetInt32(out var m) && m == 5) walletBackend = true;
            if (path == "auth/me" && data.TryGetValue("account", out var acct) && acct.TryGetProperty("email", out var ae))
            {
                var email = ae.GetString();
                if (email != currentEmail) { currentEmail = email; PostChanged(); }
            }
            if (path == "auth/me"
                && data.TryGetValue("account", out var acct2) && acct2.TryGetProperty("id", out var aid))
                data["passwordSkipped"] = JsonSerializer.SerializeToElement(
                    Settings.String("peldera.account.skipPassword." + aid.GetString()) == "1");
            // 任何登录响应都会签发新会话:更新本地会话并换 ActivationSession
            if (path is "auth/verify" or "auth/password/login" or "auth/password/reset" or "auth/confirm")
            {
                if (Str(data, "token") is { } t) {
                    // 响应里的邮箱是规范化之后的:
                    // 用它而不是原始输入,否则绑定按钱包里的规范化邮箱查会对不上
                    var emailN = data.TryGetValue("account", out var an) && an.TryGetProperty("email", out var ven) ? ven.GetString()
                               : body.TryGetValue("email", out var ov) ? ov?.ToString() : currentEmail;
                    if (!Persist(t, Str(data, "refreshToken") ?? "", emailN))
                        return Error("network"); // 凭据没落盘:别继续走登录后的动作
                    // 仅在保留凭据后换会话:否则激活/绑定窗口已在使用的旧会话会被换掉而失效
                    ActivationSession = Guid.NewGuid().ToString();
                    notified = false; didResolve = true; // 刚刷新过 license,别再 Check 一次
                    // The typed password is stored only after a login that issued a token and only
                    // while savePassword is on.
                    if (savePassword && pendingPassword.Length > 0) { password = pendingPassword; AccountSecure.Save("password", new { password }); }
                }
            }
            if (data.TryGetValue("license", out var lice) && lice.ValueKind == JsonValueKind.Object)
            {
                // 钱包要求在 check/resolve 的响应中返回 need_select
                if (lice.TryGetProperty("need_select", out var ns) && ns.ValueKind == JsonValueKind.True) { walletBackend = true; walletChoice = lice.Clone(); Pro.ClearAccountLicense(); }
                else if (lice.TryGetProperty("token", out _))
                {
                    // A license object that carries a code means the key-based path. One without a
                    // code means the wallet.
                    walletBackend = !lice.TryGetProperty("code", out _);
                    var wh = lice.TryGetProperty("code", out var vc) && vc.ValueKind == JsonValueKind.String
                        ? ProToken.CodeHash(vc.GetString()!) : lice.TryGetProperty("h", out var hv) ? hv.GetString() : null;
                    // 本机已解锁的授权与账号授权不同:标记保留本机授权
                    if (Pro.LocalUnlocked && wh != LocalHash) data["localRetained"] = JsonSerializer.SerializeToElement(true);
                    if (Pro.AcceptAccountLicense(lice))
                    {
                        walletChoice = default;
                        var last4 = lice.TryGetProperty("last4", out var ll4) ? ll4.GetString() ?? "" : "";
                        // Logs at most the last four characters. "123456" gives "3456", "ab" gives
                        // "ab", and a missing last4 logs nothing after the stars.
                        KMLog.Write("选择授权 ****" + last4[^Math.Min(4, last4.Length)..], "[账号]");
                    }
                    else if (!(data.TryGetValue("localRetained", out var lr) && lr.ValueKind == JsonValueKind.True))
                        data["error"] = JsonSerializer.SerializeToElement("network"); // 卡密已失效:当作绑定失败
                }
            }
            if (path == "license/bind")
            {
                // 绑定响应里有 code 就一起保存
                if (Pro.AcceptAccountLicense(JsonSerializer.SerializeToElement(data)))
                    walletBackend = !data.ContainsKey("code");
                else data["error"] = JsonSerializer.SerializeToElement("network"); // 卡密已失效:当作绑定失败
            }

            if (path == "auth/me" && data.TryGetValue("license", out var self) && self.TryGetProperty("has", out var has)
                && has.ValueKind == JsonValueKind.False)
                Pro.ClearAccountLicense();
            // `&&` binds tighter than `||`, so logout always clears. A reauthenticate flag clears
            // too, but after auth/password/set the sign-out window is not told, because that page
            // still holds the session.
            if (path == "auth/logout" || data.TryGetValue("reauthenticate", out var ra) && ra.ValueKind == JsonValueKind.True)
                Clear(path == "auth/logout" ? "用户退出" : "服务器要求重新登录(reauthenticate)", path != "auth/password/set"); // 设置密码仍需持有会话
            if (path == "license/unbind")
            {
                // The account license is cleared only when the unbound hash is the current account
                // hash. A recheck runs either way.
                if (body.TryGetValue("h", out var eh) && (eh?.ToString() ?? "") == Pro.AccountHash)
                    Pro.ClearAccountLicense();
                Pro.AccountRecheck();
            }
        }
        // 授权已被移走、吊销或不存在:清除账号授权
        if (path == "license/check" && Str(data, "error") is "moved" or "revoked" or "not_found")
        {
            Pro.ClearAccountLicense();
            // 授权被绑到本机账号的其他设备上(后台 error:"moved"):给一次提示
            if (Str(data, "error") == "moved")
                UiSafe.Post(dispatcher, () =>
                {
                    var ni = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = "Peldera" };
                    ni.BalloonTipTitle = "Peldera";
                    ni.BalloonTipText = L10n.Lang == "zh" ? "已被你的另一台设备使用"
                        : L10n.Lang == "ja" ? "別のデバイスで使用されています" : "Now in use on another of your devices";
                    ni.ShowBalloonTip(12000);
                    var cleanup = new System.Windows.Forms.Timer { Interval = 60000 };
                    cleanup.Tick += (_, _) => { ni.Dispose(); cleanup.Dispose(); };
                    cleanup.Start();
                });
        }
        // A rejected password also wipes the stored one, so the form won't prefill it again.
        if (Str(data, "error") == "bad_credentials") { password = ""; AccountSecure.Delete("password"); }
        // 本机绑定状态只能由同一授权身份(特征码哈希本机可复算)的当前响应修正,不只看会话账号
        if (bindingKey is not null && bindingKey == BindingKey)
        {
            // Only the three known values are stored, and only from a successful status reply.
            if (path == "license/status" && status == 200 && Str(data, "localBinding") is "current" or "other" or "unbound")
                Settings.Set(bindingKey, Str(data, "localBinding"));
            if (path == "license/bind" && Str(data, "error") == "bound_account")
                Settings.Set(bindingKey, "other"); // 卡已绑其他账户:不依赖随后的 status 刷新
        }
        // Session tokens and the license code are removed before the data reaches the page. The
        // local side effects above have already used them.
        data.Remove("token"); data.Remove("refreshToken"); data.Remove("code");
        // license 对象内的令牌是服务器凭据,前端不需要
        if (data.TryGetValue("license", out var lic2) && lic2.ValueKind == JsonValueKind.Object)
        {
            var lj = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(lic2.GetRawText())!;
            lj.Remove("token"); lj.Remove("code");
            data["license"] = JsonSerializer.SerializeToElement(lj);
        }
        // 临时故障(网络/服务器错误)统一返回 network
        if (status < 0 || status >= 500) return Error("network");
        return data;
    }

    // ---- 页面请求 ----
    public static async Task<object> Request(string path, JsonElement body)
    {
        await gate.WaitAsync();
        try
        {
            // init 返回 bindLocal 并清标志;其余页面调此接口并不消费标志
            if (path == "init") { var pinged = bindLocalRequested; bindLocalRequested = false; return new { accountWallet, choice = walletChoice.ValueKind == JsonValueKind.Object ? (object)walletChoice : null, bindLocal = pinged, lang = L10n.Lang, remember, savePassword, email = Settings.String("peldera.account.email") ?? "", password, loggedIn = token.Length > 0 || refresh.Length > 0, localUnlocked = Pro.LocalUnlocked, owner = Pro.Owner ?? "" }; }
            if (path == "prefs")
            {
                // An absent remember field means true. An absent savePassword field means false.
                remember = !body.TryGetProperty("remember", out var r) || r.ValueKind == JsonValueKind.True;
                savePassword = body.TryGetProperty("savePassword", out var sp) && sp.ValueKind == JsonValueKind.True;
                Settings.Set("peldera.account.savePassword", savePassword ? "1" : "0");
                // 记住帐号作为通用偏好持久化(启动时读取)
                Settings.Set("peldera.account.rememberPref", remember ? "1" : "0");
                return new { ok = true };
            }
            if (path == "cancelSelection")
            {
                walletChoice = default;
                return new { ok = true };
            }
            if (path == "openPro")
            {
                // 切到专业版页:有打开的窗体就在其线程上打开,否则直接打开
                var owner = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (owner is not null) owner.BeginInvoke(() => Pro.ShowActivate(owner));
                else Pro.ShowActivate(null);
                return new { ok = true };
            }
            // Account ids over 128 characters fall through to the allow list and get bad_request.
            if (path == "skipPassword" && body.TryGetProperty("accountId", out var sk)
                && sk.ValueKind == JsonValueKind.String && sk.GetString()!.Length <= 128)
            {
                // 按账号记录"跳过设置密码":否则每次都弹设置框
                Settings.Set("peldera.account.skipPassword." + sk.GetString(), "1");
                return new { ok = true };
            }
            // 资料请求走账户服务的社区接口
            if (path is "profile" or "profile/nickname" or "profile/avatar")
                return await ProfileRequest(path, body);
            if (!allowed.Contains(path)) return Error("bad_request");
            var d = JsonSerializer.Deserialize<Dictionary<string, object?>>(body.GetRawText()) ?? new();
            if (path is "auth/verify" or "auth/password/login" or "auth/password/reset")
            {
                remember = !body.TryGetProperty("remember", out var r) || r.ValueKind == JsonValueKind.True;
                savePassword = body.TryGetProperty("savePassword", out var sp) && sp.ValueKind == JsonValueKind.True;
                pendingPassword = body.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";
                if (body.TryGetProperty("email", out var e)) Settings.Set("peldera.account.email", e.GetString());
                // Turning remember off deletes saved credentials before the login is sent.
                if (!remember) AccountSecure.Delete("credentials");
                if (!savePassword) { password = ""; AccountSecure.Delete("password"); }
            }
            // savePassword stays local. The other fields, including the password, are forwarded.
            d.Remove("savePassword");
            // Without a code from the page, the stored license is sent. When none is stored, an
            // empty string is sent.
            if (path == "license/bind" && !d.ContainsKey("code")) d["code"] = Settings.String("peldera.license") ?? "";
            return await Api(path, d);
        }
        finally { gate.Release(); }
    }

    // ---- 社区资料:本机直连账户服务的社区接口 ----
    public static string? ProfileName => profile is { Custom: true } p ? p.Name : null;
    static string CommunityApi => Pro.EnvApi ?? (Pro.Channel == "line2" ? "https://line2.service.example/api" : "https://service.example/api");
    public static string? ProfileAvatar => profile?.AvatarUrl;
    // 带账号 bearer 请求社区接口:返回状态码、响应字节与内容类型
    static async Task<(int, byte[]?, string?)> CommunitySend(string method, string url, string? json = null)
    {
        try
        {
            using var req = new HttpRequestMessage(method == "POST" ? HttpMethod.Post : HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("X-Peldera-Lang", L10n.Lang);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(req);
            var bytes = await res.Content.ReadAsByteArrayAsync();
            return ((int)res.StatusCode, bytes, res.Content.Headers.ContentType?.MediaType ?? "");
        }
        catch { return (-1, null, null); }
    }
    static JsonObject? ParseObj(byte[]? b) { try { return b is null ? null : JsonNode.Parse(b) as JsonObject; } catch { return null; } }

    public static async Task RefreshProfile()
    {
        if (token.Length == 0) { if (profile is not null) { profile = null; PostChanged(); } return; }
        await profileLock.WaitAsync();
        try
        {
            // Clear bumps profileGen. A fetch that started before sign-out then discards its
            // result instead of restoring the profile.
            int gen = profileGen;
            var (s, b, _) = await CommunitySend("GET", CommunityApi + "/v1/community/me");
            var j = s == 200 ? ParseObj(b) : null;
            if (j is null || gen != profileGen) return;
            if (j["loggedIn"]?.GetValue<bool>() != true) { if (profile is not null) { profile = null; PostChanged(); } return; }
            var name = (string?)j["name"] ?? "";
            var path = (string?)j["avatar"];
            // A name containing '*' counts as not custom, so ProfileName returns null for it.
            var custom = name.Length > 0 && !name.Contains('*');
            // When the avatar path is unchanged, the earlier data URL is reused and not downloaded
            // again.
            var fetched = path is not null && path == profile?.AvatarPath ? profile.AvatarUrl : null;
            if (path is not null && fetched is null && path.StartsWith("/"))
            {
                var (vs, vb, vt) = await CommunitySend("GET", new Uri(new Uri(CommunityApi + "/"), path).ToString());
                // Accepted only with status 200, 1 to 524288 bytes (512 KiB) and a png, jpeg or
                // webp type. It is turned into a data: URL.
                if (vs == 200 && vb is { Length: > 0 and <= 524_288 } && vt is "image/png" or "image/jpeg" or "image/webp") fetched = $"data:{vt};base64,{Convert.ToBase64String(vb)}";
            }
            if (gen != profileGen) return;
            var old = profile;
            // AvatarPath is stored only when an image was obtained, so a failed download is
            // retried on the next refresh.
            profile = new ProfileInfo(name, custom, fetched is null ? null : path, fetched, j);
            if (old?.Name != name || old?.Custom != custom || old?.AvatarUrl != fetched) PostChanged();
        }
        catch { }
        finally { profileLock.Release(); }
    }
    sealed record ProfileInfo(string Name, bool Custom, string? AvatarPath, string? AvatarUrl, JsonObject Raw);
    static JsonObject? ProfileForPage()
    {
        var p = profile;
        if (p == null) return null;
        // Deep-cloned so page output never alters the cached Raw object. communityState is kept
        // from the page.
        var outJ = (JsonObject)p.Raw.DeepClone();
        outJ.Remove("communityState");
        outJ["avatar"] = p.AvatarUrl;
        outJ["custom"] = p.Custom;
        return outJ;
    }
    static readonly SemaphoreSlim profileLock = new(1, 1);
    static async Task<object> ProfileRequest(string path, JsonElement body)
    {
        if (token.Length == 0) return Error("unauthorized");
        if (path == "profile") { await RefreshProfile(); return ProfileForPage() ?? (object)Error("network"); }
        string bodyJson;
        if (path == "profile/nickname")
        {
            var name = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("name", out var nameJson) && nameJson.ValueKind == JsonValueKind.String ? nameJson.GetString() : null;
            // Length is checked before trimming. "  ab  " passes at 6 characters and is sent as
            // "ab". Whitespace-only or over 64 characters is rejected.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 64) return Error("nick_length");
            bodyJson = JsonSerializer.Serialize(new { name = name.Trim() });
        }
        else
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("image", out var imageJson)
                || imageJson.ValueKind != JsonValueKind.Object || !imageJson.TryGetProperty("type", out var typeJson)
                || !imageJson.TryGetProperty("b64", out var b64Json)
                || typeJson.ValueKind != JsonValueKind.String || b64Json.ValueKind != JsonValueKind.String)
                return Error("bad_image");
            // 150000 base64 characters decode to at most 112500 bytes.
            if (b64Json.GetString()!.Length > 150_000) return Error("image_too_large");
            bodyJson = JsonSerializer.Serialize(new { image = new { type = typeJson.GetString(), b64 = b64Json.GetString() } });
        }
        var (s, b, _) = await CommunitySend("POST", CommunityApi + "/v1/community/" +
            (path == "profile/nickname" ? "nickname" : "avatar"), bodyJson);
        var j = ParseObj(b) ?? new JsonObject();
        if (s < 0 || s >= 500) return Error("network");
        // Non-200 replies keep the server's error field, or "failed" if there is none.
        if (s != 200) { j["error"] ??= "failed"; return j; }
        // 保存成功后重新拉取资料回填页面
        await RefreshProfile();
        j["profile"] = ProfileForPage();
        return j;
    }

    // ---- 向导窗口 ----
    // 气泡委派:bindLocal 标志只记 Account 侧,由 init 取走
    static bool bindLocalRequested = false;
    public static void Show(bool bindLocal = false)
    {
        // The flag is set before Reload so the page's init can read it. A disposed form is
        // replaced.
        bindLocalRequested = bindLocal;
        if (form is null || form.IsDisposed) form = new AccountForm();
        form.Show();
        form.Activate();
        Check();
        form.Reload();
    }
}
