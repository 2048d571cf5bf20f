using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>
/// Trial-partner referral capture. Sources, in priority order: the Zone.Identifier of our
/// own exe; the archive named as the exe's ReferrerUrl when Windows recorded the zip it was
/// extracted from; then the newest Peldera*.zip files in the exe's folder, its parent folder and
/// the Downloads folder. The referral is self-reported, untrusted text; only codes from the
/// partner site's links that match the code format are accepted.
/// </summary>
internal static class Referral
{
    private const string CodeKey = "peldera.referral";
    private const string DoneKey = "peldera.referral.checked";
    private static readonly object Lk = new();
    private static readonly Regex CodeRx = new(@"^[a-z0-9_-]{2,32}$", RegexOptions.CultureInvariant);

    public static string? Code
    {
        get
        {
            Capture();
            var code = Settings.String(CodeKey);
            return string.IsNullOrEmpty(code) ? null : code;
        }
    }

    // Captured at first launch while the file still exists: a user who ran the zip from
    // Downloads and then deleted the archive must not lose the referral later.
    public static void Capture()
    {
        lock (Lk)
        {
            try
            {
                // DoneKey is written even when no code is found, so the search runs only once. If
                // Find throws, the flag stays unset and the next call searches again.
                if (Settings.Bool(DoneKey, false)) return;
                var code = Find();
                if (code != null) Settings.Set(CodeKey, code);
                Settings.Set(DoneKey, true);
            }
            catch { }
        }
    }

    public static string? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || !Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u)) return null;
        if (u.Scheme != "https" && u.Scheme != "http") return null;
        var h = u.Host.ToLowerInvariant();
        // The leading dot lets subdomains pass, while a host that only ends in the same letters
        // fails.
        if (h != "partner-site.example" && !h.EndsWith(".partner-site.example")) return null;
        foreach (var key in new[] { "r", "from" })
            foreach (var kv in u.Query.TrimStart('?').Split('&'))
            {
                var i = kv.IndexOf('=');
                // The key must match exactly, case included. The outer loop makes an "r" pair
                // anywhere in the query win over "from". A value that fails the format is skipped,
                // so a later pair can still supply the code.
                if (i > 0 && kv[..i] == key &&
                    CodeRx.IsMatch(Uri.UnescapeDataString(kv[(i + 1)..]).ToLowerInvariant()))
                    return Uri.UnescapeDataString(kv[(i + 1)..]).ToLowerInvariant();
            }
        return null;
    }

    public static (string? HostUrl, string? ReferrerUrl)? Zone(string path)
    {
        try
        {
            var p = path + ":Zone.Identifier";
            if (!File.Exists(p)) return null;
            var txt = File.ReadAllText(p);
            // An oversized stream is treated as absent rather than parsed.
            if (txt.Length > 65536) return null;
            string? Get(string k) => txt.Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith(k + "=", StringComparison.OrdinalIgnoreCase))?[(k.Length + 1)..];
            return (Get("HostUrl"), Get("ReferrerUrl"));
        }
        catch { return null; }
    }

    private static string? FromZone(string path)
    {
        var z = Zone(path);
        // HostUrl takes priority; ReferrerUrl is used only when HostUrl yields no code.
        return z == null ? null : Parse(z.Value.HostUrl) ?? Parse(z.Value.ReferrerUrl);
    }

    private static string? Find()
    {
        var exe = Environment.ProcessPath ?? Application.ExecutablePath;
        if (FromZone(exe) is { } r1) return r1;
        // An exe extracted from a zip may carry the archive's full path as its ReferrerUrl;
        // the archive's own Zone.Identifier then holds the download origin.
        if (Zone(exe) is { } z && z.ReferrerUrl is { } pr && pr.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            && Path.IsPathFullyQualified(pr) && FromZone(pr) is { } r2) return r2;
        var dirs = new List<string>();
        try
        {
            if (Path.GetDirectoryName(exe) is { } dir)
            {
                dirs.Add(dir);
                if (Path.GetDirectoryName(dir) is { } parent) dirs.Add(parent);
            }
        }
        catch { }
        // Last resort: look for the newest Peldera*.zip next to the exe, one level up and in Downloads.
        var downloads = DownloadsDir();
        if (downloads != null) dirs.Add(downloads);
        var cands = new List<FileInfo>();
        // Distinct stops the same folder being scanned twice, for example when the exe sits in
        // Downloads.
        foreach (var d in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
            try { cands.AddRange(new DirectoryInfo(d).EnumerateFiles("Peldera*.zip").Take(50)); } catch { }
        // Each folder contributes at most 50 files, and only the five newest overall are checked.
        foreach (var c in cands.OrderByDescending(f => f.LastWriteTimeUtc).Take(5))
            if (FromZone(c.FullName) is { } r3) return r3;
        return null;
    }

    private static string? DownloadsDir()
    {
        try
        {
            // A nonzero result falls through to the profile's Downloads folder. The returned
            // buffer is freed even if conversion throws.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var p) == 0)
                try { return Marshal.PtrToStringUni(p); } finally { Marshal.FreeCoTaskMem(p); }
        }
        catch { }
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(d) ? d : null;
        }
        catch { return null; }
    }

    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);
}
