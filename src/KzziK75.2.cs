/*
 * Finds the boards by VID and a product id given by the caller. The Models table maps model codes
 * to display names and key map files; several codes share one file, and the V2 flag marks the v2
 * light-control interface.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>珂芝（KZZI）K75 系列。</summary>
internal static class KzziK75 {
  public const int Vid = 0x258A, MinGapMs = 40;
  public const double KeepAlive = 1; //约 1 秒心跳
  /// <summary>
  /// Example: pid 0x00CF gives "kzzi-k75-00cf".
  /// </summary>
  public static string Id(int pid) => $"kzzi-k75-{pid:x4}";
  public static readonly int[] Order = { 1, 0, 2 };
  public const string Hint = "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 KZZI HUB（托盘图标也要退出）；灯位或颜色不对请用校准；拔线前先点「停止」，避免键盘卡住";

  //(机身码, 名称, 地图文件(带 .json), 是否 v2 灯控接口)
  public static readonly (int Model, string Name, string File, bool V2)[] Models = {
    (329, "珂芝 K75 Pro · 测试", "kzzi_k75pro_map.json", false),
    (426, "珂芝 K75 Pro · 测试", "kzzi_k75pro_map.json", false),
    (432, "珂芝 K75 Lite · 测试", "kzzi_k75v2_map.json", false),
    (595, "珂芝 K75 V2 · 测试", "kzzi_k75v2_map.json", false),
    (207, "珂芝 K75 RGB · 测试", "kzzi_k75_00cf_map.json", true),
    (274, "珂芝 K75 RGB · 测试", "kzzi_k75pro_map.json", true),
  };
  public static HidDevice Find(int pid) => DevGate.FindFeat(Vid, pid, 520);
}
