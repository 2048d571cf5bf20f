/*
 * Gathers battery readings from sources other than the caller's own into BatteryReading records
 * for the tray. ReadAll first takes the readings that light links noted in BatteryTap within the
 * last ten minutes. It then polls every Table source that has a Poll, while BatteryTap keeps a
 * poll and an open link from using the same device at once.
 */
using System.Collections.Concurrent;

namespace DeviceBattery;

/// <summary>一条电量读数(托盘图标、菜单、任务栏文字条都读它)。Source 是读数来源的 id(键盘 id / 接收器 id)。</summary>
internal sealed record BatteryReading(string Source, string DeviceName, int Percent, bool Charging, DateTime ObservedAt, bool IsMouse = false)
{
    /// <summary>
    /// These are short aliases for the positional properties.
    /// </summary>
    public string Id => Source;
    public string Name => DeviceName;
    public int Pct => Percent;
    public DateTime At => ObservedAt;
    public bool Mouse => IsMouse;
}

/// <summary>罗技 HID++ 以外的电量来源:要主动去问的无线接收器(Table 里带 Poll 的),
/// 加上推流链路顺带读到、记在 BatteryTap 里的读数。托盘每轮扫描调 ReadAll。</summary>
internal static class BatterySources
{
    public sealed record Source(BatterySpec Spec, Func<List<BatteryReading>>? Poll, Func<bool> Present, Func<string> Diag);

    public static readonly Source[] Table =
    [
        new(new BatterySpec("mchose-rx", "MCHOSE", BatteryFamily.Mchose), PollMchose, () => MCHOSE.Present(), () => MCHOSE.Diag),
        new(new BatterySpec("f98", "F98Pro V3", BatteryFamily.WelnoraF98), WelnoraF98Rx.ReadBattery, () => WelnoraF98Rx.Find() != null, () => WelnoraF98Rx.Diag),
    ];

    /// <summary>推流链路的读数多久内还算数。</summary>
    static readonly TimeSpan NotedFresh = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Holds the last failure message per device id, used only by DiagLines; a new message replaces
    /// the old one.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> said = new();

    static List<BatteryReading> PollMchose()
    {
        if (MCHOSE.ReadBattery(out var name) is not { } b) return [];
        // An empty device name falls back to the receiver name, and the percentage is clamped to
        // 0..100.
        return [new BatteryReading("mchose-rx", name.Length > 0 ? name : MCHOSE.ReceiverName(), Math.Clamp(b.Battery, 0, 100), b.Charging, DateTime.Now)];
    }

    /// <summary>链路读电量没成的原因,进诊断行(每台只留最近一条)。</summary>
    public static void Say(string id, string msg) => said[id] = $"{DateTime.Now:HH:mm:ss} {msg}";

    /// <summary>
    /// A Diag that throws is replaced by its exception message, so one bad source does not break
    /// the listing.
    /// </summary>
    public static IEnumerable<string> DiagLines() =>
        Table.Select(t => { string d; try { d = t.Diag(); } catch (Exception e) { d = e.Message; } return $"{t.Spec.Name}: {d}"; })
             .Concat(said.OrderBy(p => p.Key).Select(p => $"{p.Key}: {p.Value}"));

    public static List<BatteryReading> ReadAll()
    {
        var list = BatteryTap.Shared.Readings(NotedFresh)
            .Select(n => new BatteryReading(n.Id, n.Name, n.Value.Percent, n.Value.Charging, n.At)).ToList();
        foreach (var t in Table.Where(t => t.Poll != null))
        {
            // 链路正开着这台的接口:这次不去开,用它推流中记下的读数。
            if (!BatteryTap.Shared.PollBegin(t.Spec.Id)) continue;
            // PollEnd runs in finally, so the device is released for links even when Present or
            // Poll throws; an absent device adds nothing.
            try { if (t.Present()) list.AddRange(t.Poll!()); }
            catch (Exception e) { Say(t.Spec.Id, "读电量出错:" + e.Message); }
            finally { BatteryTap.Shared.PollEnd(t.Spec.Id); }
        }
        return list;
    }
}
