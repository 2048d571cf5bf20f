/*
 * Holds the USB ids and tags for the wired board and its 2.4G receiver; wired presence is checked
 * by VID and PID alone.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>MCHOSE G75 V2（75%，有线）。</summary>
internal static class G75V2 {
  public const int Vid = 0x3837, Pid = 0x2021;
  public const string Tag = "mchose-g75v2", RxTag = "mchose-g75v2rx", RxName = "G75 V2";
  public static bool WiredPresent() => HidFind.Present(Vid, Pid);
  //2.4G 接收器侧的空格是两颗串联 LED(45,53)+(61,53),一次全亮
  public static readonly (int, int)[] SpaceExtra = { (45, 53), (61, 53) };
  public static readonly KeySlot[] Keys = CMK87.Load("mchose_g75v2_map.json").Keys;
}
