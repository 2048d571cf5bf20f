namespace DeviceBattery;

using HidSharp;

/// <summary>Geekzb Studio GK102（金河田 K102 原厂协议）。</summary>
internal static class GK102 {
  public const int Vid = 0x258A, Pid = 0x0049;
  /// <summary>
  /// Passes 382 where the other finders here pass 520.
  /// </summary>
  public static HidDevice Find() => DevGate.FindFeat(Vid, Pid, 382);
  public static bool Present() => Find() != null;
  public static readonly KeySlot[] Keys = CMK87.Load("gk102_map.json").Keys;
}
