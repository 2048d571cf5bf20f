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
    try { return HidFind.Find(Vid, Pid, isLighting: IsLightIface); }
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

/// <summary>
/// 600B 的帧链路:进逐键模式一次(feature + output 白名单),之后每帧 1 包 feature + 8 包 × 64 字节,30 帧/秒上限。
/// 画面没变时 1 秒补发一帧当 keepalive(掉线才能发现)。
/// </summary>
sealed class Ite8291Link : IFrameLink
{
  public Ite8291Link() { }
  public bool Connected => stream != null;
  /// <summary>
  /// Pacing is done inside Send with PaceMs. This value only matters to callers that ignore
  /// SelfPaced.
  /// </summary>
  public int FrameMs => 10;    // SelfPaced
  public bool SelfPaced => true;   // 自己按 30 帧/秒限速
  /// <summary>
  /// About 33.3 ms between frames.
  /// </summary>
  const double PaceMs = 1000.0 / 30;      // 30 帧/秒上限
  const double KeepAliveSec = 1;
  const int StatLines = 3;

  readonly object io = new();
  HidSharp.HidStream? stream;
  int featBuf, outBuf;
  Ite8291.TxState st;
  byte[]? shown;
  long frameAt;
  DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue, statAt = DateTime.UtcNow;
  bool logged;
  int statN, statLines;
  double statMs, statMax;

  static void Log(string s)
  {
    try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
      Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Ite8291.Id}] {s}\n"); } catch { }
  }

  void Tx(bool feat, byte[] p)   // 经白名单的唯一发包口;不在白名单里直接抛
  {
    if (!Ite8291.Allowed(feat, p, st))
      throw new InvalidOperationException("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(8, p?.Length ?? 0)));
    // Byte 0 stays 0 as the report ID, and the payload goes at 1... For example, with featBuf = 9
    // the 8 feature bytes fill indices 1..8.
    var full = new byte[feat ? featBuf : outBuf];   // 报告 ID + 包长得填满,HidSharp 不会补
    Array.Copy(p, 0, full, 1, p.Length);
    if (feat) stream!.SetFeature(full); else stream!.Write(full);
    // The whitelist state advances only after the write returns. A throwing write leaves st alone,
    // and Drop then clears it.
    st = Ite8291.After(feat, p, st);
  }

  bool EnsureOpen()
  {
    if (stream != null) return true;
    // Reopen attempts happen at most once a second, and never before retryAt (3 seconds after a
    // failure).
    if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
    lastTry = DateTime.UtcNow;
    HidSharp.HidDevice? d = null;
    try { d = Ite8291.Find(); stream = d?.Open(); }
    catch (Exception ex) { if (!logged) Log("打开失败:" + ex.Message); stream = null; }
    if (stream == null)
    {
      // Only the first failure of an outage is logged. logged is cleared once the interface opens
      // and enters per-key mode.
      if (!logged) { logged = true; Log($"找不到 / 打不开灯光接口(048D:600B,Usage Page FF03,要 9 字节 feature + 65 字节 output)"); }
      return false;
    }
    try { stream.WriteTimeout = 500; } catch { }
    // Never below 9 and 65, so Tx's copy always has room for a full 8- or 64-byte packet after the
    // report ID.
    featBuf = Math.Max(9, d!.GetMaxFeatureReportLength());
    outBuf = Math.Max(65, d.GetMaxOutputReportLength());
    // A new stream starts the whitelist, the duplicate check, pacing and stats from zero.
    st = default; shown = null; frameAt = 0; statN = 0; statLines = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;

    try   // 打开就进逐键模式 + 纯黑一帧 + 亮度
    {
      // The order is fixed by the whitelist: Prepare allows exactly one zero output, which must
      // come before the brightness feature resets the budget.
      Tx(true, Ite8291.Prepare);
      Tx(false, new byte[Ite8291.OutLen]);
      Tx(true, Ite8291.UserMode(Ite8291.Brightness));
    }
    catch (Exception ex) { Log("进入逐键模式失败:" + ex.Message + ",3 秒后再试"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
    logged = false;
    var prod = ""; try { prod = d.GetProductName() ?? ""; } catch { }
    Log($"灯光接口已连上(048D:600B,产品名 {prod},feature {featBuf} / output {outBuf} 字节,{d!.DevicePath}),已进逐键模式(亮度 0x{Ite8291.Brightness:X2},save = 0)");
    return true;
  }

  void Drop()
  {
    try { stream?.Dispose(); } catch { }
    stream = null; shown = null; st = default;
  }

  public bool Send(byte[] rgb)   // rgb 长度 = 灯数 × 3
  {
    lock (io)
    {
      if (!EnsureOpen()) return false;
      // 128 LEDs × 4 bytes = 512. Byte 0 of each LED stays 0 as Allowed requires. For example, LED
      // 5 is payload[20] = 0 and payload[21..23] = rgb[15..17].
      var payload = new byte[Ite8291.FrameLen];
      // A short rgb leaves the remaining LEDs black. Bytes beyond 128 LEDs are ignored.
      int n = Math.Min(Ite8291.Leds, rgb.Length / 3);
      for (int i = 0; i < n; i++) { payload[i * 4 + 1] = rgb[i * 3]; payload[i * 4 + 2] = rgb[i * 3 + 1]; payload[i * 4 + 3] = rgb[i * 3 + 2]; }

      // The wait runs from the previous call, not the previous send. The first frame after opening
      // is not delayed.
      if (frameAt != 0) { var w = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (w > 0.5) Delay.Ms(w); }   // 30 帧/秒上限
      frameAt = Stopwatch.GetTimestamp();
      // An unchanged frame is skipped unless a second has passed. The resend turns a vanished
      // device into a write failure and a reconnect.
      if (shown != null && ((ReadOnlySpan<byte>)payload).SequenceEqual(shown) && (DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec) return true;

      try
      {
        var sw = Stopwatch.GetTimestamp();
        Tx(true, Ite8291.FrameHead);
        // Each chunk is copied to its own 64-byte array because Allowed checks the exact length.
        for (int i = 0; i < Ite8291.Chunks; i++) Tx(false, payload.AsSpan(i * Ite8291.OutLen, Ite8291.OutLen).ToArray());
        var ms = Compat.Elapsed(sw).TotalMilliseconds;
        // The frame counts as shown only after the header and all 8 chunks have gone out.
        shown = payload; lastSent = DateTime.UtcNow;
        // At most StatLines (3) reports per connection, one per 10-second window.
        if (statLines < StatLines) { statN++; statMs += ms; statMax = Math.Max(statMax, ms); var secs = (DateTime.UtcNow - statAt).TotalSeconds;
          if (secs >= 10) { Log($"10 秒统计:发了 {statN} 帧({statN / secs:F1} 帧/秒),每帧发送平均 {statMs / Math.Max(1, statN):F1}ms / 最长 {statMax:F1}ms"); statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; statLines++; } }
        return true;
      }
      catch (Exception ex) { Log("发送失败:" + ex.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
    }
  }

  /// <summary>
  /// Taking the lock means a release cannot cut into a frame in progress.
  /// </summary>
  public void Release() { lock (io) Drop(); }
}
