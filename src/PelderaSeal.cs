/*
 * Hashes the running assembly file once, caches the four 64-bit words of the SHA-256 digest, and
 * serves them through Probe. Warm starts that work on a background task. SelfCheckRequested prints
 * a one-line result from Pro.SealProbesOk when --seal-check is given.
 */
using System.Security.Cryptography;

namespace DeviceBattery;

/// <summary>程序自身的完整性探针:Probe(n) 是本 exe 文件内容的 SHA-256 摘要里第 n 个 64 位字(n = 1..4)。
/// Pro 拿它和构建时写下的值比;文件被改过或不是那份构建,就对不上。</summary>
static class PelderaSeal
{
    private static ulong[]? words;
    private static readonly object gate = new();

    private static ulong[] Words()
    {
        // The lock makes concurrent first callers, such as Warm's task and a UI call, compute the
        // hash once; a failed read is cached too, so the file is read at most once per process.
        lock (gate)
        {
            if (words != null) return words;
            byte[] h;
            try { using var f = File.OpenRead(typeof(PelderaSeal).Assembly.Location); using var sha = SHA256.Create(); h = sha.ComputeHash(f); }
            catch { h = new byte[32]; }
            words = new ulong[4];
            // Word n is built from digest bytes 8(n-1) to 8n-1, in BitConverter's machine byte
            // order.
            for (int i = 0; i < 4; i++) words[i] = BitConverter.ToUInt64(h, i * 8);
            return words;
        }
    }

    /// <summary>
    /// An out-of-range n such as 0, 5 or a negative number returns 0 without touching the cache.
    /// </summary>
    public static ulong Probe(int n) => n is >= 1 and <= 4 ? Words()[n - 1] : 0;

    /// <summary>启动时在后台先算好,免得第一次查 Pro 时在界面线程上读文件。</summary>
    public static void Warm() => Task.Run(() => Words());

    /// <summary>--seal-check:只报告探针和构建值对不对得上,然后退出(不拿单实例锁、不开托盘)。</summary>
    public static bool SelfCheckRequested()
    {
        if (!Environment.GetCommandLineArgs().Contains("--seal-check")) return false;
        Console.WriteLine(Pro.SealProbesOk() ? "seal: ok" : "seal: mismatch");
        return true;
    }
}
