/*
 * Sends lighting frames to the 2.4G receiver through the AL98ProRx helpers, which supply the
 * device, the packets, the allow-list check and the battery decoding. Send opens the stream when
 * needed and spaces frames at least 50 ms apart, start to start. It writes every packet of a
 * frame, unless the frame matches the last one and less than 0.2 s has passed. It asks for the
 * battery level once a minute. Any failure drops the stream and blocks reopening for 3 s. Every
 * successful LinkOpening is matched by a LinkClosed, either in the failed open or in Drop.
 */
namespace DeviceBattery;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;

/// <summary>复用 AL98ProRx 的静默键盘灯光接口。</summary>
internal sealed class AL98RxLink : IFrameLink
{
  private const string Tag = "al98pro-24g";
  private HidStream stream;
  private DateTime lastTry = DateTime.MinValue;
  /// <summary>
  /// Stopwatch timestamp of the last frame start; 0 means no frame since opening, so the first
  /// frame does not wait.
  /// </summary>
  private long frameAt;
  private bool logged;
  /// <summary>
  /// Packets of the last frame that was fully written; null forces the next frame out.
  /// </summary>
  private byte[][] prev;
  private DateTime lastFull = DateTime.MinValue;
  private DateTime retryAt = DateTime.MinValue, batAt = DateTime.MinValue;
  /// <summary>
  /// Shared by the info reply and the battery replies; 65 bytes leaves room for a report id ahead
  /// of the payload.
  /// </summary>
  private readonly byte[] rbuf = new byte[65];
  private int statN;
  private DateTime statAt = DateTime.UtcNow;
  private int statLines;
  private const double PaceMs = 50, KeepAliveSec = 0.2;
  public bool Connected => stream != null;
  public int FrameMs => 10;
  //该板 WinUSB 画面高水位≈20fps,每秒 21~30 包已把时间用满;再发 RxSend 限速的 20 包只是空耗
  public bool SelfPaced => true;
  private static void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n"); } catch { } }
  private static string Hex(byte[] b, int off, int n) => string.Join(" ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(b, off), n).Select(x => x.ToString("X2")));
  private static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }
  /// <summary>
  /// Puts a zero report-id byte in front of the first 32 bytes. A packet refused by the allow-list
  /// throws, and Send's catch then drops the link.
  /// </summary>
  private void Write(byte[] p) { if (!AL98ProRx.Allowed(p)) throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 0, 8)); var buf = new byte[33]; Array.Copy(p, 0, buf, 1, 32); stream.Write(buf); }
  private bool EnsureOpen()
  {
    if (stream != null) return true;
    // Allows at most one attempt per second, and none before retryAt after a failed send.
    if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
    lastTry = DateTime.UtcNow;
    //接收器默认收有线键盘:本机静默键盘打开时候补,静默且有电才点亮原接收器
    if (!AL98ProRx.LinkOpening()) return false;
    HidDevice dev = null;
    try { dev = AL98ProRx.Find(); stream = dev?.Open(); } catch { stream = null; }
    if (stream == null) { AL98ProRx.LinkClosed(); return false; }
    // Resets the per-connection state, so the first frame after opening is written in full, is not
    // delayed, and triggers a battery poll.
    stream.WriteTimeout = 200; stream.ReadTimeout = 400; prev = null; frameAt = 0; batAt = DateTime.MinValue; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
    // Runs on the first open only: it logs the device, sends the info request and reads one reply
    // within 400 ms; a missing reply is only logged.
    if (!logged) { logged = true; Log($"打开接收器灯光接口 {dev.VendorID:X4}:{dev.ProductID:X4} 「{Safe(() => dev.GetProductName())}」 输出 {Safe(() => dev.GetMaxOutputReportLength().ToString())} 字节,AA 35 RGB565 × 8 包,按 keyList 顺序,50ms 一帧,不等回包"); try { Write(AL98ProRx.Info()); int n = stream.Read(rbuf); Log($"设备信息回包({n} 字节):{Hex(rbuf, 0, Math.Min(n, 33))}"); } catch (Exception e) { Log("设备信息没有回包:" + e.Message); } }
    return true;
  }
  private void Drop() { try { stream?.Dispose(); } catch { } stream = null; prev = null; AL98ProRx.LinkClosed(); }
  private void PollBattery()
  {
    // batAt is stamped before the request, so a failed poll also waits the full 60 s.
    if ((DateTime.UtcNow - batAt).TotalSeconds < 60) return; batAt = DateTime.UtcNow;
    Delay.Ms(4);
    Write(AL98ProRx.Battery());
    stream.ReadTimeout = 40;
    // Makes up to four reads at 40 ms each (about 160 ms at worst); timeouts are skipped, and the
    // first reply Pct can decode is passed to Note.
    try { for (var r = 0; r < 4; r++) { int n; try { n = stream.Read(rbuf); } catch (TimeoutException) { continue; } var v = AL98ProRx.Pct(rbuf, n); if (v != null) { AL98ProRx.Note(v.Value); return; } } }
    finally { stream.ReadTimeout = 400; }
  }
  public bool Send(byte[] rgb)
  {
    if (!EnsureOpen()) return false;
    // Any exception here, including an allow-list refusal or a battery write, logs, drops the
    // stream and sets a 3 s retry block.
    try
    {
      // Example: the last frame started 30 ms ago, so this waits 20 ms; waits of 0.5 ms or less
      // are skipped.
      if (frameAt != 0) { var wait = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (wait > 0.5) Delay.Ms(wait); }
      frameAt = Stopwatch.GetTimestamp();
      var packs = AL98ProRx.Frame(rgb);
      // A frame equal packet for packet to the last one is still written once 0.2 s has passed
      // since the last full write, which keeps the receiver fed.
      if (prev != null && packs.Zip(prev).All(t => t.Item1.AsSpan().SequenceEqual(t.Item2)) && (DateTime.UtcNow - lastFull).TotalSeconds < KeepAliveSec) return true;
      //包间留 4ms 空档:连发一帧的 8 个 32 字节挤在同一微秒里是设备解析帧的临界态
      for (var i = 0; i < packs.Length; i++) { Write(packs[i]); if (i < packs.Length - 1) Delay.Ms(4); }
      // Updated only after every packet went out, so a frame that fails partway is written again.
      prev = packs; lastFull = DateTime.UtcNow;
      PollBattery();
      //前 3 个 10 秒各打一行实送帧率
      if (statLines < 3) { statN++; var e = (DateTime.UtcNow - statAt).TotalSeconds; if (e >= 10) { Log($"10 秒统计:发了 {statN} 帧({statN / e:F1} 帧/秒)"); statN = 0; statAt = DateTime.UtcNow; statLines++; } }
      return true;
    }
    catch (Exception e) { Log("发送失败:" + e.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
  }
  public void Release() => Drop();
}
