using NAudio.CoreAudioApi;

namespace DeviceBattery;

/// <summary>采样用的设备怎么选。选过的优先用选的那台（输入或输出），不选就按默认走。</summary>
public static class AudioPick
{
    public const string DeviceKey = "lights.audioDevice";
    /// <summary>
    /// Choose and LoopbackBroken compare a device's level against this threshold unless a different
    /// one is passed in.
    /// </summary>
    public const double Thr = 0.005;        // 这个幅度以下算静音
    public const double SilentAfter = 3;    // 采着静音满这么久再找别的设备

    /// <summary>设置里存的是哪一个声音设备：input:<id> 或 output:<id>，什么都没选是空串。</summary>
    public static string DeviceValue(bool input, string id) => string.IsNullOrEmpty(id) ? "" : (input ? "input:" : "output:") + id;

    public static (bool input, string id) ParseDevice(string value)
    {
        // A bare "input:" prefix with nothing after it does not count as a device.
        if (value?.StartsWith("input:") == true && value.Length > 6) return (true, value[6..]);
        if (value?.StartsWith("output:") == true && value.Length > 7) return (false, value[7..]);
        // A null id means no device was chosen, and ResolveDevice then falls back to automatic.
        return (false, null);
    }

    /// <summary>存的设备不在可用列表里（拔了）或解析不出 id 时回退到自动（空串）。</summary>
    public static string ResolveDevice(string saved, IEnumerable<string> available)
        => ParseDevice(saved).id == null || !available.Contains(saved) ? "" : saved;

    /// <summary>当前这台静音、别的设备有声时换过去（挑声音最大的那台）。没有别的设备有声就不换，返回 null。</summary>
    public static string Choose(string cur, IEnumerable<(string id, double level)> eps, Func<string, bool> isBad, double thr = Thr)
        => eps.Where(e => e.id != null && e.id != cur && e.level > thr && !isBad(e.id))
              .OrderByDescending(e => e.level).Select(e => e.id).FirstOrDefault();

    /// <summary>列表里当前这台的幅度是否超过门限。</summary>
    public static bool LoopbackBroken(string cur, IEnumerable<(string id, double level)> eps, double thr = Thr)
        => eps.Any(e => e.id == cur && e.level > thr);

    /// <summary>采样设备的声音格式 → 怎么解读一帧音频数据。</summary>
    public enum Fmt { None, F32, I16, I24, I32 }
    public static Fmt FormatOf(bool isFloat, int bits)
        => isFloat ? (bits == 32 ? Fmt.F32 : Fmt.None)
                   : bits == 16 ? Fmt.I16 : bits == 24 ? Fmt.I24 : bits == 32 ? Fmt.I32 : Fmt.None;
    /// <summary>
    /// Fmt.None still reports 4 bytes; Frame adds nothing for it.
    /// </summary>
    public static int BytesOf(Fmt f) => f == Fmt.I16 ? 2 : f == Fmt.I24 ? 3 : 4;
    /// <summary>一帧里最多取前两个通道，求平均。</summary>
    public static float Frame(byte[] b, int frame, int ch, Fmt f)
    {
        // o is the frame's byte offset. For frame 10 with 2 channels of I24 it is 10·2·3 = 60.
        // Channels past the second still count in the stride.
        int bytes = BytesOf(f), n = Math.Min(ch, 2), o = frame * ch * bytes;
        float s = 0;
        for (int c = 0; c < n; c++, o += bytes)
            s += f switch
            {
                Fmt.F32 => BitConverter.ToSingle(b, o),
                Fmt.I16 => BitConverter.ToInt16(b, o) / 32768f,
                Fmt.I24 => ((b[o] | (b[o + 1] << 8) | (sbyte)b[o + 2] << 16)) / 8388608f,  // 24-bit 小端，带符号扩展
                Fmt.I32 => BitConverter.ToInt32(b, o) / 2147483648f,
                _ => 0
            };
        // When ch is 0 this returns 0 instead of dividing by zero.
        return n > 0 ? s / n : 0;
    }
}
