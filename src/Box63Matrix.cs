/*
 * Stores each board's choice of what its dot-matrix screen shows, and runs background read, switch
 * and restore operations on the keyboard's built-in screen effects. Box63Matrix only reads and
 * writes settings under a board prefix p. Box63PresetCtl borrows the light channel from the
 * LightPlayer, talks to the device, and records the latest six-byte state per board. It keeps the
 * first state it ever read as the restore target, then raises Changed and calls the caller back.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Box63 系(Eweadn 0x2730 / 0x2731 / 0x2767)键盘的点阵屏:这块板用哪种画面(存在设置里)、滚动文字和文字跟随灯色。
/// 键盘自带效果的读 / 切 / 恢复走 Box63PresetCtl。
/// </summary>
internal static class Box63Matrix
{
    /// <summary>下标和 ModeKeys 一一对应。</summary>
    public enum Mode { Preset, Clock, Text, NowPlaying, SysInfo }
    /// <summary>
    /// The order must match Mode, because Stored casts the found index straight to Mode; a missing
    /// or unknown value gives index -1 and therefore Preset.
    /// </summary>
    public static readonly string[] ModeKeys = ["preset", "clock", "text", "nowPlaying", "sysInfo"];

    /// <summary>
    /// The set is built once, from the models whose product id the preset code supports.
    /// </summary>
    public static readonly HashSet<string> Ids = Eweadn.Models.Where(m => Box63Preset.Pids.Contains(m.Pid)).Select(m => m.Id).ToHashSet();

    /// <summary>存下的画面;没存过或认不得时是键盘自带效果。</summary>
    public static Mode Stored(string p) => Array.IndexOf(ModeKeys, Settings.String(p + "matrix")) is var i and >= 0 ? (Mode)i : Mode.Preset;
    /// <summary>页面选的画面;认不得的值不收。</summary>
    public static void Set(string p, string? v) { if (Array.IndexOf(ModeKeys, v) >= 0) Settings.Set(p + "matrix", v!); }

    public static string Text(string p) => Settings.String(p + "matrixText") ?? "";
    public static void SetText(string p, string v) => Settings.Set(p + "matrixText", Box63Art.Clean(v));
    public static bool TextFollow(string p) => Settings.Bool(p + "matrixTextFollow");
    public static void SetTextFollow(string p, bool on) => Settings.Set(p + "matrixTextFollow", on);
}

/// <summary>
/// 点阵屏上键盘自带效果的读、切换和恢复:借灯光口(Hold)发一包,再读回核对。第一次读到的状态记作「恢复」的目标。
/// </summary>
internal static class Box63PresetCtl
{
    public enum Op { Read, Preset, Restore }
    public sealed record Outcome(bool Ok, string? Msg);

    /// <summary>某块板的点阵屏状态变了(参数是板 id)。</summary>
    public static event Action<string>? Changed;

    static readonly object lk = new();
    /// <summary>
    /// Both dictionaries are keyed by board id; saved gets an entry once per process and is never
    /// replaced.
    /// </summary>
    static readonly Dictionary<string, byte[]> current = new(), saved = new();

    /// <summary>最近读回的六字节状态;还没读过是 null。</summary>
    public static byte[]? Current(string id) { lock (lk) return current.TryGetValue(id, out var c) ? c : null; }

    /// <summary>后台做一次读 / 切换 / 恢复,做完回调(失败时 Msg 说原因)。</summary>
    public static void Request(LightPlayer player, string id, int pid, Op op, int idx, Action<Outcome?>? done)
    {
        Task.Run(() =>
        {
            Outcome o;
            // If the channel cannot be held within 1500 ms, nothing is sent; Unhold runs only
            // after a successful Hold.
            if (!player.Hold("点阵屏 ", 1500)) o = new(false, "灯效通道尚未释放，请稍后重试。");
            else
            {
                try { o = Run(id, pid, op, idx); }
                catch (Exception e) { o = new(false, "点阵屏读写出错：" + e.Message); }
                finally { player.Unhold(); }
            }
            // Changed fires and done is called on the worker thread whether the operation worked
            // or not, and done may receive a failure Outcome.
            Changed?.Invoke(id);
            done?.Invoke(o);
        });
    }

    static Outcome Run(string id, int pid, Op op, int idx)
    {
        var d = Eweadn.Find(pid);
        if (d == null) return new(false, "没找到键盘");
        using var s = d.Open();
        // Reads time out after 500 ms, so a silent screen fails instead of blocking.
        s.ReadTimeout = 500;
        var cur = Exchange(s, d, Box63Preset.ReadPacket);
        if (cur == null) return new(false, "点阵屏没有回应");
        byte[]? sv;
        // The first state read for a board becomes the restore target; later reads only update
        // current.
        lock (lk) { current[id] = cur; if (!saved.ContainsKey(id)) saved[id] = cur; sv = saved[id]; }
        if (op == Op.Read) return new(true, null);
        bool restore = op == Op.Restore;
        // Restore rebuilds the saved state, while a switch is built from idx and the current
        // state.
        var p = restore ? Box63Preset.RestorePacket(sv) : Box63Preset.PresetPacket(idx, cur);
        // A packet that fails this check is never written.
        if (!Box63Preset.WriteOK(p, pid, cur, restore ? sv : null)) return new(false, "指令没通过检查，没有发送");
        s.Write(p!);
        var got = Exchange(s, d, Box63Preset.ReadPacket);
        // current is updated only when the read-back worked.
        if (got != null) lock (lk) current[id] = got;
        // For a switch, the expected state is the six bytes p[4..9] that were sent; for a restore,
        // it is the saved state.
        return Box63Preset.Verified(restore ? sv : p![4..10], got, restore)
            ? new(true, restore ? "已恢复" : "已切换")
            : new(false, "切换后读回的状态不对");
    }

    /// <summary>写一包,读回最多 3 个报文里认得的那个。</summary>
    static byte[]? Exchange(HidStream s, HidDevice d, byte[] packet)
    {
        s.Write(packet);
        var buf = new byte[Math.Max(64, d.GetMaxInputReportLength())];
        // Up to three reports are read so that unrelated input arriving before the answer is
        // skipped; a timeout ends the wait with null.
        for (int i = 0; i < 3; i++)
        {
            int n;
            try { n = s.Read(buf); } catch (TimeoutException) { return null; }
            if (Box63Preset.Parse(buf[..n]) is { } r) return r;
        }
        return null;
    }
}
