using System.Diagnostics;
using System.Linq;
namespace DeviceBattery;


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
