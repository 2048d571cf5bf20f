using System.Diagnostics;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 机械革命 / 同方 笔记本键盘 RGB:048D:600B,Usage Page FF03。
/// 协议:
///   进逐键模式 = feature 12 00 03 + output 全 0;一帧 = feature 12 00 00 08 紧跟 8 包 output(64 字节,每灯 4 字节 × 128 灯);
///   用户模式亮度 feature 08 02 33 00 ll 00 00 00。
///   LED 编号表在 ite8291_600b_map.json。
/// </summary>
static class Ite8291
{
  static DateTime hintAt = DateTime.MinValue;
  static string? hintSeen;
  public const ushort UsagePage = 0xFF03;
  public const int Vid = 0x048D, Pid = 0x600B;
  // 控制中心的服务进程在跑就会回写灯,所以提示里附上检测到的进程(最多 5 秒查一次)
  public static string Hint
  {
    get
    {
      // hintAt is moved before the scan, so even a failing scan is not retried for another 5
      // seconds.
      if ((DateTime.UtcNow - hintAt).TotalSeconds > 5)
      {
        hintAt = DateTime.UtcNow;
        try
        {
          var seen = new[] { "GCUBridge", "GCUService" }.Where(n =>
          {
            var procs = Process.GetProcessesByName(n);
            bool any = procs.Length != 0;
            // Each Process object holds an OS handle, so it is disposed as soon as its existence
            // has been counted.
            foreach (var proc in procs) proc.Dispose();
            return any;
          }).ToArray();
          hintSeen = seen.Length != 0 ? string.Join(" / ", seen) : null;
        }
        catch { hintSeen = null; }
      }
      return HintBase + (hintSeen != null ? $"。刚才检测到在运行：{hintSeen}" : "");
    }
  }
  public const string HintBase = "只支持 Windows；先退出机械革命控制中心的灯光（它的 GCUBridge 服务会把灯写回去）；停止后灯停在最后一帧，重开控制中心灯光或重启电脑回到原厂效果；灯位不对请用校准";

  public const string Id = "ite8291-600b";
  public const int FeatLen = 8, OutLen = 64, Chunks = 8, FrameLen = OutLen * Chunks, Leds = 128;
  public const byte Brightness = 0x32;
  public static readonly (KeySlot[], int, (int, int)[]) Map;
  public static readonly Board Board;
  public static readonly byte[] Prepare = { 0x12, 0, 0x03, 0, 0, 0, 0, 0 };      // 进逐键模式,后面跟一包全 0 output
  public static readonly byte[] FrameHead = { 0x12, 0, 0x00, 0x08, 0, 0, 0, 0 }; // 紧跟 8 包 output = 一帧

  public static byte[] UserMode(byte bright) => new byte[] { 0x08, 0x02, 0x33, 0x00, bright, 0, 0, 0 };

  // 白名单:只有下面这几种包能发出
  public struct TxState { public int OutLeft; public bool ZeroOnly; }
  /// <summary>
  /// A feature packet must be exactly 8 bytes and be one of three shapes. An output packet needs
  /// budget left in st.OutLeft, which only Prepare or FrameHead grant through After.
  /// </summary>
  public static bool Allowed(bool feat, byte[] p, TxState st)
  {
    if (p == null) return false;
    if (feat)
    {
      if (p.Length != 8) return false;
      if (p.AsSpan().SequenceEqual(Prepare) || p.AsSpan().SequenceEqual(FrameHead)) return true;
      // This is UserMode, and its brightness byte may not exceed Brightness (0x32).
      return p[0] == 0x08 && p[1] == 0x02 && p[2] == 0x33 && p[3] == 0 && p[4] <= Brightness && p[5] == 0 && p[6] == 0 && p[7] == 0;
    }
    if (p.Length != OutLen || st.OutLeft <= 0) return false;
    // After Prepare, the single permitted output must be all zeros.
    if (st.ZeroOnly) return p.All(v => v == 0);
    for (int i = 0; i < OutLen; i += 4) if (p[i] != 0) return false;   // 每灯 4 字节,首字节必须为 0
    return true;
  }
  /// <summary>
  /// An output uses up one unit of budget. Prepare grants 1 zero-only output and FrameHead grants
  /// Chunks (8). UserMode resets to default, so any output after it is refused.
  /// </summary>
  public static TxState After(bool feat, byte[] p, TxState st)
  {
    if (!feat) return new TxState { OutLeft = st.OutLeft - 1, ZeroOnly = st.ZeroOnly };
    if (p.AsSpan().SequenceEqual(Prepare)) return new TxState { OutLeft = 1, ZeroOnly = true };
    if (p.AsSpan().SequenceEqual(FrameHead)) return new TxState { OutLeft = Chunks, ZeroOnly = false };
    return default;
  }

  static bool IsLightIface(HidSharp.HidDevice d)
  {
    // 9 and 65 are the 8-byte feature and 64-byte output payloads plus the leading report ID byte.
    if (d.GetMaxFeatureReportLength() < 9 || d.GetMaxOutputReportLength() < 65) return false;
    // The high 16 bits of a HID usage value hold its usage page.
    return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => (u >> 16) == UsagePage));
  }
  public static HidSharp.HidDevice? Find()
  {
    try { return HidFind.Find(Vid, Pid, where: IsLightIface); }
    catch { return null; }
  }
  public static bool Present() => Find() != null;
  static Ite8291()
  {
    Map = UnitMap.Load("ite8291_600b_map.json");
    Board = new Board
    {
      Id = Id, Title = "同方 / 机械革命 笔记本键盘 · 测试", P = "lights.ite8291-600b.", Keys = Map.Item1,
      Leds = 128, DeviceTag = $"VID_048D&PID_{Pid:X4}",
      MakeLink = () => new ExtraLink(new Ite8291Link(), Map.Item3),
      Present = Present,
    };
  }
}
