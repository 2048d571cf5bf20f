/*
 * Talks to the PawnIO kernel driver from user mode. The device is opened with NtOpenFile, and
 * every request is a buffered DeviceIoControl on that handle. Load reads a module blob from an
 * embedded resource, opens the device and sends the blob with the load code; on success the
 * returned instance keeps the handle, and its Exec calls named module functions with u64 arguments
 * and results. DriverVersion opens its own short-lived handle. Installed only looks for the
 * service registry key. Dispose releases the handle, so Exec needs a loaded instance that has not
 * been disposed.
 */
namespace DeviceBattery;

using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

// PawnIO 驱动的用户态:打开驱动设备 \Device\PawnIO、加载模块、
// 按名字调用模块函数(名字 32 字节 NUL 补齐,参数 / 返回 u64)。
sealed class PawnModule : IDisposable
{
    const uint DevType = 0x0000A1B2;
    /// <summary>
    /// Control codes come from Ctl, for example Ctl(0x821) = 0xA1B20000 | 0x2084 = 0xA1B22084.
    /// </summary>
    static readonly uint IoctlLoad = Ctl(0x821), IoctlExec = Ctl(0x841), IoctlVersion = Ctl(0x861);
    /// <summary>
    /// Device handle owned by this instance; null after Dispose.
    /// </summary>
    SafeFileHandle h;

    // DevType<<16 | fn<<2(访问 FILE_ANY_ACCESS=0、方法 METHOD_BUFFERED=0)
    static uint Ctl(uint fn) => 0xA1B20000u | (fn << 2);

    [StructLayout(LayoutKind.Sequential)]
    struct UNICODE_STRING { public ushort Length, MaximumLength; public nint Buffer; }
    [StructLayout(LayoutKind.Sequential)]
    struct OBJECT_ATTRIBUTES
    {
        public int Length; public nint RootDirectory, ObjectName;
        public uint Attributes; public nint SecurityDescriptor, SecurityQualityOfService;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct IO_STATUS_BLOCK { public nint Status, Information; }
    [DllImport("ntdll.dll")]
    static extern int NtOpenFile(out SafeFileHandle h, uint access, ref OBJECT_ATTRIBUTES oa,
        out IO_STATUS_BLOCK iosb, uint share, uint options);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inLen,
        byte[] outBuf, int outLen, out int ret, nint ov);

    public static bool Installed
    {
        get
        {
            // Checks only that the service key exists under HKLM, not that the driver is running;
            // any registry exception counts as not installed.
            try { using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"); return k != null; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Returns the raw NTSTATUS from NtOpenFile; the handle is usable only when this is 0.
    /// </summary>
    static int OpenDevice(out SafeFileHandle handle)
    {
        var name = Marshal.StringToHGlobalUni(@"\Device\PawnIO");
        var us = Marshal.AllocHGlobal(Marshal.SizeOf<UNICODE_STRING>());
        try
        {
            // Length is in bytes without the terminator: 14 characters give 28, and MaximumLength
            // 30 leaves room for the NUL that StringToHGlobalUni writes.
            Marshal.StructureToPtr(new UNICODE_STRING
            {
                Length = (ushort)(@"\Device\PawnIO".Length * 2),
                MaximumLength = (ushort)(@"\Device\PawnIO".Length * 2 + 2), Buffer = name,
            }, us, false);
            var oa = new OBJECT_ATTRIBUTES
            {
                Length = Marshal.SizeOf<OBJECT_ATTRIBUTES>(), ObjectName = us, Attributes = 0x40 /*OBJ_CASE_INSENSITIVE*/,
            };
            // FILE_SHARE_READ|WRITE|DELETE / FILE_SYNCHRONOUS_IO_NONALERT:同步 ioctl
            return NtOpenFile(out handle, 0xC0100000, ref oa, out _, 7, 0x20);
        }
        finally { Marshal.FreeHGlobal(us); Marshal.FreeHGlobal(name); }
    }

    public static string DriverVersion() // PawnIO 驱动版本;打不开返回 null
    {
        var r = OpenDevice(out var h);
        if (r != 0) return null;
        using (h)
        {
            var o = new byte[4];
            // Needs at least 4 returned bytes, and the first three are printed high to low, so
            // bytes 03 02 01 xx give "1.2.3"; any failure gives null.
            return DeviceIoControl(h, IoctlVersion, null, 0, o, 4, out int n, 0) && n >= 4 ? $"{o[2]}.{o[1]}.{o[0]}" : null;
        }
    }

    // 已加载的模块名(资源 pawnio.<模块名>)
    public string Module;

    public static PawnModule Load(string module, out string err)
    {
        err = null;
        byte[] blob;
        using (var s = typeof(PawnModule).Assembly.GetManifestResourceStream("pawnio." + module))
        {
            // A missing resource fails before the device is touched.
            if (s == null) { err = "程序里缺少模块 " + module; return null; }
            blob = new byte[s.Length];
            Compat.ReadExactly(s, blob);
        }
        var r = OpenDevice(out var h);
        if (r != 0)
        {
            // Access denied and two not-found codes get their own text; any other status is shown
            // in hex.
            err = (uint)r switch
            {
                0xC0000022 => "拒绝访问（需要管理员权限）",
                0xC0000034 or 0xC000003A => "找不到 PawnIO 驱动（没装，或装完还没重启 / 驱动没运行）",
                _ => $"打不开 PawnIO（NTSTATUS 0x{r:X8}）",
            };
            h?.Dispose();
            return null;
        }
        // The whole blob is the input buffer with no output; on failure the handle is closed, so
        // no half-loaded instance is returned.
        if (!DeviceIoControl(h, IoctlLoad, blob, blob.Length, null, 0, out _, 0))
        {
            var w = Marshal.GetLastWin32Error();
            err = w == 50 ? "这台电脑没有这种 SMBus 控制器" : $"模块装入失败（Win32 错误 {w}）";
            h.Dispose();
            return null;
        }
        return new PawnModule { h = h, Module = module };
    }

    // 名字最多 31 字节 + NUL(名字区是 32 字节)
    public bool Exec(string fn, ulong[] inp, int outN, out ulong[] outp, out int err)
    {
        // Input layout is a zero-filled 32-byte name area, then each argument as 8 bytes; two
        // arguments give 48 bytes, at offsets 32 and 40.
        var inBuf = new byte[32 + inp.Length * 8];
        // At most 31 characters are copied, so byte 31 always stays 0 as the terminator.
        Encoding.ASCII.GetBytes(fn, 0, Math.Min(fn.Length, 31), inBuf, 0);
        for (int i = 0; i < inp.Length; i++) BitConverter.GetBytes(inp[i]).CopyTo(inBuf, 32 + i * 8);
        // The buffer is at least 8 bytes, but when outN is 0 a null buffer with length 0 is
        // passed.
        var outBuf = new byte[Math.Max(outN, 1) * 8];
        outp = new ulong[outN];
        if (!DeviceIoControl(h, IoctlExec, inBuf, inBuf.Length, outN > 0 ? outBuf : null, outN * 8, out int ret, 0))
        {
            err = Marshal.GetLastWin32Error();
            return false;
        }
        // Only whole u64 values that were actually returned are copied: with outN 2 and ret 8,
        // outp[0] is filled and outp[1] stays 0.
        for (int i = 0; i < outN && (i + 1) * 8 <= ret; i++) outp[i] = BitConverter.ToUInt64(outBuf, i * 8);
        err = 0;
        return true;
    }
    public void Dispose() { h?.Dispose(); h = null; }
}

sealed class RamSafetyException : Exception
{
    public RamSafetyException(string m) : base(m) { }
}
