namespace DeviceBattery;

using System.IO;
using System.Text.Json;
using HidSharp;

// ENDORFY Omnis ARGB · VV2 私有协议。
// USB 3299:0012 有线；104 灯按 wire 编号写入，发帧前先读矩阵尺寸（回包 0xAA55 后的 byte13）。
// 每包 64 字节，byte1/2 为 byte3 起的累加校验；ACK 须回显 cmd、长度与 offset。
internal static class EndorfyOmnis {
    public const string Id = "endorfy-omnis", Map = "tuner_endorfy_omnis_map.json";
    static int[] LoadWire() {
        using var s = KeyMap.Resource(Map);
        using var d = JsonDocument.Parse(s);
        return d.RootElement.GetProperty("keys").EnumerateArray().Select(k => k.GetProperty("wire").GetInt32()).ToArray();
    }
    /// <summary>
    /// This is read once when the type is first used, and a missing resource or key throws at that
    /// point. Entry i is the wire slot of the i-th key in the map.
    /// </summary>
    public static readonly int[] Wire = LoadWire();
    public static readonly Board Board = new() {
        Id = Id, Title = "ENDORFY Omnis · 有线测试",
        DeviceTag = "VID_3299&PID_0012", P = $"lights.{Id}.", Leds = 104,
        Keys = CMK87.Load(Map).Item1,
        Present = () => Find() != null, MakeLink = () => new EndorfyOmnisLink() };

    public static byte[] Request(byte cmd, int length = 0, int offset = 0, byte[]? data = null) {
        // Only three packet shapes are built: the size query (3, length 7), a pixel chunk (18,
        // 1..56 bytes ending at or before byte 765), and the end packet (19). Anything else throws
        // before a byte is written.
        if ((cmd != 3 || length != 7 || offset != 0 || data != null) &&
            (cmd != 18 || length < 1 || length > 56 || data == null || data.Length != length || offset < 0 || offset + length > 765) &&
            (cmd != 19 || length != 0 || offset != 0 || data != null)) throw new ArgumentException("Omnis RGB request");
        var p = new byte[64]; p[0] = 4; p[3] = cmd; p[4] = (byte)length;
        p[5] = (byte)offset; p[6] = (byte)(offset >> 8);
        data?.CopyTo(p, 8);
        // The sum of bytes 3..63 fits in 16 bits (at most 61*255 = 15555). Example: packet 19 with
        // no data sums to 19, so byte1=19 and byte2=0.
        int sum = p[3..].Sum(x => x); p[1] = (byte)sum; p[2] = (byte)(sum >> 8);
        return p;
    }
    public static bool Ack(byte[] p, byte[] r, int n) => n == 64 && r[0] == 4 &&
        r[3] == p[3] && r[4] == p[4] && r[5] == p[5] && r[6] == p[6] && r[7] == 0;
    public static int MapSize(byte[] reply) =>
        reply.Length == 64 && reply[8] == 170 && reply[9] == 85 && reply[13] > Wire.Max() ? reply[13] : 0;
    public static IEnumerable<byte[]> Frame(byte[] rgb, int size) {
        // 765 = 255*3, so size ≤ 255 keeps every chunk within Request's offset limit. Example:
        // size 128 gives 384 bytes, which is 7 packets with the last one 48 bytes long.
        if (size <= Wire.Max() || size > 255 || rgb.Length < Wire.Length * 3) throw new ArgumentException("Omnis matrix size");
        var pixels = new byte[size * 3];
        // Slots that no key maps to stay black.
        for (int i = 0; i < Wire.Length; i++) Array.Copy(rgb, i * 3, pixels, Wire[i] * 3, 3);
        for (int off = 0; off < pixels.Length; off += 56) {
            var chunk = pixels.Skip(off).Take(56).ToArray();
            yield return Request(18, chunk.Length, off, chunk);
        }
    }
    // 只认 mi_01 接口上带厂商用途页 0xFF1C、报告 ID 4 长 64 的输入与输出。
    public static HidDevice? Find() {
        try {
            // If more than one interface matches, SingleOrDefault throws. The catch then reports
            // the keyboard as absent.
            return DeviceList.Local.GetHidDevices(0x3299, 0x12).SingleOrDefault(d => {
                if (!d.DevicePath.Contains("mi_01", StringComparison.OrdinalIgnoreCase)) return false;
                var descriptor = d.GetReportDescriptor();
                return descriptor.DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => u >> 16 == 0xFF1C)) &&
                    descriptor.InputReports.Any(r => r.ReportID == 4 && r.Length == 64) &&
                    descriptor.OutputReports.Any(r => r.ReportID == 4 && r.Length == 64);
            });
        } catch { return null; }
    }
}

internal sealed class EndorfyOmnisLink : IFrameLink {
    public bool TypingYieldUsesActivity => true;
    public int FrameMs => TypingYieldWindow.Active(EndorfyOmnis.Id) ? 40 : 34;
    HidStream? stream; string? path; int matrix; bool active; DateTime retry; readonly object gate = new();
    public bool Connected => stream != null && matrix > 0;
    public string OfflineNote => "请插线连接并退出原厂驱动";
    byte[] Query(byte[] p) {
        // Writes and replies on this device path are serialized with any other user of the same
        // path.
        lock (DevGate.Io(path!)) {
            stream!.Write(p);
            var end = DateTime.UtcNow.AddMilliseconds(240);
            var report = new byte[Math.Max(64, stream.Device.GetMaxInputReportLength())];
            while (DateTime.UtcNow < end) {
                stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                // Reports that do not echo this request are dropped and the read repeats until the
                // 240 ms deadline.
                if (EndorfyOmnis.Ack(p, report, stream.Read(report))) return report;
            }
            throw new IOException("Omnis response timeout");
        }
    }
    public bool Send(byte[] rgb) {
        lock (gate) try {
            if (rgb == null || rgb.Length < 104 * 3) return false;
            if (!Connected) {
                // Reconnect attempts are limited to one every 2 s. After an exception the wait is
                // 3 s.
                if (DateTime.UtcNow < retry) return false;
                retry = DateTime.UtcNow.AddSeconds(2);
                var d = EndorfyOmnis.Find(); if (d == null) return false;
                stream = d.Open(); stream.WriteTimeout = 350;
                path = d.DevicePath; DevGate.Claim(path, EndorfyOmnis.Id);
                matrix = EndorfyOmnis.MapSize(Query(EndorfyOmnis.Request(3, 7)));
                if (matrix == 0) { Close(); return false; }
            }
            // Marks that frames went out, so Close sends packet 19 before dropping the stream.
            active = true;
            foreach (var p in EndorfyOmnis.Frame(rgb, matrix)) Query(p);
            return true;
        } catch (Exception x) {
            System.Diagnostics.Trace.WriteLine(x);
            Close(); retry = DateTime.UtcNow.AddSeconds(3); return false;
        }
    }
    void Close() {
        if (active && stream != null) {
            // If the end packet fails, only a trace is written, so the stream is still disposed
            // and the path released.
            try { Query(EndorfyOmnis.Request(19)); }
            catch (Exception x) { System.Diagnostics.Trace.WriteLine(x); }
        }
        active = false; matrix = 0; stream?.Dispose(); stream = null;
        if (path != null) DevGate.Release(path, EndorfyOmnis.Id); path = null;
    }
    public void Release() { lock (gate) Close(); }
}
