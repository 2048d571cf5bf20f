using System;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// The file format is "v1|state|unix-seconds". "running" left on disk means the previous run did
/// not exit normally.
/// </summary>
internal static class ExitState
{
    static int armed, fatal;
    static string reason = "running";
    public static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "exit-state-v1.txt");
    public static bool ShouldReport(string? state, bool legacyAlive, bool freshCrash)
    {
        // A fresh crash always reports. With no readable state, legacyAlive decides. Only the
        // listed planned exits suppress a report.
        return freshCrash || (state is null ? legacyAlive : state is not ("update" or "restart" or "shutdown" or "quit" or "watchdog"));
    }
    public static string? Read(string? path = null)
    {
        try
        {
            var fields = System.IO.File.ReadAllText(path ?? FilePath).Split('|');
            return fields.Length >= 3 && fields[0] == "v1" ? fields[1] : null;
        }
        catch { return null; }
    }
    public static long ReadTime(string? path = null)
    {
        try
        {
            var fields = System.IO.File.ReadAllText(path ?? FilePath).Split('|');
            // Trim removes the newline that Write appends.
            return fields.Length >= 3 && fields[0] == "v1" && long.TryParse(fields[2].Trim(), out var t) ? t : 0;
        }
        catch { return 0; }
    }
    public static bool SystemDownOnly(bool systemDown, bool pelderaAppError, bool freshCrash)
    {
        return systemDown && !pelderaAppError && !freshCrash;
    }
    public static bool Write(string state, string? path = null)
    {
        path ??= FilePath;
        // Writing to a unique temp file and then moving it over the target means readers never see
        // a partly written file.
        var temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes($"v1|{state}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\n"));
                stream.Flush(true);
            }
            System.IO.File.Move(temp, path, true);
            return true;
        }
        catch { return false; }
        finally { try { System.IO.File.Delete(temp); } catch { } }
    }
    public static void Start()
    {
        Volatile.Write(ref armed, 1);
        reason = "running";
        Write("running");
    }
    public static void Disarm() => Volatile.Write(ref armed, 0);
    public static void Clean(string why = "quit")
    {
        // After Fatal, nothing replaces "running", so the crash is still reported.
        if (Volatile.Read(ref armed) == 0 || Volatile.Read(ref fatal) != 0) return;
        if (why != "quit") Interlocked.Exchange(ref reason, why);
        else if (Interlocked.CompareExchange(ref reason, "quit", "running") != "running") return;
        Write(Volatile.Read(ref reason));
    }
    public static void Fatal()
    {
        Volatile.Write(ref fatal, 1);
        if (Volatile.Read(ref armed) != 0) Write("running");
    }
}
