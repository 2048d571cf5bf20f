/*
 * Recognises both variants, model codes 202 and 319, through F87V1; both share one key map.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>Leobog Hi8（猎豹 Hi8，原装驱动逆向）。</summary>
internal static class LeobogHi8 {
  //202 = Hi8 普通版，319 = Hi8 棱镜版（机身码文件 MACHINIE_CODE_LEOBOG_HI8/_HI8_V2）
  public static bool IsHi8(int? m) => m == 0xCA || m == 0x13F;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsHi8(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("leobog_hi8_map.json").Keys;
}
