/*
 * Recognises the wired board by model code 827 read through F87V1 and loads its key map; Hint
 * lists the usage limits.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>惠普 GT75 HYPERGAMING 机械键盘。</summary>
internal static class HpGt75 {
  public const string Id = "hp-gt75", Hint = "只支持插线（拨到有线档）；先完全退出 HP 驱动（网页版和电脑版都关）；2.4G 接收器 / 蓝牙不支持；旋钮灯 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  public static bool IsGT75(int? m) => m == 827;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsGT75(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("hp_gt75_map.json").Keys;
}
