/*
 * Maps a Raw Input keyboard device path to the product name of the HID interface it belongs to.
 * Both paths are normalised, and they are compared with the trailing class GUID removed.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>Raw Input 的键盘设备名 → 同一个 HID 接口的产品名(认撞号的键盘用)。</summary>
internal static class RawInputProduct
{
    /// <summary>有的系统给的设备名以 \??\ 开头,换成能打开的 \\?\。</summary>
    public static string Normalize(string path)
        => path.StartsWith(@"\??\", StringComparison.Ordinal) ? @"\\?\" + path.Substring(4) : path;

    // 键盘集合和 HID 接口的路径只差结尾的接口类 {GUID},比的时候去掉、不分大小写
    static string Key(string path)
    {
        var p = Normalize(path ?? "").ToUpperInvariant();
        // Example: "...#7&ABC&0&0000#{GUID}" is cut to "...#7&ABC&0&0000"; a path with no "#{", or
        // with it at index 0, is kept whole.
        int i = p.LastIndexOf("#{", StringComparison.Ordinal);
        return i > 0 ? p.Substring(0, i) : p;
    }

    /// <summary>读产品名;读不到是 null,detail 说明怎么读的 / 为什么没读到。</summary>
    public static string? Read(string path, out string detail)
    {
        if (string.IsNullOrEmpty(path)) { detail = "没有设备名"; return null; }
        try
        {
            var key = Key(path);
            // The first HID device whose trimmed path matches is used.
            var d = DeviceList.Local.GetHidDevices().FirstOrDefault(x => Key(x.DevicePath) == key);
            if (d == null) { detail = "HID 设备里没找到这个接口"; return null; }
            var name = HidName.Norm(d.GetProductName());
            detail = "HID 产品名";
            // A name that normalises to nothing counts as not found, while detail still reads as
            // an HID product name.
            return name == "" ? null : name;
        }
        catch (Exception e) { detail = $"读产品名失败 0x{e.HResult:X8}"; return null; }
    }
}
