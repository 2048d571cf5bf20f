/*
 * Lists Raw Input keyboards with their device interface paths, then turns each path into a
 * KMDevice by parsing VID/PID from it. A built-in keyboard whose path has no VID/PID falls back to
 * BuiltinKeyboard's VID:PID.
 */
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>Raw Input 里的键盘:设备名(设备接口路径)和 VID/PID。</summary>
internal static class KMRaw
{
    const uint RIDI_DEVICENAME = 0x20000007, RIM_TYPEKEYBOARD = 1;

    /// <summary>设备句柄 → 设备名;读不到是空串。</summary>
    public static string Name(nint dev)
    {
        // The first call, with no buffer, only reports the needed length; the second call fills
        // the buffer.
        uint n = 0;
        // The size comes back in UTF-16 characters.
        GetRawInputDeviceInfo(dev, RIDI_DEVICENAME, 0, ref n);
        if (n == 0) return "";
        // n counts characters, so the buffer takes n × 2 bytes.
        nint p = Marshal.AllocHGlobal((int)n * 2);
        try { return GetRawInputDeviceInfo(dev, RIDI_DEVICENAME, p, ref n) > 0 ? Marshal.PtrToStringUni(p) ?? "" : ""; }
        finally { Marshal.FreeHGlobal(p); }
    }

    static List<(nint Handle, string Path)> Keyboards()
    {
        uint n = 0, size = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        // The first call, with no array, only fills n with the device count.
        GetRawInputDeviceList(null, ref n, size);
        var list = new RAWINPUTDEVICELIST[n];
        // uint.MaxValue is the failure return. Both that and zero devices give an empty list.
        if (n == 0 || GetRawInputDeviceList(list, ref n, size) == uint.MaxValue) return new();
        return list.Take((int)n).Where(d => d.dwType == RIM_TYPEKEYBOARD).Select(d => (d.hDevice, Name(d.hDevice))).ToList();
    }

    /// <summary>所有 Raw Input 键盘的设备名(诊断用)。</summary>
    public static IEnumerable<string> AllPaths() => Keyboards().Select(k => k.Path);

    /// <summary>插着的键盘:设备名里有 VID/PID 的,加上认得出 VID/PID 的内置键盘。</summary>
    public static List<KMDevice> List()
    {
        var r = new List<KMDevice>();
        foreach (var (h, path) in Keyboards())
        {
            var vp = KMDevice.Parse(path);
            if (vp == null && BuiltinKeyboard.IsBuiltin(path) && BuiltinKeyboard.Vp is { } b)
                vp = KMDevice.Parse("VID_" + b.Replace(":", "&PID_"));
            // Keyboards with no readable VID/PID are left out.
            if (vp is var (vid, pid)) r.Add(new KMDevice(h, vid, pid, path));
        }
        return r;
    }

    [StructLayout(LayoutKind.Sequential)] struct RAWINPUTDEVICELIST { public nint hDevice; public uint dwType; }
    [DllImport("user32.dll")] static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[]? list, ref uint n, uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")] static extern uint GetRawInputDeviceInfo(nint dev, uint cmd, nint data, ref uint size);
}
