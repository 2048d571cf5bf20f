/*
 * Reports which known vendor lighting programs are running. It matches process names, ignoring
 * case, against Names plus Lio87Proto.OfficialProcs, and only reads the process list.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>键盘厂商的官方驱动 / 灯光软件的进程名:它们也写键盘灯光,和 Peldera 抢着发。只检测,不动它们。</summary>
internal static class OfficialDrivers
{
    public static readonly string[] Names =
    [
        "lghub", "lghub_agent", "iCUE", "RazerAppEngine", "SignalRgb", "SignalRgbLauncher", "OpenRGB",
        "LightingService", "ArmouryCrate", "MCHOSE HUB", "MCHOSE HUB Agent", "MCHOSE HUB Launcher", "MCHOSE HUB Watcher",
        "MCHOSE HUB Notifier", "CHERRY-Utility-Software", "CherryUtility", "BrabeNor Hive", "F. L Driver v4", "ilovbee Hub",
        "LANGTU", "OemDrv", "DeviceDriver",
    ];

    /// <summary>正在跑的那些(进程名,去重)。</summary>
    public static List<string> Running()
    {
        var known = new HashSet<string>(Names.Concat(Lio87Proto.OfficialProcs), StringComparer.OrdinalIgnoreCase);
        var hit = new List<string>();
        Process[] all;
        // If the process list cannot be read, the empty list is returned.
        try { all = Process.GetProcesses(); } catch { return hit; }
        foreach (var p in all)
            using (p)
                try { if (known.Contains(p.ProcessName) && !hit.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase)) hit.Add(p.ProcessName); } catch { }
        return hit;
    }
}
