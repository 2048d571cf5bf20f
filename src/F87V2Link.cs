/*
 * Drives the lighting of the boards that share the AA 23 colour packet; the tag, finder, packet
 * count and extra ranges passed to the constructor pick the per-board behaviour. Send builds a
 * frame buffer, draws the strips, applies the per-board adjustments, packs the lights 14 to a
 * report, and skips packets whose colours have not changed, except for a full frame at least every
 * second. After three write failures in a row on the interrupt path, it switches to SET_REPORT on
 * a second handle for 60 or 300 s. If that path fails or cannot open, Backoff drops the stream and
 * pauses sending. prev, lastFull, ctrl and the counters carry state between calls.
 */
namespace DeviceBattery;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HidSharp;
using Microsoft.Win32.SafeHandles;

// 灯光链路:2.4G 灯光走中断传输、写入偶尔超时(USB 带宽被别的设备占了)。

/// <summary>F87 V2 灯光链路。</summary>
internal sealed class F87V2Link : IFrameLink {
  /// <summary>
  /// Sends an output report through the HID control pipe on the handle opened by CreateFile.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("hid.dll", SetLastError = true)] static extern bool HidD_SetOutputReport(SafeFileHandle h, byte[] buf, int len);
  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
  /// <summary>
  /// Each entry is 4 bytes starting at offset 4, so 14 entries end at byte 60 of the 65-byte
  /// report.
  /// </summary>
  const int PerPacket = 14;

  readonly string tag = "f87v2";
  /// <summary>
  /// When set, every packet is written each frame, with no change check.
  /// </summary>
  readonly bool alwaysFull;
  readonly byte amp;
  readonly Dk108FramePacer dk108Pacer = new(null, null);
  /// <summary>
  /// Number of 14-light blocks counted from light 0; the default 8 covers lights 0 to 111.
  /// </summary>
  readonly int Packets = 8;
  readonly System.Func<HidDevice> find = F87V2.Find;
  /// <summary>
  /// Read timeout set after the open probe, and so the longest Echo waits for each packet.
  /// </summary>
  readonly int readTimeout = 20;
  readonly (int, int)[] extra = System.Array.Empty<(int, int)>();
  HidStream stream;
  DateTime lastTry = DateTime.MinValue;
  bool logged;
  /// <summary>
  /// The frame buffer last sent in full, after strips and boost, compared light by light against
  /// the next one.
  /// </summary>
  byte[] prev;
  DateTime lastFull = DateTime.MinValue;
  bool noReply, sawReply;
  /// <summary>
  /// Echo misses; they count toward noReply only while no echo has ever been seen.
  /// </summary>
  int timeouts;
  bool nova98Strip;
  /// <summary>
  /// Path of the opened device, reused by CtrlOn to open the second handle.
  /// </summary>
  string devPath;
  SafeFileHandle ctrlH;
  bool ctrl;
  /// <summary>
  /// Consecutive interrupt write failures; a successful write or Backoff resets it.
  /// </summary>
  int wto;
  DateTime ctrlUntil;
  int ctrlFrames;
  /// <summary>
  /// Once set, it is never cleared in this class, so all later write failures go straight to
  /// Backoff.
  /// </summary>
  bool ctrlBroken;
  DateTime pauseUntil;
  /// <summary>
  /// pauses picks the Backoff step and only grows; ctrlFails counts consecutive control-path
  /// failures.
  /// </summary>
  int pauses, ctrlFails;
  readonly byte[] rbuf = new byte[65];
  /// <summary>
  /// Control-path failures become IOException carrying the Win32 error, so Send's filter treats
  /// both paths the same way.
  /// </summary>
  void Out(byte[] p) { if (!ctrl) { stream.Write(p); return; } if (ctrlH == null) throw new System.IO.IOException("控制通道已关闭(停止时并发)"); if (!HidD_SetOutputReport(ctrlH, p, p.Length)) throw new System.IO.IOException($"控制通道写入失败(错误 {Marshal.GetLastWin32Error()})"); }
  //中断通道连续 3 次写入超时:改走控制通道(SET_REPORT)发同一份报文,过一段时间再试中断通道
  int CtrlStintS => tag == "welnora-f99max" ? 300 : 60;
  /// <summary>
  /// Reopens the handle if it is missing or closed, with read/write access, shared read/write and
  /// open-existing. It clears prev so the first control frame goes out in full; without a path or a
  /// valid handle it returns false.
  /// </summary>
  bool CtrlOn() { try { if (ctrlH == null || ctrlH.IsInvalid || ctrlH.IsClosed) { ctrlH?.Dispose(); ctrlH = devPath == null ? null : CreateFile(devPath, 0xC0000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero); } if (ctrlH == null || ctrlH.IsInvalid) { Log("控制通道打不开,照旧走中断通道"); ctrlH = null; return false; } ctrl = true; ctrlUntil = DateTime.UtcNow.AddSeconds(CtrlStintS); prev = null; Log($"灯光写入连续 3 次超时(打字正常 = USB 带宽被别的设备占了),改走控制通道发,{CtrlStintS} 秒后再试中断通道"); return true; } catch (Exception e) { Log("控制通道打开出错:" + e.Message); return false; } }

  public bool SelfPaced => tag == "dk108";

  public F87V2Link() { }
  /// <summary>
  /// A null extra keeps the empty default.
  /// </summary>
  public F87V2Link(string tag, System.Func<HidDevice> find, int packets = 8, bool alwaysFull = false, int readTimeout = 20, byte amp = 0, (int Start, int Count)[] extra = null) { this.tag = tag; this.find = find; this.Packets = packets; this.alwaysFull = alwaysFull; this.readTimeout = readTimeout; this.amp = amp; if (extra != null) this.extra = extra; }
  void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
  static string Hex(byte[] b, int off, int n) => string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));
  bool EnsureOpen() {
    if (stream != null) return true;
    // At most one open attempt per second.
    if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
    lastTry = DateTime.UtcNow;
    HidDevice dev = null;
    try { dev = find(); stream = dev?.Open(); } catch { stream = null; }
    if (stream == null) return false;
    // Write and read timeouts for the probe; the read timeout is narrowed to readTimeout at the
    // end.
    stream.WriteTimeout = 200; stream.ReadTimeout = 300; prev = null;
    devPath = dev.DevicePath;
    nova98Strip = tag == "welnora-nova98" && Nova98.StripFw(dev); //按固件判断是不是 Peldera 灯条版
    // The setting is written only when the detected strip firmware differs from the stored value.
    if (tag == "welnora-nova98" && Settings.Bool("lights.welnora-nova98.stripFwSeen", false) != nova98Strip)
      Settings.Set("lights.welnora-nova98.stripFwSeen", nova98Strip); //固件版本变了:记下这次看到的
    if (!logged) {
      logged = true;
      Log($"打开灯光接口 {dev.VendorID:X4}:{dev.ProductID:X4} 「{Safe(() => dev.GetProductName())}」 输出 {Safe(() => dev.GetMaxOutputReportLength().ToString())} 字节");
      if (tag == "dk108") Log("前行者DK108 107键独立图测试，25fps上限，媒体/小键盘待抽查");
      if (tag == "dk108") Log($"右上角防闪 topRightMode={DK108.TopRightMode}(0 = 媒体键副灯号 13~15 跟 116~118 同色),不发灯号 [{string.Join(", ", DK108.SkipSlots().OrderBy(x => x))}]");
      if (tag == "welnora-nova98") Log("NOVA98亮度补偿测试：1.5x，逐灯等比例限幅，未写板载亮度");
      if (tag == "welnora-nova98") Log("bcdDevice 0x" + Safe(() => dev.ReleaseNumberBcd.ToString("X4")) + " → " + (nova98Strip ? "Peldera 灯条版固件,灯条跟随(灯号 128~179)" : "原厂固件,只发按键 0~111"));
      // Sends one info request and reads one reply; it runs only on the first open, and a failure
      // is only logged.
      try { var probe = new byte[65]; probe[1] = 0xAA; probe[2] = 0x10; probe[3] = 0x38; probe[7] = 0x01; stream.Write(probe); var n = stream.Read(rbuf); Log($"设备信息回包({n} 字节):{Hex(rbuf, 0, Math.Min(n, 40))}"); }
      catch (Exception e) { Log("设备信息没有回包:" + e.Message); }
    }
    stream.ReadTimeout = readTimeout;
    return true;
  }
  static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }
  /// <summary>
  /// Leaves the control handle and ctrl untouched; Release closes those.
  /// </summary>
  void Drop() { try { stream?.Dispose(); } catch { } stream = null; prev = null; }
  /// <summary>
  /// Steps are 5, 10, 20, then 60 s for every later pause, since pauses never resets. The stream is
  /// dropped, so the first Send after the pause reopens it.
  /// </summary>
  void Backoff() { var s = pauses switch { 0 => 5, 1 => 10, 2 => 20, _ => 60 }; pauses++; wto = 0; pauseUntil = DateTime.UtcNow.AddSeconds(s); Drop(); Log($"灯光写入一直超时(USB 带宽被别的设备占着,比如手柄接收器),停发 {s} 秒,键盘先回自己的灯效"); }

  /// <summary>Strip zones drawn into the frame before it is sent (boards with light strips).</summary>
  public HiveStripRender Strips;
  /// <summary>Calibration scan: frames go out as given, strips not drawn.</summary>
  public bool Calibrating;

  /// <summary>
  /// The lights one frame carries: Packets × 14 key lights, the extra ranges, the Peldera strip
  /// firmware's 128~179 on NOVA98, less the dk108 slots that are never sent.
  /// </summary>
  int[] Lights() {
    // Example: 8 packets with an extra (45,53) gives 0 to 111 and then 45 to 97, whose repeats
    // Distinct removes.
    var l = Enumerable.Range(0, Packets * PerPacket).Concat(extra.SelectMany(e => Enumerable.Range(e.Item1, e.Item2)));
    // Adds 52 lights, 128 to 179.
    if (nova98Strip) l = l.Concat(Enumerable.Range(128, 52));
    if (tag == "dk108") { var skip = DK108.SkipSlots(); l = l.Where(i => !skip.Contains(i)); }
    // Pack stores the light number in one byte, so only 0 to 255 are kept; Distinct keeps the
    // first position of each light.
    return l.Where(i => i is >= 0 and < 256).Distinct().ToArray();
  }

  /// <summary>
  /// Colour packets, 65 bytes with report id 0: AA 23, the count, then up to 14 entries of
  /// {light, r, g, b}. A light past the end of the frame is sent black.
  /// </summary>
  public static List<byte[]> Pack(int[] lights, byte[] rgb) {
    var res = new List<byte[]>();
    // Example: 130 lights make nine full packets and a tenth holding 4 entries.
    for (int i = 0; i < lights.Length; i += PerPacket) {
      int n = Math.Min(PerPacket, lights.Length - i);
      var p = new byte[65]; p[1] = 0xAA; p[2] = 0x23; p[3] = (byte)n;
      for (int k = 0; k < n; k++) {
        int l = lights[i + k], o = 4 + k * 4;
        p[o] = (byte)l;
        // A light whose colour lies past the end of rgb keeps zero bytes, which is black.
        if (l * 3 + 2 < rgb.Length) { p[o + 1] = rgb[l * 3]; p[o + 2] = rgb[l * 3 + 1]; p[o + 3] = rgb[l * 3 + 2]; }
      }
      res.Add(p);
    }
    return res;
  }

  /// <summary>NOVA98 brightness compensation: 1.5x per light, scaled back together when a channel passes 255.</summary>
  static void Boost(byte[] f) {
    // Example: (200,100,0) becomes (300,150,0); m = 300, s = 0.85, giving (255,128,0) with the hue
    // kept. Trailing bytes that do not make a full triple are left as they are.
    for (int i = 0; i + 2 < f.Length; i += 3) {
      double r = f[i] * 1.5, g = f[i + 1] * 1.5, b = f[i + 2] * 1.5, m = Math.Max(r, Math.Max(g, b));
      double s = m > 255 ? 255 / m : 1;
      f[i] = (byte)Math.Round(r * s); f[i + 1] = (byte)Math.Round(g * s); f[i + 2] = (byte)Math.Round(b * s);
    }
  }

  /// <summary>Waits up to readTimeout for the AA 23 echo; after 3 misses with no echo ever seen, stops waiting.</summary>
  void Echo() {
    // The control path is not read, and waiting stops for good once noReply is set.
    if (noReply || ctrl) return;
    // Replies that are not the echo are ignored; an echo resets the miss count.
    try { var n = stream.Read(rbuf); if (n >= 3 && rbuf[1] == 0xAA && rbuf[2] == 0x23) { sawReply = true; timeouts = 0; } }
    catch (TimeoutException) { if (!sawReply && ++timeouts >= 3) { noReply = true; Log("键盘不回 AA 23,之后不等回包"); } }
  }

  public bool Send(byte[] rgb) {
    // Returns false without opening while a Backoff pause runs.
    if (DateTime.UtcNow < pauseUntil) return false;
    if (!EnsureOpen()) return false;
    if (SelfPaced) dk108Pacer.Pace(40);
    // Back to the interrupt path once the control stint is over, unless the control path broke.
    if (ctrl && DateTime.UtcNow > ctrlUntil) { ctrl = false; prev = null; Log($"控制通道发了 {ctrlFrames} 帧,改回中断通道"); ctrlFrames = 0; }
    var lights = Lights();
    // Large enough for the highest light; with the strip lights, light 179 needs 540 bytes even if
    // rgb is shorter.
    var f = new byte[Math.Max(rgb.Length, (lights.Length == 0 ? 0 : lights.Max() + 1) * 3)];
    Array.Copy(rgb, f, rgb.Length);
    // The strip time is seconds taken from the tick count.
    if (!Calibrating) Strips?.Apply(f, Environment.TickCount64 / 1000.0);
    if (tag == "dk108") DK108.FillTwins(f);
    // nova98Strip is only ever set under that tag, so both conditions mean NOVA98.
    if (nova98Strip || tag == "welnora-nova98") Boost(f);
    var pk = Pack(lights, f);
    // When this is false, prev has the same length as f, so the per-light check in the loop stays
    // in range.
    bool full = alwaysFull || prev == null || prev.Length != f.Length || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
    // Any other exception drops the stream, and the next Send reopens it.
    try {
      foreach (var p in pk) {
        // A packet whose lights all kept their colours is skipped unless the frame goes out in full.
        if (!full && Enumerable.Range(0, p[3]).All(k => { int l = p[4 + k * 4] * 3; return f[l] == prev[l] && f[l + 1] == prev[l + 1] && f[l + 2] == prev[l + 2]; })) continue;
        try { Out(p); wto = 0; ctrlFails = 0; }
        catch (Exception e) when (e is TimeoutException || e is IOException) {
          // Three control failures in a row mark the control path broken and start a Backoff; the
          // rest of the frame is abandoned and prev still holds the last complete frame.
          if (ctrl) { if (++ctrlFails >= 3) { ctrlBroken = true; ctrl = false; Backoff(); } return false; }
          // On the third interrupt failure the link switches to the control path, unless it is
          // broken or cannot open, in which case it backs off.
          if (++wto >= 3) { if (ctrlBroken || !CtrlOn()) Backoff(); }
          return false;
        }
        Echo();
      }
    }
    catch (Exception e) { Log("发送失败:" + e.Message + ",断开重连"); Drop(); return false; }
    if (ctrl) ctrlFrames++;
    // Reached only when no packet failed, so a partial frame is never recorded as sent.
    prev = f;
    if (full) lastFull = DateTime.UtcNow;
    return true;
  }

  public bool Connected => stream != null;
  /// <summary>
  /// welnora-f99max gets 50 ms frames; every other tag gets 25 ms.
  /// </summary>
  public int FrameMs => tag == "welnora-f99max" ? 50 : 25;
  public void Release() {
    // Does not clear pauseUntil or ctrlBroken.
    Drop(); ctrl = false; wto = 0; try { ctrlH?.Dispose(); } catch { } ctrlH = null;
  }
}
