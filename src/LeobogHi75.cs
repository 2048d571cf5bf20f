namespace DeviceBattery;

using HidSharp;

/// <summary>Leobog Hi75（猎豹 Hi75，原装驱动逆向）。</summary>
internal static class LeobogHi75 {
  //162 = Hi75 标准版，155/163 = Hi75 特别版（机身码文件 MACHINIE_CODE_LEOBOG_HI75/_SPECIAL_VERSION）
  public static bool IsHi75(int? m) => m == 0xA2 || m == 0x9B || m == 0xA3;
  /// <summary>
  /// All three codes select the same key map, so variants are not told apart.
  /// </summary>
  public static bool Present() { var d = F87V1.Find(); return d != null && IsHi75(F87V1.Model(d)); }
  /// <summary>The F87 interface, only when it reports this model.</summary>
  public static HidDevice? Find() { var d = F87V1.Find(); return d != null && IsHi75(F87V1.Model(d)) ? d : null; }
  public static readonly KeySlot[] Keys = CMK87.Load("leobog_hi75_map.json").Keys;
}
