using HidSharp;

namespace DeviceBattery;

// 雷蛇键盘的 HID 原始灯光写入(SignalRGB 的协议):固件够新的走轮转 tid(0x80..0x9F,不读回包,停止时不写回);
// 其余用固定 tid,第一帧读回包 status,停止时用 NOSTORE 写回原灯效。
sealed class RazerKbLink : IFrameLink
{
  readonly (int, int)[] extra;
  readonly (int, int)[] leds;
  public bool RawAll;
  readonly RazerKb.Model model;
  readonly string tag;
  readonly object io = new();       // 发送线程和 Release 并发进来:同一时刻只让一个线程碰 Dev
  public static double RetrySeconds(int pid, int failures) =>
    pid == 0x02A5 ? Math.Min(3, .25 * Math.Pow(2, Math.Clamp(failures - 1, 0, 4))) : 3;
  F87V1.Dev dev;
  bool rolling;                            // true:tid 0x80..0x9F 轮转,不读回包
  byte  tid = 0x1F;                        // 进 custom 用这个 tid
  byte rollN = 0x80; // 轮转 tid(0x80..0x9F,每帧一换)

  bool first = true;                       // 第一帧要记下回包 status
  (byte a, byte b)? fw;                    // 固件版本(major, minor)
  bool fwTried;
  byte[] restore;                          // 停止时写回的原灯效(NOSTORE)
  byte[] prev;                             // 上一帧发出去的字节(同样的不发)
  byte? origBright;                        // 背光亮度:停止时写回原值
  bool boosted; // 亮度被改过,停止时写回 origBright(不改 FW 存储)
  bool sentAny;                            // 写回原灯效只在真发过灯光包之后
  bool logged;                             // 没连上的 log 不刷屏
  bool chroma;
  DateTime lastTry = DateTime.MinValue, lastSend = DateTime.MinValue, retryAt = DateTime.MinValue, statAt = DateTime.UtcNow;
  DateTime settleAt = DateTime.MinValue;  // Reinit 之后的静置期
  DateTime batAt = DateTime.MinValue;
  const double KeepAlive = 2;
  int recoveryFailures;
  int statN, statLines;
  readonly RazerSdkRoute route;
  byte[] keepRestore;               // 跨 Reinit 保留:reopen 失败时不把写回原灯效的机会丢掉
  public RazerKbLink(RazerKb.Model model, (int, int)[] extra, (int x, int y)[] leds = null, KeySlot[] keys = null) {
    this.model = model; tag = model.Id; this.extra = extra; this.leds = leds is { Length: > 0 } ? leds : null;
    tid = model.TidOrder[0]; rolling = model.RollTid; // RollTid 的型号一直轮转
    route = new RazerSdkRoute(tag, keys, () => RazerKb.Find(model) != null,
      // 鼠标垫、Firefly Pro 和 0x022B / 0x0244 不走虚拟键
      eligible: keys is not null && !model.MouseMat && !model.FireflyPro && model.Pid is not (0x022B or 0x0244));
  }
  public bool Connected => dev != null || route.OnSdk;
  public int FrameMs => 30;
  void Log(string s) { try { var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
  static string Hex(byte[] b, int from, int n) => b is null ? "—" : string.Join(" ", b.Skip(from).Take(n).Select(x => x.ToString("X2")));

  void Drop() { if (dev is not null && BatId is { } bid) BatteryTap.Shared.LinkClosed(bid); try { dev?.Dispose(); } catch { } dev = null; prev = null; // 换接口/换型号后重新试
  }
  string BatId => BatterySpec.Spec(tag) is not null && model.TidOrder.Contains((byte)0x9F) ? tag : null;
  /// <summary>
  /// Byte 0 is the report ID, so the 90-byte packet goes at 1..90. In rolling mode, byte 2 (the
  /// packet's tid) is overwritten and rollN advances only after the whitelist passes, wrapping 0x9F
  /// to 0x80.
  /// </summary>
  void Set(byte[] p) { var full = new byte[91]; Array.Copy(p, 0, full, 1, 90); if (rolling) full[2] = rollN; if (!RazerKb.Allowed(full.Skip(1).ToArray(), model)) throw new Exception("白名单拦下一包,不发"); if (rolling) rollN = rollN >= 0x9F ? (byte)0x80 : (byte)(rollN + 1); dev.Set(full); Delay.Ms(0.6); }
  byte[] Get() => dev.Get(0).Skip(1).Take(90).ToArray();
  /// <summary>
  /// Polls up to 10 times (1 ms, then 5 ms each, about 46 ms worst case). It accepts only a reply
  /// that echoes command bytes 6 and 7 and whose status is neither 00 nor 01. It returns null on
  /// timeout or exception.
  /// </summary>
  byte[] Ask(byte[] p) { try { Set(p); for (int t=0;t<10;t++){ Thread.Sleep(t==0?1:5); var b=Get(); if (b.Length>=90 && b[6]==p[6] && b[7]==p[7] && b[0]!=0x00 && b[0]!=0x01) return b; } } catch(Exception e){ Log("查询失败:"+e.Message); } return null; }

  bool EnsureOpen() {
    if (dev is not null) return true;
    // Open attempts are throttled to 1 per second, or every 0.25 s for 0x02A5 while recovering,
    // and never before retryAt.
    if ((DateTime.UtcNow - lastTry).TotalSeconds < (model.Pid == 0x02A5 && recoveryFailures > 0 ? .25 : 1) || DateTime.UtcNow < retryAt) return false;
    lastTry = DateTime.UtcNow;
    if (BatId is { } batId && !BatteryTap.Shared.LinkOpening(batId)) return false;
    var hd = RazerKb.Find(model);
    try { dev = hd is null ? null : new(hd, tag); } catch { dev = null; }
    if (dev is null && BatId is { } closedBat) BatteryTap.Shared.LinkClosed(closedBat);
    // Backdated by 55 s so that, with the 60 s gate in Send, the first battery read comes about 5
    // s after opening.
    batAt = DateTime.UtcNow.AddSeconds(-55);
    if (dev is null) { if (!logged) { logged = true; Log($"找不到 / 打不开灯光接口(interface {model.Iface},91 字节 Feature;先退出 Razer Synapse)"); } return false; }
    if (!rolling && model.AutoRoll && !fwTried) DecideByFirmware(); // 尝试连接时再读
    if (rolling) {
      // Rolling always starts at tid 0x80 and never writes back an effect.
      tid = 0x80; restore = null;
      var get = Ask(RazerKb.Packet(tid, 0x00, 0x82, 22, Array.Empty<byte>())); // 读一下 STORAGE(日志里顺便带上可读的字符)
      var nm = get is null ? "" : new string(get.Skip(8).Take(22).Where(x => x >= 32 && x < 127).Select(x => (char)x).ToArray());
      if (model.RollTid && !fwTried) { fwTried = true;
        // 读不到算了:只写进日志。
        var r = Ask(RazerKb.Packet(tid, 0x00, 0x81, 2, Array.Empty<byte>())); if (r is not null && r[0] is 2) fw = (r[8], r[9]); Log("固件 " + (fw is { } f ? $"{f.a}.{f.b}" : "读不到") + " → tid 轮转(这个型号一直轮转)"); }
      logged = false; prev = null; first = true; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
      var rm = model.RollTid ? "" : fw is not null ? "(按固件号)" : model.RollIfNoFw ? "(读不到固件号,按新固件)" : "(固定 tid 没被认,已切过来)";
      Log($"灯光接口已连上(1532:{model.Pid:X4},{hd.DevicePath}),tid 0x80..0x9F 轮转{rm};00 82 回 {(get is null?"没回":get[0].ToString("X2"))} {nm};停止时不写回(拔插 USB 回原灯效)"); BoostBright(); return true;
    }
    var list = new List<string>(); bool verified = false;
    tid = model.TidOrder[0];
    foreach (var t in model.TidOrder) {
      if (model.FireflyPro) break;
      if (model.MouseMat) {
        var lg = Ask(RazerKb.Packet(t, 0x0F, 0x82, 0x0C, new byte[]{1,0}));
        if (lg is null || lg.Length != 90 || lg[0] != 0x02 || lg[1] != t || lg[6] != 0x0F || lg[7] != 0x82 || lg[9] != 0) continue; // 不是这个 tid 的回包
        // The reply's byte 88 must equal the XOR of bytes 2..87.
        if (lg[88] != lg.Skip(2).Take(86).Aggregate((byte)0, (a,b) => (byte)(a^b))) continue; // 校验不对
        tid = t; break;
      }
      var r = Ask(RazerKb.Packet(t, 0x00, 0x82, 22, Array.Empty<byte>())); // 读 STORAGE(只读,安全)
      list.Add($"{t:X2}→{(r is null?"没回":r[0].ToString("X2"))}");
      if (r is not null && r[0] == 2 && (!model.RequireIdentity || r.Length>=8 && r[1]==t && r[6]==0 && r[7]==0x82)) { tid = t; verified = true; break; }
    }
    if (model.RequireIdentity && !verified) { Drop(); return false; }
    // 读存储里的灯效(停止时用 NOSTORE 写回)
    var rb = Ask(RazerKb.Packet(tid, 0x0F, 0x82, 0x0C, new byte[]{0x01, model.EffectLed}));
    // Falls back to the effect saved before Reinit, so a failed re-read does not lose the
    // write-back. It is cleared once taken so a stale copy is not reused.
    restore = RazerKb.RestorePacket(model, tid, rb) ?? keepRestore; keepRestore = null;
    logged = false; prev = null; first = true; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
    Log($"灯光接口已连上(1532:{model.Pid:X4},{hd.DevicePath}),试 tid {string.Join(" ",list)},用 {tid:X2};存储里的灯效 {Hex(rb,8,12)},停止时" + (restore is null ? "不写回(拔插 USB 回原灯效)" : "用 NOSTORE 写回"));
    BoostBright();
    return true;
  }

  /// <summary>把背光亮度拉到 255,停止时写回。只改内存里的亮度(<c>0F 04 NOSTORE</c>),关掉/拔插就回到存储里那个亮度。</summary>
  void BoostBright() {
    if (model.EffectLed == 0) return;
    var br = Ask(RazerKb.BrightGet(tid));
    if (br is null || br[0] != 0x02 || br[9] != 0x05) { Log("背光亮度 0F 84 没有有效回包,不改亮度"); return; }
    // ??= keeps the first value seen, so after a reconnect the 255 this link set is not taken as
    // the original.
    var cur = br[10]; origBright ??= cur;
    if (cur == 0xFF) { Log("背光亮度 255,不用改"); return; }
    try { Set(RazerKb.BrightSet(tid, 0xFF)); boosted = true; Log($"背光亮度 {cur} → 255(0F 04 NOSTORE,只进内存;停止时写回 {origBright})"); }
    catch (Exception e) { Log($"背光亮度 {cur} → 255 失败:" + e.Message); }
  }

  /// <summary>按固件决定 tid(固件 ≥ FwMin 要轮转 0x80..0x9F);读不到固件号时按 RollIfNoFw,否则先用固定 tid。</summary>
  void DecideByFirmware() {
    fwTried = true; byte used = 0;
    // Each listed tid gets up to 5 tries and 0x80 gets 2. The loop stops as soon as a version is
    // read.
    foreach (var t in model.TidOrder.Append((byte)0x80)) for (int a = 0; a < (t==0x80?2:5) && fw is null; a++) { // 没回就多试几次
      var r = Ask(RazerKb.Packet(t, 0x00, 0x81, 2, Array.Empty<byte>())); // 读固件版本 2 字节(major/minor)
      if (r is not null && r[0] is 2) { fw = (r[8], r[9]); used = t; } else Thread.Sleep(10); }
    var min = model.FwMin; var rule = $"SignalRGB 门槛 ≥ {min.Item1}.{min.Item2}";
    if (fw is { } f) {
      // With a threshold of 1.5, firmware 1.4 stays fixed while 1.5 and 2.0 roll.
      rolling = f.a > min.Item1 || (f.a == min.Item1 && f.b >= min.Item2);
      Log($"固件 {f.a}.{f.b} → tid {(rolling?"轮转":"固定")}({rule},用 tid {used:X2} 读到)"); return; }
    if (model.RollIfNoFw) { rolling = true; Log("固件读不到 → tid 轮转(" + rule + ";V4 系读不到按新固件处理)"); return; }
    Log("固件读不到 → tid 固定(" + rule + ";第一帧没被认再自动切轮转)");
  }

  // 断开重连并重新进 custom(Synapse / Chroma 有变化时)
  void Reinit(string why) {
    if (restore is not null) keepRestore = restore; // 留着:reopen/Send 失败时 Stop 写回用
    var was = dev is not null; Drop(); lastTry = DateTime.MinValue; retryAt = DateTime.MinValue; recoveryFailures = 0;
    settleAt = DateTime.UtcNow.AddSeconds(2);
    Log($"{why}:{(was?"断开重连,":"")}重新进 custom 模式");
  }
  // 静置期过了再查一次背光亮度:Synapse 改过就重新拉到 255(NOSTORE),每 2 秒最多查一次。
  void Settle() {
    // Clearing prev forces the next frame out even if unchanged, since Synapse may have
    // overwritten it.
    if (DateTime.UtcNow < settleAt) return; settleAt = DateTime.UtcNow.AddSeconds(2);
    prev = null;
    if (model.EffectLed == 0) return;
    var br = Ask(RazerKb.BrightGet(tid));
    if (br is null || br[0] != 0x02 || br[9] != 0x05) return;
    if (br[10] == 0xFF) return;
    origBright ??= br[10];
    try { Set(RazerKb.BrightSet(tid, 0xFF)); boosted = true; Log($"Synapse 变化后背光亮度被改成 {br[10]},重新拉到 255(NOSTORE)"); }
    catch (Exception e) { Log("重新拉亮度失败:" + e.Message); }
  }

  /// <summary>把 HID 交回去:写回原灯效 / 背光亮度,失败只记日志。</summary>
  void ReleaseHid() {
    // Writing the effect back before any frame was sent would override an effect this link never
    // replaced.
    if (dev is not null && sentAny && restore is not null) { try { Set(restore); Log("停止:NOSTORE 写回原灯效 已发"); } catch (Exception e) { Log("停止:NOSTORE 写回原灯效 失败:" + e.Message); } } // 没发过灯光包就不写
    // On failure boosted and origBright stay set, so a later release can try again.
    if (dev is not null && boosted && origBright is byte v) { try { Set(RazerKb.BrightSet(tid, v)); boosted = false; origBright = null; Log($"停止:背光亮度写回 {v} 已发"); } catch (Exception e) { Log($"停止:背光亮度写回 {v} 失败:" + e.Message); } }
    sentAny = false; Drop();
  }
  public bool Send(byte[] rgb) {
    bool chromaChanged;
    if (route.Pick(RawAll, out chromaChanged) == RazerSdkRoute.Via.Sdk) {
      // 改走 SDK 前先把 HID 交回去
      lock (io) { if (dev is not null) { Log("改走 Chroma SDK:HID 这边先交回去"); ReleaseHid(); } }
      if (chroma) { chroma = false; RazerChroma.Linked(tag, false); }
      return route.Send(rgb);
    }
    lock (io) {
    if (chromaChanged) Reinit("Synapse / Chroma 有变化");
    if (!EnsureOpen()) return false;
    if (route.Settling) Settle();
    if (!chroma) { chroma = true; RazerChroma.Linked(tag, true); }
    var pkts = RazerKb.Frame(model, tid, rgb, extra, rolling, RawAll ? null : leds);
    var sig = pkts.SelectMany(p => p).ToArray();
    // 同样的帧在 KeepAlive 之内不重发
    if (prev is not null && sig.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSend).TotalSeconds < KeepAlive) return true;
    var ds = new List<string>(); int okN = 0, badN = 0;
    try { foreach (var p in pkts) { Set(p);
      if (first && !rolling) {
        byte[] g = null; try { g = Get(); } catch{}
        if (model.AutoRoll && fw is null) { for (int t=0;!Ok(g, p)&&t<3;t++){ Thread.Sleep(t==0?1:3); try { g = Get() ?? g; } catch{} } if (g is not null && g.Length>=90) { if (Ok(g, p)) okN++; else badN++; } }
        ds.Add(g is null||g.Length<90 ? "没回" : g[0].ToString("X2") + (g[6]==p[6]&&g[7]==p[7] ? "" : $"({g[6]:X2} {g[7]:X2})")); } }}
    catch (Exception e) { recoveryFailures = Math.Min(5, recoveryFailures + 1); var retrySleep = RetrySeconds(model.Pid, recoveryFailures);
      Log($"发送失败:{e.Message},停发 {retrySleep:0.##} 秒再重连(连续失败 {recoveryFailures})"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(retrySleep); return false; }
    if (first && rolling) { first = false; Log("第一帧已发(V4 写法 / 轮转 tid,不读回包)"); }
    // If the fixed tid got no matching reply but at least one mismatched one, it switches to
    // rolling for good. first is set again so the next frame logs the new scheme, and restore is
    // dropped because rolling never writes back.
    if (first) { first = false; Log("第一帧回包 status:行 " + String.Join(" ",ds.Take(ds.Count-1)) + ",生效 " + (ds.LastOrDefault()??"—")); if (model.AutoRoll && fw is null && okN == 0 && badN > 0) { rolling = true; restore = null; prev = null; first = true; Log($"固定 tid {tid:X2} 没被认(SignalRGB:固件 ≥ 1.5 要轮转),改用 0x80..0x9F 轮转 + V4 写法;停止时不写回(拔插 USB 回原灯效)"); return true; } }
    recoveryFailures = 0; prev = sig; lastSend = DateTime.UtcNow; sentAny = true;
    // Battery is read only on the fixed 0x9F tid, at most once per 60 s.
    if (BatteryGate.ReadsWhileStreaming && BatId is { } bat && !rolling && tid is 0x9F) if ((DateTime.UtcNow - batAt).TotalSeconds >= 60) { batAt = DateTime.UtcNow; RazerBattery.Read(dev, bat); }
    // Stats are logged every 10 s, at most 3 times per connection.
    if (statLines<3){statN++;var e=(DateTime.UtcNow-statAt).TotalSeconds;if(e>=10){Log($"10 秒统计:发了 {statN} 帧({statN/e:F1} 帧/秒)");statN=0;statAt=DateTime.UtcNow;statLines++;}} // 统计日志只写 3 段
    return true; }
  }
  /// <summary>
  /// keepRestore is cleared only on a real stop, so a later start reads the effect fresh.
  /// </summary>
  public void Release() { lock (io) { ReleaseHid(); keepRestore = null; } route.Release(); if (chroma) { chroma = false; RazerChroma.Linked(tag, false); } }

  /// <summary>回包是不是对应 <paramref name="p"/> 且 status 为 01/02。</summary>
  static bool Ok(byte[] x, byte[] p) { return x is not null && x.Length >= 90 && x[6] == p[6] && x[7] == p[7] && (x[0]==1||x[0]==2); }
}
