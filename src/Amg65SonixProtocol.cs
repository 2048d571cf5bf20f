/*
 * Builds and sends the 64-byte light frames for a wired keyboard. Items picks which LED indices go
 * out and in what order, and Bodies turns them into one header packet followed by colour packets
 * of up to 20 items each. Send passes the packets in order through the caller's exchange function
 * and stops at the first one that gets no reply. ExpectedAck, AckTimeoutMs and Ack give the caller
 * the reply rules.
 */
namespace DeviceBattery;

/// <summary>AMG65 有线(Sonix)灯光帧,64 字节报文体:
/// 帧头 20(包数)—— 回 20(32)才发;色包 08(包号, 项数, 每项 RGB,最多 20 项)—— 每包等回显 08。
/// 驱动顺序:按键位表顺序 74 项,尾部补零;旧格式:按灯号 0..127 整帧。</summary>
internal static class Amg65SonixProtocol
{
    /// <summary>
    /// ExpectedAck returns each packet's own first byte, so the header expects 0x20 with a 100 ms
    /// timeout, and colour packets expect 0x08 with a 30 ms timeout.
    /// </summary>
    public const byte Start = 0x20, Color = 0x08;
    public const int PerPacket = 20, DriverItems = 74, LegacyItems = 128;

    /// <summary>这一包期待的回显首字节:帧头回 32,色包回 08。</summary>
    public static byte ExpectedAck(byte[] body) => body[0] == Start ? Start : body[0];

    /// <summary>帧头回得慢些(键盘要先收拾上一帧)。</summary>
    public static int AckTimeoutMs(byte expected) => expected == Start ? 100 : 30;

    /// <summary>回包首字节是期待值;strict 时第 2 字节还得是 0(状态正常)。</summary>
    public static bool Ack(byte[] wire, bool strict, byte expected)
        => wire is { Length: >= 2 } && wire[0] == expected && (!strict || wire[1] == 0);

    /// <summary>一帧要发的灯号:驱动顺序取键位表前 74 项(不够的项为 −1 = 补零),旧格式 0..127。</summary>
    public static int[] Items(bool driverOrder, KeySlot[] keys)
        => driverOrder ? [.. Enumerable.Range(0, DriverItems).Select(i => i < keys.Length ? keys[i].Slot : -1)] : [.. Enumerable.Range(0, LegacyItems)];

    /// <summary>帧头 + 色包,每包 64 字节。</summary>
    public static List<byte[]> Bodies(byte[] rgb, int[] items)
    {
        var res = new List<byte[]>();
        // The division rounds up: 74 driver items make 4 packets with 14 in the last, and 128
        // legacy items make 7 with 8 in the last.
        int packs = (items.Length + PerPacket - 1) / PerPacket;
        var head = new byte[64]; head[0] = Start; head[1] = (byte)packs;
        res.Add(head);
        for (int n = 0; n < packs; n++)
        {
            var b = new byte[64]; int c = Math.Min(PerPacket, items.Length - n * PerPacket);
            b[0] = Color; b[1] = (byte)n; b[2] = (byte)c;
            for (int k = 0; k < c; k++)
            {
                int led = items[n * PerPacket + k];
                // Padding items (-1) and LEDs outside rgb leave their three bytes zero; a full
                // packet of 20 items fills bytes 3..62.
                if (led >= 0 && led * 3 + 2 < rgb.Length) Array.Copy(rgb, led * 3, b, 3 + k * 3, 3);
            }
            res.Add(b);
        }
        return res;
    }

    /// <summary>发一帧:每包经 exchange 写出并等回显,包间调 between;哪包没回显就报 fail 并返回 false。</summary>
    public static bool Send(byte[] rgb, Func<byte[], byte[]?> exchange, Action between, bool driverOrder, Action<string> fail)
    {
        var bodies = Bodies(rgb, Items(driverOrder, LeobogAmg65Sonix.Board.Keys));
        for (int i = 0; i < bodies.Count; i++)
        {
            // between runs only between two packets, never before the header.
            if (i > 0) between();
            if (exchange(bodies[i]) == null) { fail(i == 0 ? "帧头没回 32" : $"第 {i} 个色包没回显"); return false; }
        }
        return true;
    }
}
