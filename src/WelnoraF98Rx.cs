using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 狼蛛 F98 Pro (画师版) 自带 2.4G 接收器（VID 0x05AC / PID 0x024F）。同 VID/PID 被其它设备复用，得靠产品名剔除。
/// 用的是 usage page 0xFF60 的接口。
/// </summary>
internal static class WelnoraF98Rx
{
    public const int Vid = 0x05AC, Pid = 0x024F;

    static readonly string[] DonglePrefixes =
    {
        "PD100M", "RS2(R)", "RX870",
    };

    /// <summary>同 VID/PID 的其它设备按产品名剔除。</summary>
    public static bool Excluded(string product)
    {
        var n = HidName.Norm(product).ToUpperInvariant();
        // An empty or unreadable name is not excluded, so Find still accepts such an interface if
        // it has the 0xFF60 page.
        if (n.Length == 0) return false;
        if (n is "INFI100" or "2.4G WIRELESS KEYBOARD" or "2.4G DONGLE") return true;

        if (n.Contains("KB87") || n.Contains("S87") || n.Contains("F108") || n.Contains("F99")
            || n.Contains("AMG65") || n.Contains("GS30") || n.Contains("GS31")
            || n.Contains("GLOW75") || n.Contains("ZH980")) return true;

        return DonglePrefixes.Any(n.StartsWith);
    }

    /// <summary>33 字节报告，payload 从第 1 字节起。</summary>
    public static byte[] Packet(params byte[] p)
    {
        var buf = new byte[33];                      // [0] report id, [1..31] payload, [32] checksum
        Array.Copy(p, 0, buf, 1, Math.Min(31, p.Length));
        int sum = 0;
        // Payload past 31 bytes is dropped and byte 0 stays report id 0. The checksum is the low
        // byte of bytes 1..31, e.g. Packet(0x20, 0x01) puts 0x21 in byte 32.
        for (int i = 1; i <= 31; i++) sum += buf[i];
        buf[32] = (byte)sum;
        return buf;
    }

    /// <summary>[0x20,0x01,x,pct,...]；pct 须在 1..100，0 不算有效读数。</summary>
    public static int? Pct(byte[] r) =>
        r != null && r.Length >= 4 && r[0] == 0x20 && r[1] == 0x01 && r[3] > 0 && r[3] <= 100 ? r[3] : null;

    /// <summary>
    /// 主动问一次接收器电量，最多发三次，每次等 600 ms；没有应答时返回空。
    /// </summary>
    public static List<BatteryReading> ReadBattery()
    {
        var dev = Find();
        if (dev == null) { Diag = "没有狼蛛接收器"; return new(); }
        try
        {
            using var u = dev.Open();
            // The short read timeout lets the loop recheck its 600 ms deadline; a timed-out read
            // is simply retried.
            u.ReadTimeout = 100; u.WriteTimeout = 300;
            // The buffer grows to the device's output length; the 33-byte packet sits at the start
            // and the rest stays zero.
            var w = new byte[Math.Max(33, dev.GetMaxOutputReportLength())];
            Array.Copy(Packet(0x20, 0x01), w, 33);
            var r = new byte[Math.Max(65, dev.GetMaxInputReportLength())];
            for (int attempt = 0; attempt < 3; attempt++)
            {
                u.Write(w);
                var until = DateTime.UtcNow.AddMilliseconds(600);
                while (DateTime.UtcNow < until)
                {
                    int n; try { n = u.Read(r); } catch (TimeoutException) { continue; }
                    // Byte 0 of a read is the report id, so a payload needs n > 1, and r[1..n]
                    // hands Pct the payload alone.
                    if (n <= 1) continue;
                    if (Pct(r[1..n]) is int p) { Diag = $"电量{p}%"; return new() { new("f98", "F98Pro V3", p, false, DateTime.Now) }; }
                }
            }
            Diag = "接收器没有应答(键盘可能在休眠)";
        }
        catch (Exception e) { Diag = "读取失败: " + e.Message; }
        return new();
    }

    public static string Diag = "(未扫描)";

    /// <summary>找第一个未被剔除且带 usage page 0xFF60 的接口。</summary>
    public static HidDevice? Find()
    {
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            {
                string p = "";
                try { p = d.GetProductName() ?? ""; } catch { }
                if (!Excluded(p) && Ff60(d)) return d;
            }
        }
        catch { }
        return null;
    }

    static bool Ff60(HidDevice d)
    {
        try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => (u >> 16) == 0xFF60)); }
        catch { return false; }
    }

    public static bool Present() => Find() != null;
}
