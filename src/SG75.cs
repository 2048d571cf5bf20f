/*
 * Recognises the board by model code 434 read through F87V1 and loads its key map.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>SG75（机身码 434）。</summary>
internal static class SG75 {
  public static bool IsSG75(int? m) => m == 434;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsSG75(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("sg75_map.json").Keys;
}
