/*
 * Paints locked Caps Lock and Num Lock keys white on the composed frame. The lock states are read
 * from Windows Forms on each call, and keys are matched by code or by name.
 */
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 推灯时键盘自带的大写 / 数字锁定指示灯不工作的板子:锁定着的 Caps / NumLock 键帽画成白色。
/// 接收器(id 以 rx 结尾)默认开,其余默认关。
/// </summary>
internal static class LockLed
{
    static bool IsCaps(KeySlot k) => k.Code == 0x39 || k.Name is "Caps" or "CapsLock";
    static bool IsNum(KeySlot k) => k.Code == 0x53 || k.Name is "NumLock" or "Num";

    /// <summary>键位里有大写或数字锁定键才给这个开关。</summary>
    public static bool Shown(KeySlot[] keys) => keys.Any(k => IsCaps(k) || IsNum(k));
    /// <summary>
    /// Defaults to on only for board ids ending in "rx".
    /// </summary>
    public static bool Enabled(string p, string id) => Settings.Bool(p + "lockLed", id.EndsWith("rx"));
    public static void Set(string p, bool on) => Settings.Set(p + "lockLed", on);

    /// <summary>锁定着的那几颗键填白。</summary>
    public static byte[] Apply(byte[] f, KeySlot[] keys)
    {
        bool caps, num;
        // If the lock state cannot be read, the frame passes through unchanged.
        try { caps = Control.IsKeyLocked(Keys.CapsLock); num = Control.IsKeyLocked(Keys.NumLock); } catch { return f; }
        // With neither lock on, the input array itself is returned, with no copy made.
        if (!caps && !num) return f;
        var o = (byte[])f.Clone();
        foreach (var k in keys)
            if ((caps && IsCaps(k) || num && IsNum(k)) && k.Slot >= 0 && k.Slot * 3 + 2 < o.Length)
                o[k.Slot * 3] = o[k.Slot * 3 + 1] = o[k.Slot * 3 + 2] = 255;
        return o;
    }
}
