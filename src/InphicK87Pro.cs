/*
 * Recognises the board by model code 886 read through F87V1; it loads the same key map file as the
 * F87 Pro.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>英菲克 K87 Pro（与 F87 Pro 共用坐标图）。</summary>
internal static class InphicK87Pro {
  public const string Id = "inphic-k87pro", Hint = "只支持插线（拨到有线档）；先完全退出英菲克驱动；2.4G 接收器 / 蓝牙不支持；灯带 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  public static bool IsK87Pro(int? m) => m == 886;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsK87Pro(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("f87pro_map.json").Keys;
}
