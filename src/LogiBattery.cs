using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 罗技无线鼠标/无线键盘读电量 —— HID++ 2.0(纯 HidSharp,不依赖厂商软件)。
/// 接收器机搜 characteristic 0xFF00,在那条接口上按 ReportID 0x11 通信,
/// 对每个槽位问 0x1004(UNIFIED_BATTERY) / 0x1000(BATTERY_STATUS) / 0x1001(VOLTAGE)。
/// </summary>
internal static class LogiBattery
{
    /// <summary>最近一次扫描的诊断摘要,便于在 [设备] 页查看。</summary>
    public static string Diag = "(未扫描)";

    /// <summary>LIPO 放电曲线(4.186V=满,3.579V=0%)。</summary>
    private static readonly (int mv, int pct)[] Curve =
    {
        (4186, 100), (4067, 90), (3989, 80), (3922, 70), (3859, 60),
        (3811, 50), (3753, 40), (3717, 30), (3671, 20), (3646, 10), (3579, 0),
    };

    private const byte SW = 0x05;

    public static int PercentFromMillivolts(int mv)
    {
        // Readings outside the curve clamp to 100 or 0.
        if (mv >= Curve[0].mv) return 100;
        if (mv <= Curve[^1].mv) return 0;
        for (var i = 0; i < Curve.Length - 1; i++)
        {
            var (hi, pctHi) = Curve[i];
            var (lo, pctLo) = Curve[i + 1];
            if (mv <= hi && mv >= lo)
                return (int)Math.Round(pctLo + (double)(mv - lo) / (hi - lo) * (pctHi - pctLo), MidpointRounding.AwayFromZero);
        }
        return 0;
    }

    /// <summary>罗技 HID++ 接口(VID 046D、Usage Page 0xFF00、收发都有 ReportID 0x11 的 20 字节报文)。</summary>
    private static IEnumerable<HidDevice> Interfaces() =>
        DeviceList.Local.GetHidDevices(vendorID: 0x046D).Where(d =>
        {
            try
            {
                var rd = d.GetReportDescriptor();
                // The high 16 bits of a usage value are its usage page. A descriptor that fails to
                // parse excludes that interface.
                return rd.DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => (u >> 16) == 0xFF00))
                    && rd.OutputReports.Any(r => r.ReportID == 0x11 && r.Length == 20)
                    && rd.InputReports.Any(r => r.ReportID == 0x11 && r.Length == 20);
            }
            catch { return false; }
        });

    public static List<BatteryReading> Scan()
    {
        var log = new List<string>();
        var list = new List<BatteryReading>();
        try
        {
            var ifaces = Interfaces().ToArray();
            log.Add($"HID++ 接口 {ifaces.Length} 个");
            foreach (var d in ifaces)
            {
                // G515 接收器被灯光会话占用时,不再打开,沿用链路读到的电量。
                if (G813Link.OwnsReceiver(d.DevicePath))
                {
                    log.Add("G515 灯光会话使用中,沿用链路读到的电量");
                    continue;
                }

                HidStream st;
                try { st = d.Open(); }
                catch { log.Add("打开接口失败"); continue; }
                using var s = new Session(st);
                // Two ping tries per slot keep empty slots cheap to skip.
                for (byte i = 1; i <= 6; i++)
                {
                    if (!s.Alive(i, 2)) continue;
                    var bat = s.Battery(i);
                    if (bat == null) { log.Add($"设备{i}读电量失败"); continue; }
                    var name = s.Name(i) ?? L10n.L("无线设备 {0}", i);
                    if (name.Contains("G515", StringComparison.OrdinalIgnoreCase)) G813Link.G515Name = name;
                    var low = name.ToLowerInvariant();
                    log.Add($"设备{i} {name} {bat.Value.percent}%");
                    list.Add(new BatteryReading(
                        Source: $"hidpp:{name}",
                        DeviceName: name,
                        Percent: Math.Clamp(bat.Value.percent, 0, 100),
                        Charging: bat.Value.charging,
                        ObservedAt: DateTime.Now,
                        IsMouse: low.Contains("mouse") || low.Contains("mx")));
                }
            }
        }
        catch (Exception e) { log.Add("出错:" + e.Message); }
        // Diag is replaced on every scan, including after an exception.
        Diag = string.Join(" | ", log);
        return list;
    }

    private sealed class Session : IDisposable
    {
        private readonly HidStream s;
        private readonly byte[] buf = new byte[64];

        public Session(HidStream s)
        {
            this.s = s;
            s.ReadTimeout = 100;
            s.WriteTimeout = 300;
        }
        public void Dispose() { try { s.Dispose(); } catch { } }

        /// <summary>HID++ 2.0 短报文调用。dev: 设备槽位 1-6。</summary>
        public byte[]? Call(byte dev, byte feat, byte fn, byte[]? p = null, int timeoutMs = 700)
        {
            var r = new byte[20];
            // Byte 3 packs the function index in the high nibble and the software id SW in the low
            // nibble, e.g. fn 1 gives 0x15. Replies echo this byte, which is how responses are
            // matched to this request.
            r[0] = 0x11; r[1] = dev; r[2] = feat; r[3] = (byte)((fn << 4) | SW);
            if (p != null) Array.Copy(p, 0, r, 4, Math.Min(16, p.Length));
            try { s.Write(r); } catch { return null; }
            // An overall deadline for the call. Each Read gives up after ReadTimeout (100 ms) and
            // the loop retries until timeoutMs has passed.
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                int n;
                try { n = s.Read(buf); }
                catch (TimeoutException) { continue; }
                catch { return null; }
                // Skip reports for another slot, or carrying another function/software byte, and
                // keep reading until the deadline.
                if (n < 5 || buf[0] != 0x11 || buf[1] != dev || buf[3] != r[3]) continue;
                // Feature index 0xFF marks an HID++ error reply, so fail at once instead of
                // waiting.
                if (buf[2] == 0xFF) return null;      // HID++ 错误应答
                if (buf[2] != feat) continue;
                // Drop the 4-byte header; a 20-byte report yields 16 payload bytes.
                return buf.Skip(4).Take(n - 4).ToArray();
            }
            return null;
        }

        /// <summary>IRoot 0x0000 getFeature</summary>
        public byte? Feature(byte dev, ushort fid)
        {
            var a = Call(dev, 0x00, 0x00, new byte[] { (byte)(fid >> 8), (byte)fid, 0 });
            // Index 0 is IRoot itself, so a reply of 0 means the feature is absent.
            return a is { Length: > 0 } && a[0] != 0 ? a[0] : null;
        }

        /// <summary>ping,回显 0x5A = 有应答。快速探测用的。</summary>
        public bool Alive(byte dev, int tries)
        {
            for (var k = 0; k < tries; k++)
            {
                var r = Call(dev, 0x00, 0x01, new byte[] { 0, 0, 0x5A }, 500);
                // The ping echoes the third parameter byte. Getting 0x5A back proves a device
                // answers in this slot.
                if (r is { Length: >= 3 } && r[2] == 0x5A) return true;
            }
            return false;
        }

        /// <summary>0x0005 设备名:先取名字长度,再逐段读取(每段至多 16 字节,去掉 00)。</summary>
        public string? Name(byte dev)
        {
            var f = Feature(dev, 0x0005);
            if (f == null) return null;
            var nlen = Call(dev, f.Value, 0x00);
            if (nlen is not { Length: > 0 }) return null;
            var name = new List<byte>();
            // The first reply byte is the name length. The 64-byte cap bounds the loop even if a
            // large length is reported.
            while (name.Count < nlen[0] && name.Count < 64)
            {
                // The offset is the byte count read so far, so each request continues where the
                // last one ended.
                var part = Call(dev, f.Value, 0x01, new[] { (byte)name.Count });
                if (part is null) break;
                var chunk = part.Take(16).Where(b => b != 0).ToArray();
                // A chunk of only padding ends the loop rather than repeating the same request.
                if (chunk.Length == 0) break;
                name.AddRange(chunk);
            }
            return name.Count == 0 ? null : System.Text.Encoding.UTF8.GetString(name.ToArray());
        }

        /// <summary>电量。依次尝试 0x1004、0x1000、0x1001。
        /// percentFromMillivolts(0) = 0,会报 0% 并误报低电,所以 mv ≤ 1000 一律丢弃。</summary>
        public (int percent, string? extra, bool pct, bool charging)? Battery(byte dev)
        {
            var ubat = Feature(dev, 0x1004);
            if (ubat != null)
            {
                var r = Call(dev, ubat.Value, 0x01);
                if (r is { Length: >= 3 })
                    return (r[0], null, false, false);
            }
            var bs = Feature(dev, 0x1000);
            if (bs != null)
            {
                var r = Call(dev, bs.Value, 0x00);
                if (r is { Length: >= 1 })
                    return (r[0], null, false, false);
            }
            var vo = Feature(dev, 0x1001);
            if (vo != null)
            {
                var r = Call(dev, vo.Value, 0x00);
                if (r is { Length: >= 2 })
                {
                    // Big-endian millivolts, e.g. 0x0F 0xA0 = 4000 mV.
                    var mv = (r[0] << 8) | r[1];
                    if (mv <= 1000) return null;         // 0mV/未上报,决不当成电量
                    return (PercentFromMillivolts(mv), $"{mv / 1000.0:F3} V", true, false);
                }
            }
            return null;
        }
    }
}
