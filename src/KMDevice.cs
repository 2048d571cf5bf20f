using System.Text.RegularExpressions;
namespace DeviceBattery;

/// <summary>
/// One enumerated keyboard/mouse sub-device: its opened handle plus its identity (VID/PID and the device-interface path).
/// </summary>
internal sealed record KMDevice(nint Handle, int Vid, int Pid, string Path)
{
    /// <summary>"VID:PID" in upper-case hex.</summary>
    public string Vp
    {
        get
        {
            return $"{Vid:X4}:{Pid:X4}";
        }
    }

    /// <summary>Reads the VID/PID pair from a device path, or null when the path carries none.</summary>
    public static (int, int)? Parse(string path)
    {
        // A null path is treated as empty, so it matches neither pattern and yields null.
        string upper = (path ?? "").ToUpperInvariant();
        Match m = Regex.Match(upper, "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})");
        if (m.Success)
            return (System.Convert.ToInt32(m.Groups[1].Value, 16), System.Convert.ToInt32(m.Groups[2].Value, 16));
        // In this form the first four hex digits after VID& are skipped; only the last four become
        // the VID.
        m = Regex.Match(upper, "VID&[0-9A-F]{4}([0-9A-F]{4})_PID&([0-9A-F]{4})");
        if (m.Success)
            return (System.Convert.ToInt32(m.Groups[1].Value, 16), System.Convert.ToInt32(m.Groups[2].Value, 16));
        return null;
    }
}
