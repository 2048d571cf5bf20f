namespace DeviceBattery;

/// 灯带(048D:7001 / 7000 / 6010)的颜色与动画。
/// 跟 <see cref="Ite8291Link" /> 同属 ITE 8291 家族,但动画走软件(与 <see cref="SideBar" /> 同一路):
/// 驱动只吃单色一格,这里把呼吸 / 彩虹 / 闪铄算成逐帧单色。纯函数放这里,便于干跑核对。
internal static class IteLightbarCore
{
    public static readonly string[] Modes = { "follow", "solid", "breathe", "rainbow", "shimmer" };

    /// <summary>
    /// Null or unknown modes fall back to "follow".
    /// </summary>
    public static string CleanMode(string? value) => Modes.Contains(value ?? "") ? value! : "follow";
    public static bool Animated(string? mode) => mode is "breathe" or "rainbow" or "shimmer";
    /// <summary>
    /// Clamped to 0.25..3. NaN and infinities become 1.
    /// </summary>
    public static double CleanSpeed(double value) => double.IsFinite(value) ? Math.Clamp(value, .25, 3) : 1;
    /// <summary>
    /// Only "#" plus six hex digits is accepted. Anything else gives the default colour.
    /// </summary>
    public static string CleanHex(string? value) => value is { Length: 7 } h && h[0] == '#' && uint.TryParse(h[1..], System.Globalization.NumberStyles.HexNumber, null, out _)
        ? value.ToUpperInvariant() : "#FF7000";

    /// <summary>灯带这一刻的单色。<paramref name="seconds" /> 是动画时钟的总秒数;
    /// 静态模式(follow / solid)不用这一项。</summary>
    public static (byte R, byte G, byte B) Color((byte R, byte G, byte B) follow, string? mode, string? hex, int brightness, double master = 1, double seconds = 0, double speed = 1)
    {
        mode = CleanMode(mode);
        master = double.IsFinite(master) ? Math.Clamp(master, 0, 2) : 1;
        // Zero brightness or master gives black in every mode.
        if (master <= .001 || brightness <= 0) return (0, 0, 0);
        var c = follow;
        double pulse = 1;
        var time = (double.IsFinite(seconds) ? seconds : 0) * CleanSpeed(speed);
        if (mode != "follow")
        {
            var source = CleanHex(hex)[1..];
            var n = uint.Parse(source, System.Globalization.NumberStyles.HexNumber);
            c = ((byte)(n >> 16), (byte)(n >> 8), (byte)n);
            // At speed 1, rainbow turns one full hue every 8 s and ignores the hex colour. Breathe
            // cycles 0..1 every 4 s, and shimmer stays within 0.44..0.96.
            if (mode == "rainbow") c = Hue(time / 8);
            else if (mode == "breathe") pulse = .5 - .5 * Math.Cos(time * Math.PI / 2);
            else if (mode == "shimmer") pulse = .7 + .16 * Math.Sin(time * 2) + .1 * Math.Sin(time * 5.4 + .6);
        }
        // Master does not scale the follow colour.
        var scale = Math.Clamp(brightness, 0, 100) / 100.0 * pulse * (mode == "follow" ? 1 : master);
        int m = Math.Max(c.R, Math.Max(c.G, c.B));
        // master up to 2 can push scale past 1. Example: (200,100,0) at scale 2 is capped at
        // 1.275, giving (255,128,0).
        if (m > 0) scale = Math.Min(scale, 255.0 / m);           // 只压亮度,不改色相
        return ((byte)Math.Round(c.R * scale), (byte)Math.Round(c.G * scale), (byte)Math.Round(c.B * scale));
    }

    static (byte R, byte G, byte B) Hue(double turns)
    {
        double h = (turns - Math.Floor(turns)) * 6;
        var x = (byte)Math.Round(255 * (1 - Math.Abs(h % 2 - 1)));
        return (int)h switch { 0 => (255, x, 0), 1 => (x, 255, 0),
            2 => (0, 255, x), 3 => (0, x, 255), 4 => (x, 0, 255), _ => (255, 0, x) };
    }
}
