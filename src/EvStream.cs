namespace DeviceBattery;

sealed class EvStream {
    public int Leds, AckMs;
    public double GapMs, ProbeSec;
    public (int src, int dst)[] Remap = [];
    public bool PadChunk;
    public (int dst, int src)[] Twins;
    /// <summary>
    /// Output is a zeroed buffer of FrameBytes, and input past Leds*3 is dropped. Short input
    /// leaves the rest black. Each Remap pair moves one LED's three bytes from s to d and blanks s.
    /// A pair is skipped if s lies beyond the input.
    /// </summary>
    public byte[] Colors(byte[] rgb) {
        var eff = new byte[FrameBytes];
        Array.Copy(rgb, eff, Math.Min(Leds * 3, rgb.Length));
        foreach (var (s, d) in Remap) {
            if ((s + 1) * 3 <= rgb.Length) {
                Array.Copy(rgb, s * 3, eff, d * 3, 3);
                Array.Clear(eff, s * 3, 3);
            }
        }
        return eff;
    }
    /// <summary>
    /// Rounds up to whole 56-byte chunks, e.g. 87 LEDs: 261 bytes become 280.
    /// </summary>
    public int FrameBytes => PadChunk ? ((Leds * 3 + 55) / 56) * 56 : Leds * 3;

    /// <summary>
    /// Copies each source LED's colour onto its twin in place. Pairs past the buffer are skipped.
    /// Twins must be set first, and only Ak966 sets it.
    /// </summary>
    public void FillTwins(byte[] rgb) {
        foreach (var (t, s) in Twins) {
            if ((Math.Max(t, s) + 1) * 3 <= rgb.Length) {
                for (int k = 0; k < 3; k++) {
                    rgb[t * 3 + k] = rgb[s * 3 + k];
                }
            }
        }
    }
    /// <summary>
    /// True unless a preset clears it. Crush80 and Z87 do.
    /// </summary>
    public bool Ack = true;
    public static readonly EvStream Lio87 = new() { Leds = 87, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream V75x = new() { Leds = 80, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream S99 = new() { Leds = 112, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream V98 = new() { Leds = 105, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream Crush80 = new() { Leds = 128, AckMs = 300, GapMs = 33, ProbeSec = 5, Ack = false };
    public static readonly EvStream Z87 = new() { Leds = 128, AckMs = 300, GapMs = 33, ProbeSec = 5, Ack = false };
    public static readonly EvStream N75Rgb = new() { Leds = 123, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream N75Pro = new() { Leds = 90, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream VxeV87 = new() { Leds = 102, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    public static readonly EvStream Fe104 = new() { Leds = 108, AckMs = 300, GapMs = 33, ProbeSec = 5 };
    /// <summary>
    /// LEDs 82 and 83 both mirror LED 80.
    /// </summary>
    public static readonly EvStream Ak966 = new() {
        Leds = 128, AckMs = 300, GapMs = 33, ProbeSec = 5,
        Twins = [(78, 13), (79, 14), (81, 29), (82, 80), (83, 80)] };
}
