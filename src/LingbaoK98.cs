/*
 * Recognises the board by the model code read through F87V1 and loads its key map.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>灵豹 K98（102 键，有线）。</summary>
internal static class LingbaoK98 {
  public static bool IsK98(int? m) => m == 0x212;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsK98(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("lingbao_k98_map.json").Keys;
}
