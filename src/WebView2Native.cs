using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace DeviceBattery;

/// <summary>只从这两处取加载器:exe 同目录,或本地副本目录。首次 CoreWebView2Environment 调用前用
/// SetLoaderDllFolderPath 指向其中一处。</summary>
internal static class WebView2Native
{
    public const string DllName = "WebView2Loader.dll";
    private const string ResName = "native.WebView2Loader.dll";
    private static readonly object gate = new();
    private static bool applied;

    /// <summary>最近一次取加载器的踪迹。</summary>
    public static string Trace { get; private set; } = "";

    private static byte[]? embeddedCache;
    private static bool embeddedRead;

    /// <summary>已设给 SetLoaderDllFolderPath 的目录。null 表示让加载器走默认搜索路径。</summary>
    public static string? Folder { get; private set; }

    /// <summary>定死 SetLoaderDllFolderPath,让首次 CoreWebView2Environment 调用找到加载器。优先 exe 同目录;
    /// 不可用时把内嵌的加载器写到本地副本目录。任何路径问题都不能阻止软件本身启动。</summary>
    public static void Setup()
    {
        lock (gate)
        {
            // Setting applied before any work means Setup runs at most once per process, even if
            // it throws.
            if (applied) return;
            applied = true;
            var trace = new List<string>();
            try
            {
                var emb = Embedded();
                if (emb is null) trace.Add("exe 里没有内嵌的加载器(本地编译)");
                string? dir = null;

                var head = AppContext.BaseDirectory;
                var attached = Path.Combine(head, DllName);
                // Without an embedded copy, any file of the right architecture is accepted.
                if (Usable(attached, emb, out var why))
                { dir = head; trace.Add($"用 exe 同目录 {attached}"); }
                else trace.Add($"exe 同目录不可用({why}):{attached}");

                if (dir is null && emb is not null)
                {
                    var local = LocalDir();
                    var hand = Path.Combine(local, DllName);
                    // An existing copy that already matches is not rewritten.
                    if (!Usable(hand, emb, out why))
                    {
                        // 写不出来(只读目录/权限/杀软)就算了,记进踪迹
                        try { Directory.CreateDirectory(local); WriteAtomic(hand, emb); trace.Add($"已写出 {hand}"); }
                        catch (Exception e) { trace.Add($"写出失败 {hand}:{e.GetType().Name} {e.Message}"); }
                    }
                    // Re-checking after the write confirms the bytes actually on disk.
                    if (Usable(hand, emb, out why)) { dir = local; trace.Add($"用 {hand}"); }
                    else trace.Add($"本地副本不可用({why}):{hand}");
                }

                // If neither place is usable, the folder is never set and Folder stays null, so
                // the default search applies.
                if (dir is not null)
                {
                    CoreWebView2Environment.SetLoaderDllFolderPath(dir);
                    Folder = dir;
                }
                // Old builds' copies are pruned even when the exe directory is used.
                CleanOldBuilds();
            }
            catch (Exception e) { trace.Add($"出错:{e.GetType().Name} {e.Message}"); }
            Trace = string.Join(";", trace);
        }
    }

    /// <summary>诊断时的修复:若副本消失/损坏/错版,强制重写一份。已应用的路径不重算。</summary>
    public static string Repair()
    {
        lock (gate)
        {
            var emb = Embedded();
            // The write goes to the applied folder, which may be the exe directory, and
            // SetLoaderDllFolderPath is not called again.
            var dir = Folder ?? LocalDir();
            var hand = Path.Combine(dir, DllName);
            // With no embedded bytes there is nothing to write, so the path is returned unchecked.
            if (emb is null || Usable(hand, emb, out _)) return hand;
            try { Directory.CreateDirectory(dir); WriteAtomic(hand, emb); Trace += ";重新写出 " + hand; }
            catch (Exception e) { Trace += ";重新写出失败 " + hand + ":" + e.Message; }
            return hand;
        }
    }

    /// <summary>给诊断用:按当前应用状态算出加载器文件预期在哪。只读,不写、不改。</summary>
    public static string ExpectedPath => Folder is null ? "(默认搜索路径)" + DllName : Path.Combine(Folder, DllName);

    // 本地副本放在 %LOCALAPPDATA%\Peldera\native\<构建> 下
    private static string LocalDir()
    {
        var build = Updater.Build;                                        // 构建名里可能有文件名非法字符
        foreach (var bad in Path.GetInvalidFileNameChars()) build = build.Replace(bad, '_');
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Peldera", "native", build);
    }

    /// <summary>清掉 exe 目录下 runtimes 里旧包留下的加载器。只有当 runtimes 非空、且里面全是
    /// native 目录下的 WebView2Loader.dll 时才删;文件删完后把空目录逐层收掉。</summary>
    public static void CleanStaleRuntimes()
    {
        // Only a file named WebView2Loader.dll directly inside a directory named native counts.
        bool ours(string p) =>
            Path.GetFileName(p).Equals(DllName, StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(Path.GetDirectoryName(p) ?? "").Equals("native", StringComparison.OrdinalIgnoreCase);
        try
        {
            var root = Path.Combine(AppContext.BaseDirectory, "runtimes");
            if (!Directory.Exists(root)) return;
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            // A single other file stops all deletion. An empty tree is left alone.
            if (files.Length == 0 || !files.All(ours)) return;
            foreach (var f in files) { try { File.Delete(f); } catch { } }
            // Sorting by path length descending deletes children before their parents.
            foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                // 空目录逐层收掉,深的先删
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
            try { if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root); } catch { }
            lock (gate) Trace += $";删掉旧包留下的 runtimes 加载器 {files.Length} 个";
        }
        catch { /* 删不掉就放过:只让磁盘涨,不让软件不跑 */ }
    }

    /// <summary>只留当前构建的本地副本目录,其余构建的目录都删掉。</summary>
    private static void CleanOldBuilds()
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldera", "native");
            if (!Directory.Exists(root)) return;
            var now = Path.GetFileName(LocalDir());
            foreach (var d in Directory.GetDirectories(root))
                if (!Path.GetFileName(d).Equals(now, StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(d, true); } catch { }
        }
        catch { /* 整理旧副本失败没关系,不值得拦着启动 */ }
    }

    /// <summary>exe 内嵌的加载器字节,首次读的时候缓存。</summary>
    private static byte[]? Embedded()
    {
        // A missing resource is cached as null and not looked up again.
        if (embeddedRead) return embeddedCache;
        embeddedRead = true;
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResName);
            if (s is null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            embeddedCache = ms.ToArray();
        }
        catch { /* 读不了内嵌资源就当没有,不拦着启动 */ }
        return embeddedCache;
    }

    /// <summary>文件存在、是正确架构的 PE、并且和内嵌的字节一致(传了 embedded 时)。</summary>
    private static bool Usable(string path, byte[]? embedded, out string why)
    {
        why = "";
        try
        {
            if (!File.Exists(path)) { why = "没有文件"; return false; }
            var b = File.ReadAllBytes(path);
            if (!ArchOk(b)) { why = "架构不对"; return false; }
            if (embedded is not null && !((ReadOnlySpan<byte>)b).SequenceEqual(embedded)) { why = "和内嵌的不一样"; return false; }
            return true;
        }
        catch (Exception e) { why = e.GetType().Name + " " + e.Message; return false; }
    }

    /// <summary>看 PE 文件头:DOS e_lfanew(偏移 0x3C) +PE\0\0 +COFF Machine。机器与当前进程架构能对得上。</summary>
    private static bool ArchOk(byte[] b)
    {
        // 64 bytes keep the e_lfanew read at 0x3C..0x3F in range, and MZ marks a DOS header.
        if (b.Length < 64 || b[0] != 0x4D || b[1] != 0x5A) return false;
        int e = BitConverter.ToInt32(b, 0x3C);
        // e + 6 keeps the Machine field at e+4..e+5 in range. Only the "PE" letters are checked.
        if (e < 0 || e + 6 > b.Length || b[e] != 0x50 || b[e + 1] != 0x45) return false;
        ushort m = BitConverter.ToUInt16(b, e + 4);
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64  => m == 0x8664,
            Architecture.Arm64 => m == 0xAA64,
            Architecture.X86  => m == 0x014C,
            _ => true,
        };
    }

    /// <summary>先写到临时文件再整体替换,读的一方只会看到旧的或新的完整字节。</summary>
    private static void WriteAtomic(string path, byte[] data)
    {
        // The process id in the name keeps two processes from sharing one temp file.
        var tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllBytes(tmp, data);
        // On failure the temp file is removed and the exception reaches the caller's trace.
        try { File.Move(tmp, path, overwrite: true); }
        catch { try { File.Delete(tmp); } catch { } throw; } // 别留下 .tmp 垃圾
    }
}
