/*
 * Recognises either of the two model codes read through F87V1 and loads a single key map.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>Leobog Hi98（猎豹 Hi98，原装驱动逆向，与 Hi75 同帧格式）。</summary>
internal static class LeobogHi98 {
  public static bool IsHi98(int? m) => m == 0x121 || m == 0x122;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsHi98(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("leobog_hi98_map.json").Keys;
}
