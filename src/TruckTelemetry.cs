using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using static DeviceBattery.Cs2Config;
using static DeviceBattery.GameLink;

namespace DeviceBattery;

/// <summary>
/// 欧卡2 / 美卡：第三方遥测插件（scs-sdk-plugin）在游戏运行时把状态写进共享内存 Local\SCSTelemetry，
/// 这里把它读成和 CS2 一样的 GameState 来驱动灯光。损伤变大时闪一下红光。
/// </summary>
sealed class TruckParser
{
    /// <summary>
    /// Last game time seen. A change in it is the only sign that the data is fresh.
    /// </summary>
    ulong lastTime;
    double timeAt = -100;       // 最近一次看到游戏时间变化的时刻：游戏时间停住就说明数据没在更新
    double liveSince = -100;    // 从进入驾驶这一刻算，刚开始的一小段时间不发损伤闪光
    /// <summary>
    /// Damage sum from the previous Feed. -1 means there is no baseline yet, so the first reading
    /// after Reset never flashes.
    /// </summary>
    double wear = -1;

    public string? Game { get; private set; }
    public string? Why { get; private set; }
    /// <summary>连接还在，但游戏数据超过 2 秒没更新</summary>
    public bool Stale { get; private set; }

    /// <summary>
    /// Called on disconnect. Restoring wear to -1 keeps the first frame after reconnecting from
    /// being compared with old damage.
    /// </summary>
    public void Reset() { lastTime = 0; timeAt = liveSince = -100; wear = -1; Game = null; Why = null; Stale = false; }

    /// <param name="b">遥测共享内存的内容</param>
    /// <returns>null 表示游戏没在跑 / 暂停 / 数据没更新，否则是当前的 GameState</returns>
    public GameState? Feed(byte[] b, double now, out GameEvent? damage)
    {
        damage = null;
        uint flags = BitConverter.ToUInt32(b, 40);
        // Set before any early return, so the client can report which game it is even while it is
        // paused or stale.
        Game = BitConverter.ToUInt32(b, 52) switch { 1 => "ets2", 2 => "ats", _ => null };

        // 游戏时间变了才算数据是新的
        ulong gt = BitConverter.ToUInt64(b, 8);
        // timeAt only moves when game time advances. If the game freezes, now - timeAt grows until
        // the 2 s stale check fires.
        if (gt != lastTime) { lastTime = gt; timeAt = now; }

        // 损伤 = 遥测里几项部件损伤之和
        double dmg = F(b, 1036) + F(b, 1040) + F(b, 1044)
                   + F(b, 1048) + F(b, 1052) + F(b, 1468);
        // A NaN or infinite component would make step NaN and block every later comparison.
        // Treating it as 0 keeps the baseline usable.
        if (!double.IsFinite(dmg)) dmg = 0;
        // wear is updated before the early returns, so damage taken while paused or in the menu
        // becomes the new baseline and does not flash on resume.
        double prevDmg = wear;          // 上一次的损伤值，-1 表示还没有
        wear = dmg;

        if (b[0] == 0 || flags == 0)   // 没有游戏在跑
            return Off("游戏没开着(插件没在跑)");
        if (b[4] != 0)                 // Paused：游戏暂停或菜单
            return Off("游戏暂停 / 在菜单里");
        // Stale is only recomputed here, after the running and paused checks. In those states it
        // keeps its earlier value.
        Stale = now - timeAt > 2;
        if (Stale)
            return Off("游戏数据 2 秒没更新");

        // Off puts liveSince back to -100, so every new stretch of driving gets its own 1.5 s
        // grace period.
        if (liveSince < 0) liveSince = now;
        Why = null;

        var s = new GameState
        {
            Game = "truck",
            Engine = b[1576] != 0,
            Rpm = b[1576] != 0 && F(b, 740) > 100
                ? Math.Clamp(F(b, 952) / F(b, 740), 0, 1) : 0,
        };
        double fuelCap = F(b, 704);
        // -1 means the capacity is unknown (0 or less), not an empty tank.
        s.Fuel = fuelCap > 0 ? Math.Clamp(F(b, 1000) / fuelCap, 0, 1) : -1;
        s.FuelWarn = b[1570] != 0;
        s.Brake = Math.Clamp(Math.Max(F(b, 964), F(b, 980)), 0, 1);  // 两个刹车量取大的
        s.ParkBrake = b[1566] != 0;

        bool hz = b[1588] != 0;
        // With the hazard byte set, the second pair of bytes also lights each side.
        s.BlinkL = b[1578] != 0 || (hz && b[1580] != 0);
        s.BlinkR = b[1579] != 0 || (hz && b[1581] != 0);
        s.Beam = b[1584] != 0 ? 2 : b[1583] != 0 ? 1 : 0;     // 远光 2 / 近光 1 / 关 0

        double step = dmg - prevDmg;
        // A flash needs a baseline, a rise above 0.002 in one frame, and more than 1.5 s of
        // driving.
        if (prevDmg >= 0 && step > 0.002 && now - liveSince > 1.5)
            damage = new GameEvent(now, GameFx.Flash, new RGB(1, 0.06, 0.04), Math.Min(1, 0.4 + step * 20));
        return s;
    }

    GameState? Off(string why) { Why = why; liveSince = -100; return null; }
    static double F(byte[] b, int at) => BitConverter.ToSingle(b, at);
}

/// <summary>
/// 轮询遥测共享内存，把解析出的状态交给 GameLink.FeedTruck
/// </summary>
static class TruckClient
{
    /// <summary>
    /// These are volatile because other threads read them through the properties below while Loop
    /// writes them.
    /// </summary>
    static volatile bool connected;
    static volatile bool inGame;
    static volatile string? game;

    public static bool Connected => connected;
    public static bool InGame => inGame;
    public static string? Game => game;

    public static void Loop()
    {
        var parser = new TruckParser();
        // The same 4400 bytes as the view. The parser reads fixed offsets up to 1588 in it.
        var buffer = new byte[4400];
        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? view = null;

        void Close()
        {
            // Dispose errors are ignored. The fields and flags below are reset either way, so the
            // next pass reopens from scratch.
            try { view?.Dispose(); mmf?.Dispose(); } catch { /* closing */ }
            view = null;
            mmf = null;
            if (connected)
            {
                Log("卡车模拟 断开");
            }

            connected = false;
            inGame = false;
            game = null;
            parser.Reset();
            // Hands the lights back whenever the connection drops.
            ClearTruck();
        }

        bool missingLogged = false;
        double stopSince = -1;
        while (true)
        {
            try
            {
                // 总开关或卡车模拟开关关着：不读遥测，也不占灯
                if (!On || !TruckOn) { if (view != null || connected) Close(); Thread.Sleep(1000); continue; }

                if (view == null)
                {
                    try
                    {
                        mmf = MemoryMappedFile.OpenExisting("Local\\SCSTelemetry", MemoryMappedFileRights.Read);
                        view = mmf.CreateViewAccessor(0, 4400, MemoryMappedFileAccess.Read);
                    }
                    catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException)
                    {
                        // OpenExisting：游戏没跑 → 共享内存还没建
                        try { mmf?.Dispose(); } catch { /* closing after a failed open */ }
                        mmf = null;
                        view = null;
                        // The "not found" message is logged once per outage. A successful open
                        // clears missingLogged.
                        if (!missingLogged)
                        {
                            missingLogged = true;
                            Log("没找到卡车模拟遥测(插件没装?)");
                        }

                        Thread.Sleep(2000);
                        continue;
                    }

                    missingLogged = false;
                    connected = true;
                    stopSince = -1;
                    Log("卡车模拟 已连接(找到遥测共享内存)");
                }

                view.ReadArray(0, buffer, 0, buffer.Length);
                double now = Now.Seconds;
                var state = parser.Feed(buffer, now, out var evt);
                game = parser.Game;

                if (state != null)
                {
                    if (!inGame)
                    {
                        Log("卡车模拟 开始驾驶 " + (parser.Game == "ats" ? "美卡" : "欧卡2"));
                    }

                    inGame = true;
                    stopSince = -1;
                    FeedTruck(state, evt);
                    // Polls about 30 times a second while driving. Any other state polls every 250
                    // ms.
                    Thread.Sleep(33);   // 约 30 帧/秒
                }
                else
                {
                    if (inGame)
                    {
                        Log("卡车模拟 停止(" + parser.Why + ")");
                        // Releases the lights as soon as driving stops, even if the connection
                        // stays open.
                        ClearTruck();
                    }

                    inGame = false;
                    if (stopSince < 0) stopSince = now;

                    // 停了 5 秒以上，且游戏已退出或数据不再更新：断开，之后重新打开共享内存
                    if (now - stopSince > 5 && (buffer[0] == 0 || parser.Stale))
                    {
                        Close();
                        Thread.Sleep(2000);
                        continue;
                    }
                    // 游戏在菜单里：连接留着，只是不喂状态

                    Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported, the connection is closed, and polling resumes after 3
                // s. The loop never exits.
                CrashGuard.Report("卡车模拟轮询线程出错(接着跑)", ex, false);
                Close();
                Thread.Sleep(3000);
            }
        }
    }
}

/// <summary>
/// 把包里的 dll 放进游戏插件目录（游戏目录/bin/win_x64/plugins/）。游戏自己会加载这个文件夹里的插件，
/// 不用改游戏里的设置。
/// </summary>
static class TruckConfig
{
    public const string FileName = "scs-telemetry.dll";
    public const string Home = "https://github.com/RenCloud/scs-sdk-plugin";

    // (game, 展示名, Steam 库里的文件夹名)
    static readonly (string Game, string Name, string Dir)[] Games =
    [
        ("ets2", "欧洲卡车模拟 2", "Euro Truck Simulator 2"),
        ("ats", "美洲卡车模拟", "American Truck Simulator"),
    ];

    static byte[]? dll;

    public static List<(string Game, string Name, string Plugins)> Find(out string? why)
    {
        why = null;
        var found = new List<(string, string, string)>();
        var steam = SteamPath();
        if (string.IsNullOrEmpty(steam) || !Directory.Exists(steam))
        {
            why = L10n.L("没找到 Steam（注册表里没有 Steam 的安装位置）。", Array.Empty<object>());
            return found;
        }
        string? vdf = null;
        try { vdf = File.ReadAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf")); } catch { /* 没有 library 文件 */ }
        // Games are searched one at a time across all libraries. The break keeps only the first
        // library with a bin/win_x64 folder for each game.
        foreach (var (game, name, dir) in Games)
            foreach (var library in Libraries(steam, vdf))
            {
                var root = Path.Combine(library, "steamapps", "common", dir);
                if (!Directory.Exists(Path.Combine(root, "bin", "win_x64"))) continue;       // 游戏没装 / 不是 x64 版
                found.Add((game, L10n.L(name, Array.Empty<object>()), Path.Combine(root, "bin", "win_x64", "plugins")));
                break;                                                                       // 只认第一个装对的库
            }
        if (found.Count == 0) why = L10n.L("在 Steam 库里没找到欧卡2 / 美卡（Euro Truck Simulator 2 / American Truck Simulator 文件夹）。", Array.Empty<object>());
        return found;
    }

    static byte[]? Dll()
    {
        // Cached after the first successful read. A missing resource returns null and is looked up
        // again on the next call.
        if (dll != null) return dll;
        using var s = typeof(TruckConfig).Assembly.GetManifestResourceStream(FileName);
        if (s == null) return null;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return dll = m.ToArray();
    }
    static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
    static bool Same(string f)
    {
        try
        {
            var src = Dll();
            // The length check avoids hashing files that cannot match. Any read error counts as
            // not the same.
            return src != null && File.Exists(f) && new FileInfo(f).Length == src.Length && Hash(File.ReadAllBytes(f)) == Hash(src);
        }
        catch { return false; }
    }

    /// <summary>
    /// A live connection outranks the file check.
    /// </summary>
    public static string Status { get { Refresh(); return TruckClient.Connected ? "connected" : status; } }
    public static string Where { get { Refresh(); return where; } }

    static string status = "none"; // nogame(没装游戏) / none(没装插件) / installed / other(目录里是别的版本)
    static string where = "";
    static double statusAt = -100;   // 上次检查的时刻：最多 5 秒查一次

    static void Refresh()
    {
        double now = Now.Seconds;
        // The disk is checked at most once every 5 s. Install and Remove set statusAt to -100 to
        // force the next read to recheck.
        if (now - statusAt <= 5) return;
        statusAt = now;
        var g = Find(out _);
        where = string.Join(" / ", g.Select(x => x.Name));
        var files = g.Select(x => Path.Combine(x.Plugins, FileName)).ToList();
        // "installed" if any game holds the bundled dll. "other" if a file with that name exists
        // but differs.
        status = g.Count == 0 ? "nogame" : files.Any(Same) ? "installed"
            : files.Any(File.Exists) ? "other" : "none";
    }

    public static (string Msg, bool Ok) Install()
    {
        var g = Find(out var why);
        if (g.Count == 0) return (why!, false);
        var src = Dll();
        if (src == null) return (L10n.L("安装包里缺少插件文件，请重新下载 Peldera。", Array.Empty<object>()), false);
        var msgs = new List<string>();
        bool ok = true;
        foreach (var (game, name, plugins) in g)
        {
            var dst = Path.Combine(plugins, FileName);
            try
            {
                // An identical file is left alone, so no backup is made.
                if (Same(dst))
                {
                    msgs.Add(L10n.L("{0}：已经装好了\n{1}", new object[] { name, dst }));
                    continue;
                }
                Directory.CreateDirectory(plugins);
                // 目录里原来就有同名文件：改名成 .bak 留着，卸载时还原
                string? backup = null;
                if (File.Exists(dst))
                {
                    // The timestamp suffix stops repeat installs from overwriting older backups,
                    // and it sorts in time order for Remove.
                    backup = dst + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    File.Move(dst, backup);
                }
                File.WriteAllBytes(dst, src);
                // 插件的许可证一起放进去
                try { File.WriteAllBytes(Path.Combine(plugins, "scs-telemetry-LICENSE.txt"), Res("scs-telemetry-LICENSE.txt")); } catch { /* 许可证没放上不影响插件 */ }
                msgs.Add(backup != null
                    ? L10n.L("{0}：已放到\n{1}\n原来的同名插件已备份为\n{2}", new object[] { name, dst, backup })
                    : L10n.L("{0}：已放到\n{1}", new object[] { name, dst }));
                Log("已安装卡车模拟插件 → " + dst + (backup != null ? "(原文件备份 " + backup + ")" : ""));
            }
            catch (Exception e)
            {
                ok = false;   // 游戏开着时 dll 被占用
                msgs.Add(e is IOException
                    ? L10n.L("{0}：没装上（{1}）\n游戏开着时文件被占用，先关掉游戏再装。", new object[] { name, e.Message })
                    : L10n.L("{0}：没装上（{1}）", new object[] { name, e.Message }));
                Log("安装卡车模拟插件失败 " + dst + " " + e.Message);
            }
        }
        statusAt = -100;
        return (string.Join("\n\n", msgs), ok);
    }

    public static (string Msg, bool Ok) Remove()
    {
        var g = Find(out var why);
        if (g.Count == 0) return (why!, false);
        var msgs = new List<string>();
        bool ok = true;
        foreach (var (game, name, plugins) in g)
        {
            var f = Path.Combine(plugins, FileName);
            try
            {
                // Only the exact bundled dll is deleted. Any other file with that name is left in
                // place.
                if (!Same(f))
                {   // 不是咱们装的那份：不动
                    msgs.Add(File.Exists(f)
                        ? L10n.L("{0}：插件目录里的是别的版本，没动它", new object[] { name })
                        : L10n.L("{0}：没装", new object[] { name }));
                    continue;
                }
                File.Delete(f);
                try { File.Delete(Path.Combine(plugins, "scs-telemetry-LICENSE.txt")); } catch { /* 许可证删不掉不要紧 */ }
                // Ordinal order on the fixed-width timestamp picks the newest backup. Older
                // backups stay in the folder.
                var backup = Directory.GetFiles(plugins, FileName + ".bak-*")
                    .OrderByDescending(x => x, StringComparer.Ordinal).FirstOrDefault();
                if (backup != null) File.Move(backup, f);   // 装之前原来有插件：搬回去
                msgs.Add(backup != null ? L10n.L("{0}：已移除，原来的插件已还原", new object[] { name }) : L10n.L("{0}：已移除", new object[] { name }));
                Log("已移除卡车模拟插件 " + f + (backup != null ? "(还原 " + backup + ")" : ""));
            }
            catch (Exception e)
            {
                ok = false;
                msgs.Add(e is IOException
                    ? L10n.L("{0}：没移除掉（{1}）\n先关掉游戏再试。", new object[] { name, e.Message })
                    : L10n.L("{0}：没移除掉（{1}）", new object[] { name, e.Message }));
            }
        }
        statusAt = -100;
        return (string.Join("\n", msgs), ok);
    }

    static byte[] Res(string n)
    {
        // A missing resource throws here. Install ignores that failure for the license file.
        using var s = typeof(TruckConfig).Assembly.GetManifestResourceStream(n)!;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }
}
