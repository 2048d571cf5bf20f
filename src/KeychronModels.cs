using System.Text.Json;

namespace DeviceBattery;

/// <summary>
/// User data about a Keychron keyboard that the readers would otherwise have to
/// hard-code: the LED index of every key (for rendering and WCA percent
/// lookups), the protocol family, and a working off-Connect firmware fallback
/// URL (the SPA's /firmware/<Pid> answers "Not Found"). Built-in defaults live
/// in Reader; an optional <settings-dir>/keychron.json merges on top, keyed by
/// PID, so a keyboard or a Keychron firmware revision can be added without
/// rebuilding. Shape:
/// { "models": [ { "Pid": 118, "Tag": "Q16_HE_MAX_V4", "Title": "...",
///   "Leds": 123, "NameLike": "Q16", "Enabled": true, "ByCode": true,
///   "LedMin": 8, "LedMax": 10, "SettingsTag": "Q16_HE_MAX",
///   "FwHint": "https://...zip", "Layout": [ { "Name": "esc", "X": 0, "Y": 1,
///     "W": 1, "H": 1, "Code": 41, "Row": 0, "Col": 0, "Led": 9 } ] } ] }
/// </summary>

internal sealed record KeychronKey(
    string  Name,
    int     Code,
    int     Row,
    int     Col,
    int     Led,
    double  X,
    double  Y,
    double  W = 1.0,
    double  H = 1.0
);

/// <summary>
/// Record equality compares Layout and SkipPids by array reference, so two models parsed separately
/// with identical keys and PIDs still count as unequal.
/// </summary>
internal sealed record KeychronModel(
    string        Tag,
    string        Title,
    int           Pid,
    int           Leds,
    string        NameLike,
    bool          Enabled,
    KeychronKey[] Layout
)
{
    /// <summary>
    /// When a keychron.json entry omits LedMin, LedMax or ByCode, System.Text.Json leaves the
    /// initializers in place, giving 0, 0 and false.
    /// </summary>
    public int    LedMin      { get; init; } = 0;
    public int    LedMax      { get; init; } = 0;
    public bool   ByCode      { get; init; } = false;
    /// <summary>Settings key the WCA overlay reads (wca/&lt;bt device name&gt;); empty = same as Tag.</summary>
    public string SettingsTag { get; init; }
    /// <summary>BT Tag that yields to us when both readers see this keyboard. Empty = don't yield.</summary>
    public string YieldTo     { get; init; }
    /// <summary>PIDs this family must skip — a sibling family's reader owns them by a more
    /// specific signal. Used e.g. to keep the Q9 HE SE family off the regular Q9's PID, which
    /// Q9's own (correct) firmware keeps reporting even with the HE Kit attached.</summary>
    public int[] SkipPids { get; init; } = System.Array.Empty<int>();
    /// <summary>
    /// FwHint has no initializer, so it stays null rather than empty when neither the defaults nor
    /// keychron.json set it.
    /// </summary>
    public string FwHint      { get; init; }
    /// <summary>Keychron is essentially the only HID vendor here, so one VID covers every model.</summary>
    public int    Vid         { get; init; } = 0x3434;
}
