using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceBattery {
 static class Spark1 {
  public const int Vid = 0x1CA5, Pid = 0x0F01;
  public const string Tag = "aurora65sl";
  public const uint Usage = 0xFFA00001;
  public static readonly (KeySlot[] Keys, int Leds, (int Led, int Lpp)[] Surfaces) Map = UnitMap.Load("aurora65sl_map.json");
  public const string Hint = "只支持插线；先关掉星闪官方驱动网页；灯效要先在官方驱动里切成『自定义』";
  public const string NeedCustom = "请先在 IPI / 星闪官方驱动的『主面板灯光模式』选择『自定义』，关闭驱动网页后再回 Peldera 播放或校准";
  public static volatile string Issue;
  public static string ModeNote(int mode) {
   return "键盘已识别，当前原厂灯效是" + (mode == 0 ? "常亮" : (mode >= 1 && mode <= 20 ? "动态灯效" : "未支持的模式")) + $"（模式 {mode}）。" + NeedCustom;
  }
  public static readonly HashSet<byte> MapValues = new HashSet<byte>(Map.Keys.Select(k => Value(k.Slot)).Where(v => v.HasValue).Select(v => v.Value));
  static readonly Dictionary<string, bool> names = new Dictionary<string, bool>();
  public static readonly (KeySlot[] Keys, int Leds, (int Led, int Lpp)[] Surfaces) Nd63Map = UnitMap.Load("nd63cyan_map.json");
  public static readonly HashSet<byte> Nd63Values = new HashSet<byte>(Nd63Map.Keys.Select(k => Value(k.Slot)).Where(v => v.HasValue).Select(v => v.Value));
  public static volatile string Nd63Issue;
  public static readonly Board Nd63Board = new Board {
    Id = "nd63cyan",
    Title = "IROK ND63 Cyan · Peldera 固件（实验）",
    P = "lights.nd63cyan.",
    DeviceTag = "VID_1CA2&PID_0406",
    Keys = Nd63Map.Keys,
    Leds = 128,
    MakeLink = () => new Spark1Link(nd63: true),
    Present = () => HidFind.Present(0x1CA2, 0x0406) && Nd63Find() != null
  };
  public static byte[] ModeRef;
  public static byte ModeOrig;
  public static readonly object ModeLk = new object();
  public static bool Switched;
  public const int ModeAt = 39;
  public static readonly Board Board = new Board {
    Id = Tag,
    Title = "极光65 星闪版",
    P = "lights.aurora65sl.",
    DeviceTag = "VID_1CA5&PID_0F01",
    Keys = Map.Keys,
    Leds = 128,
    MakeLink = () => new Spark1Link(nd63: false),
    Present = Present
  };
  static Spark1() {
   try {
    // The cache is keyed by device path, so it is cleared whenever the device list changes.
    DeviceList.Local.Changed += (_, _) => { lock (names) names.Clear(); };
   } catch {
   }
  }
  public static string MissingInterface() {
   try {
    var all = DeviceList.Local.GetHidDevices(Vid, Pid).ToArray();
    if (all.Length == 0) return "未检测到极光65星闪 V1（1CA5:0F01）的 USB 有线接口；请核对型号并使用数据线连接";
    bool ok;
    bool unknown;
    lock (names) {
     ok = all.Any(d => names.TryGetValue(d.DevicePath, out var v) && v);
     unknown = all.Any(d => !names.ContainsKey(d.DevicePath));
    }
    return ok ? "已找到极光65星闪 V1，但没有可用的 FFA0/1、64字节灯光接口；请关闭原厂网页驱动并重新插线" : (unknown ? "已检测到极光65星闪 V1 的 USB 编号，但读取型号失败；请关闭原厂驱动后重新插线" : "已找到相同 USB 编号，但型号名未确认为 AURORA65，暂不发送灯光；请提交设备检测报告");
   } catch (Exception ex) {
    return "读取极光65灯光接口失败：" + ex.Message;
   }
  }
  public static string OpenFailure(Exception e) => "极光65星闪 V1 灯光接口打开失败：" + e.GetType().Name + ": " + e.Message + "；请关闭原厂驱动和其他 Peldera 进程后重试，仍失败请提交问题报告";
  static bool NameOk(HidDevice d) {
   lock (names) {
    if (names.TryGetValue(d.DevicePath, out var v)) return v;
    string name;
    try { name = d.GetProductName(); } catch { return false; }
    // Only a name that was actually read is cached, so a failed read is retried on the next call.
    return names[d.DevicePath] = NameOk(name);
   }
  }
  public static HidDevice Find() => HidFind.Find(Vid, Pid, Usage, 65, null, NameOk);
  public static bool Present() {
   try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
  }
  public static bool NameOk(string n) => (n ?? "").ToUpperInvariant().Replace(" ", "").Contains("AURORA65");
  public static byte[] ModeWrite(byte[] refPrgb, byte mode) {
   // The reference is cloned so ModeRef itself stays unchanged for later checks.
   var r = (byte[])refPrgb.Clone();
   r[0] = 1;
   r[ModeAt] = mode;
   return r;
  }
  public static bool RamPatchSupported(byte[] sd, string proto, string name, bool nd63 = false) {
   if (nd63) return sd != null && sd.Length >= 38 && sd[37] == 0
    && proto == "1.0.0" && name == "IROK ND63 Cyan"
    && new byte[] { 6, 4, 2, 9 }.SequenceEqual(sd.Skip(1).Take(4))
    && Encoding.ASCII.GetString(sd, 26, 11) == "App V1.1.4L";
   // Patching is allowed only for this exact protocol, name and firmware string.
   if (sd == null || sd.Length < 37 || proto != "1.0.9" || (name ?? "").Replace(" ", "").ToUpperInvariant() != "AURORA65") return false;
   return sd[1] == 1 && sd[2] == 0x0F && sd[3] == 5 && sd[4] == 5 && Encoding.ASCII.GetString(sd, 26, 11) == "App V1.1.8L";
  }
  public static HidDevice Nd63Find() => HidFind.Find(0x1CA2, 0x0406, Usage, 65, null, d => { try { return d.GetProductName() == "IROK ND63 Cyan"; } catch { return false; } });
  public const int PerPacket = 14;
  /// <summary>
  /// Slots 1–119 map to the same byte and 120–127 map to 224–231. Anything else has no wire value.
  /// </summary>
  public static byte? Value(int slot) {
   if (slot >= 120 && slot <= 127) return (byte)(slot - 120 + 224);
   return slot >= 1 && slot < 120 ? (byte?)slot : null;
  }
  public static int Slot(byte v) => v >= 224 ? v - 224 + 120 : v;
  public static readonly byte[] PrgbRead = new byte[5].Concat(Enumerable.Repeat((byte)255, 28)).Concat(new byte[10]).ToArray();
  public static bool Ok(byte cmd, byte[] d, HashSet<byte> writable, bool ramOnly = false) {
   switch (cmd) {
    case 1:
     return d.Length == 6 && d[0] == 1 && d[1] == 2 && d[2] == 3 && d[3] == 4;
    case 0:
     return d.Length == 3 && (d[0] == 1 || d[0] == 38) && d[1] == 255 && d[2] == 255;
    case 24:
     if (d.Length == PrgbRead.Length && d[0] == 0) return true;
     // A mode write must equal ModeRef in every byte except ModeAt, which may only be 21 or the
     // saved original mode.
     lock (ModeLk) return ModeRef != null && d.Length == ModeRef.Length && d[0] == 1 && (d[ModeAt] == 21 || d[ModeAt] == ModeOrig)
      && Enumerable.Range(1, d.Length - 1).All(i => i == ModeAt || d[i] == ModeRef[i]);
    case 0x2A:
     // A read request is a 0 byte plus PerPacket groups of 4, so 1 + 14*4 = 57 bytes, which is
     // exactly what ReadReq builds.
     if (d.Length != 0 && d[0] == 0) return d.Length == 57;
     // A write carries 1 to 14 groups, so its length is 5, 9, … 57. Prefix 2 is accepted only when
     // ramOnly is set.
     if (d.Length < 5 || d.Length > 57 || (d.Length - 1) % 4 != 0 ||
      !(d[0] == 1 || (ramOnly && d[0] == 2))) return false;
     var seen = new HashSet<byte>();
     // Each 4-byte group is slot, R, G, B. The slot must be writable and appear once, and neither
     // slot nor red may be 254.
     for (int i = 1; i < d.Length; i += 4) if (!writable.Contains(d[i]) || d[i] == 254 || d[i + 1] == 254 || !seen.Add(d[i])) return false;
     return true;
    case 0x2B:
     return d.Length == 3 && d[0] == 0 && d[1] < 6 && d[2] < 6;
    default: return false;
   }
  }
  public static byte[] Pkt(byte cmd, byte[] data, byte fill, HashSet<byte> writable, bool ramOnly = false) {
   // 65 bytes minus the report id and four header bytes leaves at most 60 data bytes.
   if (!Ok(cmd, data, writable, ramOnly) || data.Length > 60) return null;
   var p = new byte[65];
   // Colour writes are padded with zeros whatever fill is passed, because WireOk rejects them
   // otherwise.
   var f = cmd == 0x2A && data.Length > 0 && (data[0] == 1 || data[0] == 2) ? (byte)0 : fill;
   for (int i = 1; i < 65; i++) p[i] = f;
   int n = data.Length;
   p[1] = 0x5C;
   p[2] = (byte)n;
   p[3] = cmd;
   // Checksum is 0x91 + length + command + last data byte, low 8 bits. Writing slot 5 as
   // (10,20,30) gives data 1,5,10,20,30, so n=5, cmd=0x2A and 145+5+42+30 = 222 = 0xDE.
   p[4] = (byte)((0x91 + n + cmd + (n > 0 ? data[n - 1] : 0)) & 0xFF);
   Array.Copy(data, 0, p, 5, n);
   return p;
  }
  public static bool WireOk(byte[] p, HashSet<byte> writable, bool ramOnly = false) {
   if (p == null || p.Length != 65 || p[0] != 0 || p[1] != 0x5C || p[2] > 60) return false;
   int payload = 5 + p[2];
   if (!Ok(p[3], p.Skip(5).Take(p[2]).ToArray(), writable, ramOnly)) return false;
   // For colour writes, every byte after the payload must be zero.
   return p[3] != 0x2A || !(p[5] == 1 || p[5] == 2) || p.Skip(payload).All(x => x == 0);
  }
  public static byte[] WrMulti(IEnumerable<(byte Slot, byte[] Rgb)> g, bool ramOnly = false) {
   var d = new List<byte> { ramOnly ? (byte)0x02 : (byte)0x01 };
   foreach (var (slot, c) in g) {
    d.Add(slot);
    // Red 254 is sent as 253 because Ok rejects 254 in the red position.
    d.Add(c[0] == 254 ? (byte)253 : c[0]);
    d.Add(c[1]);
    d.Add(c[2]);
   }
   return d.ToArray();
  }
  public static byte[] Wr(byte v, byte[] c) => WrMulti(new[] { (v, c) });
  public static byte[] ReadReq(IList<byte> vs, byte unused = 0xFF) {
   var d = new List<byte> { 0 };
   for (int i = 0; i < PerPacket; i++) d.AddRange(new[] { i < vs.Count ? vs[i] : unused, (byte)0, (byte)0, (byte)0 });
   return d.ToArray();
  }
  public static bool Changed(byte[] a, byte[] b) {
   // Equal colours never count as a change and an all-zero b always does. Otherwise a change needs
   // a difference of at least 4 in one channel.
   if (a[0] == b[0] && a[1] == b[1] && a[2] == b[2]) return false;
   if (b[0] == 0 && b[1] == 0 && b[2] == 0) return true;
   return Enumerable.Range(0, 3).Any(c => Math.Abs(a[c] - b[c]) >= 4);
  }
 }
}
