namespace DeviceBattery;

/// <summary>
/// Keys without W or H span one unit.
/// </summary>
internal sealed record KeychronKey(
    string Name, int Code, int Row, int Col, int Led, double X, double Y, double W = 1, double H = 1);

internal sealed record KeychronModel(
    string Tag, string Title, int Pid, int Leds, string NameLike, bool Enabled,
    KeychronKey[] Layout)
{
    public int LedMin { get; init; }
    public int LedMax { get; init; }
    public bool ByCode { get; init; }
    public bool StrictDynamic { get; init; }
    /// <summary>
    /// Models without explicit sizes get a 6 by 20 matrix.
    /// </summary>
    public int MatrixRows { get; init; } = 6;
    public int MatrixCols { get; init; } = 20;
    public bool RequireMatrix { get; init; }
    public string SettingsTag { get; init; }
    public string YieldTo { get; init; }
    /// <summary>
    /// SkipPids and YieldAlso default to empty arrays rather than null.
    /// </summary>
    public int[] SkipPids { get; init; } = [];
    public string FwHint { get; init; }
    public int Vid { get; init; } = 0x3434;
    public string[] YieldAlso { get; init; } = [];
}
