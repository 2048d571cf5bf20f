/*
 * Builds and checks fixed-length reports for the receiver and reads a HID interface's container id
 * through cfgmgr32. Command fills a zeroed 63-byte report, while Keyboard, Mode and ColorAck
 * validate specific replies. SpeedNova8KContainer turns an interface path into an instance id,
 * queries the property, and caches only successful reads, so failed reads are retried later.
 */
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>
/// 夜魔 98 HE 2.4G 接收器(0B05:1AD0)的报文(不含 Report ID,63 字节):[0] 命令,参数从 [4] 起。
/// 回包 [0] 命令、[1] 状态 00。A0 回包 [2] 是路由条数(1–14),每条 4 字节从 [4] 起:
/// PID 低、PID 高、通道(2 = 键盘)、目标。27 回包 [4] 是软件控灯开关(SW 0 / 1)。
/// </summary>
internal static class SpeedNova8KProtocol
{
    public const int Len = 63, KeyboardPid = 0x1C12, KeyboardChannel = 2, KeyboardTarget = 4, MaxRoutes = 14;

    /// <summary>
    /// Bytes 1 to 3 stay zero and arguments beyond 59 bytes are dropped; for example Command(0x27)
    /// yields 0x27 followed by 62 zeros.
    /// </summary>
    public static byte[] Command(byte cmd, params byte[] args)
    {
        var p = new byte[Len];
        p[0] = cmd;
        Array.Copy(args, 0, p, 4, Math.Min(args.Length, Len - 4));
        return p;
    }

    /// <summary>A0 路由表里键盘通道上恰好一条,且是 1C12 / 目标 4,没有重复的条目。</summary>
    public static bool Keyboard(byte[] a)
    {
        // The reply must hold every announced route; for example 2 routes need at least 4 + 2*4 =
        // 12 bytes.
        if (a.Length < 8 || a[0] != 0xA0 || a[1] != 0 || a[2] < 1 || a[2] > MaxRoutes || a.Length < 4 + a[2] * 4) return false;
        // The PID is little-endian, low byte first.
        var routes = Enumerable.Range(0, a[2]).Select(i => (Pid: a[4 + i * 4] | a[5 + i * 4] << 8, Channel: a[6 + i * 4], Target: a[7 + i * 4])).ToArray();
        // Exactly repeated route tuples make the table invalid.
        if (routes.Distinct().Count() != routes.Length) return false;
        var kb = routes.Where(r => r.Channel == KeyboardChannel).ToArray();
        return kb.Length == 1 && kb[0].Pid == KeyboardPid && kb[0].Target == KeyboardTarget;
    }

    /// <summary>27 回包:有效时 on = SW 是否为 1。</summary>
    public static bool Mode(byte[] p, out bool on)
    {
        // on is set even when the reply is invalid, so callers must check the return value first.
        on = p.Length > 4 && p[4] == 1;
        return p.Length > 4 && p[0] == 0x27 && p[1] == 0 && p[4] <= 1;
    }

    /// <summary>发色回执 C0 82 n,n 要等于这一包的颗数。</summary>
    public static bool ColorAck(byte[] p, byte count) => p.Length > 2 && p[0] == 0xC0 && p[1] == 0x82 && p[2] == count;
}

/// <summary>
/// 一个 HID 接口所在物理设备的 ContainerId(同一个接收器的各个接口相同):由接口路径得出设备实例号,
/// 经 cfgmgr32 读 DEVPKEY_Device_ContainerId。读不到(或不在 Windows 上)返回 Guid.Empty,下次再读。
/// </summary>
internal static class SpeedNova8KContainer
{
    /// <summary>
    /// Sequential layout matches the native property-key struct that is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct DevPropKey { public Guid Fmtid; public uint Pid; }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey key, out uint type, byte[] buffer, ref uint size, uint flags);

    /// <summary>
    /// Guarded by lock on itself; only non-empty ids are stored, so a failed read is retried on the
    /// next call.
    /// </summary>
    static readonly Dictionary<string, Guid> cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>\\?\hid#vid_0b05&amp;pid_1ad0&amp;mi_00&amp;col01#7&amp;1a2b&amp;0&amp;0000#{guid} → HID\VID_0B05&amp;PID_1AD0&amp;MI_00&amp;COL01\7&amp;1A2B&amp;0&amp;0000</summary>
    internal static string InstanceId(string path)
    {
        // With fewer than three '#' parts, the string is returned as is, without the "\\?\" prefix
        // and not uppercased.
        var s = path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        var parts = s.Split('#');
        return parts.Length < 3 ? s : (parts[0] + "\\" + parts[1] + "\\" + parts[2]).ToUpperInvariant();
    }

    public static Guid Read(string path)
    {
        if (string.IsNullOrEmpty(path)) return Guid.Empty;
        // The lock covers only the lookup, so two threads may query the same path at the same
        // time; both store the same result.
        lock (cache) if (cache.TryGetValue(path, out var g)) return g;
        var id = Guid.Empty;
        try
        {
            var key = new DevPropKey { Fmtid = new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), Pid = 2 };
            var buf = new byte[16]; uint size = 16;
            // The size must come back as 16 so the buffer holds a complete GUID; any nonzero
            // return code leaves the id empty.
            if (CM_Locate_DevNodeW(out var dev, InstanceId(path), 0) == 0 && CM_Get_DevNode_PropertyW(dev, ref key, out _, buf, ref size, 0) == 0 && size == 16)
                id = new Guid(buf);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        if (id != Guid.Empty) lock (cache) cache[path] = id;
        return id;
    }
}
