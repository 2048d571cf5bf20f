/*
 * Asks the receiver for the keyboard's battery over report 2 and records the reply in BatteryTap.
 * The caller sends the request with SendOmniRead, then either waits with ReadOmniReply or passes
 * incoming reports to NoteOmni itself.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>ROG Omni 接收器后面键盘的电量:报告号 2 发 12 01,回包 02 12 01 00 百分比 充电标志。</summary>
internal static class AsusBattery
{
    public const string Tag = "asus-omni";

    /// <summary>发一次 12 01(报告号 2,补零到 64 字节);没有流时不发。</summary>
    public static bool SendOmniRead(HidStream? s)
    {
        if (s == null) return false;
        var o = new byte[AsusKb.OmniLen + 1];
        o[0] = 2; o[1] = 0x12; o[2] = 0x01;
        s.Write(o);
        return true;
    }

    /// <summary>在 timeoutMs 内读回包,读到电量回包就记下。</summary>
    public static bool ReadOmniReply(HidStream s, int timeoutMs)
    {
        var buf = new byte[65];
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            // Each read may block only for what remains of the deadline, at least 1 ms; other
            // reports are skipped and reading continues.
            s.ReadTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = s.Read(buf, 0, buf.Length); } catch (TimeoutException) { return false; }
            if (NoteOmni(buf, n)) return true;
        }
        return false;
    }

    /// <summary>是 12 01 电量回包(百分比不超过 100)就交给电量那边并返回 true。</summary>
    public static bool NoteOmni(byte[] buf, int n)
    {
        // The n < 6 check also guards buf[5], the charging flag, and percentages over 100 are
        // ignored.
        if (n < 6 || buf[0] != 2 || buf[1] != 0x12 || buf[2] != 0x01 || buf[4] > 100) return false;
        BatteryTap.Shared.Note(Tag, BatteryFamily.AsusOmni, new BatteryValue(buf[4], buf[5] != 0), "ROG AZOTH");
        return true;
    }
}
