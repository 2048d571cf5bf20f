/*
 * Recognises the board by the model code that F87V1 reports and loads its key map from JSON.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>MCHOSE KX75（全键 RGB）。</summary>
internal static class KX75 {
  public static bool IsKX75(int? m) => m == 0x1C7;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsKX75(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("kx75_map.json").Keys;
}
