using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

// 设备画板：每个插着的支持 LED 的设备（键盘 / 鼠标）= 一块「画板」，
// 可拖动摆放、缩放 / 旋转 / 隐藏。布局按「设备集合」存档，设备集合再次出现时沿用上次摆的样子。
internal static class DeviceCanvas {
    public const string NewSince = "1.2.2";

    // 虚拟画板总开关（当前关闭）。
    public static readonly bool FeatureEnabled = false;

    private const string OnKey = "lights.canvas.on";
    private const string LayoutsKey = "lights.canvas.layouts";

    private static volatile Dictionary<string, Lights[]> lightsOf = new();

    private sealed class State
    {
        public List<CanvasDev> Devs = null!;
        public Dictionary<string, string> Titles = null!;
        public Dictionary<string, Lights[]> LightsOf = null!;
        public string Key = null!;
        public CanvasLayout Layout = null!;
        public CanvasBuild? Build;
    }

    private static State cur;
    private static CanvasStore store;
    private static string storeRaw;
    private static bool lastAllowed;

    public static bool SavedOn
    {
        get => Settings.Bool(OnKey);
        set
        {
            Settings.Set(OnKey, value);
            Refresh();
        }
    }

    public static bool Allowed => Pro.Unlocked || Pro.TrialLeft > 0;

    public static bool On => FeatureEnabled && SavedOn && Allowed;

    // 至少两台设备可见时画板才真正接管灯光。
    public static bool Engaged => On && cur?.Build is { } b && b.Visible >= 2;

    // 画板几何世代号：几何每变一次加一。
    public static int GeoVersion { get; private set; }

    // 某设备 id 现在拿着的设备灯。
    public static Lights[] LightsOf(string dev) => lightsOf.TryGetValue(dev, out var a) ? a : null;

    private static CanvasStore Store()
    {
        var raw = Settings.String(LayoutsKey);
        // Re-parse only when the saved string differs from the last one read or written. Otherwise
        // the existing layout objects are kept, and the reference check in Refresh depends on
        // that.
        if (store == null || raw != storeRaw)
        {
            store = CanvasStore.Parse(raw);
            storeRaw = raw;
        }
        return store;
    }

    private static System.Windows.Forms.Timer saveTimer;

    private static void SaveSoon()
    {
        if (saveTimer == null)
        {
            saveTimer = new System.Windows.Forms.Timer { Interval = 400 };
            // Stop inside Tick makes each countdown fire only once.
            saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveNow(); };
        }
        // Restarting the countdown means a burst of edits is written once, 400 ms after the last
        // one.
        saveTimer.Stop();
        saveTimer.Start();
    }

    private static void SaveNow()
    {
        if (store == null) return;
        if (cur != null) store.Last = cur.Key;
        // Record the written string before storing it, so the next Store() sees a match and does
        // not replace the in-memory layouts.
        storeRaw = store.ToJson();
        Settings.Set(LayoutsKey, storeRaw);
    }

    // 参与设备：在线的设备灯按设备 id 分组；鼠标灯在线且跟随时追加鼠标。
    private static (List<CanvasDev>, Dictionary<string, string>, Dictionary<string, Lights[]>) Participants()
    {
        var present = TrayApp.Instance?.RecentPresent ?? TrayApp.Instance?.LastPresent;
        var devs = new List<CanvasDev>();
        var titles = new Dictionary<string, string>();
        var byId = new Dictionary<string, Lights[]>();
        if (present == null) return (devs, titles, byId);
        // Lights with the same device id share one panel, and the first light's keys and title
        // stand for the whole group.
        foreach (var grp in Lights.All.Where(present.Contains).GroupBy(l => CanvasCore.DevId(l.P)))
        {
            var arr = grp.ToArray();
            devs.Add(new CanvasDev { Id = grp.Key, Keys = arr[0].Keys });
            titles[grp.Key] = arr[0].Title;
            byId[grp.Key] = arr;
        }
        // The mouse is added only when at least one keyboard light is present. It is always last
        // and has no keys.
        if (MouseLight.Present && MouseLight.Follow && devs.Count > 0)
        {
            devs.Add(new CanvasDev { Id = "mouse" });
            titles["mouse"] = "鼠标";
        }
        return (devs, titles, byId);
    }

    /// <summary>
    /// With no current state, participants are collected on demand; the mouse is counted too.
    /// </summary>
    public static int Count => cur?.Devs.Count ?? Participants().Item1.Count;

    public static void ProCheck()
    {
        var allowed = Allowed;
        // Refresh only when unlock or trial status flips; Refresh itself records the new value.
        if (allowed != lastAllowed) { lastAllowed = allowed; Refresh(); }
    }

    // 设备灯列表一变（插拔 / 可见性 / 模式）就重新收集参与设备并重建画板。
    public static void Refresh()
    {
        lastAllowed = Allowed;
        if (!On)
        {
            // Bump GeoVersion only when something was actually torn down, so listeners see the
            // cleared geometry exactly once.
            if (cur != null || CanvasGeometry.Active)
            {
                cur = null;
                CanvasGeometry.Clear();
                lightsOf = new();
                GeoVersion++;
            }
            return;
        }
        var (devs, titles, byId) = Participants();
        if (devs.Count == 0)
        {
            if (cur != null) { cur = null; CanvasGeometry.Clear(); lightsOf = new(); GeoVersion++; }
            return;
        }
        var st = Store();
        var layout = CanvasCore.ForSet(st, devs, out var fresh);
        var key = CanvasCore.SetKey(devs.Select(d => d.Id));
        // Skip the rebuild only when the set key, the layout object, the key arrays (in the same
        // order) and active geometry are all unchanged. The reference check holds because Store()
        // keeps the same parsed objects until the saved string changes.
        if (cur != null && cur.Key == key && ReferenceEquals(cur.Layout, layout) && !fresh
            && cur.Devs.Select(d => d.Keys).SequenceEqual(devs.Select(d => d.Keys))
            && CanvasGeometry.Active)
        {
            return; // 几何没动，不重算
        }
        cur = new State { Devs = devs, Titles = titles, LightsOf = byId, Key = key, Layout = layout };
        // cur must be assigned first, because SaveNow copies cur.Key into store.Last.
        if (fresh || st.Last != key) SaveNow(); // 记录「上次的设备集合」
        Apply();
    }

    private static void Apply()
    {
        var c = cur;
        if (c == null) return;
        var b = CanvasCore.Build(c.Devs, c.Layout, KeyMap.KeyBox);
        c.Build = b;
        var drawn = b;
        // Devices with a dedicated display shape get a second build from their render keys. The
        // first build (c.Build) still drives Engaged and Visible.
        if (c.Devs.Any(d => SpaceSegments.For(d.Id) != null || d.Id == "atk-rs8air"
            || d.Id == "titan-ultra63x" || d.Id == "ex60" || d.Id == "ipi-flash75" || AsusKb.IsS96(d.Id)))
        {   // 有专用显示形态的设备按渲染键位另建一次画板
            drawn = CanvasCore.Build(c.Devs.Select(d =>
            {
                var er = SpaceSegments.For(d.Id);
                if (er != null) return new CanvasDev { Id = d.Id, Keys = er.Render(d.Keys) };
                if (d.Id == "atk-rs8air") return new CanvasDev
                    { Id = d.Id, Keys = AtkRs8Air.RenderKeys(d.Keys) };
                if (d.Id == "titan-ultra63x") return new CanvasDev
                    { Id = d.Id, Keys = Eweadn.Ultra63XRenderKeys(d.Keys) };
                if (d.Id == "ipi-flash75") return new CanvasDev
                    { Id = d.Id, Keys = Eweadn.Flash75RenderKeys(d.Keys) };
                if (d.Id == "ex60") return new CanvasDev
                    { Id = d.Id, Keys = Ex60.RenderKeys(d.Keys) };
                return AsusKb.IsS96(d.Id)
                    ? new CanvasDev { Id = d.Id, Keys = AsusKb.S96RenderKeys(d.Keys) }
                    : d;
            }).ToList(), c.Layout, KeyMap.KeyBox);
            // 渲染形态的灯心改用输入键的中心。
            foreach (var dv in drawn.Devs)
                foreach (var (s, p) in RenderKeyGeometry.InputCentres(dv.Keys))
                { dv.Ex[s] = p.Cx; dv.Ey[s] = p.Cy; }
        }
        foreach (var dv in drawn.Devs)
            if (!dv.Mouse && !dv.Hidden && !dv.Pass)
            {
                var orig = c.Devs.First(x => x.Id == dv.Id).Keys;
                KeyFit.CarryHeart(dv.Keys, orig);
                MusGeo.Alias(dv.Keys, drawn.Union);
            }
        var old = c.LightsOf;
        // The dictionary is replaced as a whole, never mutated, so readers of the volatile field
        // see either the old map or the new one. The first light always matches itself, so no
        // array becomes empty.
        var nl = lightsOf = old.ToDictionary(kv => kv.Key, kv => kv.Value.Where(l => l.Keys == kv.Value[0].Keys
            || l.Keys.SequenceEqual(kv.Value[0].Keys)).ToArray()); // 只留与首台键位相同的设备灯
        CanvasGeometry.Set(drawn, nl.ToDictionary(kv => kv.Key, kv => kv.Value.Select(l => l.Id).ToArray()),
            Now.Seconds);
        GeoVersion++;
    }

    // 状态条：on = 总开关 && 用户开关；allowed = 已解锁或试用中；n = 参与设备数（含鼠标）。
    public static object Ui()
    {
        var n = Count;
        return new
        {
            on = FeatureEnabled && SavedOn,
            allowed = Allowed,
            n,
            can = n >= 1,
            engaged = Engaged,
            feature = FeatureEnabled,
        };
    }

    // 画板几何：画板宽高 + 各设备几何 + 各设备摆放。
    public static object Geo()
    {
        var c = cur;
        if (c == null)
            return new { t = "canvasGeo", ver = GeoVersion, on = On, engaged = false,
                devs = Array.Empty<object>(), items = Array.Empty<object>(), w = 1000d, h = 600d };
        return new
        {
            t = "canvasGeo", ver = GeoVersion, on = On, engaged = Engaged,
            w = c.Layout.W, h = c.Layout.H,
            devs = c.Devs.Select(d => { // 每设备独立几何：自然尺寸 + 单位格距 + 包围盒中心 + 键格矩形
                var nt = CanvasCore.Natural(d);
                var (x0, y0, x1, y1) = CanvasCore.LBox(d.Keys);
                return new
                {
                    id = d.Id, title = d.Mouse ? L10n.L("鼠标") : L10n.Device(c.Titles.GetValueOrDefault(d.Id) ?? d.Id),
                    mouse = d.Mouse, nat = new[] { nt.w, nt.h },
                    u = CanvasCore.Unit(d.Keys),
                    bm = new[] { (x0 + x1) / 2, (y0 + y1) / 2 },
                    keys = d.Mouse ? Array.Empty<float[]>()
                        : d.Keys.Select(k => new[] { k.Slot, k.Rect.X, k.Rect.Y, k.Rect.Width, k.Rect.Height }).ToArray(),
                };
            }).ToArray(),
            items = c.Layout.Items.Select(i => new
                { id = i.Id, x = i.X, y = i.Y, s = i.S, r = i.R, hidden = i.Hidden }).ToArray(),
        };
    }

    // 每台参与设备的当前像素（Base64）：优先取正在播放的设备灯。
    public static Dictionary<string, string> Frames()
    {
        var d = new Dictionary<string, string>();
        var c = cur;
        if (c == null) return d;
        foreach (var (dev, all) in c.LightsOf)
        {
            // When nothing is playing, the first light is used, but its frame becomes an empty
            // string.
            var l = all.FirstOrDefault(x => x.Player.Playing || x.Player.OverlayOnly) ?? all[0];
            var png = l.Player.Playing || l.Player.OverlayOnly ? l.Player.LastSent : null; // 在播 PNG 优先
            d[dev] = png == null || png.Length == 0 ? "" : Convert.ToBase64String(png);
        }
        // The mouse entry carries MouseLight.Hex, not Base64 pixels.
        if (c.Devs.Any(v => v.Mouse)) d["mouse"] = MouseLight.Hex ?? ""; // 鼠标灯颜色
        return d;
    }

    // 前端交回摆法：逐项夹紧（缩放 0.3~3），重建画板后延迟落盘。
    public static void SetItems(JsonElement items)
    {
        var c = cur;
        if (c == null || items.ValueKind != JsonValueKind.Array) return;
        foreach (var e in items.EnumerateArray())
        {
            // A value that is missing, not a number, NaN or infinite leaves the current value
            // unchanged.
            double D(string k, double def) => e.TryGetProperty(k, out var v)
                && v.ValueKind == JsonValueKind.Number && double.IsFinite(v.GetDouble()) ? v.GetDouble() : def;
            // Only ids already in the layout are updated, so the frontend cannot add panels.
            if (!e.TryGetProperty("id", out var idEl)) continue;
            var it = c.Layout.Find(idEl.GetString());
            if (it == null) continue;
            it.X = D("x", it.X);
            it.Y = D("y", it.Y);
            // For example 5 becomes 3 and 0.1 becomes 0.3. X, Y and R are not clamped.
            it.S = Math.Clamp(D("s", it.S), 0.3, 3);
            it.R = D("r", it.R);
            // Any non-boolean "hidden" leaves the flag as it was.
            if (e.TryGetProperty("hidden", out var hv) && hv.ValueKind is JsonValueKind.True or JsonValueKind.False)
                it.Hidden = hv.GetBoolean();
        }
        Apply();
        SaveSoon();
    }

    // 「自动排列」：重新排列当前设备集合，并显示全部设备。
    public static void AutoArrange()
    {
        var c = cur;
        if (c == null) return;
        CanvasCore.AutoArrange(c.Layout, c.Devs);
        foreach (var it in c.Layout.Items) it.Hidden = false; // 显示全部
        Apply();
        SaveNow();
    }

    public static void Reset()
    {
        var c = cur;
        if (c == null) return;
        // Clearing the items first makes auto-arrange place every device from scratch on a
        // 1000×600 canvas.
        c.Layout.Items.Clear();
        c.Layout.W = 1000;
        c.Layout.H = 600;
        CanvasCore.AutoArrange(c.Layout, c.Devs);
        Apply();
        SaveNow();
    }
}

// 画板上一台设备的摆放（相对画板）。
public sealed class CanvasItem
{
    public string Id;
    public double X, Y;
    public double S = 1;
    public double R;
    public bool Hidden;

    public CanvasItem Clone() => new()
        { Id = Id, X = X, Y = Y, S = S, R = R, Hidden = Hidden };
}

// 一个设备集合的布局：画板宽高 + 各设备摆放。
public sealed class CanvasLayout
{
    public double W = 1000;
    public double H = 600;
    public List<CanvasItem> Items = new();

    public CanvasItem Find(string id)
    {
        foreach (var i in Items) if (i.Id == id) return i;
        return null;
    }

    public CanvasLayout Clone() => new()
        { W = W, H = H, Items = Items.Select(i => i.Clone()).ToList() };
}

// 落盘的存档：按「设备集合 key」索引的布局 + 上次用的集合。
public sealed class CanvasStore
{
    /// <summary>
    /// Set keys are compared exactly, with case significant.
    /// </summary>
    public Dictionary<string, CanvasLayout> Sets = new(StringComparer.Ordinal);
    public string Last;

    public static CanvasStore Parse(string json)
    {
        var st = new CanvasStore();
        if (string.IsNullOrWhiteSpace(json)) return st;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return st;
            st.Last = root["last"] is JsonValue lv && lv.TryGetValue<string>(out var l) ? l : null;
            if (root["sets"] is not JsonObject sets) return st;
            foreach (var (key, node) in sets)
            {
                if (node is not JsonObject g) continue;
                var lay = new CanvasLayout { W = Num(g["w"], 1000), H = Num(g["h"], 600) };
                // 无效的宽高退回默认。
                if (!(lay.W > 1) || !(lay.H > 1)) { lay.W = 1000; lay.H = 600; }
                if (g["items"] is JsonArray a)
                    foreach (var n in a)
                    {
                        // Items with a missing or empty id are skipped. For a repeated id, the
                        // first one wins.
                        if (n is not JsonObject o || o["id"] is not JsonValue iv
                            || !iv.TryGetValue<string>(out var id) || string.IsNullOrEmpty(id) || lay.Find(id) != null) continue;
                        lay.Items.Add(new CanvasItem
                        {
                            Id = id,
                            X = Num(o["x"], lay.W / 2),
                            Y = Num(o["y"], lay.H / 2),
                            S = Math.Clamp(Num(o["s"], 1), 0.3, 3),
                            R = Num(o["r"], 0),
                            Hidden = o["hidden"] is JsonValue hv && hv.TryGetValue<bool>(out var hb) && hb,
                        });
                    }
                st.Sets[key] = lay;
            }
        }
        catch { return new CanvasStore(); }
        return st;
    }

    /// <summary>
    /// Try double first and accept only finite values, then int or long; anything else falls back
    /// to def.
    /// </summary>
    private static double Num(JsonNode n, double def) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d
        : n is JsonValue w && w.TryGetValue<int>(out var i) ? i
        : n is JsonValue x && x.TryGetValue<long>(out var l) ? l : def;

    public string ToJson()
    {
        var sets = new JsonObject();
        foreach (var (key, lay) in Sets)
        {
            var arr = new JsonArray();
            foreach (var it in lay.Items)
                arr.Add(new JsonObject
                {
                    ["id"] = it.Id, ["x"] = R4(it.X), ["y"] = R4(it.Y),
                    ["s"] = R4(it.S), ["r"] = R4(it.R), ["hidden"] = it.Hidden,
                });
            sets[key] = new JsonObject { ["w"] = lay.W, ["h"] = lay.H, ["items"] = arr };
        }
        var root = new JsonObject { ["v"] = 1, ["last"] = Last, ["sets"] = sets };
        return root.ToJsonString();
    }

    /// <summary>
    /// For example 12.345678 is stored as 12.3457.
    /// </summary>
    private static double R4(double v) => Math.Round(v, 4);
}

// 一台参与设备的画板输入（纯摆放项，与 Lights 解耦）；鼠标不带键位。
public sealed class CanvasDev
{
    public string Id;
    /// <summary>
    /// The mouse entry is recognised only by its id.
    /// </summary>
    public bool Mouse => Id == "mouse";
    public KeySlot[] Keys = Array.Empty<KeySlot>();
}

// 设备画板的建板输出。
public sealed class CanvasBuild
{
    public sealed class Dev
    {
        public string Id;
        public int Index;        // 在 Devs 里的下标
        public bool Hidden;
        public bool Pass;
        public bool Mouse;
        public KeySlot[] Keys;
        public double[] Ex = Array.Empty<double>(), Ey = Array.Empty<double>(); // 各键灯心
        public (double X, double Y)[] Canvas = Array.Empty<(double, double)>();
    }
    public readonly List<Dev> Devs = new();
    public double Scale = 1;
    public RectangleF Content;                            // 内容区
    public int Visible, VisibleBoards;                    // 显示中设备数 / 其中键盘面板数
    public KeySlot[] Union = Array.Empty<KeySlot>();      // 全体键盘键
    public (string Dev, int Ki, double Dist)[] MouseTaps; // 鼠标灯心落键表
    public (double X, double Y)? MouseE;                  // 鼠标灯心坐标

    public Dev Find(string id)
    {
        foreach (var d in Devs) if (d.Id == id) return d;
        return null;
    }
}
