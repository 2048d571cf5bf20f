namespace DeviceBattery;

using HidSharp;

/// <summary>枫林科技 MXRSKEY SCC100（96+ RGB 键盘）。</summary>
internal static class MxrsScc100 {
  //463 = MXRSKEY SCC100
  public static bool IsSCC100(int? m) => m == 0x1CF;
  /// <summary>
  /// True only when F87V1.Find returns a device reporting 0x1CF (463).
  /// </summary>
  public static bool Present() { var d = F87V1.Find(); return d != null && IsSCC100(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("mxrskey_scc100_map.json").keys;
}
