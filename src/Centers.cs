namespace DeviceBattery;

using System.Text.Json;

// 每个特效的中心点（屏幕相对 0..1，左上原点）可在配对页拖动覆盖，写入 lights.<boardId>.centers。
// 只占第一个 "·" 前的主名，变体共用一个中心点。绘制统一走这里取点，夹紧到 [-0.1,1.1]。
internal static class Centers {
    public static readonly Dictionary<string, (double X, double Y)> Defaults = new(){
        ["同心"] = (.5, .5), ["花开"] = (.5, .5), ["旋转"] = (.5, .5),
        ["螺旋"] = (.5, .5), ["光线"] = (.5, .5), ["螺旋线"] = (.5, .5),
        ["冲击波"] = (.45, .5), ["能量核心"] = (.45, .5), ["频谱圆环"] = (.45, .5),
        ["底部能量核心"] = (.35, .97), ["底部频谱圆环"] = (.35, .97),
    };
    public static volatile bool Allowed = true;

    static readonly object lk = new();
    static readonly Dictionary<string, Dictionary<string, (double X, double Y)>> m = new();

    // 每个板位（lights.<id>.centers）各自一张表，绘制线程按正在渲染的板位取点。
    static Dictionary<string, (double X, double Y)> Load(string board) {
        // The parsed table is cached per board on first use, so later changes to the setting are
        // not reread. Callers already hold lk, and every access to m goes through here.
        if (m.TryGetValue(board, out var d)) return d;
        d = new();
        // Unreadable JSON is swallowed. Whatever was parsed before the error still gets cached, so
        // the remaining keys fall back to their defaults.
        try {
            var raw = Settings.String($"lights.{board}.centers");
            if (raw != null)
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, double[]>>(raw)!)
                    if (kv.Value.Length == 2) d[kv.Key] = (kv.Value[0], kv.Value[1]);
        } catch { }
        return m[board] = d;
    }

    // 绘制线程在 Boards.Each 内置了 Name = "lights.<board>"，用于调用方未显式给板位时推断。
    static string? ThreadBoard =>
        Thread.CurrentThread.Name is string t && t.StartsWith("lights.") ? t[7..] : null;

    // 显式 board 优先；几何层/事件线程可省略，由线程名推断；都没有才取默认值。
    public static (double X, double Y) Get(string key, string? board = null, MusGeo? geo = null) {
        var def = Defaults.TryGetValue(key, out var dd) ? dd : (.5, .5);
        // 有几何时默认锚点由几何给出。
        if (geo != null) def = geo.DefaultCenter(key, def);
        var b = board ?? ThreadBoard;
        // When overrides are off, or no board can be found, the default is returned without taking
        // the lock.
        if (!Allowed || b == null) return def;
        lock (lk) return Load(b).TryGetValue(key, out var p) ? p : def;
    }

    public static void ResetAll(string board) {
        List<string> ks;
        // Copy the keys under the lock, then call Set outside it. Set takes lk itself and removes
        // entries, so looping over the live table would fail.
        lock (lk) ks = Load(board).Keys.ToList();
        foreach (var k in ks) Set(k, null, board);
    }

    public static bool IsMoved(string key, string board) {
        if (key == null) return false;
        lock (lk) return Load(board).ContainsKey(key);
    }

    public static void Set(string key, (double X, double Y)? c, string board) {
        string json;
        lock (lk) {
            var d = Load(board);
            // Null removes the override, so Get falls back to the default again.
            if (c is var p && p != null)
                d[key] = (Math.Clamp(p.Value.X, -.1, 1.1), Math.Clamp(p.Value.Y, -.1, 1.1));
            else d.Remove(key);
            json = JsonSerializer.Serialize(d.ToDictionary(kv => kv.Key,
                                                           kv => new[] { kv.Value.X, kv.Value.Y }));
        }
        // The setting is written outside the lock. The JSON was built while the lock was held, so
        // it matches the table at that moment.
        Settings.Set($"lights.{board}.centers", json);
    }

    // 把 from 板的锚点整张覆盖到 to 板（同键；from 没有的键删掉）。
    public static void Copy(string from, string to) {
        Dictionary<string, (double X, double Y)> src;
        HashSet<string> keys;
        lock (lk) {
            src = new Dictionary<string, (double, double)>(Load(from));
            keys = new HashSet<string>(src.Keys.Concat(Load(to).Keys));
        }
        // Looping over both key sets makes keys that exist only on the target get a null Set,
        // which deletes them.
        foreach (var k in keys) Set(k, src.TryGetValue(k, out var p) ? p : null, to);
    }

    // 取第一个 "·" 前的主名；主名没有默认点则视为无点。
    public static string? KeyFor(string name) {
        // A name with no "·" is used whole. Anything before the first "·" must match a Defaults
        // key exactly.
        var k = name.Split('·')[0];
        return Defaults.ContainsKey(k) ? k : null;
    }
}
