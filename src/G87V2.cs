/*
 * Ids for the 8K and 1K variants. Wired presence checks only the 8K product id, while the 1K
 * variant is found through DevGate.FindFeat. Each variant has its own key map.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>MCHOSE G87 V2（8K 键盘，有线）。</summary>
internal static class G87V2 {
  public const int Vid = 0x3837, Pid8k = 0x2015, Pid1k = 0x201a, Rx1k = 0x201b;
  public const string RxName = "G87 V2";
  public static bool WiredPresent() => HidFind.Present(Vid, Pid8k);
  //2.4G 接收器侧的空格是两颗串联 LED(45,53)+(61,53),一次全亮
  public static readonly (int, int)[] SpaceExtra = { (45, 53), (61, 53) };
  public static HidDevice Find1k() => DevGate.FindFeat(Vid, Pid1k, 520);
  public static readonly KeySlot[] Keys = CMK87.Load("g87v2_map.json").Keys;
  public static readonly KeySlot[] Keys1k = CMK87.Load("g87v2_1k_map.json").Keys;
  /// <summary>
  /// Byte header for the 1K variant, kept exactly as given.
  /// </summary>
  public static readonly byte[] Head1k = { 0x09, 0x08, 0x00, 0x00, 0x01, 0x00, 0x7A, 0x01 };
}
