/*
 * Records key macros, plays them back, detects an Esc stop gesture and manages knob remapping.
 * KMRecorder turns fed key events into macro steps and skips keys already held when recording
 * began. KMRunLoop hands out the events of a macro pass after pass; once Stop is called, it
 * releases whatever is still down before ending. KMKnob holds one knob cell's JSON-stored setting.
 * KMKnobs fills unset cells with volume defaults, judges which cells can be remapped and builds
 * the code-to-action map that Active returns.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

// 录键宏：修饰键的按下和放开分开记，普通键只记按下。
// 这个类只管喂进来的事件、不碰计时器。
internal sealed class KMRecorder
{
    /// <summary>
    /// Keys that were down when recording started. Each is removed on its first release, so only
    /// its later presses are recorded.
    /// </summary>
    readonly HashSet<int> held;
    public KMRecorder(IEnumerable<int>? heldAtStart = null) => held = new(heldAtStart ?? Array.Empty<int>());

    // 喂一个按下/抬起。返回要记的一步，没有回 null。
    // 开始录时已经按着的键不记。
    public KMStep? Feed(int u, bool down, bool rep = false)
    {
        if (!KMMacro.Recordable(u)) return null;
        if (KMKeys.IsModifier(u))
        {
            // A modifier held from the start yields no step, neither its repeats nor its release.
            // Its release is still consumed, so a later press of the same modifier records
            // normally.
            if (held.Contains(u)) { if (!down) held.Remove(u); return null; }
            return rep ? null : new KMStep { Usage = u, Edge = down ? "down" : "up" };
        }
        // Releases of ordinary keys are never recorded; they only clear the start-held mark.
        if (!down) { held.Remove(u); return null; }
        // Auto-repeats and presses of keys still held from the start are skipped.
        return rep || held.Contains(u) ? null : new KMStep { Usage = u };
    }

    // 修饰键按下又放开后紧跟一个普通键：这是分开按的，回放不是组合键。
    public static (int mod, int key)? LooseCombo(IList<KMStep> st)
    {
        // Scans overlapping runs of three steps; for example, Ctrl down, Ctrl up, C gives (Ctrl,
        // C). Only the first match is reported, and a list shorter than three steps gives null.
        for (var i = 0; i + 2 < st.Count; i++)
            if (st[i].Edge == "down" && st[i + 1].Edge == "up" && st[i].Usage == st[i + 1].Usage &&
                KMKeys.IsModifier(st[i].Usage) && !KMKeys.IsModifier(st[i + 2].Usage)) return (st[i].Usage, st[i + 2].Usage);
        return null;
    }
    // 录完时用：这串是「分开按的一对键」的话给条提示。
    public static string? LooseHint(IList<KMStep> st) =>
        LooseCombo(st) is var (a, b) ? $"{KMKeys.Name(a)} 和 {KMKeys.Name(b)} 是分开按的；要组合键请按住 {KMKeys.Name(a)} 再按 {KMKeys.Name(b)}，或用「组合键」" : null;
}

// 回放循环：按次数或无限循环一遍遍出事件，停的时候把还按着的键放开
internal sealed class KMRunLoop
{
    readonly List<KMMacro.Ev> evs;
    readonly string mode;
    readonly int times;
    readonly int gap;

    int pass;                               // 第几遍（从 0 起）
    int idx;                                // 这一遍走到第几个事件
    bool stopping;                          // 决定停了
    bool flushed;                           // 停的那一下把没放开的键放了
    readonly List<int> down = new();        // 现在摁着的键
    readonly Queue<KMMacro.Ev> tail = new();// 停的时候补的放开（先放普通键、再放修饰）

    public KMRunLoop(List<KMMacro.Ev> events, KMRepeat repeat, int interval)
    {
        evs = events;
        mode = KMRepeat.ModeOf(repeat);
        // A repeat count below 1 is raised to 1.
        times = Math.Max(1, KMRepeat.TimesOf(repeat));
        // The interval is clamped to 0–10000 and then raised to at least 1, so gap always lies in
        // 1–10000.
        gap = Math.Max(1, Math.Clamp(interval, 0, 10000));
    }

    public bool Looping => mode != "count";
    public bool Stopping => stopping;
    public int Pass => pass;

    public void Stop() => stopping = true;

    // 撤回一个按下事件：还没补放开、也没有别的普通键按着时，把它从按着的键里拿掉
    public bool Withdraw(KMMacro.Ev e)
    {
        // Refused once the stop flush has run, because the flush has already queued releases for
        // the keys that were down.
        if (!e.Down || flushed) return false;
        // Blocked while any other non-modifier is down; held modifiers alone do not block it.
        if (down.Any(u => u != e.Usage && !KMKeys.IsModifier(u))) return false;
        down.Remove(e.Usage);
        return true;
    }

    // 下一个要发的事件；回放该结束了就是 null。停了先把没放开的键全放开。
    public KMMacro.Ev? Next()
    {
        if (evs.Count == 0) return null;
        if (stopping && !flushed)
        {
            flushed = true;
            // Non-modifiers are released first, then modifiers in reverse press order. For
            // example, a down list of Ctrl, Shift, A yields A up, Shift up, Ctrl up.
            foreach (var u in down.Where(u => !KMKeys.IsModifier(u))
                                  .Concat(down.Where(KMKeys.IsModifier).Reverse()).ToList())
                tail.Enqueue(new(u, false, 0));
            down.Clear();
        }
        // The queued releases drain one per call, and only after that does the stopping check end
        // the run with null.
        if (tail.Count > 0) return tail.Dequeue();
        if (stopping) return null;

        // With count mode and times=2, the first wrap sets pass 1 and playback continues; the
        // second wrap sets pass 2 and ends it. Other modes end only through Stop.
        if (idx >= evs.Count) { pass++; idx = 0; if (mode == "count" && pass >= times) return null; }
        var e = evs[idx++];
        // The first event of every pass after the first gets the clamped gap as its wait; the
        // first pass keeps its recorded wait.
        if (idx == 1 && pass > 0) e.WaitMs = gap;   // 每遍开头等一个间隔
        // Pressed keys are tracked without duplicates so the stop flush releases each one exactly
        // once.
        if (e.Down) { if (!down.Contains(e.Usage)) down.Add(e.Usage); }
        else down.Remove(e.Usage);
        return e;
    }
}

// Esc 连按停止：3 秒内按下 3 次就算停止信号。
internal sealed class KMEscStop
{
    readonly Queue<double> t = new();           // 最近几次 Esc 按下（秒）

    // 喂一次按下。窗口里攒够 3 次就返 true
    public bool Press(double now)
    {
        t.Enqueue(now);
        while (t.Count > 0 && now - t.Peek() > 3.0) t.Dequeue();
        // Clearing on a hit means the next stop signal needs three fresh presses.
        if (t.Count >= 3) { t.Clear(); return true; }
        return false;
    }
}

// 旋钮动作的配置：3 个旋钮 × 左/右/按下 = 9 个可配的格。没配的格用出厂值（音量 +/−、静音）。
// 每个格存「按键码（page/usage）+ 修饰」和要做的动作，能存成 JSON。
// page 是 HID Usage Page（7=键盘、12=消费者、1=桌面）
internal sealed class KMKnob
{
    [JsonPropertyName("knob")] public int Knob { get; set; } = 1;           // 1–3
    [JsonPropertyName("edge")] public string Edge { get; set; } = "cw";     // cw/ccw/press
    [JsonPropertyName("page")] public int Page { get; set; }
    [JsonPropertyName("usage")] public int Usage { get; set; }
    /// <summary>
    /// Null Mods, Learned and Action are left out of the written JSON.
    /// </summary>
    [JsonPropertyName("mods")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? Mods { get; set; }
    [JsonPropertyName("learned")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Learned { get; set; }
    [JsonPropertyName("action")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public KMAction? Action { get; set; }
    [JsonIgnore] public bool IsLearned => Learned == true;
    /// <summary>
    /// Two cells with equal SrcKey send the same key and cannot be told apart.
    /// </summary>
    [JsonIgnore] public string SrcKey => KMKnobs.SrcKey(Page, Usage, Mods);
}

internal static class KMKnobs
{
    public const string ProfileId = "1EA7:0907";
    public const int Vid = 0x1EA7, Pid = 0x0907;
    public const int Count = 3;
    public static readonly string[] Edges = { "ccw", "cw", "press" };

    // 媒体键：HID 消费者 usage、虚拟键码、扫描码（E0 前缀）、名字
    public static readonly (int Usage, int Code, int Dik, string Name)[] Consumer =
    {
        (233, 0xAF, 0x30, "音量 +"),
        (234, 0xAE, 0x2E, "音量 −"),
        (226, 0xAD, 0x20, "静音"),
        (205, 0xB3, 0x22, "播放 / 暂停"),
        (181, 0xB0, 0x19, "下一首"),
        (182, 0xB1, 0x10, "上一首"),
        (183, 0xB2, 0x24, "停止"),
    };

    // 虚拟键码 → 消费者 usage，没有就 0
    public static int ConsumerOfVk(int vk)
    {
        // The first matching entry wins, and 0 means no media key.
        foreach (var (u, c, _, _) in Consumer) if (c == vk) return u;
        return 0;
    }
    // E0 扫描码 → 消费者 usage，没有就 0
    public static int ConsumerOfScan(int make, bool e0)
    {
        // Only extended (E0) scan codes can map to a media key.
        if (!e0) return 0;
        foreach (var (u, _, d, _) in Consumer) if (d == make) return u;
        return 0;
    }

    public static string EdgeTitle(string e) => e switch { "ccw" => "左转", "cw" => "右转", "press" => "按下", _ => e };

    public static int EdgeIndex(string e) => Array.IndexOf(Edges, e);

    public static (int Page, int Use) Default(string edge) => edge switch
    {
        "ccw" => (12, 234),
        "press" => (12, 226),
        _ => (12, 233),
    };

    /// <summary>
    /// Keeps only names found in KMMods.All, in that order, which drops unknown names and
    /// duplicates. An empty result becomes null, so unmodified cells are written without mods.
    /// </summary>
    public static List<string>? NormMods(IEnumerable<string>? m) =>
        KMMods.All.Where(x => m?.Contains(x) == true).ToList() is { Count: > 0 } r ? r : null;

    /// <summary>
    /// Modifiers come out in normalized order, so the same set in any order gives the same key; no
    /// mods leaves an empty tail after the second colon.
    /// </summary>
    public static string SrcKey(int page, int usage, IEnumerable<string>? mods) =>
        $"{page}:{usage}:{string.Join("+", NormMods(mods) ?? new())}";

    /// <summary>
    /// Puts the page in the upper 16 bits, so page 12 with usage 233 gives 0xC00E9.
    /// </summary>
    public static int Code(int page, int usage) => page << 16 | usage;

    // 看得懂的名字：page 是 HID Usage Page
    public static string SrcName(int page, int usage, IEnumerable<string>? mods = null) => page switch
    {
        0 => "没收到",
        1 => usage == 0x38 ? "滚轮" : $"桌面控制 0x{usage:X2}",
        7 => KMMods.Text(NormMods(mods) ?? new()) + KMKeys.Name(usage),
        12 => Consumer.FirstOrDefault(c => c.Usage == usage).Name ?? $"媒体键 0x{usage:X2}",
        _ => $"0x{page:X2}/0x{usage:X2}",
    };

    // 格子状态：None 没收到，Unsupported 拦不了，Combo 组合键，SameAsKey 和实体键一样（不改），Wheel 滚轮
    public enum St { Ok, None, Unsupported, Combo, SameAsKey, Wheel }

    // 判断一个格能不能改，改不了给出原因
    public static (St St, string? Why) Classify(int page, int usage, IList<string>? mods, ICollection<int>? boardCodes)
    {
        var srcName = SrcName(page, usage, mods);
        switch (page)
        {
            case 0: return (St.None, "没收到：是键盘自己处理的（比如调背光），电脑端改不了");
            case 12:
                // A media key can be remapped only if it is listed in Consumer.
                return Consumer.Any(c => c.Usage == usage)
                    ? (St.Ok, null)
                    : (St.Unsupported, "这个键 Peldera 还拦不了");
            case 7:
                // Checks run in order: modifiers first, then a clash with the board's own keys,
                // then the usage range.
                if (NormMods(mods) is not null)
                    return (St.Combo, "发的是组合键 " + srcName + "，和手按的一样，电脑端分不开，改不了");
                if (boardCodes is not null && boardCodes.Contains(usage))
                    return (St.SameAsKey, $"发的是 {srcName}，和键盘上的 {srcName} 键一样，改它会连实体键一起改，所以不改");
                if (usage < 4 || usage > 231)
                    return (St.Unsupported, "这个键 Peldera 还拦不了");
                return (St.Ok, null);
            case 1: return (St.Wheel, "发的是鼠标滚轮，改不了");
            default: return (St.Unsupported, "这个键 Peldera 还拦不了");
        }
    }

    // 某格自己的设置（没配就用出厂值）
    public static KMKnob Cell(KMProfile? p, int knob, string edge)
    {
        // A stored cell is returned as the profile's own object; otherwise a new cell with the
        // edge's default is built.
        if (p?.Knobs?.FirstOrDefault(x => x.Knob == knob && x.Edge == edge) is { } k) return k;
        var (pg, us) = Default(edge);
        return new() { Knob = knob, Edge = edge, Page = pg, Usage = us };
    }

    public static IEnumerable<KMKnob> Cells(KMProfile? p)
    {
        // Yields nine cells, knob by knob, with edges in Edges order.
        for (var k = 1; k <= Count; k++) foreach (var e in Edges) yield return Cell(p, k, e);
    }

    // 和出厂值一样、没学过、没配动作
    static bool IsDefault(KMKnob k)
    {
        var (pg, us) = Default(k.Edge);
        return k.Page == pg && k.Usage == us && NormMods(k.Mods) is null && !k.IsLearned && k.Action is null;
    }

    // 写回一个格：和出厂值一样的格不存，列表按旋钮、方向排好
    public static void Set(KMProfile p, KMKnob cell)
    {
        // Removes any earlier entry for the same knob and edge, so each cell appears at most once.
        var all = (p.Knobs ?? new()).Where(x => x.Knob != cell.Knob || x.Edge != cell.Edge).ToList();
        cell.Mods = NormMods(cell.Mods);
        // A false value is stored as null so the JSON omits it, like an unlearned cell.
        if (cell.Learned == false) cell.Learned = null;
        if (!IsDefault(cell)) all.Add(cell);
        // Other entries that now equal the defaults are purged too. Out-of-range knobs and unknown
        // edges are dropped, and an empty list becomes null.
        all.RemoveAll(IsDefault);
        all = all.Where(x => x.Knob is >= 1 and <= Count && EdgeIndex(x.Edge) >= 0)
                 .OrderBy(x => x.Knob).ThenBy(x => EdgeIndex(x.Edge)).ToList();
        p.Knobs = all.Count == 0 ? null : all;
    }

    // 给人看的格名
    public static string CellName(KMKnob k) => $"旋钮 {k.Knob} {EdgeTitle(k.Edge)}";

    /// <summary>
    /// Knob 2 with edge cw gives 21, which ranks cells by knob and then by Edges order.
    /// </summary>
    static int Order(KMKnob k) => k.Knob * 10 + EdgeIndex(k.Edge);

    // 现在起作用的格：按码找到格和动作。
    // boardCodes：实体键位用过的 usage 集；null 就不查
    public static Dictionary<int, (KMKnob Cell, KMAction Action)> Active(KMProfile? p, ICollection<int>? boardCodes, Func<KMAction, KMAction?>? resolve = null)
    {
        var r = new Dictionary<int, (KMKnob, KMAction)>();
        if (p is null) return r;
        foreach (var c in Cells(p).OrderBy(Order))
        {
            if (c.Action is null || Classify(c.Page, c.Usage, c.Mods, boardCodes).St != St.Ok) continue;
            // The resolve callback may map the action to another one or to null, and a null result
            // skips the cell.
            var action = resolve is not null ? resolve(c.Action) : c.Action;
            if (action is null) continue;
            // Cells sending the same page and usage share one code, so TryAdd keeps the first,
            // lower-ranked cell.
            r.TryAdd(Code(c.Page, c.Usage), (c, action));
        }
        return r;
    }

    // ===== 同一个主键的提示 =====

    // 同一个 page:usage 在几个格：电脑端分不开（会一起变）
    public static string? SharedHint(KMProfile? p, int knob, string edge)
    {
        var me = Cell(p, knob, edge);
        // Cells that receive nothing never share a hint.
        if (me.Page == 0) return null;
        var same = Cells(p).Where(x => (x.Knob != knob || x.Edge != edge) && x.SrcKey == me.SrcKey).OrderBy(Order).ToList();
        // No hint is given when no other cell sends the same key, or when none of them has an
        // action.
        if (same.Count == 0 || (me.Action is null && !same.Any(x => x.Action is not null))) return null;
        var other = same.FirstOrDefault(x => x.Action is not null && Order(x) < Order(me));
        // An earlier-ranked twin with an action overrides this cell, matching which entry Active
        // keeps.
        if (me.Action is not null && other is not null) return $"和{CellName(other)}发的一样：电脑端分不开，按{CellName(other)}的设置走";
        return "和" + string.Join("、", same.Select(CellName)) + "发的一样：电脑端分不开，会一起变";
    }
}
