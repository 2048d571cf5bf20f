/*
 * Recognises the board by the model code that the shared F87V1 interface reports, and loads its
 * key map from JSON.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>阿斯盾 H75（75 型键盘）。</summary>
internal static class AusdomH75 {
  //794 = 阿斯盾 H75
  public static bool IsH75(int? m) => m == 0x31A;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsH75(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("ausdom_h75_map.json").Keys;
}
