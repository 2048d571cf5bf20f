/*
 * Drives a keyboard's lighting over HID, one rendered frame at a time. On the first Send after a
 * connect it opens a transport and runs a read-only handshake (82 01 UUID, 82 02 firmware, 82 0F
 * capability bits). It then picks one command per frame: 08 02 for a uniform color, 08 04 for a
 * full bead-table repaint, or 08 01 for key groups. BeforeRender and Send share the pacing clock
 * and all connection state under one lock, and Release stops IO. Transient failures close the
 * handle and reopen after a backoff; any other exception sets a permanent fault.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using HidSharp;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using NAudio.Wasapi;
using System.Windows.Forms;
using Windows.UI.Notifications;

namespace DeviceBattery;

internal sealed class HpGt06Link : IFrameLink {
  /// <summary>
  /// Falls back to the Gt06 profile.
  /// </summary>
  public HpGt06Link() : this(HpGt06Profile.Gt06) {}
  readonly HpGt06Profile profile = HpGt06Profile.Gt06;
  /// <summary>
  /// Wires the real high-resolution wait, HID device lookup and file logging around the given
  /// profile.
  /// </summary>
  public HpGt06Link(HpGt06Profile profile) {
    this.profile = profile;
    var waiter = new HiResWait();
    now = () => Now;
    clock = new HpGt06Clock(now, s => waiter.Ms(s * 1000), profile.Fps);
    // When no device is found the factory returns null, and Send returns false; no retry delay is
    // set, so the lookup runs again on the next frame.
    open = () => { HidDevice device = profile.Find(); return device == null ? null : new HpGt06Transport(device, profile.Tag); };
    log = s => Log(profile.Tag, s);
  }
  /// <summary>
  /// Injectable clock, wait, transport and log with a fixed 30 fps pacing; the profile keeps its
  /// field initializer value, Gt06.
  /// </summary>
  internal HpGt06Link(Func<IHpGt06Transport> open, Func<double> now, Action<double> wait, Action<string> log) {
    this.open = open; this.now = now; this.log = log;
    clock = new HpGt06Clock(now, wait, 30);
  }
  /// <summary>
  /// Appends one timestamped, tagged line under the local application data folder; any IO error is
  /// swallowed so logging can never break a send.
  /// </summary>
  static void Log(string tag, string s) { try { string sub = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(sub); File.AppendAllText(Path.Combine(sub, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch {} }
  public bool Connected { get { return transport != null && !fault; } }
  /// <summary>
  /// With no profile text, builds generic advice that varies by fault and by whether the profile
  /// has key ids; otherwise wraps the profile's own text, adding the fault prefix and suffix only
  /// after a fault.
  /// </summary>
  public string OfflineNote {
    get {
      if (profile.Offline == null) return (fault ? "灯光通道出错已停发：" : "插线的键盘没回应：") + "退出官方驱动(任务管理器里的 OemDrv、LightingService)" + (profile.KeyIds != null ? "、关掉 hia.leobog.com 网页" : "、关掉官方网页驱动") + (fault ? "，再完全退出并重开 Peldera" : "，再拔插一次键盘");
      return (fault ? "灯光通道出错已停发：" : "") + profile.Offline + (fault ? "，再完全退出并重开 Peldera" : "");
    }
  }
  public bool SelfPaced { get { return true; } }
  /// <summary>
  /// Profiles at 30 fps or above get 34 ms; below that, for example 20 fps, it is ceil(1000 / 20) +
  /// 1 = 51 ms.
  /// </summary>
  public int FrameMs { get { return profile.Fps >= 30 ? 34 : (int) Math.Ceiling(1000 / profile.Fps) + 1; } }
  /// <summary>
  /// Seconds since an arbitrary origin, from the Stopwatch tick counter.
  /// </summary>
  static double Now { get { return (double) Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }
  readonly object gate = new object();

  IHpGt06Transport transport;
  readonly Func<IHpGt06Transport> open;
  readonly Func<double> now;
  readonly Action<string> log;
  readonly HpGt06Clock clock;
  bool fault, prepared;
  bool fullColor;
  int handshakeFails;
  double retryAt = -1;
  HpGt06Protocol.Memory memory = new HpGt06Protocol.Memory();
  byte[] previous;
  byte[][] beads;          // bead table from A1 (null = not queried)
  double lastSent = -1;
  double sendMs, sendMaxMs, waitMs, statsAt = -1;
  int attempts, writes, packets, cache, errors;
  bool capSkipLogged;       // log only once
  int writeFails, writeFailsTotal, busySkips;
  bool probing;             // probe frame after the handshake in flight
  bool hung;                // a write died: firmware may be stuck
  readonly List<double> samples = new List<double>();
  double busyUntil = -1;    // throttle for key-id boards: no write before this time
  /// <summary>
  /// Waits for the clock's next frame slot before rendering; prepared tells the following Send not
  /// to wait a second time.
  /// </summary>
  public bool BeforeRender(WaitHandle wake) {
    lock (gate) { waitMs += clock.Wait() * 1000; prepared = true; return true; }
  }
  /// <summary>
  /// Sends an 82 request with a zeroed payload of dataSize bytes, then reads 64-byte reports until
  /// one matches param or the deadline passes. The deadline is 0.5 s, or 1.0 s for key-id boards,
  /// and each read's timeout is the remaining time rounded up, at least 1 ms (0.3004 s left gives
  /// 301 ms).
  /// </summary>
  byte[] Query(byte param, int dataSize) {
    transport.Write(HpGt06Protocol.Pack(0x82, param, new byte[dataSize])[0]);
    var deadline = now() + (profile.KeyIds == null ? .5 : 1.0);
    var rep = new byte[64];
    while (now() < deadline) {
      int timeout = Math.Max(1, (int) Math.Ceiling((deadline - now()) * 1000));
      int n = transport.Read(rep, timeout);
      byte[] ok = HpGt06Protocol.Reply(rep, n, param);
      if (ok != null) return ok;
      // Only key-id boards accept a capability reply of odd length, repaired by CapLoose.
      if (param == 0x0F && profile.KeyIds != null) { var loose = CapLoose(HpGt06Protocol.ReadReply(rep, n, 0x82, 0x0F)); if (loose != null) return loose; }
    }
    // A TimeoutException here is what the handshake treats as transient.
    throw new TimeoutException($"GT06 82 {param:X2} reply missing");
  }
  // A capability reply of unexpected length is used as 10 bytes, padded with zeros.
  byte[] CapLoose(byte[] data) {
    if (data == null) return null;
    var fixedData = new byte[10]; Array.Copy(data, fixedData, Math.Min(10, data.Length));
    // A short reply also gets bit0 of byte 9 set; a 7-byte reply keeps bytes 0–6, zeroes 7–9, then
    // byte 9 becomes 1.
    if (data.Length < 10) fixedData[9] |= 1;
    log($"82 0F 能力位回包 {data.Length} 字节(不是 10):按 10 字节用,缺的补 0{(data.Length < 10 ? "、bit0 当 1" : "")}");
    return fixedData;
  }
  /// <summary>
  /// Builds a 107-slot table: slots 1–104 hold the beads of key ids 1–104, and slots 105/106 hold
  /// the two extra keys; slot 0 stays empty. Returns null whenever the table cannot be trusted,
  /// which keeps frames on 08 01.
  /// </summary>
  byte[][] ProbeBeads() {
    var table = new byte[107][];
    for (int i = 0; i < table.Length; i++) table[i] = Array.Empty<byte>();
    // Queries in batches of ten ids (starts 1, 11, …, 101); the last batch holds min(10, 105 −
    // 101) = 4 ids, 101–104.
    for (int start = 1; start <= 104; start += 10) {
      var ids = Enumerable.Range(start, Math.Min(10, 105 - start)).ToArray();
      // Each id goes out as two bytes, high byte first.
      var data = ids.SelectMany(i => new[] { (byte) (i >> 8), (byte) i }).ToArray();
      transport.Write(HpGt06Protocol.Pack(0xA1, 0, data)[0]);
      double deadline = now() + .5; var rep = new byte[64];
      Dictionary<int, byte[]> map = null;
      try {
        while (map == null && now() < deadline) {
          int timeout = Math.Max(1, (int) Math.Ceiling((deadline - now()) * 1000));
          int n = transport.Read(rep, timeout);
          // Accepts an A1 reply with status 0, either with a leading 0x09 report id or without
          // one.
          if ((n >= 3 && rep[0] == 0x09 && rep[1] == 0xA1 && rep[2] == 0) || (n >= 2 && rep[0] == 0xA1 && rep[1] == 0)) {
            map = HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(rep, n, 0xA1, 0), ids);
            // An unparsable matching reply ends the wait at once instead of reading until the
            // deadline.
            if (map == null) break;
          }
        }
      } catch (TimeoutException) { map = null; }
      // One failed batch abandons the whole probe.
      if (map == null) { log($"A1灯珠表 {ids[0]}~{ids[ids.Length-1]} 无有效回包，不用08 04，只发08 01(空格只亮中间)；不重复查询"); return null; }
      foreach (var e in map) table[e.Key] = e.Value;
    }
    var extraIds = HpGt06Protocol.ExtraSlots.Select(e => e.Id).ToArray();
    var edata = extraIds.SelectMany(i => new[] { (byte) (i >> 8), (byte) i }).ToArray();
    transport.Write(HpGt06Protocol.Pack(0xA1, 0, edata)[0]);
    double ex = now() + .5; var erep = new byte[64];
    Dictionary<int, byte[]> ex0 = null;
    try {
      while (ex0 == null && now() < ex) {
        int timeout = Math.Max(1, (int) Math.Ceiling((ex - now()) * 1000));
        int n = transport.Read(erep, timeout);
        if ((n >= 3 && erep[0] == 0x09 && erep[1] == 0xA1 && erep[2] == 0) || (n >= 2 && erep[0] == 0xA1 && erep[1] == 0)) {
          ex0 = HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(erep, n, 0xA1, 0), extraIds);
          if (ex0 == null) break;
        }
      }
    } catch (TimeoutException) { ex0 = null; }
    // Unlike the main batches, a failed extra-key query only leaves slots 105/106 empty.
    if (ex0 != null) {
      foreach (var e in HpGt06Protocol.ExtraSlots) table[e.Slot] = ex0.TryGetValue(e.Id, out var v) ? v : Array.Empty<byte>();
      log($"A1右上角特殊键灯珠：Calculator(3584)=[{string.Join(",", table[105])}]、Mute(2304)=[{string.Join(",", table[106])}]；槽105/106");
    } else log("A1右上角特殊键(3584/2304)无有效回包，这两颗不亮；104键照常");
    // Final check on the assembled table; a bad table also falls back to 08 01.
    if (!HpGt06Protocol.BeadTableOK(table)) {
      log("A1灯珠表不符合预期(缺键/重号/空格非3颗)，不用08 04，只发08 01"); return null;
    }
    log($"A1灯珠表齐全：共{table.Sum(b => b.Length)}颗，空格ID70=[{string.Join(",", table[70])}]；动态帧改发整表08 04(官方Mural同款)，纯色{(ExtrasLit(table) ? "也走08 04(含右上角两颗)" : "仍08 02")}");
    return table;
  }
  // True when calculator/mute have beads of their own: they must ride the 08 04 repaint.
  static bool ExtrasLit(byte[][] t) { return HpGt06Protocol.ExtraSlots.Any(e => t[e.Slot].Length > 0); }
  // InnerException carries the real cause (Win32 31 / ERROR_GEN_FAILURE).
  static string Detail(Exception e) { return e.Message + (e.InnerException == null ? "" : $"({e.InnerException.GetType().Name} 0x{e.InnerException.HResult:X8} {e.InnerException.Message}" + (e.InnerException is System.ComponentModel.Win32Exception w ? $" Win32={w.NativeErrorCode}" : "") + ")") + " [" + e.GetType().Name + "]"; }
  /// <summary>
  /// Drops everything tied to the current connection (frame cache, bead table, encoder memory) so
  /// the next Send re-handshakes from scratch; fault is left untouched.
  /// </summary>
  void Close() {
    try { transport?.Dispose(); } catch {}
    transport = null; previous = null; beads = null; memory = new HpGt06Protocol.Memory();
  }
  public bool Send(byte[] rgb) {
    lock (gate) {
      // Send still waits for its pacing slot when BeforeRender was skipped.
      if (!prepared) waitMs += clock.Wait() * 1000;
      prepared = false; double present = now();
      if (statsAt < 0) statsAt = present;
      attempts++;
      // Nothing in this class clears fault, so after a fatal error every Send returns false.
      if (fault) { Stats(); return false; }
      try {
        if (transport == null) {
          // Throttle reopening after a failed open/handshake; without this a
          // missing keyboard would be reopened every frame.
          if (retryAt >= 0 && present < retryAt) { Stats(); return false; }
          string step = "打开接口";
          byte[] id, fw, cap;
          try {
            transport = open();
            if (transport == null) { Stats(); return false; }
            // The handshake order matters: each step label is logged if that step fails.
            step = "82 01 读UUID"; id = Query(0x01, 6);
            step = "82 02 读固件"; fw = Query(0x02, 2);
            step = "82 0F 读能力位";
            try { cap = Query(0x0F, 0); }
            catch (TimeoutException) when (profile.KeyIds != null) { cap = new byte[10]; cap[9] = 1; if (!capSkipLogged) { capSkipLogged = true; log("82 0F 读能力位没回包:这把固件不答能力位,只用 08 01,按支持继续(UUID 照旧核对)"); } }
          } catch (Exception e) when (e is TimeoutException || e is System.IO.IOException || e is UnauthorizedAccessException) {
            // Only read-only queries have run: treat the failure as transient and retry later.
            handshakeFails++;
            // The delay grows 5 s per failure up to 30 s (1 → 5 s, 3 → 15 s, 6 or more → 30 s);
            // after a hung write it is at least 10 s.
            double wait = Math.Min(30, 5 * handshakeFails);
            if (hung) wait = Math.Max(wait, 10);
            retryAt = now() + wait;
            // Only the first three failures and every twentieth are logged.
            if (handshakeFails <= 3 || handshakeFails % 20 == 0) log($"握手第{handshakeFails}次没回应({step}：{e.Message})；只读查询，{wait:F0}秒后重试；未发颜色、未写配置。" + (hung ? "上次发颜色后键盘就不回话了：键盘固件可能卡死，需拔插键盘(拔掉 USB 线再插上)" : "插线时先退出官方驱动(OemDrv / LightingService)和官方网页驱动"));
            Close(); Stats(); return false;
          }
          if (handshakeFails > 0) log($"握手前面失败{handshakeFails}次，这次{step}有回包");
          handshakeFails = 0; retryAt = -1; hung = false;
          // A plain Exception skips the transient catch below and becomes a permanent fault.
          if (!HpGt06Protocol.Identity(id, fw, cap, profile.Uuids, profile.Firmware)) throw new Exception(profile.Name + " UUID/fw/capbit0 mismatch");
          // Uniform 08 02 frames need both the profile flag and capability bit 0x02.
          fullColor = profile.FullColor && (cap[9] & 0x02) != 0;
          beads = null;
          if (profile.KeyIds != null) {
            // Only 08 01 on this firmware: never query A1 and never send 08 04.
            ulong mac = 0; foreach (var b in id) mac = (mac << 8) | b;
            if (writeFailsTotal == 0 || writeFailsTotal % 20 == 0) log($"{profile.Name} UUID{mac:X} fw{(fw[0] | fw[1] << 8):X4}(只记录不卡) cap{cap[9]}；目标{profile.Fps:F0}fps；只发08 01({profile.KeyIds.Length}个键号，每帧≤{profile.MaxGroups}组/≤{profile.MaxPackets}包)，不读A1、不用08 04/08 02；未写配置");
            // A probe frame goes out before normal frames: one group with three zero bytes, the
            // key count and every key id. The UUID must then read back unchanged; a failure while
            // probing counts as a dead device below.
            probing = true;
            var one = new List<byte>{0,0,0,(byte)profile.KeyIds.Length}; one.AddRange(profile.KeyIds.Select(i => (byte) i));
            foreach (var report in HpGt06Protocol.Pack(8, 1, one)) { transport.Write(report); packets++; }
            var echo = Query(0x01, 6); probing = false;
            if (!echo.AsSpan().SequenceEqual(id)) throw new System.IO.IOException("试探帧后 82 01 UUID 对不上");
            if (writeFailsTotal == 0 || writeFailsTotal % 20 == 0) log("试探帧(纯黑 1 组)发完 82 01 正常回包，放开正常帧");
          } else {
            if (!Settings.Bool("lights.hp-gt06.spaceAux", true)) log("lights.hp-gt06.spaceAux=false：只发08 01，空格左右辅灯不亮");
            else if ((cap[9] & 0x18) == 0x18) beads = ProbeBeads();
            else log("缺capbit3/4，未查询灯珠表，只发08 01");
            log("已验证38A6:275B HP GT06，UUID150000000005 fw1027 capbit0；目标30fps；纯色且capbit1时仅08 02单包；动态帧" + (beads != null ? "整表08 04(RGB565，≤49组)" : "08 01(≤37组)") + "，每帧只发一种命令；超预算聚类时纯黑单独一组；未写配置");
          }
          // Restarts pacing after the handshake, which may have taken up to several seconds.
          clock.Reanchor();
        }
        // Uniform frames go out as a single 08 02 unless the extra keys have
        // beads; those are only carried by the 08 04 table repaint.
        bool uniform = fullColor && HpGt06Protocol.Uniform(rgb, profile.KeyIds) && (beads == null || !ExtrasLit(beads));
        // 2 for a uniform frame, 4 when a bead table exists, otherwise 1.
        byte command = (byte) (uniform ? 2 : (beads != null ? 4 : 1));
        // A uniform frame sends only bytes 3–5 of rgb as its color.
        byte[] data = uniform ? new[] { rgb[3], rgb[4], rgb[5] } : (beads != null ? HpGt06Protocol.BeadFrameData(rgb, beads, memory) : HpGt06Protocol.FrameData(rgb, memory, profile.KeyIds, profile.MaxGroups));
        if (command == 1 && profile.KeyIds != null && !HpGt06Protocol.ValidGroups(data, profile.KeyIds)) throw new System.IO.InvalidDataException(profile.Name + " 08 01 key ids");
        // Prefixing the command makes a change of command count as a changed frame in the cache
        // check.
        var complete = new byte[data.Length + 1]; complete[0] = command; Array.Copy(data, 0, complete, 1, data.Length);
        present = now();
        // An identical frame within 0.2 s of the last write is counted as cached and reported as
        // sent; a static picture is therefore rewritten about every 0.2 s.
        if (previous != null && complete.AsSpan().SequenceEqual(previous) && present - lastSent < .2) { cache++; Stats(); return true; }
        if (profile.KeyIds != null && present < busyUntil) { busySkips++; Stats(); return false; }
        var reports = HpGt06Protocol.Pack(8, command, data);
        // Exceeding the packet cap throws a non-IO exception, which is fatal.
        if (profile.MaxPackets is int cap0 && reports.Count > cap0) throw new System.IO.InvalidDataException($"{profile.Name} 08 01 {reports.Count} 包超过 {cap0}");
        waitMs += clock.WriteSlot() * 1000;
        double start = now();
        try {
          foreach (var report in reports) {
            // The 250 ms budget is checked before and after each packet so a slow write stops the
            // rest of the frame.
            if (now() - start > .25) throw new TimeoutException("GT06 frame IO exceeds250ms before remaining packets");
            transport.Write(report); packets++;
            if (now() - start > .25) throw new TimeoutException("GT06 frame IO exceeds250ms; remaining packets suppressed");
          }
        } finally { double ms = (now() - start) * 1000; sendMs += ms; sendMaxMs = Math.Max(sendMaxMs, ms); samples.Add(ms); }
        if (now() - start > .25) throw new TimeoutException("GT06 frame IO exceeds250ms");
        writes++; lastSent = now(); previous = complete;
        if (profile.KeyIds != null) {
          // Keep the next write at least half of this write's duration away.
          busyUntil = lastSent + (lastSent - start) * .5;
          writeFails = 0;
        }
        Stats(); return true;
      } catch (Exception e) when (profile.KeyIds != null && transport != null && (e is System.IO.IOException || e is TimeoutException)) {
        // Non-lethal failures: drop the handle and reopen after a backoff; the
        // open/UUID checks guarantee the right device.
        bool dead = probing || (e.InnerException is System.ComponentModel.Win32Exception w && (w.NativeErrorCode == 31 || w.NativeErrorCode == 1167));
        writeFails++; writeFailsTotal++; errors++;
        // A hung device waits 10 s per consecutive failure up to 60 s; otherwise 1 s per failure
        // up to 5 s. writeFails resets only after a successful key-id write.
        double wait = dead ? Math.Min(60, 10 * writeFails) : Math.Min(5, writeFails);
        retryAt = now() + wait;
        if (dead) hung = true;
        if (writeFailsTotal <= 3 || writeFailsTotal % 20 == 0) log($"发颜色第{writeFailsTotal}次出错({(probing ? "握手后试探帧：" : "")}{Detail(e)})；" + (dead ? "键盘固件可能卡死，需拔插键盘(拔掉 USB 线再插上)；" : "") + $"丢掉这帧，关接口{wait:F0}秒后重新握手(只读，UUID照旧核对)再发；只发08 01，未写配置");
        probing = false;
        Close(); Stats(); return false;
      } catch (Exception e) {
        fault = true;
        errors++;
        log("异常停发；禁止自动重发，完全重启Lumo后再测：" + Detail(e));
        Close(); Stats(); return false;
      }
    }
  }
  /// <summary>
  /// Logs and resets counters once at least 10 s have passed. p95 is the ceil(0.95·n)-th smallest
  /// sample: 40 samples give index 37.
  /// </summary>
  void Stats() {
    double seconds = now() - statsAt;
    if (seconds < 10) return;
    var ordered = samples.OrderBy(x => x).ToArray();
    double avg = ordered.Length == 0 ? 0 : sendMs / ordered.Length;
    double p95 = ordered.Length == 0 ? 0 : ordered[Math.Max(0, (int) Math.Ceiling(ordered.Length * .95) - 1)];
    log($"{seconds:F1}秒 renderFps={attempts / seconds:F1} writeFps={writes / seconds:F1} cacheFps={cache / seconds:F1} writes={writes} packets={packets} sendAvgMs={avg:F2} sendP95Ms={p95:F2} sendMaxMs={sendMaxMs:F2} waitMs={waitMs:F1} errors={errors} fault={fault}" + (profile.KeyIds != null ? $" busySkips={busySkips} writeFailsTotal={writeFailsTotal}" : ""));
    statsAt = now(); busySkips = 0; attempts = writes = packets = cache = 0; sendMs = sendMaxMs = waitMs = 0; samples.Clear();
  }
  /// <summary>
  /// Cancel runs before taking gate, so it does not wait for a Send already in progress.
  /// </summary>
  public void Release() {
    // Stop packet IO and let the vendor's stream timeout release live mode;
    // no configuration is restored.
    try { transport?.Cancel(); } catch {}
    // Clears the retry delay and pacing so a later Send reconnects immediately; fault stays set.
    lock (gate) { Close(); clock.Reset(); prepared = false; lastSent = -1; retryAt = -1; log("已停发，等待原厂实时模式超时；未发送配置恢复或未知坐标"); }
  }
}
