/*
 * Reads the shared-memory block published by the truck telemetry plugin and turns each snapshot
 * into a GameState plus an optional damage flash. TruckClient.Loop opens the named mapping
 * read-only and copies 4400 bytes into one reused buffer, then passes them to TruckParser.Feed. A
 * non-null state goes to GameLink.FeedTruck at about 30 Hz; a null one clears the truck output and
 * slows polling. The parser keeps state from frame to frame: the last game time, when it changed,
 * when live data began, and the previous damage total. Close resets that state together with the
 * mapping.
 */
using System.IO;
using System.IO.MemoryMappedFiles;

namespace DeviceBattery;

/// <summary>卡车模拟(SCS SDK)(v1.1.157-2):把 scs-telemetry.dll 写进共享内存的结构扒成 GameState。
/// 字段按 SDK 1.15 的偏移:世界时间/暂停/游戏/发动机/转速/油箱/刹车/灯/转向灯;车身损坏。</summary>
internal sealed class TruckParser
{
    /// <summary>
    /// Byte offsets into the block: flags are read as single bytes, quantities as 4-byte floats,
    /// and the time as an 8-byte integer.
    /// </summary>
    const int OffTime = 8, OffPaused = 4, OffEngineOn = 1576;
    const int OffRpmMax = 740, OffEngineRpm = 952;
    const int OffFuelCap = 704, OffFuel = 1000, OffFuelWarn = 1570;
    const int OffBrake = 964, OffBrakeRool = 980, OffParkBrake = 1566;
    const int OffBlinkL = 1578, OffBlinkR = 1579, OffBlinkOn = 1580, OffBlinkOff = 1581, OffHazard = 1588;
    const int OffLights = 1583, OffBeam = 1584;
    /// <summary>
    /// Both the uint at OffN and b[0] must be non-zero for the data to count as running.
    /// </summary>
    const int OffN = 40;

    /// <summary>
    /// When the game time changes, timeAt moves to now; Stale measures the time since that
    /// happened.
    /// </summary>
    private ulong lastTime;
    /// <summary>游戏时间上次变化时的 Now.Seconds。</summary>
    private double timeAt = -100;
    /// <summary>开始有数据的时刻;刚开始的 1.5 秒里不报碰撞闪光。</summary>
    private double liveSince = -100;
    /// <summary>上一次的损坏总和(-1 = 还没有)。</summary>
    private double wear = -1;

    public string? Game { get; private set; }        // "ets2" / "ats"
    public string? Why { get; private set; }

    /// <summary>数据 2 秒以上没更新(插件关了/卡住)。</summary>
    public bool Stale { get; private set; }

    /// <summary>
    /// Called from Close, so after a reconnect there is no stale damage baseline and a new 1.5 s
    /// grace period.
    /// </summary>
    public void Reset()
    {
        lastTime = 0;
        timeAt = -100;
        liveSince = -100;
        wear = -1;
        Game = null;
        Why = null;
        Stale = false;
    }

    /// <summary>解析一帧(now = Now.Seconds;damage = 这一帧新增损坏时的闪光)。</summary>
    public GameState? Feed(byte[] b, double now, out GameEvent? damage)
    {
        damage = null;
        uint scs = BitConverter.ToUInt32(b, OffN);
        uint g = BitConverter.ToUInt32(b, 52);
        // Any value other than 1 or 2 leaves Game null.
        Game = g switch { 1 => "ets2", 2 => "ats", _ => null };

        ulong t = BitConverter.ToUInt64(b, OffTime);
        if (t != lastTime) { lastTime = t; timeAt = now; }

        // The damage total is updated before the off checks, so damage taken while paused or in a
        // menu joins the baseline and never flashes later.
        double wear6 = F(b, 1036) + F(b, 1040) + F(b, 1044) + F(b, 1048) + F(b, 1052) + F(b, 1468);
        // A NaN or infinite sum is treated as 0.
        if (!double.IsFinite(wear6)) wear6 = 0;
        double before = wear;
        wear = wear6;

        // The checks run in this order: not running, then paused, then stale; each sets Why and
        // resets liveSince through Off.
        if (b[0] == 0 || scs == 0) return Off("游戏没开着(插件没在跑)");
        if (b[OffPaused] != 0) return Off("游戏暂停 / 在菜单里");

        // Example: timeAt 100.0 and now 102.1 gives Stale.
        Stale = now - timeAt > 2.0;
        if (Stale) return Off("游戏数据 2 秒没更新");
        // Marks the start of a live stretch; Off clears it, so every resume gets a fresh 1.5 s
        // grace.
        if (liveSince < 0) liveSince = now;

        Why = null;
        var s = new GameState
        {
            Game = "truck",
            Engine = b[OffEngineOn] != 0,
        };

        // A 0 to 1 fraction, for example 1200 over a max of 2400 gives 0.5; it is 0 when the
        // engine is off or the max is 100 or less, which avoids dividing by a missing max.
        s.Rpm = s.Engine && F(b, OffRpmMax) > 100 ? Math.Clamp(F(b, OffEngineRpm) / F(b, OffRpmMax), 0, 1) : 0;

        double cap = F(b, OffFuelCap);
        // -1 marks an unknown tank capacity.
        s.Fuel = cap > 0 ? Math.Clamp(F(b, OffFuel) / cap, 0, 1) : -1;
        s.FuelWarn = b[OffFuelWarn] != 0;

        s.Brake = Math.Clamp(Math.Max(F(b, OffBrake), F(b, OffBrakeRool)), 0, 1);
        s.ParkBrake = b[OffParkBrake] != 0;

        bool hz = b[OffHazard] != 0;
        // With hazard set, BlinkL also follows the OffBlinkOn byte and BlinkR the OffBlinkOff
        // byte.
        s.BlinkL = b[OffBlinkL] != 0 || (hz && b[OffBlinkOn] != 0);
        s.BlinkR = b[OffBlinkR] != 0 || (hz && b[OffBlinkOff] != 0);
        // 2 when OffBeam is set, else 1 when OffLights is set, else 0.
        s.Beam = b[OffBeam] != 0 ? 2 : b[OffLights] != 0 ? 1 : 0;

        // 车身各部件损坏之和 — 这一帧涨了就算「刚被撞到」
        double dv = wear6 - before;
        // A prior total and 1.5 s of live data are required; example: 0.10 rising to 0.13 gives dv
        // 0.03 and intensity min(1, 0.4 + 0.6) = 1.0, while dv 0.005 gives 0.5.
        if (before >= 0 && dv > 0.002 && now - liveSince > 1.5)
            damage = new GameEvent(now, GameFx.Flash, new RGB(1, 0.06, 0.04), Math.Min(1.0, 0.4 + dv * 20));
        return s;
    }

    private GameState? Off(string why) { Why = why; liveSince = -100; return null; }
    private static double F(byte[] b, int at) => BitConverter.ToSingle(b, at);
}

internal static class TruckClient
{
    /// <summary>
    /// volatile so that other threads, such as TruckConfig.Status, see the latest values without
    /// locks.
    /// </summary>
    private static volatile bool connected, inGame;
    private static volatile string? game;
    public static bool Connected => connected;
    public static bool InGame => inGame;
    public static string? Game => game;

    public static void Loop()
    {
        var parser = new TruckParser();
        var buf = new byte[4400];
        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? view = null;

        // Disposes the mapping, clears all flags, resets the parser and clears the truck output;
        // it logs only if a connection was up.
        void Close()
        {
            try { view?.Dispose(); mmf?.Dispose(); } catch { }
            view = null; mmf = null;
            if (connected) GameLink.Log("卡车模拟 断开");
            connected = inGame = false; game = null;
            parser.Reset();
            GameLink.ClearTruck();
        }

        bool warned = false;
        double nothingSince = -1;
        while (true)
        {
            try
            {
                // While disabled, any open mapping is dropped and the loop polls once a second.
                if (!GameLink.On || !GameLink.TruckOn)
                {
                    if (view != null || connected) Close();
                    Thread.Sleep(1000);
                    continue;
                }

                if (view == null)
                {
                    try
                    {
                        mmf = MemoryMappedFile.OpenExisting("Local\\SCSTelemetry", MemoryMappedFileRights.Read);
                        view = mmf.CreateViewAccessor(0, 4400, MemoryMappedFileAccess.Read);
                    }
                    catch (Exception ex) when (ex is FileNotFoundException or IOException
                        or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException)
                    {
                        // 游戏关了/插件没装:归「没连上」继续轮询。
                        try { mmf?.Dispose(); } catch { }
                        mmf = null; view = null;
                        // warned limits the not-found log to once per run of failures; a
                        // successful open resets it.
                        if (!warned) { warned = true; GameLink.Log("没找到卡车模拟遥测(插件没装?)"); }
                        Thread.Sleep(2000);
                        continue;
                    }
                    warned = false;
                    connected = true;
                    nothingSince = -1;
                    GameLink.Log("卡车模拟 已连接(找到遥测共享内存)");
                }

                view.ReadArray(0, buf, 0, buf.Length);
                double now = Now.Seconds;
                var s = parser.Feed(buf, now, out var dmg);
                game = parser.Game;

                if (s != null)
                {
                    if (!inGame) GameLink.Log("卡车模拟 开始驾驶 " + (parser.Game == "ats" ? "美卡" : "欧卡2"));
                    inGame = true;
                    nothingSince = -1;
                    GameLink.FeedTruck(s, dmg);
                    // About 33 ms between reads while data is live.
                    Thread.Sleep(33);   // 30Hz
                }
                else
                {
                    if (inGame) { GameLink.Log("卡车模拟 停止(" + parser.Why + ")"); GameLink.ClearTruck(); }
                    inGame = false;
                    // nothingSince marks the start of a run of null frames; after more than 5 s
                    // with b[0] zero or stale data the mapping is closed and reopened later; a
                    // pause returns before Stale is recomputed, so pausing alone does not close
                    // it.
                    if (nothingSince < 0) nothingSince = now;
                    // 共享内存还在但没数据约 5 秒 → 游戏多半关了(会话还挂着),释放旧引用等下次进来重连。
                    if (now - nothingSince > 5 && (buf[0] == 0 || parser.Stale)) { Close(); Thread.Sleep(2000); continue; }
                    Thread.Sleep(250);
                }
            }
            catch (Exception e)
            {
                // Any other exception is reported and closes the mapping, and the loop retries
                // after 3 s, so it never exits.
                CrashGuard.Report("卡车模拟轮询线程出错(接着跑)", e, false);
                Close();
                Thread.Sleep(3000);
            }
        }
    }
}
