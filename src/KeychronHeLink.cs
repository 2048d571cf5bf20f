using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Keychron HE 键盘的设置通道：共享模式打开原厂接口，不独占，
/// 发包前先过白名单检查。
/// </summary>
internal sealed class KeychronHeLink : IHeLink
{
    public string Serial { get; private set; } = "";
    public const int TimeoutMs = 500;
    private readonly KeychronHE.Board board;
    private readonly KeychronModel model;
    private readonly HashSet<HEKey> keys;
    private HidStream? stream;

    public KeychronHeLink(KeychronHE.Board board, KeychronModel model)
    {
        this.board = board;
        this.model = model;
        keys = board.Keys.Select(k => k.Key).ToHashSet();
    }

    public void Open()
    {
        var dev = Keychron.Find(model)
            ?? throw new HEError("没找到键盘的设置接口(请用 USB 线连接,并关掉 Keychron Launcher 网页)");
        // 按产品 ID 对型号：只接受声明过的那台，用户插了别的
        // 型号不会当成目标设备开给它发包。
        if (dev.ProductID != board.Pid)
            throw new HEError("找到的接口型号不对,不开放");
        try { Serial = dev.GetSerialNumber()?.Trim() ?? ""; } catch { Serial = ""; }
        try { stream = dev.Open(); }
        catch (Exception e) { throw new HEError("打不开键盘的设置接口(Keychron Launcher 开着?):" + e.Message); }
        stream.WriteTimeout = 300;
        stream.ReadTimeout = 50;
    }

    public byte[]? Send(byte[] p)
    {
        // The whitelist check runs even before Open, so a rejected packet always throws.
        var bad = KeychronHE.Check(p, board, keys);
        if (bad != null) throw new HEError("包被白名单拦下(" + bad + "),没发");
        if (stream == null) return null;
        // A payload over 32 bytes throws on this copy, outside the try.
        var outbuf = new byte[33];  // HidSharp 要报文 ID + 32
        p.CopyTo(outbuf, 1);
        // The 500 ms deadline covers the whole exchange. Mismatched replies are read past, and
        // null means no valid reply in time.
        var deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
        try
        {
            stream.Write(outbuf);
            var buf = new byte[65];
            while (DateTime.UtcNow < deadline)
            {
                int n;
                // With ReadTimeout at 50 ms, a timeout just loops back to check the deadline.
                try { n = stream.Read(buf); } catch (TimeoutException) { continue; }
                if (n < 33) continue;
                byte[] reply = buf[0] != 0x00 ? buf[0..32] : buf[1..33];
                if (KeychronHE.ReplyOK(p, reply)) return reply;
            }
            return null;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            HeParams.Log(board.Id + " 收发出错:" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// After Dispose, Send returns null without writing.
    /// </summary>
    public void Dispose()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
    }
}
