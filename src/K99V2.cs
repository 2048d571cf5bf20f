namespace DeviceBattery;

using HidSharp;

/// <summary>MCHOSE K99 V2 / 迈从 G99 与 G98（机身码 479 / 306，机身表与 F87Pro 同族）。</summary>
internal static class K99V2 {
  /// <summary>
  /// Only 0x1DF (479) matches here. 0x132 (306) is handled by MchoseG98 below.
  /// </summary>
  public static bool IsK99V2(int? m) => m == 0x1DF;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsK99V2(F87V1.Model(d)); }
  /// <summary>The F87 interface, only when it reports this model.</summary>
  public static HidDevice? Find() { var d = F87V1.Find(); return d != null && IsK99V2(F87V1.Model(d)) ? d : null; }
  public static readonly KeySlot[] Keys = CMK87.Load("k99v2_map.json").Keys;
}

/// <summary>MCHOSE G98（迈从 G98，与 K99V2 共用坐标图）。</summary>
internal static class MchoseG98 {
  public static bool IsG98(int? m) => m == 0x132;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsG98(F87V1.Model(d)); }
  /// <summary>
  /// This is the same array instance as K99V2.Keys, so both models share one map.
  /// </summary>
  public static readonly KeySlot[] Keys = K99V2.Keys;
}
