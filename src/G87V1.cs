/*
 * The receiver counts as present whenever DevGate.FindFeat finds its VID and PID; its key map
 * loads from JSON.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>MCHOSE G87 V1（接收器）。</summary>
internal static class G87V1 {
  public const int Vid = 0x41E4;
  public const int Pid = 0x2201;
  public static HidDevice Find() => DevGate.FindFeat(Vid, Pid, 520);
  public static bool Present() => Find() != null;
  public static readonly KeySlot[] Keys = CMK87.Load("g87v1_map.json").Keys;
}
