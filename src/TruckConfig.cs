/*
 * Finds the two truck games' plugin folders through the Steam libraries, then installs, checks or
 * removes a plugin DLL embedded in the assembly. Find searches each library and keeps the first
 * one that has bin/win_x64 for each game. Install and Remove act on every folder found, and
 * compare files with the embedded bytes by length and then SHA-256. Status and Where rescan at
 * most every 5 seconds through Refresh, and Install and Remove reset statusAt so the next read
 * rescans. Install renames a differing file to a timestamped .bak, and Remove restores the newest
 * such backup.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>卡车模拟插件的装卸(v1.1.157-2):欧卡2 / 美卡在各自 Steam 库 common 目录里。把写进共享内存的 scs-telemetry.dll 放进 bin/win_x64/plugins。开着游戏装会被占用,装不上就如实说。</summary>
internal static class TruckConfig
{
    public const string FileName = "scs-telemetry.dll";
    public const string Home = "https://github.com/RenCloud/scs-sdk-plugin";

    /// <summary>
    /// Each entry holds an id returned to callers, a display name used in messages, and the folder
    /// name under steamapps/common.
    /// </summary>
    static readonly (string id, string name, string folder)[] Games =
    {
        ("ets2", "欧洲卡车模拟 2", "Euro Truck Simulator 2"),
        ("ats", "美洲卡车模拟", "American Truck Simulator"),
    };

    /// <summary>(游戏, 显示名, 插件目录)。本机没有的游戏不在里面。</summary>
    public static List<(string game, string name, string dir)> Find(out string? why)
    {
        why = null;
        var list = new List<(string, string, string)>();
        var steam = Cs2Config.SteamPath();
        if (string.IsNullOrEmpty(steam) || !Directory.Exists(steam))
        {
            why = "没找到 Steam（注册表里没有 Steam 的安装位置）。";
            return list;
        }
        string? vdf = null;
        // A missing or unreadable libraryfolders.vdf leaves vdf null, and null is still passed to
        // Cs2Config.Libraries.
        try { vdf = File.ReadAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf")); } catch { }

        foreach (var g in Games)
            foreach (var lib in Cs2Config.Libraries(steam, vdf))
            {
                var root = Path.Combine(lib, "steamapps", "common", g.folder);
                // A game counts as present when bin/win_x64 exists; the plugins folder itself may
                // be absent, and Install creates it.
                if (!Directory.Exists(Path.Combine(root, "bin", "win_x64"))) continue;
                list.Add((g.id, g.name, Path.Combine(root, "bin", "win_x64", "plugins")));
                // Stopping at the first library holding the game means each game appears at most
                // once, in Games order.
                break;   // 同一游戏不重复
            }

        // why is set only when nothing at all was found; a partial result leaves it null.
        if (list.Count == 0) why = "在 Steam 库里没找到欧卡2 / 美卡（Euro Truck Simulator 2 / American Truck Simulator 文件夹）。";
        return list;
    }

    /// <summary>
    /// Caches the embedded plugin bytes; while the resource is missing it stays null and the lookup
    /// is retried on every call.
    /// </summary>
    static byte[]? dll;

    static byte[]? Dll()
    {
        if (dll != null) return dll;
        using var s = typeof(TruckConfig).Assembly.GetManifestResourceStream(FileName);
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return dll = ms.ToArray();
    }

    static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    static bool Same(string f)
    {
        try
        {
            var want = Dll();
            // Length is compared before hashing so mismatched files skip the read; any exception,
            // such as a locked file, counts as not the same.
            return want != null && File.Exists(f) && new FileInfo(f).Length == want.Length
                && Hash(File.ReadAllBytes(f)) == Hash(want);
        }
        catch { return false; }
    }

    // 两个游戏可能都装着;这里给个总体状态(最多 5 秒刷新一次)。
    public static string Status { get { Refresh(); return TruckClient.Connected ? "connected" : status; } }
    /// <summary>
    /// Display names of the found games joined by " / ", under the same 5-second throttle as
    /// Status.
    /// </summary>
    public static string Where { get { Refresh(); return where; } }

    static string status = "none";   // none / nogame / installed / other
    static string where = "";
    /// <summary>
    /// The initial -100 makes the first Refresh run; Install and Remove set it back to force a
    /// rescan.
    /// </summary>
    static double statusAt = -100;

    static void Refresh()
    {
        double now = Now.Seconds;
        // Example: with statusAt 10.0, now 14.9 keeps the cached values and now 15.1 rescans.
        if (now - statusAt <= 5) return;
        statusAt = now;
        var found = Find(out _);
        where = string.Join(" / ", found.Select(g => g.name));
        var paths = found.Select(g => Path.Combine(g.dir, FileName)).ToList();
        // "installed" wins if any game holds the exact embedded DLL, so one match out of two games
        // is enough; "other" means a file of that name differs.
        status = found.Count == 0 ? "nogame"
            : paths.Any(Same) ? "installed"
            : paths.Any(File.Exists) ? "other"
            : "none";
    }

    public static (string msg, bool ok) Install()
    {
        var found = Find(out var why);
        // why is non-null here because Find sets it whenever it returns an empty list.
        if (found.Count == 0) return (why!, false);
        var want = Dll();
        if (want == null) return ("安装包里缺少插件文件，请重新下载 Peldera。", false);
        var lines = new List<string>();
        bool ok = true;
        foreach (var (_, name, dir) in found)
        {
            var f = Path.Combine(dir, FileName);
            try
            {
                // An identical file is reported as already installed and does not make ok false.
                if (Same(f)) { lines.Add(name + "：已经装好了\n" + f); continue; }
                Directory.CreateDirectory(dir);
                string? backup = null;
                if (File.Exists(f))           // 别处装的或旧版:换掉前先改名留一份
                {
                    // A timestamp to the second gives names that sort ordinally in time order,
                    // which Remove relies on.
                    backup = f + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    File.Move(f, backup);
                }
                File.WriteAllBytes(f, want);
                // Any failure writing the license copy, including a missing resource, is ignored
                // so it cannot fail the install.
                try { File.WriteAllBytes(Path.Combine(dir, "scs-telemetry-LICENSE.txt"), Res("scs-telemetry-LICENSE.txt")); } catch { }
                lines.Add(name + "：已放到\n" + f + (backup != null ? "\n原来的同名插件已备份为\n" + backup : ""));
                GameLink.Log("已安装卡车模拟插件 → " + f + (backup != null ? "(原文件备份 " + backup + ")" : ""));
            }
            catch (Exception e)
            {
                ok = false;
                // An IOException gets an extra hint that the running game is holding the file.
                lines.Add(name + "：没装上（" + e.Message + "）" + (e is IOException ? "\n游戏开着时文件被占用，先关掉游戏再装。" : ""));
                GameLink.Log("安装卡车模拟插件失败 " + f + " " + e.Message);
            }
        }
        statusAt = -100;
        return (string.Join("\n\n", lines), ok);
    }

    public static (string msg, bool ok) Remove()
    {
        var found = Find(out var why);
        if (found.Count == 0) return (why!, false);
        var lines = new List<string>();
        bool ok = true;
        foreach (var (_, name, dir) in found)
        {
            var f = Path.Combine(dir, FileName);
            try
            {
                // Only the exact embedded DLL is deleted; a different file is reported and kept,
                // and this does not set ok to false.
                if (!Same(f)) { lines.Add(name + "：" + (File.Exists(f) ? "插件目录里的是别的版本，没动它" : "没装")); continue; }
                File.Delete(f);
                try { File.Delete(Path.Combine(dir, "scs-telemetry-LICENSE.txt")); } catch { }
                // With yyyyMMddHHmmss suffixes, the first name after a descending ordinal sort is
                // the newest backup; older backups stay on disk.
                var bak = Directory.GetFiles(dir, FileName + ".bak-*").OrderByDescending(x => x, StringComparer.Ordinal).FirstOrDefault();
                if (bak != null) File.Move(bak, f);
                lines.Add(name + "：已移除" + (bak != null ? "，原来的插件已还原" : ""));
                GameLink.Log("已移除卡车模拟插件 " + f + (bak != null ? "(还原 " + bak + ")" : ""));
            }
            catch (Exception e)
            {
                ok = false;
                lines.Add(name + "：没移除掉（" + e.Message + "）" + (e is IOException ? "\n先关掉游戏再试。" : ""));
            }
        }
        statusAt = -100;
        return (string.Join("\n", lines), ok);
    }

    /// <summary>
    /// Unlike Dll this does not cache, and it assumes the resource exists.
    /// </summary>
    static byte[] Res(string n)
    {
        using var s = typeof(TruckConfig).Assembly.GetManifestResourceStream(n)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
