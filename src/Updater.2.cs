/*
 * Checks a hosted JSON release list for a newer version and installs it by downloading a zip,
 * checking its SHA-256, extracting the executable next to the running one and swapping file names.
 * Start must run first with the UI SynchronizationContext, because Check, Set and Install post
 * back through it. Network and file work runs on background tasks, while Available, State and the
 * Changed event are only touched through posts to that context. Install needs a release that an
 * earlier Check put in Available.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>
/// 从托管的清单(data/releases.json)查新版并装上: 下载、解压、校验 SHA-256、替换。
/// </summary>
internal sealed class Updater
{
    public static readonly Updater Shared = new();

    /// <summary>
    /// Keeps only the part before '+', so "1.4.2+abc" gives "1.4.2".
    /// </summary>
    public static string Current =>
        System.Windows.Forms.Application.ProductVersion.Split('+')[0];
    public static string Build
    {
        get
        {
            var s = System.Windows.Forms.Application.ProductVersion;
            var i = s.IndexOf('+');
            // Returns the text after '+', or fixed text when the version has no '+'.
            return i < 0 ? "本地编译" : s[(i + 1)..];
        }
    }

    public sealed record Release(
        string Version, string Title, string[] Notes, Uri Url, string Sha256);

    /// <summary>
    /// Holds a release only when the feed's version is newer than Current; otherwise it is null.
    /// </summary>
    public Release? Available { get; private set; }
    public event Action? Changed;
    public string State { get; private set; } = "";

    /// <summary>
    /// Set at the start of every Check, even one that later fails, so CheckIfStale waits another
    /// hour after a failure too.
    /// </summary>
    private DateTime lastCheck = DateTime.MinValue;
    /// <summary>
    /// Cleared only when an install fails; after a success it stays set, so later Install calls
    /// return at once.
    /// </summary>
    private bool busy;

    private static readonly Uri Feed = new("https://updates.example/data/releases.json");

    private SynchronizationContext? ui;

    public void Start(SynchronizationContext ctx)
    {
        ui = ctx;
        // The leftover renamed executable may still be locked, so deletion is tried up to 20
        // times, 500 ms apart (about 10 s).
        _ = Task.Run(async () =>
        {
            // Peldera.old.exe 可能被防病毒咬着, 給一段再删
            for (var i = 0; i < 20 && File.Exists(OldExe); i++)
            {
                try { File.Delete(OldExe); break; }
                catch { await Task.Delay(500); }
            }
        });

        var t = new System.Windows.Forms.Timer { Interval = 21_600_000 };   // 6 小时
        t.Tick += (_, _) => Check();
        t.Start();
        // The first check runs 10 s after Start, posted to the UI context; after that the timer
        // checks every 6 hours.
        Task.Delay(10_000).ContinueWith(_ => ui!.Post(_ => Check(), null));
    }

    public void CheckIfStale()
    {
        // Skips the check unless more than one hour has passed since the last one started.
        if ((DateTime.Now - lastCheck).TotalHours > 1) Check();
    }

    private static HttpClient Http()
    {
        // The 10-minute timeout also covers the full package download.
        var http = Compat.NewHttp(TimeSpan.FromMinutes(10));
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Peldera/" + Current);
        return http;
    }

    public void Check(Action<bool?>? done = null)
    {
        lastCheck = DateTime.Now;
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = Http();
                // The tick count makes each request URL different, so a cached copy of the list is
                // not reused.
                var raw = await http.GetStringAsync(Feed + "?t=" + DateTime.UtcNow.Ticks);
                // Only the first array entry is read, and a missing version or win field throws
                // into the catch below.
                var w = JsonNode.Parse(raw)!.AsArray()[0]!;
                var win = w["win"]!;
                // The file name resolves against the folder above data/, so "a.zip" points to
                // a.zip at the host's root.
                var rel = new Release(
                    w["version"]!.GetValue<string>(),
                    w["title"]?.GetValue<string>() ?? "",
                    w["notes"]?.AsArray().Select(n => n!.GetValue<string>()).ToArray() ?? [],
                    new Uri(new Uri(Feed, "../"), win["file"]!.GetValue<string>()),
                    win["sha256"]!.GetValue<string>().ToLowerInvariant());
                ui!.Post(_ =>
                {
                    var was = Available?.Version;
                    // Changed fires only when the offered version differs from before; done gets
                    // true or false here and null when the check fails.
                    Available = Newer(rel.Version, Current) ? rel : null;
                    if (was != Available?.Version) Changed?.Invoke();
                    done?.Invoke(Available is not null);
                }, null);
            }
            catch (Exception e)
            {
                Compat.NoteNetError(e, "检查更新");
                if (done is not null) ui!.Post(_ => done(null), null);
            }
        });
    }

    public static bool Newer(string a, string b)
    {
        // Parts that are not numbers count as 0, as do missing trailing parts, so "1.10" vs
        // "1.9.5" gives true (10 > 9) and "1.2" vs "1.2.0" gives false.
        static int[] P(string s) => s.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var x = P(a); var y = P(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length ? x[i] : 0; var q = i < y.Length ? y[i] : 0;
            if (p != q) return p > q;
        }
        return false;
    }

    public string? MenuTitle => Available is null ? null
        : State == "" ? $"更新到 v{Available.Version}…"
        : State.StartsWith("失败") ? $"更新{State},点这里重试"
        : State == "安装" ? $"正在安装 v{Available.Version}…"
        : $"正在{State}";

    /// <summary>
    /// Both the State change and Changed run on the UI context, whichever thread calls Set.
    /// </summary>
    private void Set(string s) => ui!.Post(_ => { State = s; Changed?.Invoke(); }, null);

    public void Install(Action onReady)
    {
        var rel = Available;
        // Available is read once into rel, so a check that finishes during the install cannot
        // switch the release.
        if (rel is null || busy) return;
        busy = true;
        Set("下载 0%");
        _ = Task.Run(async () =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Peldera", "update");
            try
            {
                Directory.CreateDirectory(dir);
                var zip = Path.Combine(dir, $"Peldera-{rel.Version}.zip");
                using var http = Http();
                using (var resp = await http.GetAsync(rel.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    // With no Content-Length the total is 0 and progress stays at 0%.
                    var total = resp.Content.Headers.ContentLength ?? 0;
                    long got = 0; int shown = -1;
                    await using (var src = await resp.Content.ReadAsStreamAsync())
                    await using (var fs = File.Create(zip))
                    {
                        var buf = new byte[65536]; int n;
                        while ((n = await src.ReadAsync(buf)) > 0)
                        {
                            await fs.WriteAsync(buf.AsMemory(0, n));
                            got += n;
                            var pct = total > 0 ? (int)(got * 100 / total) : 0;
                            // Posts only when the whole percentage changes, which keeps it to
                            // about 101 updates.
                            if (pct != shown) { shown = pct; Set($"下载 {pct}%"); }
                        }
                    }
                }
                Set("安装");

                using (var fs = File.OpenRead(zip))
                {
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
                    // The feed value was lower-cased in Check, so this comparison matches whatever
                    // case the feed used.
                    if (hash != rel.Sha256) throw new Exception("安装包校验不对");
                }

                var staged = Path.Combine(Path.GetDirectoryName(Exe)!, "Peldera.new.exe");
                using (var z = ZipFile.OpenRead(zip))
                {
                    // Matches on the file name alone, so the executable may sit in any folder
                    // inside the zip.
                    var entry = z.Entries.FirstOrDefault(e =>
                        e.Name.Equals("Peldera.exe", StringComparison.OrdinalIgnoreCase))
                        ?? throw new Exception("安装包里没有 Peldera.exe");
                    try { entry.ExtractToFile(staged, overwrite: true); }
                    catch (UnauthorizedAccessException)
                    {
                        throw new Exception($"没有权限写入 {Path.GetDirectoryName(Exe)}");
                    }
                }
                try { File.Delete(zip); } catch { }

                // 两步换: 自己不能删自己, 但可以改名让出名字给下一个启动的版本
                if (File.Exists(OldExe)) File.Delete(OldExe);
                // If moving the new file into place fails, the old executable is renamed back
                // before the error is rethrown.
                File.Move(Exe, OldExe);
                try { File.Move(staged, Exe); }
                catch { File.Move(OldExe, Exe); throw; }
                Log($"已更新到 v{rel.Version}");
                // busy stays true here; onReady runs on the UI context.
                ui!.Post(_ => onReady(), null);
            }
            catch (Exception e)
            {
                Compat.NoteNetError(e, "下载更新");
                Log($"更新失败:{e.Message}");
                busy = false;
                // Messages longer than 30 characters are cut and get an ellipsis, which keeps the
                // menu text short.
                Set($"失败:{(e.Message.Length > 30 ? e.Message[..30] + "…" : e.Message)}");
            }
        });
    }

    private static string Exe => System.Windows.Forms.Application.ExecutablePath;
    private static string OldExe => Path.Combine(Path.GetDirectoryName(Exe)!, "Peldera.old.exe");

    private static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Logging errors are swallowed, so a log that cannot be written never stops an update.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [更新] {s}\n");
        }
        catch { }
    }
}
