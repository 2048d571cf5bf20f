using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

internal sealed record RyGen2Target(string Tag, HashSet<int> Dids, Func<HidDevice> Find, string Hint)
{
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
