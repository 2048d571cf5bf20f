namespace DeviceBattery;

using HidSharp;

/// <summary>Geekzb Studio GK102（金河田 K102 原厂协议）。</summary>
internal static class GK102 {
  public const int Vid = 0x258A, Pid = 0x0049;
  /// <summary>
  /// Passes 382 where the other finders here pass 520.
  /// </summary>
  /// <summary>
  /// The Machenike GK80 RGB shares this VID/PID: gk80 picks it by its product name, otherwise it is
  /// left to its own board.
  /// </summary>
  public static HidDevice Find() => Find(false);
  public static HidDevice Find(bool gk80)
  {
    var d = DevGate.FindFeat(Vid, Pid, 382);
    string? name = null;
    try { name = d?.GetProductName(); } catch { }
    return d != null && HidName.Same(name, "GK80 RGB") == gk80 ? d : null;
  }
  public static bool Present() => Find() != null;
  public static readonly KeySlot[] Keys = CMK87.Load("gk102_map.json").Keys;
}
