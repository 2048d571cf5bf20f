namespace DeviceBattery;

internal static class EweadnUnder
{
    public const string ZoneId = "under";

    // Aurora 系这一区是前置点阵，其他机种是底灯
    public static readonly System.Collections.Generic.HashSet<string>
        AuroraIds = ["ipi-aurora65v2", "ipi-aurora65v2-600"];

    public static readonly string[] AuroraNotes =
    [
        "跟随灯效：前置点阵取上方按键的颜色。其他模式由 Peldera 实时生成，只进内存、不改键盘里存的设置，停止播放后回到键盘自己的灯效。",
        "只有键盘报告了前置点阵灯区才显示这一项；点阵不亮时先在官方驱动里把它打开。"
    ];

    public static readonly string[] StripNotes =
    [
        "跟随灯效：底灯取上方按键的颜色。其他模式由 Peldera 实时生成，只走灯效流、不改键盘里存的设置，停止播放后底灯" +
        "回到键盘自己的灯效。底灯灯序按从左到右一排近似，还没在实机上核对。",
        "底灯不亮：先在官方驱动里把底灯打开。「灯箱和灯带控制」选「原厂灯效」时 Peldera 不控制底灯。"
    ];

    static readonly object seenLock = new();
    static readonly System.Collections.Generic.HashSet<string> seen = [];

    public static bool Has(string id)
        => Eweadn.Models.Any(m => m.Id == id && m.Deco);

    public static HiveZone Zone => new()
    {
        Id = ZoneId, Name = "底灯", Leds = [], LoopPos = [], LocalPos = [], Segs = []
    };

    public static void SetSeen(string id, bool on)
    {
        lock (seenLock)
            if (on) seen.Add(id);
            else seen.Remove(id);
    }

    public static bool Shown(string id)
    {
        // Non-Aurora zones always show. The Aurora front matrix shows only after SetSeen has
        // marked it on.
        if (!AuroraIds.Contains(id)) return true;
        lock (seenLock) return seen.Contains(id);
    }

    public static string NameOf(string id)
        => AuroraIds.Contains(id) ? "前置点阵" : "底灯";

    public static HiveZone ZoneOf(string id) => new()
    {
        Id = ZoneId, Name = NameOf(id), Leds = [], LoopPos = [], LocalPos = [], Segs = []
    };

    // 灯区按键盘报出来的来排：每个区一段、从左到右；一区只有一颗时按区的序号平均。
    public static HiveZone Runtime(System.Collections.Generic.IReadOnlyList<(int Count, int PerArea)> areas)
    {
        var leds = new System.Collections.Generic.List<int>();
        var len = new System.Collections.Generic.List<double>();
        var segs = new System.Collections.Generic.List<int[]>();
        // Each area adds one segment of PerArea consecutive indices, numbered on from the indices
        // that earlier areas used.
        foreach (var (count, per) in areas)
            for (var a = 0; a < count; a++)
            {
                var led = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(leds.Count, per));
                // Position runs 0..1 across an area's LEDs. A one-LED area takes its area index
                // instead, and a lone LED sits at 0.5. Example: (2,3) gives 0, 0.5, 1, 0, 0.5, 1,
                // and (4,1) gives 0, 1/3, 2/3, 1.
                for (var k = 0; k < per; k++)
                    len.Add(per > 1 ? (double)k / (per - 1) : count > 1 ? (double)a / (count - 1) : 0.5);
                leds.AddRange(led);
                segs.Add(led);
            }
        // LoopPos and LocalPos share this one array.
        var pos = len.ToArray();
        return new() { Id = ZoneId, Name = "底灯", Leds = [.. leds], LoopPos = pos, LocalPos = pos, Segs = [.. segs] };
    }

    /// <summary>
    /// Anything but follow mode at full brightness and saturation without softening counts as
    /// custom. The 0.999 cut-off lets values just under 1 read as full.
    /// </summary>
    public static bool Custom(HiveStrip.Cfg c)
        => c.Mode != "follow" || c.Bright < 0.999 || c.Sat < 0.999 || c.Soft;

    // 旧的 sideFollow=false 迁移成原生灯效，然后删掉旧键
    public static bool Migrate(string prefix)
    {
        // Only an explicit false turns native on. The old key is then removed so this runs once,
        // and the current native flag is returned either way.
        if (Settings.Has(prefix + "sideFollow"))
        {
            if (!Settings.Bool(prefix + "sideFollow", true))
                AmbientControl.SetNative(prefix, true);
            Settings.Set(prefix + "sideFollow", null);
        }
        return AmbientControl.Native(prefix);
    }
}

// 别的程序也在写键盘时让出来，安静一阵后再接管
internal sealed class EweadnYield
{
    /// <summary>
    /// Three foreign packets within BurstWindow trigger a yield, and Quiet without foreign traffic
    /// ends it. All times use the same units as now.
    /// </summary>
    public const int BurstCount = 3;
    public const double BurstWindow = 2;
    public const double Quiet = 8;
    public const double OwnTtl = 1;

    public enum Action { None, Yield, Resume, Warn, CalibWarn }
    public enum Kind { None, Own, Foreign }

    public HashSet<int> Areas = [0];
    readonly List<(int Key, double At)> sent = [];
    readonly List<double> hits = [];
    double listenSince = double.NegativeInfinity;

    public bool Yielded { get; private set; }
    public byte[]? Origin { get; private set; }
    public int ForeignTotal { get; private set; }
    public double LastForeign { get; private set; } = double.NegativeInfinity;
    public byte[] LastHead { get; private set; } = [];

    public static int Key(byte[]? p)
    {
        if (p == null || p.Length < 2) return -1;
        // Outside command 5 the third byte is masked to 0xff, so packets match on their first two
        // bytes. Command 5 also keys on its third byte, or 0 if it is absent. Example: 05 05 02
        // gives 0x050502. Null or short input gives -1 and is never recorded.
        if (p[0] != 5) return p[0] << 16 | p[1] << 8 | 0xff;
        return p[0] << 16 | p[1] << 8 | (p.Length > 2 ? p[2] : 0);
    }

    public void SentReq(byte[]? p, double now)
    {
        var k = Key(p);
        if (k < 0) return;
        // This keeps at most one entry per key, holding the latest send time, and prunes entries
        // older than OwnTtl.
        sent.RemoveAll(x => now - x.At > OwnTtl || x.Key == k);
        sent.Add((k, now));
    }

    public Kind Classify(byte[]? r, double now)
    {
        // 5/5 replies for one of our Areas count as own even without a matching send.
        if (r == null || r.Length < 2 || r[0] == 0) return Kind.None;
        if (r[0] == 5 && r[1] == 5 && Areas.Contains(r.Length > 2 ? r[2] : 0)) return Kind.Own;
        var k = Key(r);
        return sent.Any(x => x.Key == k && now - x.At <= OwnTtl) ? Kind.Own : Kind.Foreign;
    }

    public Kind Seen(byte[]? r, double now)
    {
        var c = Classify(r, now);
        if (c == Kind.Foreign)
        {
            hits.RemoveAll(t => now - t > BurstWindow);
            hits.Add(now);
            LastForeign = now;
            ForeignTotal++;
            LastHead = [.. r!.Take(3)];
        }
        return c;
    }

    public bool Burst(double now)
        => hits.Count(t => now - t <= BurstWindow) >= BurstCount;

    public void Listen(double now) => listenSince = now;

    public void Adopt(byte[]? b) => Origin = b;

    public Action Step(double now, bool enabled, bool calibrating)
    {
        if (Yielded)
        {
            // Resume when disabled, or once Quiet has passed since the later of the last foreign
            // packet and the last Listen call.
            if (!enabled || now - Math.Max(LastForeign, listenSince) >= Quiet)
            {
                Yielded = false;
                hits.Clear();
                return Action.Resume;
            }
            return Action.None;
        }
        if (!Burst(now)) return Action.None;
        // Clearing hits stops the same burst from firing again on the next step. When disabled or
        // calibrating this only warns and keeps control.
        hits.Clear();
        if (!enabled) return Action.Warn;
        if (calibrating) return Action.CalibWarn;
        Yielded = true;
        // Origin is cleared so that Adopt sets it afresh for this yield.
        Origin = null;
        return Action.Yield;
    }
}
