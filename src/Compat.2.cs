/*
 * Collects the compatibility helpers that depend on the OS version in one place: Stopwatch timing,
 * full-buffer stream reads, Windows version checks that switch features on or off, and an
 * HttpClient factory. NoteNetError walks an exception chain to decide whether a request failed in
 * the TLS handshake. It logs that case to a file under local app data and records the verdict in a
 * volatile flag. TlsHint reads that flag, so callers must call NoteNetError before they build
 * their failure message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Authentication;

namespace DeviceBattery
{
    /// <summary>
    /// 旧系统兼容一处收口：系统版本判断、HTTP 客户端，以及 TLS 握手失败时的日志与提示。
    /// </summary>
    internal static class Compat
    {
        public const bool Win7Build = false;

        public const string Edition = "";

        /// <summary>自 Stopwatch.GetTimestamp() 起的时长。</summary>
        public static TimeSpan Elapsed(long start)
        {
            return Elapsed(start, Stopwatch.GetTimestamp());
        }

        /// <summary>两个 Stopwatch 时间戳之间的时长。</summary>
        public static TimeSpan Elapsed(long start, long end)
        {
            return Stopwatch.GetElapsedTime(start, end);
        }

        /// <summary>进程累计的 GC 停顿时长。</summary>
        public static TimeSpan GcPauseTotal()
        {
            return GC.GetTotalPauseDuration();
        }

        // 读满整个缓冲区
        public static void ReadExactly(Stream s, byte[] buf)
        {
            s.ReadExactly(buf);
        }

        /// <summary>
        /// False on non-Windows systems as well as on Windows versions before 10.0.
        /// </summary>
        public static bool IsWin10 => OperatingSystem.IsWindowsVersionAtLeast(10, 0);

        /// <summary>SMTC 在 10.0.17763（1809）才有的 API 集。</summary>
        [SupportedOSPlatformGuard("windows10.0.17763")]
        public static bool SmtcSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);

        // 灯光页的网页入口要 WebView2，限 Win10 及以上
        public static bool WebUiSupported => IsWin10;

        public static HttpClient NewHttp(TimeSpan timeout, HttpMessageHandler? handler = null)
        {
            // A caller-supplied handler lets one handler setup be shared across clients; without
            // one, the default handler is used.
            var c = handler == null ? new HttpClient() : new HttpClient(handler);
            c.Timeout = timeout;
            return c;
        }

        /// <summary>TLS 失败当场写一行日志（http 调用方自己把自己的原因覆盖上）。</summary>
        public static void NoteNetError(Exception e, string what)
        {
            // The assignment runs on every call, so a later non-TLS error clears the hint that an
            // earlier TLS failure had set.
            if (lastTls = IsTlsError(e)) Log($"{what}:HTTPS 握手失败({Describe(e)})。{TlsHintText}");
        }

        /// <summary>
        /// Volatile so that TlsHint, read on another thread, sees the latest verdict.
        /// </summary>
        private static volatile bool lastTls;

        /// <summary>给「读 … 失败」的提示补一句老系统的用户看得懂的话。</summary>
        public static string TlsHint => lastTls ? "\n\n" + TlsHintText : "";

        private const string TlsHintText = "这台电脑可能没开 TLS 1.2（Windows 7 常见）：请装好 Windows 7 SP1 的全部更新，至少装上 KB3140245、KB2533623、KB2999226，再按微软说明在注册表里启用 TLS 1.1/1.2（或用微软的 Easy Fix 工具），重启电脑后再试。";

        // TLS 握手根因常被包在内层异常里：NotSupportedException 下面是带错误码的 Win32Exception
        private static bool IsTlsError(Exception e)
        {
            // Every level of the chain is checked, and a match at any depth counts.
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is AuthenticationException) return true;
                // Matches Win32 error codes whose high 16 bits are 0x8009.
                if (x is Win32Exception w && (w.NativeErrorCode & 0xFFFF0000) == 0x80090000) return true;
                // Falls back to the message text: any message containing "SSL" or "TLS", in any
                // case, counts as a handshake failure.
                if (x.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                    || x.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>把异常链（至多四层）拼成一行。</summary>
        private static string Describe(Exception e)
        {
            var s = new List<string>();
            // Outermost exception first, capped at four entries, e.g. "HttpRequestException: … ←
            // AuthenticationException: …".
            for (var x = e; x != null && s.Count < 4; x = x.InnerException) s.Add(x.GetType().Name + ": " + x.Message);
            return string.Join(" ← ", s);
        }

        private static void Log(string s)
        {
            // Any failure to write the log is swallowed, so noting an error never throws into the
            // network caller.
            try
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [网络] {s}\n");
            }
            catch { }
        }
    }
}
