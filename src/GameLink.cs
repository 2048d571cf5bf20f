/*
 * Merges game state from the CS2 feed, the League local API poller, the truck bridge and the
 * built-in simulated round, picks one state to show, and blends its effects over the base light
 * frame. Feed and Clear methods store each source's latest state under Lock and call Changed,
 * which chooses cs, then lol, then truck, and records fade-in and fade-out start times. Apply runs
 * once per frame: it takes a snapshot under the lock, renders through GameLayer outside it, and
 * alpha-blends the result into the frame. Two background threads poll League and end overlong
 * simulations.
 */
using System.Collections.Concurrent;
using System.IO;

namespace DeviceBattery;

// "游戏联动"总口:CS2 GSI、英雄联盟本机 API、卡车模拟桥三路事件汇到这里,
// 算当前一帧,推给灯带引擎。判局优先级:模拟 > CS2 > 英雄联盟 > 卡车模拟(互斥,按这个顺序)。
// 关掉总开关 / 退出游戏 / 模拟跑完 → 约 1 秒平滑退回呼吸或氛围灯。
internal static class GameLink
{
    /// <summary>
    /// Guards every mutable static below except the fx cache; Changed and Event expect it to be
    /// held.
    /// </summary>
    public static readonly object Lock = new();
    /// <summary>
    /// Set true by Changed and Simulate; only Apply clears it, once a fade-out has fully finished.
    /// </summary>
    public static volatile bool Live;             // 现在由游戏接管(或刚退出游戏正平滑褪去)

    // 这局该亮哪些特效:按来源分组,pro = 需解锁;设置页按它列开关,勾上哪些、灯就亮哪些。
    public static readonly (string key, string group, string label, bool pro)[] FxList =
    {
        ("cs.hp", "cs2", "血条", false),("cs.flash", "cs2", "被闪白屏", false),
        ("cs.ammo", "cs2", "弹夹", true),("cs.fire", "cs2", "着火", true),
        ("cs.kill", "cs2", "击杀 / 爆头波纹", true),("cs.death", "cs2", "死亡暗屏", true),
        ("cs.bomb", "cs2", "C4 倒计时", true),("cs.money", "cs2", "买枪阶段金钱", true),
        ("lol.hp", "lol", "血条", false),("lol.death", "lol", "死亡 + 复活倒计时", false),
        ("lol.mana", "lol", "蓝条", true),("lol.kill", "lol", "击杀 / 多杀", true),
        ("lol.dragon", "lol", "小龙 / 男爵", true),
        ("truck.blink", "truck", "转向灯", false),("truck.brake", "truck", "刹车", false),
        ("truck.rpm", "truck", "转速表", true),("truck.fuel", "truck", "油量低", true),
        ("truck.beam", "truck", "大灯", true),("truck.damage", "truck", "车损闪红", true),
    };

    // 开关只是设置值的缓存,热路径免每拍查设置。
    private static readonly ConcurrentDictionary<string, bool> fxOn = new();
    /// <summary>
    /// Holds only events for the game being shown; Apply drops entries older than 3 seconds.
    /// </summary>
    private static readonly List<GameEvent> events = new();
    public static bool FxSetting(string k)
        => fxOn.GetOrAdd(k, x => Settings.Bool("game.fx." + x, true));
    public static void SetFx(string k, bool v)
    {
        if (!FxList.Any(f => f.key == k)) return;     // 只收 FxList 里有的词条
        fxOn[k] = v; Settings.Set("game.fx." + k, v);
    }
    /// <summary>
    /// An unknown key gives the default tuple, so pro is false and the key counts as free.
    /// </summary>
    private static bool IsPro(string k) => FxList.FirstOrDefault(f => f.key == k).pro;

    // 这一拍该不该亮:开着 + (模拟中 or 非 Pro 专属 or 已解锁)。
    // 模拟一局时不受 Pro 状态限制。
    private static bool Fx(string k, bool sim) => FxSetting(k) && (sim || !IsPro(k) || Pro.Unlocked);

    /// <summary>
    /// shown is the state currently drawn; last is the frame kept for fading out.
    /// </summary>
    private static GameState cs, lol, truck, shown, last;
    /// <summary>
    /// offSince starts far in the past, so a fade computed before any real fade-out already comes
    /// out at or below zero.
    /// </summary>
    private static double onSince, offSince = -100;
    private static string simGame;                // null = 没在模拟;"cs2" / "lol" / "truck" = 在演哪局
    private static double simStart;
    private static GameEvent[] simEvents = Array.Empty<GameEvent>();
    public const double SimLength = 25;     // 模拟一局演多久(按钮进度条以此为准)
    public static bool On { get => Settings.Bool("game.on", false);
        set { Settings.Set("game.on", value); Reconfigure(); Log(value ? "游戏联动 打开" : "游戏联动 关闭"); } }
    public static bool LolOn { get => Settings.Bool("game.lol", true);      // 英雄联盟联动(电脑对局时读本机游戏数据)
        set { Settings.Set("game.lol", value); Reconfigure(); } }
    // 模拟演哪局:"cs2"(默认)/ "lol" / "truck";存设置。
    public static string SimGame { get => Settings.String("game.simGame") ?? "cs2";
        set => Settings.Set("game.simGame", SimId(value)); }
    /// <summary>
    /// Any other value, null included, becomes "cs2".
    /// </summary>
    private static string SimId(string g) => g is "lol" or "truck" ? g : "cs2";
    public static bool TruckOn { get => Settings.Bool("game.truck", true);  // 卡车模拟(德卡I/II)
        set => Settings.Set("game.truck", value); }
    public static void Start()
    {
        new Thread(LolLoop) { IsBackground = true, Name = "game.lol" }.Start();
        new Thread(TruckClient.Loop) { IsBackground = true, Name = "game.truck" }.Start();
        new Thread(Watch) { IsBackground = true, Name = "game.watch" }.Start();
        Reconfigure();
    }
    private static void Reconfigure()
    {
        if (On) Cs2Server.Start();
        else { Cs2Server.Stop(); Set(ref cs, null); }
        // 卡车桥的线程不受"游戏联动"总开关管,一直跑着。
    }

    // 状态变了:刚出现 = 记下淡入起点;全没了 = 记下淡出起点和最后一帧
    private static void Changed()
    {
        // While simulating, no real source is shown; otherwise CS2 beats League, which beats
        // truck.
        var live = simGame == null ? cs ?? lol ?? truck : null;
        var now = Now.Seconds;
        if (simGame == null)
        {
            if (live != null && shown == null) onSince = now;
            // A clone of the outgoing state is kept so the fade-out frame stays fixed.
            if (live == null && shown != null) { offSince = now; last = shown.Clone(); }
        }
        shown = live;
        if (live != null || simGame != null) Live = true;
    }
    private static void Set(ref GameState slot, GameState v)
    { lock (Lock) { slot = v; Changed(); } }

    // 只有"当前正在亮的那局"的事件收下;模拟中或另一边的事件在这里就丢掉
    private static void Event(string game, GameEvent e)
    { lock (Lock) { if (simGame == null && shown?.Game == game) events.Add(e); } }

    public static string Simulating { get { lock (Lock) return simGame; } }   // 正在演哪局(设置页显示/选中用)
    public static void Simulate(string game)        // "lol" / "truck" = 演这一局,其余按 CS2
    {
        lock (Lock)
        {
            // Calling this during a simulation restarts it from zero.
            simGame = SimId(game); simStart = Now.Seconds;
            simEvents = GameSim.Events(simGame, simStart);
            onSince = simStart; Live = true;    // 进场淡入
        }
        Log("模拟一局 " + (simGame == "lol" ? "英雄联盟" : simGame == "truck" ? "卡车模拟" : "CS2"));
    }
    public static void StopSim()
    {
        lock (Lock)
        {
            if (simGame == null) return;
            // Elapsed time is capped at SimLength, so stopping 30 s in still freezes the 25 s end
            // state for the fade-out.
            last = GameSim.State(simGame, Math.Min(SimLength, Now.Seconds - simStart), simStart);
            // shown is cleared before Changed runs, so a real game already feeding state gets a
            // fresh fade-in.
            offSince = Now.Seconds; simGame = null; shown = null; Changed();
        }
    }
    // 模拟还剩几秒(进度条用)
    public static double SimLeft { get { lock (Lock) return simGame == null ? 0 : Math.Max(0, SimLength - (Now.Seconds - simStart)); } }

    private static void Watch()
    {
        while (true)
        {
            Thread.Sleep(250);
            try
            {
                Cs2Server.CheckTimeout();                                       // CS2 超时检测
                // Checked every 250 ms. StopSim takes the lock itself, so it is called after this
                // lock is released.
                bool stuck; lock (Lock) stuck = simGame != null && Now.Seconds - simStart > SimLength;
                if (stuck) StopSim();
            }
            catch (Exception ex) { CrashGuard.Report("游戏联动检查线程出错(接着跑)", ex, false); Thread.Sleep(1000); }
        }
    }

    public static void Apply(byte[] f, KeySlot[] keys)
    {
        var now = Now.Seconds;
        // Everything is copied under the lock so rendering can run without holding it.
        bool sim; GameState st; GameEvent[] evs; double fade;
        lock (Lock)
        {
            sim = simGame != null;
            // Fades in over 0.3 s: at 0.15 s in, fade is 0.5.
            if (sim) { st = GameSim.State(simGame, now - simStart, simStart); evs = simEvents; fade = Math.Min(1, (now - simStart) / 0.3); }
            else
            {
                events.RemoveAll(e => now - e.T > 3);       // 过期先丢(也把游戏刚关那会儿攒的余事件扫掉)
                evs = events.ToArray();
                if (shown != null) { st = shown.Clone(); fade = Math.Min(1, (now - onSince) / 0.3); }
                else
                {
                    // 游戏没开/模拟收场:用最后一帧在 1 秒内淡出
                    st = last; fade = 1 - (now - offSince);
                    // Once the fade is over, the frame is left untouched and leftover state is
                    // dropped.
                    if (st == null || fade <= 0) { Live = false; last = null; events.Clear(); return; }
                }
            }
        }
        // 128 lights × 3 channels = 384.
        var canvas = new double[384];     // 0..1,RGB 每灯一组
        var alpha = new double[128];      // 每灯混进去多少(0 = 这一轮游戏没管这盏灯)

        GameLayer.Render(st, evs, now, keys, canvas, alpha, k => Fx(k, sim));
        // Stops at 128 lights or at the end of the frame buffer, whichever comes first.
        for (int i = 0; i < 128 && i * 3 + 2 < f.Length; i++)
        {
            // Example: alpha 1, fade 0.5, base 200 and canvas 1.0 give 200·0.5 + 255·0.5 = 227.5,
            // which rounds to 228.
            double a = alpha[i] * fade;
            if (a <= 0.001) continue;        // 没效果的灯保持底下颜色(氛围灯/呼吸/自定义)不动
            // 底色·(1-a) + 游戏颜色
            for (int k = 0; k < 3; k++) f[i * 3 + k] = (byte)Math.Clamp(Math.Round(f[i * 3 + k] * (1 - a) + canvas[i * 3 + k] * fade * 255), 0, 255);
        }
    }

    /// <summary>
    /// Anonymous snapshot for the settings page; each property reads current settings and
    /// connection state.
    /// </summary>
    public static object Ui()
    {
        return new
        {
            on = On, lolOn = LolOn, simming = Simulating, simLeft = Math.Round(SimLeft), simGame = SimGame, pro = Pro.Unlocked,
            status = Cs2Config.Status,
            connected = Cs2Server.Connected, inGame = Cs2Server.InGame,
            lolConnected = LolClient.Connected,
            truckOn = TruckOn, truckStatus = TruckConfig.Status, truckWhere = TruckConfig.Where, truckConnected = TruckClient.Connected,
            truckInGame = TruckClient.InGame, truckGame = TruckClient.Game,
            fx = FxList.Select(x => new { key = x.key, group = x.group, label = x.label, pro = x.pro, on = FxSetting(x.key) }),
        };
    }

    internal static void FeedCs2(GameState st, IEnumerable<GameEvent> evs)
    {
        lock (Lock) { cs = st; Changed(); }
        // Events are queued after the state update so Event filters against the new shown game.
        foreach (var e in evs) Event("cs2", e);
    }
    internal static void ClearCs2() => Set(ref cs, null);
    internal static void FeedLol(GameState st, IEnumerable<GameEvent> evs)
    {
        lock (Lock) { lol = st; Changed(); }
        foreach (var e in evs) Event("lol", e);
    }
    internal static void ClearLol() => Set(ref lol, null);
    internal static void FeedTruck(GameState st, GameEvent? dmg)
    {
        lock (Lock) { truck = st; Changed(); }
        // A truck update carries at most one damage event.
        if (dmg is { } e) Event("truck", e);
    }
    /// <summary>
    /// Returns early when already empty, so a repeated clear does not rerun Changed.
    /// </summary>
    internal static void ClearTruck() { lock (Lock) { if (truck == null) return; } Set(ref truck, null); }

    /// <summary>
    /// Any failure to write the log is ignored.
    /// </summary>
    internal static void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [游戏] {s}\n"); } catch { } }

    // 英雄联盟本机 API 轮询线程
    private static void LolLoop()
    {
        var c = new LolClient();
        while (true)
        {
            try
            {
                // When either switch is off, the client is disconnected and the switches are
                // rechecked every second.
                if (!On || !LolOn) { c.Disconnect(); Thread.Sleep(1000); continue; }
                Thread.Sleep(c.Poll() ? 200 : 3000);            // 有对局 5 次/秒(事件要快),没对局/没连上 3 秒一试
            }
            catch (Exception ex) { CrashGuard.Report("英雄联盟轮询线程出错(接着跑)", ex, false); Thread.Sleep(3000); }
        }
    }
}
