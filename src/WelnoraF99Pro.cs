/*
 * Recognises the wired board by model code 344 read through F87V1 and loads its key map; Hint
 * lists the usage limits.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>WELNORA F99 Pro。</summary>
internal static class WelnoraF99Pro {
  public const string Id = "welnora-f99pro", Hint = "只支持插线（拨到有线档）；先完全退出 WELNORA F99 驱动（OemDrv.exe）；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  //机身码 344
  public static bool IsF99Pro(int? m) => m == 344;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsF99Pro(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("welnora_f99pro_map.json").Keys;
}
