/*
 * Keeps two tables in Settings as JSON and registers their entries as Windows global hotkeys on a
 * hidden message-only window owned by the Shared instance. The first table holds Peldera combos
 * keyed "code2:mod", each with an action and a board; the second maps macro slots to macro ids.
 * Record and MacroSlot write to these tables and then call Sync, which unregisters every earlier
 * hotkey and registers again from what is stored. WndProc routes WM_HOTKEY by id. A Peldera combo
 * runs its action at once on the stored board, while a macro combo waits until the keys are
 * released and then runs the macro.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

/// 把录进键盘里的 Peldera 组合键和宏组合键注册成系统热键,按下就执行对应的 Peldera 动作或宏。
internal sealed class KMHardPelderaKeys : NativeWindow
{
    public static readonly KMHardPelderaKeys Shared = new();

    /// 已经录进键盘的组合键,键名 "code2:mod" → 动作 id + 录到的板。
    const string PelderaKey = "keymap.hardPeldera";

    /// 宏的组合键:槽位 → 宏 id。和 Peldera 分两张表,不让两套东西抢一个组合键。
    const string MacroKey = "keymap.hardMacro";

    /// <summary>
    /// Each read deserializes a fresh dictionary, so edits persist only when passed back through
    /// SetTable. Missing or unreadable JSON gives an empty table.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> Table
    {
        get
        {
            try
            {
                var t = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                    Settings.String(PelderaKey) ?? "{}");
                return t ?? new();
            }
            catch { return new(); }
        }
    }
    static void SetTable(Dictionary<string, Dictionary<string, string>> t)
        => Settings.Set(PelderaKey, JsonSerializer.Serialize(t));

    /// <summary>
    /// JSON keys are strings, and any key that doesn't parse as an int is dropped, e.g.
    /// {"3":"m1","x":"m2"} becomes {3:"m1"}.
    /// </summary>
    public static Dictionary<int, string> MacroTable
    {
        get
        {
            try
            {
                var t = JsonSerializer.Deserialize<Dictionary<string, string>>(Settings.String(MacroKey) ?? "{}")
                        ?? new();
                return t.Where(kv => int.TryParse(kv.Key, out _))
                        .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
            }
            catch { return new(); }
        }
    }
    static void SetMacroTable(Dictionary<int, string> t)
        => Settings.Set(MacroKey, JsonSerializer.Serialize(t.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)));

    static List<KMMacroDef> Macros => KeymapEngine.Shared.Config.Macros ?? new();

    /// 槽位对应的宏:先查本机的宏组合键表,查不到再看配置里记着的槽位。
    public static string MacroId(int slot)
        => MacroTable.TryGetValue(slot, out var id) ? id
         : Macros.FirstOrDefault(m => m.HardSlot == slot)?.Id;
    public static string MacroId(MKKey k) => KMHardMacro.Slot(k) is int s ? MacroId(s) : null;
    public static string MacroName(int slot)
    {
        var id = MacroId(slot);
        return id == null ? null : KeymapEngine.Shared.Config.Macro(id)?.Name;
    }

    /// 给宏分一个组合键;commit 时把分到的槽位记进本机表和配置。
    public static int? MacroSlot(string id, bool commit)
    {
        // tab is a working copy, so the config slots merged into it reach Settings only on the
        // commit path below.
        var tab = MacroTable;
        foreach (var m in Macros)       // 配置里记着槽位、本机表里没有的宏也补上
            if (m.HardSlot is int s && !tab.ContainsKey(s)) tab[s] = m.Id;
        // used holds the id of every macro in the config and is passed to Assign along with the
        // merged table.
        var used = Macros.Select(m => m.Id).ToHashSet();
        if (KMHardMacro.Assign(id, tab, used) is not int slot) return null;
        // 只是试分,或者两本账和配置都已经记着这个槽位:不写表。
        if (!commit || (tab.TryGetValue(slot, out var w1) && w1 == id
            && MacroTable.TryGetValue(slot, out var w2) && w2 == id
            && Macros.FirstOrDefault(m => m.Id == id)?.HardSlot == slot)) return slot;
        // Reached only when committing and at least one of the local table, the stored table or
        // the config disagrees about this slot.
        tab[slot] = id;
        SetMacroTable(tab);
        // 别的宏原来占着这个槽位的,在配置里放掉;这个宏指到新槽位。
        KeymapEngine.Shared.Update(c =>
        {
            if (c.Macros == null) return;
            foreach (var other in c.Macros)
                if (other.HardSlot == slot && other.Id != id) other.HardSlot = null;
            foreach (var other in c.Macros)
                if (other.Id == id) other.HardSlot = slot;
        });
        Log($"宏「{KeymapEngine.Shared.Config.Macro(id)?.Name ?? id}」分到组合键 {KMHardMacro.ComboName(slot)}");
        Shared.Sync();
        return slot;
    }

    /// 这个板刚录了一个组合键:是宏的组合键就补记进本机表,是 Peldera 动作就记下来,然后重新注册监听。
    public static void Record(MKKey k, string board)
    {
        // 宏分到的组合键不经过下面认动作那一关
        if (KMHardMacro.Slot(k) is int sl)
        {
            // A slot already in the local table needs nothing. Otherwise it is restored from a
            // config HardSlot if MacroId finds one.
            if (MacroTable.ContainsKey(sl)) return;
            if (MacroId(sl) is string m2)
            {
                var tab = MacroTable; tab[sl] = m2; SetMacroTable(tab);
                Log("补回宏组合键 " + KMHardMacro.ComboName(sl));
                Shared.Sync();
            }
            else Log($"键盘里有宏组合键 {KMHardMacro.ComboName(sl)},但本机不知道对应哪个宏(宏库里没有),按它不会放宏");
            return;
        }
        // 同一个组合键已经记着同一个动作和板就不重写
        var action = KMHardPeldera.Action(k);
        if (action == null) return;
        // Builds the same format Sync parses back, e.g. Code2 30 with a normalized modifier of 5
        // gives "30:5".
        var key = $"{k.Code2}:{KMHardPeldera.Norm(k.Code1)}";
        var table = Table;
        if (table.TryGetValue(key, out var existing) && existing.GetValueOrDefault("action") == action
            && existing.GetValueOrDefault("board") == board) return;
        table[key] = new() { ["action"] = action, ["board"] = board };
        SetTable(table);
        Log($"记下 Peldera 组合键 {KMHardPeldera.ComboName(action)} → {KMPeldera.Title(action)}({board})");
        Shared.Sync();
    }

    const int WM_HOTKEY = 0x0312;
    const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    readonly Dictionary<int, string> ids = new();       // 系统组合键 id → 键名
    readonly Dictionary<int, int> macroIds = new();     // 系统组合键 id → 宏槽位
    /// <summary>
    /// next only grows, so hotkey ids from earlier Sync calls are not handed out again while the
    /// process runs.
    /// </summary>
    int next = 1;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);

    static void Log(string s) => KMLog.Write(s, "[改键·写进键盘]");

    /// <summary>
    /// Maps the stored modifier bits to RegisterHotKey flags and always adds MOD_NOREPEAT, so
    /// holding a combo down doesn't fire it repeatedly. For example, m = 5 gives
    /// MOD_CONTROL|MOD_ALT|MOD_NOREPEAT = 0x4003.
    /// </summary>
    static uint WinMods(byte m)
    {
        uint r = MOD_NOREPEAT;
        if ((m & 1) != 0) r |= MOD_CONTROL;
        if ((m & 2) != 0) r |= MOD_SHIFT;
        if ((m & 4) != 0) r |= MOD_ALT;
        if ((m & 8) != 0) r |= MOD_WIN;
        return r;
    }

    /// <summary>
    /// Points KMHardMacro.Lookup at MacroId, then registers whatever the tables already hold.
    /// </summary>
    public void Start() { KMHardMacro.Lookup = MacroId; Sync(); }

    /// 重新注册全部要监听的组合键
    public void Sync()
    {
        // The window is created only once some table has an entry. If both are empty, Sync returns
        // before any registration changes.
        if (Handle == nint.Zero)
        {
            var tab0 = Table; var tab = MacroTable;
            if (tab0.Count == 0 && tab.Count == 0) return;
            CreateHandle(new CreateParams { Parent = (nint)(-3) });   // 消息窗口
        }
        // ToList copies the ids before the Clear below, and every old registration is dropped
        // before the new ones are made.
        foreach (var id in ids.Keys.Concat(macroIds.Keys).ToList()) UnregisterHotKey(Handle, id);
        ids.Clear(); macroIds.Clear();
        int ok = 0, okm = 0;
        // Ordinal ordering keeps the order of registration, and so of id assignment, stable
        // between runs.
        foreach (var (key, kv) in Table.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var parts = key.Split(':');
            // Skips malformed keys, entries whose combo no longer maps to the stored action under
            // KMHardPeldera.Action, and codes with no known key.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var code2) || !byte.TryParse(parts[1], out var mod)) continue;
            if (!kv.TryGetValue("action", out var action) || KMHardPeldera.Action(code2, mod) != action
                || KMKeys.Get(code2) is not KMKeys.K keyCode) continue;
            var id = next++;
            if (RegisterHotKey(Handle, id, WinMods(mod), (uint)keyCode.Vk)) { ids[id] = key; ok++; }
            else Log($"组合键 {KMHardPeldera.ComboName(action)} 注册不上(错误 {Marshal.GetLastWin32Error()}),可能被别的应用占了");
        }
        foreach (var (sl, id2) in MacroTable.OrderBy(x => x.Key))
        {
            var combo = KMHardMacro.Combo(sl);
            // Slots without a combo or a known key are skipped without a log line. A failed
            // registration is only logged and stays out of macroIds.
            if (combo is not (int code, byte mod)) continue;
            if (KMKeys.Get(code) is not KMKeys.K keyCode) continue;
            var id = next++;
            if (RegisterHotKey(Handle, id, WinMods(mod), (uint)keyCode.Vk)) { macroIds[id] = sl; okm++; }
            else Log($"宏组合键 {KMHardMacro.ComboName(sl)}({id2})注册不上(错误 {Marshal.GetLastWin32Error()}),可能被别的应用占了");
        }
        Log($"监听 {ok} 个 Peldera 组合键、{okm} 个宏组合键");
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            // WParam carries the id given to RegisterHotKey. Exceptions are caught and logged so a
            // failing action doesn't leave the window procedure.
            try { Fired(m.WParam.ToInt32()); } catch (Exception e) { Log("组合键处理出错:" + e.Message); }
            return;
        }
        base.WndProc(ref m);
    }

    readonly HashSet<int> waiting = new();

    void Fired(int n)
    {
        if (macroIds.TryGetValue(n, out var sl)) { WaitRelease(sl); return; }        // 放宏
        // Table is read again here, so an entry removed since the last Sync does nothing.
        if (!ids.TryGetValue(n, out var key) || !Table.TryGetValue(key, out var kv)
            || !kv.TryGetValue("action", out var a)) return;
        Log($"组合键 {KMHardPeldera.ComboName(a)} → {KMPeldera.Title(a)}");
        KeymapPeldera.Perform(a, kv.GetValueOrDefault("board"));
    }

    /// 等组合键和修饰键都松开(最多 3 秒)再放宏,免得还按着的修饰键混进宏里
    void WaitRelease(int sl)
    {
        if (!waiting.Add(sl)) return;                   // 前一个还没放时不让再进,免得并发
        if (KMHardMacro.Combo(sl) is not (int code, byte _) || KMKeys.Get(code) is not KMKeys.K key) return;
        // A WinForms timer raises Tick on the UI thread, so the waiting set and the tick body are
        // touched from one thread.
        var t = new System.Windows.Forms.Timer { Interval = 15 };
        var until = DateTime.UtcNow.AddSeconds(3);
        t.Tick += (_, _) =>
        {
            // These are the combo key, Shift, Ctrl, Alt and the left and right Windows keys. The
            // 0x8000 bit of GetAsyncKeyState means that key is down right now.
            int[] pressed = { key.Vk, 0x10, 0x11, 0x12, 0x5B, 0x5C };
            // Polls again every 15 ms while any of these keys is held, and fires anyway once the
            // 3-second deadline passes.
            if (pressed.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0) && DateTime.UtcNow < until) return;
            t.Stop(); t.Dispose(); waiting.Remove(sl);
            FiredMacro(sl);
        };
        t.Start();
    }

    static void FiredMacro(int sl)
    {
        var cfg = KeymapEngine.Shared.Config;
        var id = MacroId(sl);
        if (id == null || cfg.Macro(id) == null)
        {
            Log($"宏组合键 {KMHardMacro.ComboName(sl)} 对应的宏已经删了,不做事");
            return;
        }
        var a = cfg.Resolve(new KMAction { Type = "macro", MacroId = id });
        // Nothing runs when Resolve returns null or a macro with no steps.
        if (a?.Steps is not { Count: > 0 }) return;
        Log($"宏组合键 {KMHardMacro.ComboName(sl)} → 宏「{cfg.Macro(id)?.Name ?? id}」");
        // Each slot gets its own negative number, e.g. slot 3 gives -1003.
        KMRunner.Start(a, -1000 - sl);
    }
}
