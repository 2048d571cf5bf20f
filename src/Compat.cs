using System.Net.Http;
using System.Windows.Forms;
using AuthenticationException = System.Security.Authentication.AuthenticationException;  // available on netcoreapp, not netstandard

namespace DeviceBattery;

/// Central Windows-version switches and the small API shims the rest of the app goes through.
static class Compat
{
    /// Win7-tagged build? A build-time constant.
    public const bool Win7Build = false;
    /// The edition tag of this build (empty for the standard edition).
    public const string Edition = "";

    /// Stopwatch arithmetic in one place.
    public static TimeSpan Elapsed(long start) => Elapsed(start, System.Diagnostics.Stopwatch.GetTimestamp());
    public static TimeSpan Elapsed(long start, long end) => System.Diagnostics.Stopwatch.GetElapsedTime(start, end);
    public static TimeSpan GcPauseTotal() => GC.GetTotalPauseDuration();

    /// A blocking full read that fills the whole buffer.
    public static void ReadExactly(System.IO.Stream s, byte[] buf) => s.ReadExactly(buf);

    /// Windows 10 or newer.
    public static bool IsWin10 => OperatingSystem.IsWindowsVersionAtLeast(10);   // build 10240 or newer

    /// Windows older than Windows 8 (version 6.2).
    public static bool IsWin7 => !OperatingSystem.IsWindowsVersionAtLeast(6, 2);

    /// GlobalSystemMediaTransportControls needs Win10 1809 (build 17763).
    [System.Runtime.Versioning.SupportedOSPlatformGuard("windows10.0.17763")]
    public static bool SmtcSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);

    /// The embedded WebView2 dashboard: the Evergreen WebView2 Runtime supports Win10+ only.
    public static bool WebUiSupported => IsWin10;

    /// The one way to build an HttpClient with a timeout, optionally on a given handler.
    public static HttpClient NewHttp(TimeSpan timeout, HttpMessageHandler? handler = null)
    {
        // When a handler is passed, HttpClient(handler) disposes that handler along with the
        // client.
        var client = handler != null ? new HttpClient(handler) : new HttpClient();
        client.Timeout = timeout;
        return client;
    }

    /// Called by network requests on failure: remembers whether the cause looks like TLS so
    /// TlsHint can append an actionable notice, and logs it when it does.
    public static void NoteNetError(Exception e, string what)
    {
        // The assignment inside the condition is deliberate: every failure overwrites lastTls, so
        // a later non-TLS failure clears the flag before TlsHint reads it.
        if (lastTls = IsTlsError(e))
        {
            Log($"{what}:HTTPS 握手失败({Describe(e)})。{TlsHintText}");
        }
    }

    /// Extra dialog/notification text explaining a just-shown network failure, or "" when it wasn't TLS.
    public static string TlsHint => lastTls && IsWin7 ? "\n\n" + L10n.L(TlsHintText) : "";

    /// <summary>
    /// Volatile so that a write made on the thread that saw the failure is visible to whichever
    /// thread reads TlsHint afterwards.
    /// </summary>
    private static volatile bool lastTls;

    private const string TlsHintText =
        "这台电脑可能没开 TLS 1.2（Windows 7 常见）：请装好 Windows 7 SP1 的全部更新，至少装上 KB3140245、KB2533623、KB2999226，再按微软说明在注册表里启用 TLS 1.1/1.2（或用微软的 Easy Fix 工具），重启电脑后再试。";

    private static bool IsTlsError(Exception e)
    {
        // HTTPS-handshake failures: an AuthenticationException from SslStream, an SSPI (0x8009xxxx) Win32 error,
        // or a message that names SSL/TLS.
        for (Exception? ex = e; ex != null; ex = ex.InnerException)
        {
            if (ex is AuthenticationException) return true;
            // The mask keeps the top 16 bits, so any 0x8009xxxx code matches; for example,
            // 0x80090302 & 0xFFFF0000 = 0x80090000. unchecked is needed because both constants are
            // above int.MaxValue.
            if (ex is System.ComponentModel.Win32Exception w && (w.NativeErrorCode & unchecked((int)0xFFFF0000)) == unchecked((int)0x80090000)) return true;
            // This fallback catches wrappers that carry no typed inner exception, but any message
            // that merely mentions SSL or TLS also counts as a handshake failure.
            if (ex.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string Describe(Exception e)
    {
        var parts = new List<string>();
        // Walks outermost-first and stops after four levels, so a deep chain still yields a single
        // bounded log line.
        for (Exception? ex = e; ex != null && parts.Count < 4; ex = ex.InnerException) parts.Add(ex.GetType().Name + ": " + ex.Message);
        return string.Join(" ← ", parts);
    }

    /// One line into lights.log, tagged as a network event.
    public static void Log(string s)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(logDir);
            // Local time with no year. Lines are appended, and the file is never trimmed here.
            File.AppendAllText(Path.Combine(logDir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [网络] {s}\n");
        }
        catch
        {
            // logging must never take the app down
        }
    }
}
