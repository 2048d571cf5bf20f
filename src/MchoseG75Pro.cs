namespace DeviceBattery;

using HidSharp;

/// <summary>MCHOSE G75 Pro（不在 306 组内）。</summary>
internal static class MchoseG75Pro {
  public const string Id = "mchose-g75pro", Hint = "只支持插线（拨到有线档）；先关掉迈从 M HUB 网页驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住";
  //机身码 PCSKYLE-FL277
  public static bool IsG75Pro(int? m) => m == 0x115;
  public static bool Present() { var d = F87V1.Find(); return d != null && IsG75Pro(F87V1.Model(d)); }
  public static readonly KeySlot[] Keys = CMK87.Load("mchose_g75pro_map.json").keys;
}
