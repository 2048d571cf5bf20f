/*
 * Both variants report model code 388 through F87V1, so Present and TastePresent differ only by
 * the product-name check; exactly one of them can be true for a device.
 */
namespace DeviceBattery;

using System;
using HidSharp;

/// <summary>GEEKZB Story65 / Taste65（同一机身码，按产品名区分）。</summary>
internal static class GeekzbStory65 {
  public const string Id = "geekzb-story65", Hint = "只支持插线（拨到有线档）；先完全退出 GEEKZB Keyboard 驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  public static bool IsStory65(int? m) => m == 388;
  /// <summary>
  /// If the name cannot be read, the device counts as the first variant.
  /// </summary>
  static bool IsTaste(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("TASTE65"); } catch { return false; } }
  public static bool Present() { var d = F87V1.Find(); return d != null && IsStory65(F87V1.Model(d)) && !IsTaste(d); }
  public static bool TastePresent() { var d = F87V1.Find(); return d != null && IsStory65(F87V1.Model(d)) && IsTaste(d); }
  public static readonly KeySlot[] Keys = CMK87.Load("geekzb_story65_map.json").Keys;
}
