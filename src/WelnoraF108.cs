/*
 * Recognises the wired board by model code 442 read through F87V1 and loads its key map; Hint
 * lists the usage limits.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>WELNORA F108 Max Pro。</summary>
internal static class WelnoraF108 {
  public const string Id = "welnora-f108", Hint = "只支持插线（拨到有线档）；先完全退出 WELNORA F108 驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  //机身码 442
  public static bool IsF108(int? m) => m == 442;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsF108(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("welnora_f108_map.json").Keys;
}
