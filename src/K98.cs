/*
 * Finds the board under either of the two product ids through DevGate.FindFeat; callers pass the
 * id to test.
 */
namespace DeviceBattery;

using HidSharp;

/// <summary>K98（102 键）。</summary>
internal static class K98 {
  public const int Vid = 0x258A, MinGapMs = 40;
  public static readonly int[] Pids = { 0x0195, 0x027d };
  public static HidDevice Find(int pid) => DevGate.FindFeat(Vid, pid, 520);
  public static bool Present(int pid) => Find(pid) != null;
  public static readonly KeySlot[] Keys = CMK87.Load("k98_map.json").Keys;
}
