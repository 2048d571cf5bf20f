/*
 * Drives a laptop keyboard's per-key RGB over a vendor HID interface, plus the separate lightbar
 * and logo devices that share the same usage page. Every packet is meant to pass through a
 * whitelist first. `Allowed` judges a packet against a `TxState`, and `After` returns the state
 * for the next packet, so a feature header decides how many output packets may follow it. The
 * static constructor loads the LED map and builds the `Board`, whose link factory and presence
 * check go through `Find`. The lightbar part uses its own 8-byte packets, its own whitelist and
 * settings-backed values, and takes its colour from each keyboard frame.
 */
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
  /// <summary>
  /// `hintAt` and `hintSeen` cache the process probe between reads; `hintAt` starts at `MinValue`,
  /// so the first read always probes.
  /// </summary>
  static DateTime hintAt = DateTime.MinValue;
  static string? hintSeen;
  public const ushort UsagePage = 0xFF03;
  public const int Vid = 0x048D, Pid = 0x600B;
  // 控制中心的服务进程在跑就会回写灯,所以提示里附上检测到的进程(最多 5 秒查一次)
  public static string Hint
  {
    get
    {
      if ((DateTime.UtcNow - hintAt).TotalSeconds > 5)
      {
        // The timestamp is set before probing, so a probe that throws is not retried until five
        // seconds have passed.
        hintAt = DateTime.UtcNow;
        try
        {
          var seen = new[] { "GCUBridge", "GCUService" }.Where(n =>
          {
            // Each returned `Process` is disposed because only the count is needed.
            var procs = Process.GetProcessesByName(n);
            bool any = procs.Length != 0;
            foreach (var proc in procs) proc.Dispose();
            return any;
          }).ToArray();
          // A null result drops the suffix in the returned text.
          hintSeen = seen.Length != 0 ? string.Join(" / ", seen) : null;
        }
        catch { hintSeen = null; }
      }
      return HintBase + (hintSeen != null ? $"。刚才检测到在运行：{hintSeen}" : "");
    }
  }
  public const string HintBase = "只支持 Windows；先退出机械革命控制中心的灯光（它的 GCUBridge 服务会把灯写回去）；停止后灯停在最后一帧，重开控制中心灯光或重启电脑回到原厂效果；灯位不对请用校准";

  public const string Id = "ite8291-600b";
  /// <summary>
  /// `FrameLen` is 64 × 8 = 512 bytes, which equals `Leds` × 4 bytes per LED.
  /// </summary>
  public const int FeatLen = 8, OutLen = 64, Chunks = 8, FrameLen = OutLen * Chunks, Leds = 128;
  /// <summary>
  /// Upper bound for brightness: `Allowed` rejects user-mode packets above it, and the lightbar
  /// data packets embed it directly.
  /// </summary>
  public const byte Brightness = 0x32;
  /// <summary>
  /// `Item1` supplies the board's keys and `Item3` is passed to `ExtraLink`.
  /// </summary>
  public static readonly (KeySlot[], int, (int, int)[]) Map;
  public static readonly Board Board;
  public static readonly byte[] Prepare = { 0x12, 0, 0x03, 0, 0, 0, 0, 0 };      // 进逐键模式,后面跟一包全 0 output
  public static readonly byte[] FrameHead = { 0x12, 0, 0x00, 0x08, 0, 0, 0, 0 }; // 紧跟 8 包 output = 一帧

  /// <summary>
  /// `Allowed` only accepts this packet when `bright` is at most `Brightness`.
  /// </summary>
  public static byte[] UserMode(byte bright) => new byte[] { 0x08, 0x02, 0x33, 0x00, bright, 0, 0, 0 };

  // 白名单:只有下面这几种包能发出
  public struct TxState { public int OutLeft; public bool ZeroOnly; }
  /// <summary>
  /// Feature packets must be exactly 8 bytes and equal `Prepare`, equal `FrameHead`, or have the
  /// user-mode shape. Output packets must be 64 bytes and need `OutLeft` &gt; 0, so an output with
  /// no header pending is always refused. After `Prepare` the output must be all zeros; otherwise
  /// the first byte of every 4-byte LED group must be zero.
  /// </summary>
  public static bool Allowed(bool feat, byte[] p, TxState st)
  {
    if (p == null) return false;
    if (feat)
    {
      if (p.Length != 8) return false;
      if (p.AsSpan().SequenceEqual(Prepare) || p.AsSpan().SequenceEqual(FrameHead)) return true;
      return p[0] == 0x08 && p[1] == 0x02 && p[2] == 0x33 && p[3] == 0 && p[4] <= Brightness && p[5] == 0 && p[6] == 0 && p[7] == 0;
    }
    if (p.Length != OutLen || st.OutLeft <= 0) return false;
    if (st.ZeroOnly) return p.All(v => v == 0);
    for (int i = 0; i < OutLen; i += 4) if (p[i] != 0) return false;   // 每灯 4 字节,首字节必须为 0
    return true;
  }
  /// <summary>
  /// Call this only after `Allowed` passed. `Prepare` opens one all-zero output, `FrameHead` opens
  /// 8 outputs, each output uses one up, and a user-mode packet resets to default, where `OutLeft`
  /// is 0 and no output is allowed.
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
    // The limits are one more than `FeatLen` and `OutLen`, because HidSharp counts the report-ID
    // byte in report lengths.
    if (d.GetMaxFeatureReportLength() < 9 || d.GetMaxOutputReportLength() < 65) return false;
    // The high 16 bits of a usage value are its usage page.
    return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => (u >> 16) == UsagePage));
  }
  public static HidSharp.HidDevice? Find()
  {
    // Enumeration errors become null, so `Present` reports false instead of throwing.
    try { return HidFind.Find(Vid, Pid, where: IsLightIface); }
    catch { return null; }
  }
  public static bool Present() => Find() != null;
  static Ite8291()
  {
    // `Map` must be assigned before `Board` reads `Map.Item1`; `MakeLink` reads `Map.Item3` each
    // time it is called.
    Map = UnitMap.Load("ite8291_600b_map.json");
    Board = new Board
    {
      Id = Id, Title = "同方 / 机械革命 笔记本键盘 · 测试", P = "lights.ite8291-600b.", Keys = Map.Item1,
      Leds = 128, DeviceTag = $"VID_048D&PID_{Pid:X4}",
      MakeLink = () => new ExtraLink(new Ite8291Link(), Map.Item3),
      Present = Present,
    };
  }

  // ===== 灯带 / Logo(048D:7001 / 7000 / 6010,同一 FF03 口,8 字节 feature)=====
  public static readonly int[] Pids = { Pid };
  /// <summary>
  /// Probed in this order by `FindLightbar`, and the first PID that matches wins.
  /// </summary>
  public static readonly int[] LbPids = { 0x7001, 0x7000, 0x6010 };
  /// <summary>Logo 在 A2 分区字节里的位。</summary>
  public const int LbLogoBit = 2;
  public static readonly byte[] LbVerQ = { 0x80, 0, 0, 0, 0, 0, 0, 0 };    // 回包第 1 字节回 80,2..5 是固件版本
  public static readonly byte[] LbZoneQ = { 0xA2, 0, 0, 0, 0, 0, 0, 0 };   // 回包第 1 字节回 A2,第 2 字节是分区
  /// <summary>最近一次连上灯带时的探测结果(诊断用)。</summary>
  public static string LbInfo = "还没连过灯带";

  public static (HidSharp.HidDevice? d, int pid) FindLightbar()
  {
    foreach (var pid in LbPids)
    {
      try
      {
        // Unlike `IsLightIface`, only the feature length is checked; no output report is required.
        var d = HidFind.Find(Vid, pid, where: x => x.GetMaxFeatureReportLength() >= 9
          && x.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => (u >> 16) == UsagePage)));
        if (d != null) return (d, pid);
      }
      catch { }
    }
    // Returned when no PID matched or every lookup threw.
    return (null, 0);
  }

  /// <summary>整条灯带单色:14 02 01 调色板第 1 格 = 颜色,08 22 常亮取第 1 格,save = 0。</summary>
  public static (byte[], byte[]) LbMono(int pid, byte r, byte g, byte b)
    => (new byte[] { 0x14, 0x02, 0x01, r, g, b, 0, 0 }, new byte[] { 0x08, 0x22, 0x01, 0x00, Brightness, 0x01, 0, 0 });

  /// <summary>Logo 单色:14 03 01 + 08 23;只有 7001 有分区,其余给 null。</summary>
  public static (byte[], byte[])? LbLogo(int pid, byte r, byte g, byte b)
    => pid != 0x7001 ? null : (new byte[] { 0x14, 0x03, 0x01, r, g, b, 0, 0 }, new byte[] { 0x08, 0x23, 0x01, 0x00, Brightness, 0x01, 0, 0 });

  /// <summary>要不要发 Logo:这台有分区,且 A2 说有 Logo 区;A2 读不到时 7001 按有 Logo 试发。</summary>
  public static bool LogoWanted(int pid, int? zone) => LbLogo(pid, 0, 0, 0) != null && (zone is int z ? (z & LbLogoBit) != 0 : pid == 0x7001);

  public static string LbZoneNames(int zone)
  {
    var n = new List<string>();
    if ((zone & 1) != 0) n.Add("灯带");
    if ((zone & LbLogoBit) != 0) n.Add("Logo");
    // Bit 0 names the lightbar and bit 2 names the logo. For example, zone 0x03 lists both names
    // joined with " + ", while zone 0x04 matches neither and falls back to the hex form.
    return n.Count == 0 ? $"无分区(0x{zone:X2})" : string.Join(" + ", n);
  }

  /// <summary>白名单:只放 80 / A2 查询,和本台 LbMono / LbLogo 形状的包(颜色、亮度不超过 Brightness 之外全同)。</summary>
  public static bool LbAllowed(int pid, byte[]? p)
  {
    // Null and any length other than 8 are refused.
    if (p is not { Length: 8 }) return false;
    if (p.AsSpan().SequenceEqual(LbVerQ) || p.AsSpan().SequenceEqual(LbZoneQ)) return true;
    bool Like((byte[], byte[])? t)
    {
      // A null tuple, which `LbLogo` returns for PIDs other than 0x7001, matches nothing.
      if (t is not (byte[] cmd, byte[] data)) return false;
      // Colour packets match only on bytes 1–2 and the zero tail, so any RGB passes. Every other
      // packet must equal the data packet byte for byte, including its brightness byte.
      if (p[0] == 0x14) return p[1] == cmd[1] && p[2] == cmd[2] && p[6] == 0 && p[7] == 0;
      return p.AsSpan().SequenceEqual(data);
    }
    // On PIDs without a logo zone, only the mono shapes can pass.
    return Like(LbMono(pid, 0, 0, 0)) || Like(LbLogo(pid, 0, 0, 0));
  }

  const string LbP = "lights.ite8291-600b.";
  /// <summary>
  /// These properties re-read settings on every access. Brightness defaults to 100 and is clamped
  /// to 0..100; speed defaults to 1.
  /// </summary>
  public static string LightbarMode => IteLightbarCore.CleanMode(Settings.String(LbP + "lightbarMode"));
  public static string LightbarHex => IteLightbarCore.CleanHex(Settings.String(LbP + "lightbarColor"));
  public static int LightbarBrightness => Math.Clamp(Settings.Int(LbP + "lightbarBrightness", 100), 0, 100);
  public static double LightbarSpeed => IteLightbarCore.CleanSpeed(Settings.Double(LbP + "lightbarSpeed", 1));
  public static string CleanLightbarHex(string? hex) => IteLightbarCore.CleanHex(hex);

  /// <summary>灯带这一帧的单色:follow 模式跟键盘这一帧的平均色,其余按模式算。</summary>
  public static (byte r, byte g, byte b) LightbarColor(byte[] rgb, string mode, string hex, int brightness, double master, double seconds, double speed)
  {
    // `n` counts whole RGB triples, so 1–2 trailing bytes are ignored.
    long r = 0, g = 0, b = 0; int n = rgb.Length / 3;
    for (int i = 0; i < n * 3; i += 3) { r += rgb[i]; g += rgb[i + 1]; b += rgb[i + 2]; }
    // Integer mean: {255,0,0, 0,0,255} gives (127,0,127). An empty frame gives black.
    var avg = n == 0 ? ((byte)0, (byte)0, (byte)0) : ((byte)(r / n), (byte)(g / n), (byte)(b / n));
    var c = IteLightbarCore.Color(avg, mode, hex, brightness, master, seconds, speed);
    return (c.R, c.G, c.B);
  }
}
