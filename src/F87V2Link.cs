namespace DeviceBattery;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HidSharp;
using Microsoft.Win32.SafeHandles;

// 灯光链路:2.4G 灯光走中断传输、写入偶尔超时(USB 带宽被别的设备占了)。

/// <summary>F87 V2 灯光链路。</summary>
internal sealed class F87V2Link : IFrameLink {
  [System.Runtime.InteropServices.DllImport("hid.dll", SetLastError = true)] static extern bool HidD_SetOutputReport(SafeFileHandle h, byte[] buf, int len);
  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
  const int PerPacket = 14;

  readonly string tag = "f87v2";
  readonly bool alwaysFull;
  readonly byte amp;
  readonly Dk108FramePacer dk108Pacer = new(null, null);
  readonly int Packets = 8;
  readonly System.Func<HidDevice> find = F87V2.Find;
  readonly int readTimeout = 20;
  readonly (int, int)[] extra = System.Array.Empty<(int, int)>();
  HidStream stream;
  DateTime lastTry = DateTime.MinValue;
  bool logged;
  byte[] prev;
  DateTime lastFull = DateTime.MinValue;
  bool noReply, sawReply;
  int timeouts;
  bool nova98Strip;
  string devPath;
  SafeFileHandle ctrlH;
  bool ctrl;
  int wto;
  DateTime ctrlUntil;
  int ctrlFrames;
  bool ctrlBroken;
  DateTime pauseUntil;
  int pauses, ctrlFails;
  readonly byte[] rbuf = new byte[65];
  /// <summary>
  /// On the interrupt path the write goes through the stream, otherwise through
  /// HidD_SetOutputReport. A null handle means Release closed it while a send was running.
  /// </summary>
  void Out(byte[] p) { if (!ctrl) { stream.Write(p); return; } if (ctrlH == null) throw new System.IO.IOException("控制通道已关闭(停止时并发)"); if (!HidD_SetOutputReport(ctrlH, p, p.Length)) throw new System.IO.IOException($"控制通道写入失败(错误 {Marshal.GetLastWin32Error()})"); }
  //中断通道连续 3 次写入超时:改走控制通道(SET_REPORT)发同一份报文,过一段时间再试中断通道
  int CtrlStintS => tag == "welnora-f99max" ? 300 : 60;
  /// <summary>
  /// Open the device path for read and write, with shared read and write, as an existing file.
  /// Clearing prev forces the next frame to go in full. Without a path or a valid handle it stays
  /// on the interrupt path.
  /// </summary>
  bool CtrlOn() { try { if (ctrlH == null || ctrlH.IsInvalid || ctrlH.IsClosed) { ctrlH?.Dispose(); ctrlH = devPath == null ? null : CreateFile(devPath, 0xC0000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero); } if (ctrlH == null || ctrlH.IsInvalid) { Log("控制通道打不开,照旧走中断通道"); ctrlH = null; return false; } ctrl = true; ctrlUntil = DateTime.UtcNow.AddSeconds(CtrlStintS); prev = null; Log($"灯光写入连续 3 次超时(打字正常 = USB 带宽被别的设备占了),改走控制通道发,{CtrlStintS} 秒后再试中断通道"); return true; } catch (Exception e) { Log("控制通道打开出错:" + e.Message); return false; } }

  /// <summary>
  /// Only dk108 paces itself; the other tags rely on the caller's pacing.
  /// </summary>
  public bool SelfPaced => tag == "dk108";

  public F87V2Link() { }
  /// <summary>
  /// A null extra keeps the empty array, so extra is never null.
  /// </summary>
  public F87V2Link(string tag, System.Func<HidDevice> find, int packets, bool alwaysFull, int readTimeout, byte amp = 0, (int Start, int Count)[] extra = null) { this.tag = tag; this.find = find; this.Packets = packets; this.alwaysFull = alwaysFull; this.readTimeout = readTimeout; this.amp = amp; if (extra != null) this.extra = extra; }
  void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
  static string Hex(byte[] b, int off, int n) => string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));
  bool EnsureOpen() {
    if (stream != null) return true;
    // Open attempts are throttled to one a second, whether or not the last one succeeded.
    if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
    lastTry = DateTime.UtcNow;
    HidDevice dev = null;
    try { dev = find(); stream = dev?.Open(); } catch { stream = null; }
    if (stream == null) return false;
    stream.WriteTimeout = 200; stream.ReadTimeout = 300; prev = null;
    devPath = dev.DevicePath;
    nova98Strip = tag == "welnora-nova98" && Nova98.StripFw(dev); //按固件判断是不是 Peldera 灯条版
    // The setting is written only when the detected firmware kind differs from the stored one.
    if (tag == "welnora-nova98" && Settings.Bool("lights.welnora-nova98.stripFwSeen", false) != nova98Strip)
      Settings.Set("lights.welnora-nova98.stripFwSeen", nova98Strip); //固件版本变了:记下这次看到的
    if (!logged) {
      logged = true;
      Log($"打开灯光接口 {dev.VendorID:X4}:{dev.ProductID:X4} 「{Safe(() => dev.GetProductName())}」 输出 {Safe(() => dev.GetMaxOutputReportLength().ToString())} 字节");
      if (tag == "dk108") Log("前行者DK108 107键独立图测试，25fps上限，媒体/小键盘待抽查");
      if (tag == "dk108") Log($"右上角防闪 topRightMode={DK108.TopRightMode}(0 = 媒体键副灯号 13~15 跟 116~118 同色),不发灯号 [{string.Join(", ", DK108.SkipSlots().OrderBy(x => x))}]");
      if (tag == "welnora-nova98") Log("NOVA98亮度补偿测试：1.5x，逐灯等比例限幅，未写板载亮度");
      if (tag == "welnora-nova98") Log("bcdDevice 0x" + Safe(() => dev.ReleaseNumberBcd.ToString("X4")) + " → " + (nova98Strip ? "Peldera 灯条版固件,灯条跟随(灯号 128~179)" : "原厂固件,只发按键 0~111"));
      // Byte 0 of the 65-byte probe stays zero as the report id. The reply is only logged; a
      // missing reply does not stop the open.
      try { var probe = new byte[65]; probe[1] = 0xAA; probe[2] = 0x10; probe[3] = 0x38; probe[7] = 0x01; stream.Write(probe); var n = stream.Read(rbuf); Log($"设备信息回包({n} 字节):{Hex(rbuf, 0, Math.Min(n, 40))}"); }
      catch (Exception e) { Log("设备信息没有回包:" + e.Message); }
    }
    // The probe uses the 300 ms timeout; frames then use the per-model readTimeout, which defaults
    // to 20 ms.
    stream.ReadTimeout = readTimeout;
    return true;
  }
  static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }
  void Drop() { try { stream?.Dispose(); } catch { } stream = null; prev = null; }
  /// <summary>
  /// Each call lengthens the pause: 5, 10 and 20 seconds, then 60 seconds for every later call. The
  /// write-timeout count restarts at zero.
  /// </summary>
  void Backoff() { var s = pauses switch { 0 => 5, 1 => 10, 2 => 20, _ => 60 }; pauses++; wto = 0; pauseUntil = DateTime.UtcNow.AddSeconds(s); Drop(); Log($"灯光写入一直超时(USB 带宽被别的设备占着,比如手柄接收器),停发 {s} 秒,键盘先回自己的灯效"); }

  public bool Connected => stream != null;
  /// <summary>
  /// welnora-f99max gets 50 ms frames; every other tag gets 25 ms.
  /// </summary>
  public int FrameMs => tag == "welnora-f99max" ? 50 : 25;
  public void Release() {
    // Release also leaves control mode, so the next open starts on the interrupt path.
    Drop(); ctrl = false; wto = 0; try { ctrlH?.Dispose(); } catch { } ctrlH = null;
  }
}
