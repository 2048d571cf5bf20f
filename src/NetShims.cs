// Newer .NET calls that Mono 6.8's framework lacks, given to the code as it calls them (PLATFORM.md).
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this type lets init-only setters and records compile on a framework that does not
    /// define it.
    /// </summary>
    static class IsExternalInit { }
}

namespace DeviceBattery
{
    static class NetShims
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// TickCount64 is the 32-bit tick count taken when the class initialises plus the
        /// stopwatch's elapsed time, so it keeps rising where Environment.TickCount would wrap.
        /// </summary>
        static readonly long startTicks = Environment.TickCount;

        extension(Environment)
        {
            public static long TickCount64 => startTicks + clock.ElapsedMilliseconds;
            public static int ProcessId => Process.GetCurrentProcess().Id;
            public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(Convert)
        {
            // BitConverter gives "0A-FF"; removing the dashes yields "0AFF", in upper case.
            public static string ToHexString(byte[] b) => BitConverter.ToString(b).Replace("-", "");
            public static string ToHexString(byte[] b, int offset, int length) => BitConverter.ToString(b, offset, length).Replace("-", "");
            public static byte[] FromHexString(string s)
            {
                // Odd lengths are rejected before parsing; each pair is then parsed in base 16,
                // and Convert.ToByte throws FormatException on a pair such as "0G".
                if (s.Length % 2 != 0) throw new FormatException("odd hex length");
                var r = new byte[s.Length / 2];
                for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
                return r;
            }
        }

        /// <summary>
        /// One Random per thread, seeded from a new Guid's hash. Random instances are not meant to
        /// be shared across threads, and two created close together would otherwise get the same
        /// time-based seed.
        /// </summary>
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
            // Clears the whole array by passing its full length to the three-argument overload.
            public static void Clear(Array a) => Array.Clear(a, 0, a.Length);
        }

        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                // The overwrite flag is emulated by deleting an existing target before the plain
                // two-argument move, which throws when the target exists.
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }

        extension(SHA256)
        {
            // A hasher is created and disposed on every call.
            public static byte[] HashData(byte[] data) { using var h = SHA256.Create(); return h.ComputeHash(data); }
        }

        extension(Stopwatch)
        {
            // Timestamp ticks become TimeSpan ticks through the Frequency ratio; e.g. with
            // Frequency 10,000,000 the factor is 1, and a difference of 5,000,000 is 0.5 s.
            public static TimeSpan GetElapsedTime(long start) => TimeSpan.FromTicks((long)((Stopwatch.GetTimestamp() - start) * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));
        }

        extension(GC)
        {
            // Always zero, so callers see no GC pause time.
            public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
        }

        extension<T>(IEnumerable<T> src)
        {
            public IOrderedEnumerable<T> Order() => src.OrderBy(x => x);
            // Sorts the whole sequence and takes the first element; OrderBy is stable, so ties go
            // to the earliest element, and an empty source gives default.
            public T? MaxBy<K>(Func<T, K> key) => src.OrderByDescending(key).FirstOrDefault();
            public T? MinBy<K>(Func<T, K> key) => src.OrderBy(key).FirstOrDefault();
        }

        extension(Stream s)
        {
            public void ReadExactly(byte[] buf, int offset, int count)
            {
                // Read may return fewer bytes than asked, so this loops until count reaches 0; a
                // zero-byte read before then means the stream ended early.
                while (count > 0)
                {
                    int n = s.Read(buf, offset, count);
                    if (n <= 0) throw new EndOfStreamException();
                    offset += n; count -= n;
                }
            }
            public void ReadExactly(byte[] buf) => s.ReadExactly(buf, 0, buf.Length);
        }

        // ---- inputs / devices-m ----
        extension(string s)
        {
            public IEnumerable<System.Text.Rune> EnumerateRunes()
            {
                for (int i = 0; i < s.Length; i++)
                {
                    // A valid surrogate pair becomes one code point and i skips its low half; a
                    // lone surrogate is passed on as its own value.
                    int v = char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s[i], s[++i]) : s[i];
                    yield return new System.Text.Rune(v);
                }
            }
        }

        extension<T>(IEnumerable<T> src)
        {
            // Pairs the elements with the older result-selector Zip and stops at the end of the
            // shorter sequence.
            public IEnumerable<(T First, U Second)> Zip<U>(IEnumerable<U> second) => src.Zip(second, (a, b) => (a, b));
            public IOrderedEnumerable<T> Order(IComparer<T> comparer) => src.OrderBy(x => x, comparer);
            // Returns the first element, or defaultValue when the sequence is empty.
            public T FirstOrDefault(T defaultValue) { foreach (var x in src) return x; return defaultValue; }
            public T FirstOrDefault(Func<T, bool> predicate, T defaultValue) { foreach (var x in src) if (predicate(x)) return x; return defaultValue; }
        }

        extension(Random r)
        {
            // NextDouble lies in [0,1), so the result lies in [min, max); e.g. min 10, max 20 and
            // a draw of 0.55 give 15.
            public long NextInt64(long min, long max) => min + (long)(r.NextDouble() * (max - min));
        }

        extension(nint)
        {
            public static nint Add(nint p, int offset) => IntPtr.Add(p, offset);
        }

        // ---- shell / licence ----
        extension<T>(IEnumerable<T> src)
        {
            // The first element is kept and replaced only on a strictly greater comparison, so
            // among equal values the first wins; an empty source returns default.
            public T? Max(IComparer<T> comparer) { T? best = default; bool any = false; foreach (var x in src) if (!any || comparer.Compare(x, best!) > 0) { best = x; any = true; } return best; }
        }

        extension(Stopwatch)
        {
            public static TimeSpan GetElapsedTime(long start, long end) => TimeSpan.FromTicks((long)((end - start) * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));
        }

        extension(System.Net.Http.HttpContent c)
        {
            // The token is accepted but not passed on; the read runs to completion.
            public Task<string> ReadAsStringAsync(CancellationToken ct) => c.ReadAsStringAsync();
            public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => c.ReadAsStreamAsync();
        }

        // Mono's WinForms draws at 96 DPI and never moves a window to another DPI.
        extension(System.Windows.Forms.Control c)
        {
            public int DeviceDpi => 96;
        }

        extension(System.Windows.Forms.Form f)
        {
            // Adding or removing a handler is discarded, and the event never fires.
            public EventHandler? DpiChanged { get => null; set { } }
        }

        // Mono's TextBox draws no placeholder: the text is kept and not shown.
        extension(System.Windows.Forms.TextBox t)
        {
            // The text is stored in AccessibleDescription, so setting it replaces any accessible
            // description and reading it returns that text.
            public string PlaceholderText { get => t.AccessibleDescription ?? ""; set => t.AccessibleDescription = value; }
        }

        // .NET Framework's ECDsa signs and verifies in IEEE P1363 form already.
        extension(ECDsa ec)
        {
            // The format argument is ignored and the signature goes straight to the three-argument
            // VerifyData.
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format) => ec.VerifyData(data, signature, hash);
        }

        // keymap: Mono's nint is not IntPtr, so it lacks IntPtr's members
        extension(nint p)
        {
            public long ToInt64() => p;
        }

        // core: Mono's WinForms has one DPI for every control (96 here), so logical units are device units.
        extension(System.Windows.Forms.Control c)
        {
            public int LogicalToDeviceUnits(int v) => v;
            public System.Drawing.Size LogicalToDeviceUnits(System.Drawing.Size s) => s;
        }

        // core: the task, or a TimeoutException once the time is up (the task itself keeps running)
        extension<T>(Task<T> t)
        {
            public async Task<T> WaitAsync(TimeSpan timeout)
            {
                // WhenAny races the task against a delay. If the task finishes first, awaiting it
                // again returns its result or rethrows its own exception.
                if (await Task.WhenAny(t, Task.Delay(timeout)) != t) throw new TimeoutException();
                return await t;
            }
        }

        // devices-0-f: the synchronous HTTP calls ChromaSdkLink makes
        extension(System.Net.Http.HttpClient http)
        {
            // Blocks the calling thread until the send completes; GetResult rethrows the original
            // exception rather than an AggregateException.
            public System.Net.Http.HttpResponseMessage Send(System.Net.Http.HttpRequestMessage req) => http.SendAsync(req).GetAwaiter().GetResult();
        }

        extension(System.Net.Http.HttpContent content)
        {
            public Stream ReadAsStream() => content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }

        // ---- devices-n-z ----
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
        /// <summary>
        /// Win32NT covers every NT-based Windows.
        /// </summary>
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// Omitted parts count as 0 in the Version, so IsWindowsVersionAtLeast(10, 0, 17763) is
        /// true on 10.0.19045.0.
        /// </summary>
        public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0)
            => IsWindows() && Environment.OSVersion.Version >= new Version(major, minor, build, revision);
    }
}

namespace System.Text
{
    /// <summary>One Unicode scalar value (inputs: string.EnumerateRunes).</summary>
    readonly struct Rune
    {
        public Rune(int value) => Value = value;
        public int Value { get; }
        /// <summary>
        /// Turns the code point back into one or two chars; ConvertFromUtf32 throws for a value in
        /// the surrogate range.
        /// </summary>
        public override string ToString() => char.ConvertFromUtf32(Value);
    }
}

namespace System.Runtime.Loader
{
    /// <summary>.NET Framework has no load contexts; the type stands so the startup preload names it (shell).</summary>
    static class AssemblyLoadContext { }
}

namespace System.Runtime.Versioning
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = true)]
    sealed class SupportedOSPlatformGuardAttribute(string platformName) : Attribute { public string PlatformName { get; } = platformName; }   // shell
}

namespace System.Security.Cryptography
{
    enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }   // shell / licence
}

namespace System.Numerics
{
    static class BitOperations
    {
        /// <summary>
        /// Each v &amp;= v - 1 clears the lowest set bit, so the loop runs once per set bit: 0b1011
        /// takes three rounds and returns 3.
        /// </summary>
        public static int PopCount(uint v) { int c = 0; while (v != 0) { v &= v - 1; c++; } return c; }
        public static int PopCount(ulong v) { int c = 0; while (v != 0) { v &= v - 1; c++; } return c; }
        /// <summary>
        /// Zero returns the full width of 32 up front, because the shift loop would never end on
        /// it; otherwise shifts are counted until the low bit is 1, e.g. 8 gives 3.
        /// </summary>
        public static int TrailingZeroCount(uint v) { if (v == 0) return 32; int c = 0; while ((v & 1) == 0) { v >>= 1; c++; } return c; }
        public static int TrailingZeroCount(ulong v) { if (v == 0) return 64; int c = 0; while ((v & 1) == 0) { v >>= 1; c++; } return c; }
        /// <summary>
        /// The bits are reinterpreted as unsigned, so -8 also gives 3.
        /// </summary>
        public static int TrailingZeroCount(int v) => TrailingZeroCount((uint)v);   // devices-m
    }
}

// effects: the platform attribute Fx3Sys.Query carries (net5+); here it only marks the method.
namespace System.Runtime.Versioning
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    sealed class SupportedOSPlatformAttribute(string platformName) : Attribute
    {
        public string PlatformName { get; } = platformName;
    }
}
