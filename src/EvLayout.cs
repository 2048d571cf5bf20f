namespace DeviceBattery;

/// <summary>
/// Per-model record layout. In every preset, Stride equals RecLen.
/// </summary>
sealed class EvLayout {
    public string Tag;
    public int RecLen, Stride, MaxProfile;
    public bool ReadsProfile;
    public bool Wraps;
    /// <summary>
    /// Zero unless set. Only the StrictRec presets set it.
    /// </summary>
    public int VerifyLen;
    public bool StrictRec;
    public bool FallbackA;
    public bool ReadsInfo;
    /// <summary>
    /// -1 means the layout has no such byte. Only Ak966 sets these, to 6 and 5.
    /// </summary>
    public int WhiteAt = -1;
    public int ColorFlagAt = -1;

    public static readonly EvLayout Lio87 = new() {
        Tag = "lio87", RecLen = 64, Stride = 64, MaxProfile = 7, ReadsProfile = true, Wraps = true };
    public static readonly EvLayout V75x = new() {
        Tag = "v75x", RecLen = 56, Stride = 56, MaxProfile = 0, ReadsProfile = false, Wraps = false };
    public static readonly EvLayout S99 = new() {
        Tag = "vgn-s99", RecLen = 34, Stride = 34, MaxProfile = 0, ReadsProfile = true, Wraps = true,
        VerifyLen = 56, StrictRec = true };
    public static readonly EvLayout V98 = new() {
        Tag = "vgn98", RecLen = 29, Stride = 29, MaxProfile = 0, ReadsProfile = true, Wraps = true };
    public static readonly EvLayout Crush80 = new() {
        Tag = "crush80", RecLen = 39, Stride = 39, MaxProfile = 0, ReadsProfile = true, Wraps = true,
        VerifyLen = 56, StrictRec = true };
    /// <summary>
    /// Z87 and Z87V2 hold the same values apart from Tag.
    /// </summary>
    public static readonly EvLayout Z87 = new() {
        Tag = "z87", RecLen = 56, Stride = 56, MaxProfile = 0, ReadsProfile = false, Wraps = false };
    public static readonly EvLayout Z87V2 = new() {
        Tag = "z87v2", RecLen = 56, Stride = 56, MaxProfile = 0, ReadsProfile = false, Wraps = false };
    public static readonly EvLayout Ak966 = new() {
        Tag = "ajazz-ak966", RecLen = 29, Stride = 29, MaxProfile = 3, ReadsProfile = true, Wraps = true,
        VerifyLen = 29, StrictRec = true, WhiteAt = 6, FallbackA = true, ReadsInfo = true, ColorFlagAt = 5 };
}
