using System.Diagnostics;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

internal static class SpeedNova8K
{
    public const string Tag = "asus-azoth96he-24g";
    public const string Hint = "夜魔 98 HE 2.4G 测试支持；请先退出 Armoury Crate 和 Gear Link。有线连接优先；停止播放后会尝试恢复原灯效。";
    internal static bool Active;
    internal static bool LastIdentity;
    /// <summary>
    /// Starting at -10 makes the first Present call probe, since the elapsed time is at least 10
    /// seconds, above the 5-second window.
    /// </summary>
    private static double checkedAt = -10;
    internal static readonly object Gate = new();
    private static string? lastProbeNote;
    internal static void ProbeNote(string note)
    {
        // The dedup key is the text before "；回应", so notes that differ only in the reply log once.
        var key = note.Split("；回应", StringSplitOptions.None)[0];
        lock (Gate) { if (key == lastProbeNote) return; lastProbeNote = key; AsusKbLink.LogTo(Tag, $"无线识别：{note}"); }
    }
    internal static void NoteIdentity(bool valid)
    {
        LastIdentity = valid;
        checkedAt = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    }

    internal static (T Info, T Color)? Select<T>(IEnumerable<Candidate<T>> items)
    {
        var all = items.ToArray();
        // Without a container ID, interfaces can't be shown to share one receiver, so none are
        // paired.
        if (all.Any(x => x.Container == Guid.Empty)) return null;
        var groups = all.GroupBy(x => x.Container).ToArray();
        // Exactly one physical container is required; two receivers would make the pairing
        // ambiguous.
        if (groups.Length != 1) return null;
        var info = groups[0].Where(x => x.Info).ToArray();
        var color = groups[0].Where(x => x.Color).ToArray();
        return info.Length == 1 && color.Length == 1 ? (info[0].Value, color[0].Value) : null;
    }

    internal sealed record Candidate<T>(T Value, string Path, Guid Container, bool Info, bool Color);

    public static Pair? FindPair()
    {
        try
        {
            var list = new List<Candidate<HidDevice>>();
            foreach (var d in DeviceList.Local.GetHidDevices(0x0B05, 0x1AD0))
            {
                bool info = false, color = false;
                try
                {
                    var rd = d.GetReportDescriptor();
                    var pages = rd.DeviceItems.SelectMany(x => x.Usages.GetAllValues()).ToHashSet();
                    // The report of this ID must be 64 bytes in both directions.
                    bool Shape(byte id) => rd.InputReports.Any(x => x.ReportID == id && x.Length == 64) && rd.OutputReports.Any(x => x.ReportID == id && x.Length == 64);
                    info = pages.Contains(0xFF020001) && Shape(1);
                    color = pages.Contains(0xFF000001) && Shape(2);
                }
                catch { }
                // A device whose descriptor fails still counts, with both flags false, so the
                // diagnostic totals include it.
                list.Add(new(d, d.DevicePath, SpeedNova8KContainer.Read(d.DevicePath), info, color));
            }
            var selected = Select(list);
            if (selected == null && list.Count > 0) ProbeNote($"接收器接口未能配对：集合 {list.Count}，信息口 {list.Count(x => x.Info)}，颜色口 {list.Count(x => x.Color)}，物理分组 {list.Where(x => x.Container != Guid.Empty).Select(x => x.Container).Distinct().Count()}，缺少分组标识 {list.Count(x => x.Container == Guid.Empty)}");
            return selected is { } found ? new Pair(found.Info, found.Color) : null;
        }
        catch (Exception e) { ProbeNote($"枚举接收器失败：{e.Message}"); return null; }
    }

    public sealed record Pair(HidDevice Info, HidDevice Color);

    public static bool WiredPresent() => AsusKb.Find(0x1C10) != null;

    public static bool Present()
    {
        if (WiredPresent()) return false;
        lock (Gate)
        {
            var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // While a link is active, or within 5 seconds of the last check, the cached identity
            // is reused instead of probing again.
            if (Active || now - checkedAt < 5) return LastIdentity;
            var valid = new SpeedNova8KLink().ProbeOnly();
            NoteIdentity(valid);
            return valid;
        }
    }

    internal static (IHpGt06Transport Info, IHpGt06Transport Color)? Open()
    {
        var pair = FindPair();
        if (pair == null) return null;
        IHpGt06Transport? info = null, color = null;
        try
        {
            info = new HpGt06Transport(pair.Info, Tag);
            // When both roles share one path, one transport serves both, and cleanup disposes it
            // once.
            color = pair.Info.DevicePath == pair.Color.DevicePath ? info : new HpGt06Transport(pair.Color, Tag);
            return (info, color);
        }
        catch
        {
            try { info?.Dispose(); } catch { }
            try { if (!ReferenceEquals(info, color)) color?.Dispose(); } catch { }
            throw;
        }
    }
}
