/*
 * Recognises the wired board by model code 812 read through F87V1 and loads its key map; Hint
 * holds the usage limits shown to the user.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>阿斯盾 H87 Plus。</summary>
internal static class AusdomH87 {
  public const string Id = "ausdom-h87plus", Hint = "只支持插线（拨到有线档）；先完全退出阿斯盾 H HUB / AHUB 驱动；2.4G 接收器 / 蓝牙不支持；键盘固件收包慢，灯效约 11 帧/秒；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  public static bool IsH87Plus(int? m) => m == 812;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsH87Plus(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("ausdom_h87plus_map.json").Keys;
}
