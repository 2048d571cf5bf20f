using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

internal sealed record RyGen2Target(string Tag, HashSet<int> Dids, Func<HidDevice> Find, string Hint)
{
    /// <summary>Settings the boards give their target: rear strip on the r3 firmware, key pairs that mirror each other,
    /// stop-only restore and a required stream (Akko Air01).</summary>
    public bool RearRGB { get; init; }
    public (int, int)[] Mirror { get; init; } = [];
    public bool StopOnly { get; set; }
    public bool RequireStream { get; set; }

    public void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Writes to the same file as Air108.Log. The tag in brackets tells the writers apart.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }
}
