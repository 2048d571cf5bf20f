// Newer .NET calls that Mono 6.8's framework lacks, given to the code as it calls them (PLATFORM.md).
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    static class IsExternalInit { }
}

namespace DeviceBattery
{
    static class NetShims
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly long startTicks = Environment.TickCount;

        extension(Environment)
        {
            public static long TickCount64 => startTicks + clock.ElapsedMilliseconds;
            public static int ProcessId => Process.GetCurrentProcess().Id;
            public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] b) => BitConverter.ToString(b).Replace("-", "");
            public static string ToHexString(byte[] b, int offset, int length) => BitConverter.ToString(b, offset, length).Replace("-", "");
            public static byte[] FromHexString(string s)
            {
                if (s.Length % 2 != 0) throw new FormatException("odd hex length");
                var r = new byte[s.Length / 2];
                for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
                return r;
            }
        }

        [ThreadStatic] static Random? shared;
        extension(Random)
        {
            public static Random Shared => shared ??= new Random(Guid.NewGuid().GetHashCode());
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(Math)
        {
            public static double Tau => 2 * Math.PI;
        }

        extension(Array)
        {
            public static void Clear(Array a) => Array.Clear(a, 0, a.Length);
        }

        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] data) { using var h = SHA256.Create(); return h.ComputeHash(data); }
        }

        extension(Stopwatch)
        {
            public static TimeSpan GetElapsedTime(long start) => TimeSpan.FromTicks((long)((Stopwatch.GetTimestamp() - start) * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));
        }

        extension(GC)
        {
            public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
        }

        extension<T>(IEnumerable<T> src)
        {
            public IOrderedEnumerable<T> Order() => src.OrderBy(x => x);
            public T? MaxBy<K>(Func<T, K> key) => src.OrderByDescending(key).FirstOrDefault();
            public T? MinBy<K>(Func<T, K> key) => src.OrderBy(key).FirstOrDefault();
        }

        extension(Stream s)
        {
            public void ReadExactly(byte[] buf, int offset, int count)
            {
                while (count > 0)
                {
                    int n = s.Read(buf, offset, count);
                    if (n <= 0) throw new EndOfStreamException();
                    offset += n; count -= n;
                }
            }
            public void ReadExactly(byte[] buf) => s.ReadExactly(buf, 0, buf.Length);
        }

        // devices-n-z
        extension(Convert)
        {
            public static string ToHexString(ReadOnlySpan<byte> b) => BitConverter.ToString(b.ToArray()).Replace("-", "");
        }
    }
}

namespace System
{
    static class OperatingSystem
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0)
            => IsWindows() && Environment.OSVersion.Version >= new Version(major, minor, build, revision);
    }
}

namespace System.Numerics
{
    static class BitOperations
    {
        public static int PopCount(uint v) { int c = 0; while (v != 0) { v &= v - 1; c++; } return c; }
        public static int PopCount(ulong v) { int c = 0; while (v != 0) { v &= v - 1; c++; } return c; }
        public static int TrailingZeroCount(uint v) { if (v == 0) return 32; int c = 0; while ((v & 1) == 0) { v >>= 1; c++; } return c; }
        public static int TrailingZeroCount(ulong v) { if (v == 0) return 64; int c = 0; while ((v & 1) == 0) { v >>= 1; c++; } return c; }
        public static int LeadingZeroCount(uint v) { int c = 0; for (uint m = 0x80000000; m != 0 && (v & m) == 0; m >>= 1) c++; return c; }
        public static int Log2(uint v) => 31 - LeadingZeroCount(v | 1);
    }
}
