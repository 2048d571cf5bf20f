using System;
using System.Text;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

internal static class Zero75SPeldera
{
    public static readonly byte[] Cap = Encoding.ASCII.GetBytes("LZ75V207")
        .Concat(new byte[] { 0x01, 0x50, 0x30, 0xDD, 0x0A, 0x01, 0x00, 0xA5 }).ToArray();
    static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("mchose_zero75s_peldera_map.json");
    public static readonly Board Board = new()
    {
        Id = "zero75sPeldera", Title = "迈从 ZERO75S · V207 Peldera 固件（测试）",
        P = "lights.zero75sPeldera.", DeviceTag = "VID_19F5&PID_FE10",
        Keys = Map.Item1, Leds = 80, MakeLink = () => new Zero75SPelderaLink(),
        Present = () => HidFind.Present(0x19F5, 0xFE10) && Find() is not null,
    };

    public static byte[] Packet(byte cmd, byte[] data, int off = 0)
    {
        // Layout: 0x55, command, zero, checksum, length, little-endian offset, zero, then payload
        // from byte 8. The checksum is the byte sum of 4..63 mod 256, so it is written last; for
        // Query, 4 plus the ASCII bytes give 278, stored as 0x16.
        var p = new byte[64]; p[0] = 0x55; p[1] = cmd; p[4] = (byte)data.Length; p[5] = (byte)off; p[6] = (byte)(off >> 8);
        Array.Copy(data, 0, p, 8, data.Length); p[3] = (byte)(p.Skip(4).Sum(x => x) & 255); return p;
    }
    public static byte[] Query() => Packet(0xF0, Encoding.ASCII.GetBytes("LZ75"));
    /// <summary>
    /// Only the exact query or a colour packet passes. A colour packet is command 0xDD with 48
    /// bytes at an offset that is a multiple of 48 up to 192, and zeros past byte 55.
    /// </summary>
    public static bool Allowed(byte[]? p) => p is not null && p.Length == 64 && p[0] == 0x55 && p[2] == 0 && p[7] == 0 &&
        p[3] == (p.Skip(4).Sum(x => x) & 255) && (Query().SequenceEqual(p) ||
        p[1] == 0xDD && p[4] == 48 && ((p[5] | p[6] << 8) % 48) == 0 && (p[5] | p[6] << 8) <= 192 && p.Skip(56).All(x => x == 0));
    /// <summary>
    /// Replies start with 0xAA and carry their own checksum. The query reply must hold exactly the
    /// 16 bytes of Cap; a colour reply must echo bytes 4..63 unchanged.
    /// </summary>
    public static bool Ack(byte[]? r, byte[]? p) => r is not null && p is not null && r.Length == 64 && r[0] == 0xAA && r[1] == p[1] &&
        r[2] == 0 && r[7] == 0 && r[3] == (r.Skip(4).Sum(x => x) & 255) &&
        (p[1] == 0xF0 ? r[4] == 16 && r[5] == 0 && r[6] == 0 && r.Skip(8).Take(16).SequenceEqual(Cap) && r.Skip(24).All(x => x == 0)
                      : r.Skip(4).SequenceEqual(p.Skip(4)));
    /// <summary>
    /// Only 240 bytes (80 LEDs × 3) produce packets, five of 48 bytes at offsets 0 to 192; any
    /// other length yields none.
    /// </summary>
    public static byte[][] Packets(byte[]? rgb) => rgb?.Length != 240 ? Array.Empty<byte[]>() :
        Enumerable.Range(0, 5).Select(i => Packet(0xDD, rgb.Skip(i * 48).Take(48).ToArray(), i * 48)).ToArray();
    public static HidDevice? Find() => HidFind.Find(0x19F5, 0xFE10, 0x10000, 65, null, d =>
    { try { return HidName.Same(d.GetProductName(), "ZERO75") && d.ReleaseNumberBcd == 0x0207 && d.GetMaxInputReportLength() == 65; } catch { return false; } });
}

internal sealed class Zero75SPelderaLink : IFrameLink
{
    readonly object gate = new();
    HidStream? stream; bool ready;
    DateTime retry = DateTime.MinValue;
    public bool TypingYieldUsesActivity => true;
    public string? OfflineNote { get; private set; } = "需要 ZERO75S V207 Peldera 固件及 USB 有线连接";
    public bool Connected => stream is not null && ready;
    public int FrameMs => TypingYieldWindow.Active("zero75sPeldera") ? 40 : 34;
    bool Exchange(byte[] p)
    {
        // Before ready, only the query may be sent.
        if (stream is null || !Zero75SPeldera.Allowed(p) || (!ready && !p.SequenceEqual(Zero75SPeldera.Query()))) return false;
        var outBuf = new byte[65]; Array.Copy(p, 0, outBuf, 1, 64); stream.Write(outBuf);
        var until = DateTime.UtcNow.AddMilliseconds(150);
        // Reads at least once even if the window has passed; a read timeout throws to Send's
        // handler.
        do
        {
            var b = new byte[65]; if (stream.Read(b) == 65 && b[0] == 0 && Zero75SPeldera.Ack(b.Skip(1).ToArray(), p)) return true;
        } while (DateTime.UtcNow < until);
        return false;
    }
    /// <summary>
    /// Also blocks reopening for 2 s.
    /// </summary>
    void Drop() { try { stream?.Dispose(); } catch { } stream = null; ready = false; retry = DateTime.UtcNow.AddSeconds(2); }
    public bool Send(byte[] frame)
    {
        lock (gate)
        {
            // Short frames are refused; longer ones are cut to their first 240 bytes.
            if (frame is null || frame.Length < 240) return false;
            var rgb = frame.Length == 240 ? frame : frame.Take(240).ToArray();
            try
            {
                if (stream is null)
                {
                    if (DateTime.UtcNow < retry) return false;
                    var d = Zero75SPeldera.Find(); if (d is null) return false;
                    stream = d.Open(); stream.ReadTimeout = 150; stream.WriteTimeout = 200;
                    if (!Exchange(Zero75SPeldera.Query())) { OfflineNote = "未匹配 ZERO75S V207 Peldera 能力签名；没有发送颜色"; Drop(); return false; }
                    ready = true; OfflineNote = null;
                }
                // A failed packet abandons the rest of the frame and drops the link.
                foreach (var packet in Zero75SPeldera.Packets(rgb)) if (!Exchange(packet)) { OfflineNote = "ZERO75S 回包未确认，已停发等待板载灯效恢复"; Drop(); return false; }
                return true;
            }
            catch (Exception ex) { OfflineNote = "ZERO75S 灯光接口错误：" + ex.Message; Drop(); return false; }
        }
    }
    public void Release() { lock (gate) Drop(); }
}
