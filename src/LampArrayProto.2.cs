/*
 * Parses a HID report descriptor into feature reports for the lighting page, sorts them into
 * attribute, request, response, multi-lamp, range and control roles, and then packs and unpacks
 * bit fields in buffers for those roles. Parse builds a Layout once, and every later reader or
 * builder works on a buffer whose byte 0 is the report id and whose fields sit at bit offsets
 * counted after that byte. AllowedSet and AllowedGet compare a buffer's id against the sorted
 * roles. BuildKeys fits the lamps read back into a canvas rectangle as slots, and Scale maps 0–255
 * colour values onto each lamp's level count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DeviceBattery;

// USB HID Usages Table 书六的 Lighting And Illumination 页(89)
// 写成表,官方 hut1_7.pdf 里抄出来的真值,不凭经验猜
internal static class LampArrayProto
{
  /// <summary>
  /// Each usage constant puts the page in the high 16 bits and the id in the low 16, the same form
  /// Parse builds for local usages: (0x59 &lt;&lt; 16) | 0x01 = 0x590001.
  /// </summary>
  public const uint Page = 0x59;
  public const uint UsageLampArray = (Page << 16) | 0x01;
  // 属性 feature
  public const uint LampCount     = (Page << 16) | 0x03;
  public const uint BoxW          = (Page << 16) | 0x04;
  public const uint BoxH          = (Page << 16) | 0x05;
  public const uint BoxD          = (Page << 16) | 0x06;
  public const uint Kind          = (Page << 16) | 0x07;
  public const uint MinInterval   = (Page << 16) | 0x08;
  // 请求 / 回应
  public const uint LampId        = (Page << 16) | 0x21;
  public const uint PosX          = (Page << 16) | 0x23;
  public const uint PosY          = (Page << 16) | 0x24;
  public const uint PosZ          = (Page << 16) | 0x25;
  public const uint Purposes      = (Page << 16) | 0x26;
  public const uint Latency       = (Page << 16) | 0x27;
  public const uint RedLevels     = (Page << 16) | 0x28;
  public const uint GreenLevels   = (Page << 16) | 0x29;
  public const uint BlueLevels    = (Page << 16) | 0x2A;
  public const uint IntensityLevels = (Page << 16) | 0x2B;
  public const uint Programmable  = (Page << 16) | 0x2C;
  public const uint InputBinding  = (Page << 16) | 0x2D;
  // 设定 feature
  public const uint Red           = (Page << 16) | 0x51;
  public const uint Green         = (Page << 16) | 0x52;
  public const uint Blue          = (Page << 16) | 0x53;
  public const uint Intensity     = (Page << 16) | 0x54;
  public const uint UpdateFlags   = (Page << 16) | 0x55;
  public const uint IdStart       = (Page << 16) | 0x61;
  public const uint IdEnd         = (Page << 16) | 0x62;
  public const uint Autonomous    = (Page << 16) | 0x71;
  /// <summary>
  /// Purpose values are single bits, so one Purposes value can hold several and LampName tests them
  /// with &amp;.
  /// </summary>
  public const int PurposeControl = 1;
  public const int PurposeAccent  = 2;
  public const int PurposeBranding = 4, PurposeStatus = 8;
  public const int Pitch = 19050;

  // 同一 usage 连着声明的几个 field 是数组,对应同一包里的几颗灯
  public sealed class Field
  {
    /// <summary>
    /// Usage holds page and id together; Bit counts from the first bit after the report-id byte,
    /// and Size is the width in bits.
    /// </summary>
    public uint Usage;
    public int Bit, Size;
    public long LogMax; // Logical Maximum,缩放分母用的
  }
  public sealed class Report
  {
    public byte Id;
    public int Bits;
    public readonly List<Field> Fields = new();
    /// <summary>
    /// First returns null when the usage is absent, and Get returns 0 and Put does nothing for a
    /// null field, so optional fields read as 0 and writes to them are skipped.
    /// </summary>
    public Field First(uint u) => Fields.FirstOrDefault(f => f.Usage == u);
    /// <summary>
    /// All keeps declaration order, so index j of the array is the j-th lamp position inside a
    /// multi-lamp report.
    /// </summary>
    public Field[] All(uint u) => Fields.Where(f => f.Usage == u).ToArray();
    public bool Has(uint u) => Fields.Any(f => f.Usage == u);
    /// <summary>
    /// Rounds up to whole bytes: 13 bits gives (13 + 7) / 8 = 2.
    /// </summary>
    public int Bytes => (Bits + 7) / 8;
  }
  public sealed class Layout
  {
    public bool TopLampArray;
    public Report Attr, Req, Resp, Multi, Range, Control;
    public readonly List<Report> Features = new();
    // feature 缓冲区要按最大那个报告来
    public int FeatureLen => 1 + (Features.Count == 0 ? 0 : Features.Max(r => r.Bytes));
    public int PerMulti => Multi?.All(LampId).Length ?? 0;
    // 属性、请求、回应、控制缺一不可;多灯报告(PerMulti > 0)与区段报告有一个就能设颜色
    public bool Usable => TopLampArray && Attr != null && Req != null && Resp != null
                          && Control != null && (PerMulti > 0 || Range != null);
    public string Describe() => $"属性 0x{Attr?.Id:X2} 请求 0x{Req?.Id:X2} 回应 0x{Resp?.Id:X2} "
                                + $"多灯 0x{Multi?.Id:X2}(每包 {PerMulti} 颗) 区段 {(Range == null ? "无" : "0x" + Range.Id.ToString("X2"))} 控制 0x{Control?.Id:X2},"
                                + $"feature 缓冲 {FeatureLen} 字节";
  }

  /// <summary>
  /// Walks the descriptor item by item, keeping the global state (page, logical max, report size,
  /// count and id) with a push/pop stack, gathering local usages in pending until a main item uses
  /// them, and adding one field per report-count entry to the report with the current id. Each
  /// report then gets a role from the usages it contains.
  /// </summary>
  public static Layout Parse(byte[] d)
  {
    var L = new Layout();
    var byId = new Dictionary<byte, Report>();
    uint usage = 0; long logMax = 0; int rSize = 0, rCount = 0; byte rId = 0;
    var stack = new Stack<(uint, long, int, int, byte)>();
    var pending = new List<uint>();
    uint rangeMin = 0; bool haveMin = false;
    int collection = 0; // 集合嵌套深度,只有最外层的集合才算顶层 Lamp Array
    int i = 0;
    while (i < d.Length)
    {
      byte b = d[i];
      // A long item is the 0xFE prefix, a size byte and a tag byte, hence 3 plus the size; with no
      // size byte left it steps 3 and the loop ends.
      if (b == 0xFE) { i += 3 + (i + 1 < d.Length ? d[i + 1] : 0); continue; } // 长条目不处理
      // The low two bits give the data size with 3 meaning 4 bytes; bits 2–3 are the item type and
      // the top four bits the tag.
      int size = (b & 3) == 3 ? 4 : b & 3, type = (b >> 2) & 3, tag = b >> 4;
      // A truncated last item ends parsing, and what was gathered so far is kept.
      if (i + 1 + size > d.Length) break;
      uint val = 0;
      // Data bytes are little-endian: 0x34 0x12 gives 0x1234.
      for (int k = 0; k < size; k++) val |= (uint)d[i + 1 + k] << (8 * k);
      i += 1 + size;
      if (type == 1) // global
      {
        switch (tag)
        {
          // Global tag 0 is the usage page; `usage` holds the page, which later becomes the high
          // half of each local usage.
          case 0: usage = val; break;
          // The data is read unsigned, so a one-byte 0xFF gives 255, not -1.
          case 2: logMax = val; break;
          case 7: rSize = (int)val; break;
          case 8: rId = (byte)val; break;
          case 9: rCount = (int)val; break;
          case 10: stack.Push((usage, logMax, rSize, rCount, rId)); break;
          case 11: if (stack.Count > 0) { (usage, logMax, rSize, rCount, rId) = stack.Pop(); } break;
        }
      }
      else if (type == 2) // local
      {
        // A 4-byte local usage already carries its page; shorter ones take the current page, so
        // page 0x59 with id 0x21 gives 0x590021.
        uint u = size == 4 ? val : usage << 16 | val;
        if (tag == 0) pending.Add(u);
        else if (tag == 1) { rangeMin = u; haveMin = true; }
        else if (tag == 2 && haveMin)
        {
          // A Minimum/Maximum pair expands to every id between them, capped at 4096 pending
          // entries; a Maximum with no Minimum before it is ignored.
          for (uint x = rangeMin; x <= u && pending.Count < 4096; x++)
            pending.Add(x);
          haveMin = false;
        }
      }
      else if (type == 0) // main
      {
        // Only a collection opened at depth 0 whose first pending usage is UsageLampArray sets
        // TopLampArray; End Collection never drops the depth below 0.
        if (tag == 10) { if (collection == 0 && pending.Count > 0 && pending[0] == UsageLampArray) L.TopLampArray = true; collection++; }
        else if (tag == 12) collection = Math.Max(0, collection - 1);
        else if (tag == 11) // feature:同一报告号的字段拼进同一报告
        {
          // The first feature item with a new id creates the report, so Features keeps descriptor
          // order and later items with that id append bits to the same report.
          if (!byId.TryGetValue(rId, out var r)) { r = new Report { Id = rId }; byId[rId] = r; L.Features.Add(r); }
          for (int c = 0; c < rCount; c++)
          {
            // Entry c takes the c-th pending usage and the last one repeats once they run out, so
            // one usage with count 8 yields 8 fields; items with no usage still advance Bits but
            // add no field.
            if (pending.Count > 0)
              r.Fields.Add(new Field { Usage = pending[Math.Min(c, pending.Count - 1)], Bit = r.Bits, Size = rSize, LogMax = logMax });
            r.Bits += rSize;
          }
        }
        // Locals are cleared after every main item, input and output items included, though only
        // feature items build fields.
        pending.Clear(); haveMin = false;
      }
    }
    // Each report takes the first role whose test matches, checked in this order, and ??= keeps
    // the first report per role; the multi-lamp report also has LampCount and the response also
    // has LampId, so testing Attr or Req earlier would misfile them.
    foreach (var r in L.Features)
    {
      // 属性 feature 里有 LampCount 不能吃掉 LampId —— 它俩也在同一个报告里
      if (r.Has(Autonomous)) { L.Control ??= r; continue; }
      if (r.Has(IdStart)) { L.Range ??= r; continue; }
      if (r.Has(Red) && r.Has(LampId)) { L.Multi ??= r; continue; }
      if (r.Has(PosX)) { L.Resp ??= r; continue; }
      if (r.Has(LampCount)) { L.Attr ??= r; continue; }
      if (r.Has(LampId)) { L.Req ??= r; continue; }
    }
    return L;
  }

  /// <summary>
  /// Collects f.Size bits starting at f.Bit, lowest bit first, as an unsigned value; bits past the
  /// end of the buffer read as 0, and at most 63 bits are taken so the long stays non-negative.
  /// </summary>
  public static long Get(byte[] buf, Field f)
  {
    if (f == null) return 0;
    long v = 0;
    for (int k = 0; k < f.Size && k < 63; k++) // 第 0 字节是报告号,buf 永远以它开头
    {
      int bit = f.Bit + k;
      // Bit 13 lands in byte 1 + 13 / 8 = 2, at bit 5.
      int at = 1 + bit / 8; // +1:跳过开头的报告号
      if (at < buf.Length && ((buf[at] >> (bit % 8)) & 1) != 0) v |= 1L << k;
    }
    return v;
  }
  /// <summary>
  /// Sets or clears each of the low f.Size bits of v, so old field contents are overwritten; higher
  /// bits of v are dropped, so 300 in an 8-bit field stores 44, and bits past the buffer end are
  /// not written.
  /// </summary>
  public static void Put(byte[] buf, Field f, long v)
  {
    if (f == null) return;
    for (int k = 0; k < f.Size && k < 63; k++)
    {
      int bit = f.Bit + k;
      int at = 1 + bit / 8;
      if (at >= buf.Length) break;
      if (((v >> k) & 1) != 0) buf[at] |= (byte)(1 << (bit % 8));
      else buf[at] &= (byte)~(1 << (bit % 8));
    }
  }
  // Feature Report 必须从报告号开头:它后面没有长度字段,设备见开头是 0 就一律当成
  // "不带报告号的设备",解析会整个错位
  public static byte[] New(Report r, int len)
  {
    // The buffer is never smaller than the id byte plus the report's own bytes, even if len is
    // smaller; everything after byte 0 starts at zero.
    var b = new byte[Math.Max(len, 1 + r.Bytes)];
    b[0] = r.Id;
    return b;
  }

  public sealed record Attributes(int Count, int W, int H, int D, int Kind, int MinIntervalUs);
  /// <summary>
  /// Needs L.Attr set; fields the report lacks read as 0.
  /// </summary>
  public static Attributes ReadAttributes(Layout L, byte[] b)
  {
    var A = L.Attr;
    return new(
      (int)Get(b, A.First(LampCount)),
      (int)Get(b, A.First(BoxW)), (int)Get(b, A.First(BoxH)), (int)Get(b, A.First(BoxD)),
      (int)Get(b, A.First(Kind)), (int)Get(b, A.First(MinInterval)));
  }
  /// <summary>
  /// Codes outside 1–10, 0 included, show as undefined with the number.
  /// </summary>
  public static string KindName(int k) => k switch
  {
    1 => "键盘", 2 => "鼠标", 3 => "手柄", 4 => "外设", 5 => "场景", 6 => "通知",
    7 => "机箱", 8 => "穿戴", 9 => "家具", 10 => "艺术品", _ => $"未定义({k})"
  };
  /// <summary>
  /// Only LampId is written, the lamp whose details the response report will carry next.
  /// </summary>
  public static byte[] Request(Layout L, int id, int len)
  {
    var r = L.Req; var b = New(r, len);
    Put(b, r.First(LampId), id);
    return b;
  }
  public sealed record Lamp(int Id, int X, int Y, int Z, int Purposes, int LatencyUs,
                     int RedLv, int GreenLv, int BlueLv, int IntensityLv, bool Programmable, int Binding)
  {
    // Binding = (UsagePage << 16) | UsageId,只认键盘页(或不给页码)里的按键
    public int Code
    {
      // Binding 0x00070004 gives 4; a page other than 0x07 or 0, or an id outside 4–231, gives 0,
      // which BuildKeys treats as no key.
      get
      {
        int page = Binding >> 16;
        if (page != 0x07 && page != 0x00) return 0;
        int id = Binding & 0xFFFF;
        return id is >= 4 and <= 231 ? id : 0;
      }
    }
  }
  public static Lamp ReadLamp(Layout L, byte[] b)
  {
    var r = L.Resp;
    int G(uint u) => (int)Get(b, r.First(u));
    // A response with no Programmable field counts the lamp as programmable.
    return new Lamp(G(LampId), G(PosX), G(PosY), G(PosZ), G(Purposes), G(Latency),
                    G(RedLevels), G(GreenLevels), G(BlueLevels), G(IntensityLevels),
                    r.Has(Programmable) ? G(Programmable) != 0 : true, G(InputBinding));
  }

  // ── 控制报告 ──
  public static byte[] ControlReport(Layout L, bool autonomous, int len)
  {
    var r = L.Control; var b = New(r, len);
    Put(b, r.First(Autonomous), autonomous ? 1 : 0);
    return b;
  }
  // LampCount(这包里几颗灯) ── UpdateFlags ── MultiLampId[n] ── R[n] G[n] B[n] I[n]
  public static List<byte[]> MultiReports(Layout L, IReadOnlyList<(int id, int r, int g, int b, int i)> lamps, int len)
  {
    var r = L.Multi;
    var outp = new List<byte[]>();
    var idF = r.All(LampId); var rf = r.All(Red); var gf = r.All(Green);
    var bf = r.All(Blue); var iF = r.All(Intensity);
    int per = idF.Length;
    if (per == 0) return outp; // 没有 MultiLampId 就没法设颜色,别编出个一灯一包的东西
    // Lamps go out per packets of per: with per 8 and 20 lamps, packets hold 8, 8 and 4.
    for (int s = 0; s < lamps.Count; s += per)
    {
      int n = Math.Min(per, lamps.Count - s);
      var b = New(r, len);
      Put(b, r.First(LampCount), n);
      // Only the last packet carries UpdateFlags 1; in the 8/8/4 case the first two carry 0.
      Put(b, r.First(UpdateFlags), s + n >= lamps.Count ? 1 : 0);
      for (int j = 0; j < n; j++)
      {
        var lp = lamps[s + j];
        Put(b, idF[j], lp.id);
        // When a colour array is shorter than the id array, that channel stays 0 for the extra
        // lamps.
        if (j < rf.Length) Put(b, rf[j], lp.r);
        if (j < gf.Length) Put(b, gf[j], lp.g);
        if (j < bf.Length) Put(b, bf[j], lp.b);
        if (j < iF.Length) Put(b, iF[j], lp.i);
      }
      outp.Add(b);
    }
    return outp;
  }
  public static byte[] RangeReport(Layout L, int start, int end, int r, int g, int bl, int i, int len)
  {
    var rp = L.Range; var b = New(rp, len);
    // One range packet gives every id from start to end the same colour, with UpdateFlags always
    // 1.
    Put(b, rp.First(UpdateFlags), 1);
    Put(b, rp.First(IdStart), start);
    Put(b, rp.First(IdEnd), end);
    Put(b, rp.First(Red), r); Put(b, rp.First(Green), g); Put(b, rp.First(Blue), bl); Put(b, rp.First(Intensity), i);
    return b;
  }

  // 写出去之前必须再过一道白名单:只有灯效相关的四个报告,绝不写 Volume/MuteMic(Consumer 页)
  public static bool AllowedSet(Layout L, byte[] b)
  {
    if (b == null || b.Length == 0) return false;
    // Only byte 0, the report id, is compared, and a role with no report never matches.
    return Is(L.Req, b) || Is(L.Multi, b) || Is(L.Range, b) || Is(L.Control, b);
  }
  public static bool AllowedGet(Layout L, byte id)
    => (L.Attr != null && L.Attr.Id == id) || (L.Resp != null && L.Resp.Id == id);
  private static bool Is(Report? r, byte[] b) => r != null && r.Id == b[0];

  // ── 键位映射 ──
  // 每颗灯的亮度从设备申报的档数缩放过来。256 还是 255:按规范是 0–255 共 256 档,
  // 但厂家常把 logical max 留在 255
  public static int Scale(byte v, int levels, long logMax)
  {
    // top is the lamp's highest level, 255 when it reports fewer than 2 levels, capped by the
    // field's logical maximum.
    int top = levels >= 2 ? levels - 1 : 255;
    if (logMax > 0 && top > logMax) top = (int)logMax;
    // Rounds to nearest: v 128 with 16 levels gives (128 * 15 + 127) / 255 = 8, and v 255 with 256
    // levels gives 255.
    return (v * top + 127) / 255;
  }
  // 键宽(单位 1u)
  static double WidthU(int code) => code switch
  {
    0x2C => 6.25,                                       // 空格
    0x2A => 2, 0x28 => 2.25, 0x2B => 1.5, 0x31 => 1.5, 0x39 => 1.75, // 退格 回车 Tab 反斜杠 CapsLock
    0xE1 => 2.25, 0xE5 => 2.75,                         // 左Shift 右Shift
    0xE0 or 0xE2 or 0xE3 or 0xE4 or 0xE6 or 0xE7 => 1.25, // Ctrl/Win/Alt×4
    0x62 => 2,                                          // 小键盘 0
    _ => 1
  };
  // 小键盘 + 和 Enter 占两行
  static double HeightU(int code) => code is 0x57 or 0x58 ? 2 : 1;

  // 把每颗灯变成一个槽(有键名的)或一个区(没键名的),并给出每颗灯归哪个槽
  public sealed record Slot(int Index, string Name, int Code, RectangleF Rect, double Xum, double Yum);
  /// <summary>
  /// Lamps sharing a key code form one slot, in first-seen order; lamps with no code become one
  /// slot each only when no lamp has a code. Past maxSlots the rest are dropped, and every lamp not
  /// in a slot is mapped to the nearest slot centre.
  /// </summary>
  public static (Slot[] slots, int[] lampSlot) BuildKeys(Lamp[] lamps, RectangleF canvas,
       Func<int, string> nameOf, int maxSlots = 128)
  {
    var map = Enumerable.Repeat(-1, lamps.Length).ToArray();
    bool anyKey = lamps.Any(l => l.Code != 0);
    // 有键名的:同键名的几颗灯并成一个槽;没键名的只有在整台设备完全没键名时才算区
    var slotOf = new Dictionary<int, int>(); // 键名码 -> 槽下标
    var roleOf = new List<(int code, List<int> lamps)>(); // 按出现顺序
    for (int i = 0; i < lamps.Length; i++)
    {
      int code = lamps[i].Code;
      if (code != 0)
      {
        if (!slotOf.TryGetValue(code, out int s)) { s = roleOf.Count; slotOf[code] = s; roleOf.Add((code, new())); }
        roleOf[s].lamps.Add(i);
      }
      else if (!anyKey) roleOf.Add((0, new List<int> { i }));
    }
    // 槽数有上限
    if (roleOf.Count > maxSlots) roleOf = roleOf.Take(maxSlots).ToList();
    // With no slot every map entry stays -1.
    if (roleOf.Count == 0) return ((Array.Empty<Slot>(), map));

    // 现在有的只是灯的物理坐标:取包围盒,等比缩进画布,微米换屏幕像素
    var all = roleOf.SelectMany(g => g.lamps).ToArray();
    // The box is padded by 9525, half of 19050, on each side, so edge keys keep half a key of
    // margin.
    double minx = all.Min(i => lamps[i].X) - 9525, maxx = all.Max(i => lamps[i].X) + 9525;
    double miny = all.Min(i => lamps[i].Y) - 9525, maxy = all.Max(i => lamps[i].Y) + 9525;
    // One factor for both axes keeps proportions; Max(1, …) avoids dividing by a zero span.
    double k = Math.Min(canvas.Width / Math.Max(1, maxx - minx), canvas.Height / Math.Max(1, maxy - miny));
    // Centres the scaled box along whichever axis has room left.
    double ox = canvas.X + (canvas.Width - (maxx - minx) * k) / 2;
    double oy = canvas.Y + (canvas.Height - (maxy - miny) * k) / 2;

    var slots = new Slot[roleOf.Count];
    for (int s = 0; s < roleOf.Count; s++)
    {
      var (code, list) = roleOf[s];
      double x0 = list.Min(i => lamps[i].X), x1 = list.Max(i => lamps[i].X);
      double y0 = list.Min(i => lamps[i].Y), y1 = list.Max(i => lamps[i].Y);
      double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
      // 槽的尺寸取包围盒和最小键面积两者的大 —— 单灯的包围盒是 0,画出来会看不见
      double w = Math.Max(x1 - x0 + 19050, code != 0 && list.Count == 1 ? WidthU(code) * 19050 : 19050);
      double h = Math.Max(y1 - y0 + 19050, code != 0 ? HeightU(code) * 19050 : 19050);
      // 比物理尺寸留一圈缝,不然键挨得都让人分不清
      w -= 1524; h -= 1524;
      var rect = new RectangleF((float)(ox + (cx - w / 2 - minx) * k), (float)(oy + (cy - h / 2 - miny) * k),
                                (float)(w * k), (float)(h * k));
      // nameOf is only called for coded slots; zones are named from purpose and id.
      string name = code != 0 ? nameOf(code) : LampName(lamps[list[0]]);
      slots[s] = new Slot(s, name, code, rect, cx, cy);
      foreach (int i in list) map[i] = s;
    }
    // 没归到任何槽的灯挂到最近的槽上
    for (int i = 0; i < lamps.Length; i++)
    {
      if (map[i] >= 0) continue;
      double best = double.MaxValue;
      foreach (var s in slots)
      {
        double dx = s.Xum - lamps[i].X, dy = s.Yum - lamps[i].Y, d = dx * dx + dy * dy;
        // Squared distance is enough to compare, and strict < keeps the earlier slot on a tie.
        if (d < best) { best = d; map[i] = s.Index; }
      }
    }
    return (slots, map);
  }
  /// <summary>
  /// Branding is tested before Status and Accent, so a lamp with both Branding and Status is named
  /// "Logo " plus its id.
  /// </summary>
  static string LampName(Lamp l) => ((l.Purposes & LampArrayProto.PurposeBranding) != 0 ? "Logo "
    : (l.Purposes & LampArrayProto.PurposeStatus) != 0 ? "状态灯 "
    : (l.Purposes & LampArrayProto.PurposeAccent) != 0 ? "灯条 " : "灯 ") + l.Id;
}
