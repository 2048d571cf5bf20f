using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace DeviceBattery;

// Windows LampArray (HID usage page 0x59) —— 可寻址 RGB,全是 feature 报告。
// 各字段的位布局在装配期从报告描述符解析出来,读写都按这份布局逐位取放。
internal static class LampArrayProto
{
    public const uint Page = 0x0059;
    public const uint UsageLampArray = 0x00590001;
    public const uint LampCount = 0x00590003, BoxW = 0x00590004, BoxH = 0x00590005, BoxD = 0x00590006,
        Kind = 0x00590007, MinInterval = 0x00590008, LampId = 0x00590021, PosX = 0x00590023, PosY = 0x00590024,
        PosZ = 0x00590025, Purposes = 0x00590026, Latency = 0x00590027, RedLevels = 0x00590028,
        GreenLevels = 0x00590029, BlueLevels = 0x0059002A, IntensityLevels = 0x0059002B,
        Programmable = 0x0059002C, InputBinding = 0x0059002D, Red = 0x00590051, Green = 0x00590052,
        Blue = 0x00590053, Intensity = 0x00590054, UpdateFlags = 0x00590055,
        IdStart = 0x00590061, IdEnd = 0x00590062, Autonomous = 0x00590071;

    public const int PurposeControl = 1, PurposeAccent = 2, PurposeBranding = 4, PurposeStatus = 8;
    /// <summary>
    /// One key unit in LampArray micrometres.
    /// </summary>
    public const int Pitch = 19050;

    // 这颗键盘固件只报英文型号:产品名归一化(大写、只留字母数字)后对上型号就给出显示标题。
    public static string? ProductTitle(int vid, int pid, string? product)
    {
        // "Rakka Atlas-60 V2" normalises to "RAKKAATLAS60V2".
        var t = new string((product ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return vid == 0x5249 && (pid == 0xA203 || pid == 0xA206)
            && new[] { "ATLAS60", "RAKKAATLAS60", "ATLAS60V2", "RAKKAATLAS60V2", "ATLAS60MOD", "RAKKAATLAS60MOD" }.Contains(t)
            ? "RAKKA ATLAS60 V2 · 测试" : null;
    }
    // 同 vid/pid 的另一个条目在线、且它本身不是 LampArray 条目时,这颗设备让位。
    public static bool Yields(int vid, int pid, string otherId, int otherVid, int otherPid, bool online)
        => !otherId.StartsWith("lamparray-") && vid == otherVid && pid == otherPid && online;

    // ===== 报告描述符(短项逐个解析,0xFE 前缀的长项跳过)=====
    // Usage 栈按 HID 规则逐主项重置(why: `Usage` 只为下一个 input/output/feature 描述)。
    public static Layout Parse(byte[] d)
    {
        var L = new Layout(); var reports = new Dictionary<byte, Report>();
        uint usagePage = 0, curUsage = 0;
        long logMax = 0; int size = 0, count = 0; byte rid = 0;
        var st = new Stack<(uint, long, int, int, byte)>();
        var usages = new List<uint>(); uint mn = 0; bool hasMn = false; int collDepth = 0; int n = 0;
        while (n < d.Length)
        {
            byte b = d[n];
            // A long item is FE, data size, tag, then the data. A truncated one moves n past the
            // end and ends the loop.
            if (b == 0xFE) { int ln = n + 1 < d.Length ? d[n + 1] : 0; n += 3 + ln; continue; }   // FE DataSize Tag [data DataSize]
            int sz = (b & 3) == 3 ? 4 : (b & 3), type = (b >> 2) & 3, tag = b >> 4;
            // A truncated short item stops parsing, and the fields found so far are kept.
            if (n + 1 + sz > d.Length) break;
            uint v = 0;
            // Data is little-endian and zero-extended, so a one-byte 0xFF reads as 255, not -1.
            for (int i = 0; i < sz; i++) v |= (uint)d[n + 1 + i] << (8 * i);
            n += 1 + sz;
            if (type == 1) switch (tag) {
                case 0x0: usagePage = v; break;
                case 0x7: size = (int)v; break;
                case 0x9: count = (int)v; break;
                case 0x8: rid = (byte)v; break;
                case 0xA: st.Push((usagePage, logMax, size, count, rid)); break;
                // A Pop on an empty stack is ignored. Only page, logical max, size, count and
                // Report ID are saved.
                case 0xB: if (st.Count > 0) (usagePage, logMax, size, count, rid) = st.Pop(); break;
                case 0x2: logMax = v; break;
            } else if (type == 2) {
                // A 4-byte usage carries its own page. Shorter ones take the current page, for
                // example page 0x59 with usage 0x21 gives 0x00590021.
                uint full = sz == 4 ? v : ((usagePage << 16) | v);
                if (tag == 0x0) usages.Add(full);
                else if (tag == 0x1) { mn = full; hasMn = true; }
                else if (tag == 0x2 && hasMn) { for (uint u = mn; u <= full && usages.Count < 4096; u++) usages.Add(u); hasMn = false; }
            } else if (type == 0) {
                switch (tag) {
                    case 0xA:   // Collection —— 顶层是 LampArray 集合(0x59:0x0001)
                        // Only the first usage seen before a top-level collection marks it as a
                        // LampArray.
                        if (collDepth == 0 && usages.Count > 0 && usages[0] == UsageLampArray) L.TopLampArray = true;
                        collDepth++; break;
                    case 0xC: collDepth = Math.Max(0, collDepth - 1); break;
                    case 0xB:   // Feature
                        // Feature items that share a Report ID add to one report, in the order
                        // they are declared.
                        if (!reports.TryGetValue(rid, out var r)) { r = new Report { Id = rid }; reports[rid] = r; L.Features.Add(r); }
                        for (int k = 0; k < count; k++)
                        {
                            // When the count exceeds the usages, the last usage repeats. Items
                            // with no usage, such as padding, add no field but still advance Bits.
                            // Bit offsets count from the byte after the Report ID.
                            if (usages.Count > 0) r.Fields.Add(new Field { Usage = usages[Math.Min(k, usages.Count - 1)], Bit = r.Bits, Size = size, LogMax = logMax });
                            r.Bits += size;
                        }
                        break;
                }
                // Local items apply to one main item only, so they are cleared after every main
                // item, including input, output and collections.
                usages.Clear(); hasMn = false;
            }
        }
        // 多灯报告里颜色字段的 usage 没按每灯一组排开时,按位序轮转重新分配
        foreach (var r in L.Features) CycleColors(r);
        // The order of these checks decides each role. A report with Autonomous is Control
        // whatever else it holds, and IdStart wins over Red. Multi needs both Red and LampId, and
        // PosX is tested before LampCount. ??= keeps the first report that matches each role.
        foreach (var r in L.Features)
        {
            if (r.Has(Autonomous)) L.Control ??= r;
            else if (r.Has(IdStart)) L.Range ??= r;
            else if (r.Has(Red) && r.Has(LampId)) L.Multi ??= r;
            else if (r.Has(PosX)) L.Resp ??= r;
            else if (r.Has(LampCount)) L.Attr ??= r;
            else if (r.Has(LampId)) L.Req ??= r;
        }
        return L;
    }

    public static void CycleColors(Report r)
    {
        int ids = r.All(LampId).Length;
        var cs = r.Fields.Where(f => f.Usage >= Red && f.Usage <= Intensity).OrderBy(f => f.Bit).ToList();
        if (ids < 2 || cs.Count == 0) return;
        var kinds = cs.Select(f => f.Usage).Distinct().ToList();
        // Nothing is changed unless the field count is exactly kinds times lamp IDs. If every kind
        // already appears once per lamp, the order is left as declared.
        if (cs.Count != kinds.Count * ids || kinds.All(u => cs.Count(f => f.Usage == u) == ids)) return;
        for (int c = 0; c < cs.Count; c++) cs[c].Usage = kinds[c % kinds.Count];
    }

    // 报告首字节不是期望的 Report ID 时,补上 ID 并把其余字节后移一位。
    public static byte[] FixId(byte[] b, byte id)
    {
        // The same array comes back when the ID already matches. When an ID is inserted, the
        // length stays the same and the last byte is dropped.
        if (b == null || b.Length == 0 || b[0] == id) return b!;
        var o = new byte[b.Length];
        o[0] = id;
        Array.Copy(b, 0, o, 1, b.Length - 1);
        return o;
    }

    // 一颗可编程灯都没报时,全部当可编程处理。
    public static Lamp[] ProgrammableFallback(Lamp[] lamps)
    {
        if (lamps != null && lamps.Length != 0 && !lamps.Any(l => l.Programmable))
            return lamps.Select(l => l with { Programmable = true }).ToArray();
        return lamps!;
    }

    // ===== 位字段读写(buf[0] 是 Report ID)=====
    public static long Get(byte[] buf, Field? f)
    {
        if (f == null) return 0;
        long v = 0;
        // Bits are taken LSB first from byte 1 on, because byte 0 is the Report ID. At most 63
        // bits are read, so the result is never negative. Bits past the buffer read as 0.
        for (int i = 0; i < f.Size && i < 63; i++)
        {
            int bit = f.Bit + i, at = 1 + bit / 8;
            if (at < buf.Length && ((buf[at] >> (bit % 8)) & 1) != 0) v |= 1L << i;
        }
        return v;
    }
    public static void Put(byte[] buf, Field? f, long v)
    {
        if (f == null) return;
        for (int i = 0; i < f.Size && i < 63; i++)
        {
            int bit = f.Bit + i, at = 1 + bit / 8;
            // Writes stop silently at the end of the buffer. Bits of v above Size are dropped, so
            // 300 put into an 8-bit field stores 44.
            if (at >= buf.Length) break;
            if (((v >> i) & 1) != 0) buf[at] |= (byte)(1 << (bit % 8));
            else buf[at] &= (byte)~(1 << (bit % 8));
        }
    }
    public static byte[] New(Report r, int len)
    {
        // The buffer holds at least the ID byte plus the report. Bits = 20 gives Bytes = 3, so at
        // least 4 bytes, and a larger len pads with zeros.
        var b = new byte[Math.Max(len, 1 + r.Bytes)];
        b[0] = r.Id;
        return b;
    }

    public static Attributes ReadAttributes(Layout L, byte[] b)
        => new((int)Get(b, L.Attr!.First(LampCount)), (int)Get(b, L.Attr.First(BoxW)), (int)Get(b, L.Attr.First(BoxH)),
               (int)Get(b, L.Attr.First(BoxD)), (int)Get(b, L.Attr.First(Kind)), (int)Get(b, L.Attr.First(MinInterval)));

    public static string KindName(int k) => k switch
    {
        1 => "键盘", 2 => "鼠标", 3 => "手柄", 4 => "外设", 5 => "场景",
        6 => "通知", 7 => "机箱", 8 => "穿戴", 9 => "家具", 10 => "艺术品",
        _ => $"未定义({k})"
    };

    public sealed class Field { public uint Usage; public int Bit, Size; public long LogMax; }
    public sealed class Report
    {
        public byte Id; public int Bits;
        public readonly List<Field> Fields = new();
        public Field? First(uint u) => Fields.FirstOrDefault(f => f.Usage == u);
        public Field[] All(uint u) => Fields.Where(f => f.Usage == u).ToArray();
        public bool Has(uint u) => Fields.Any(f => f.Usage == u);
        public int Bytes => (Bits + 7) / 8;
    }
    public sealed class Layout
    {
        public bool TopLampArray;
        public Report? Attr, Req, Resp, Multi, Range, Control;
        public readonly List<Report> Features = new();
        public int FeatureLen => 1 + (Features.Count == 0 ? 0 : Features.Max(r => r.Bytes));
        public int PerMulti => Multi?.All(LampId).Length ?? 0;   // 多灯报告每包能带几颗灯
        public bool Usable => TopLampArray && Attr != null && Req != null && Resp != null && Control != null && (PerMulti > 0 || Range != null);
        public string Describe() => $"属性 0x{Attr?.Id:X2} 请求 0x{Req?.Id:X2} 回应 0x{Resp?.Id:X2} 多灯 0x{Multi?.Id:X2}(每包 {PerMulti} 颗) 区段 {(Range == null ? "无" : $"0x{Range.Id:X2}")} 控制 0x{Control?.Id:X2},feature 缓冲 {FeatureLen} 字节";
    }

    /// <summary>LampArrayKind 的取值里用到的:1 = 一整块键盘。</summary>
    public enum Spec { Single = 1 }
    public sealed record Attributes(int Count, int W, int H, int D, int Kind, int MinIntervalUs);
    public sealed record Lamp(int Id, int X, int Y, int Z, int Purposes, int LatencyUs, int RedLv, int GreenLv, int BlueLv, int IntensityLv, bool Programmable, int Binding)
    {
        public int Code => KeyCode(Binding);              // LampArray 绑定 → USB keycode(0 = 未绑定)
    }

    // ===== 按键拓扑(全是纯映射,不碰设备 —— 装配期把每灯绑定的 HID keycode 与布局几何接在一起)=====
    public sealed record Slot(int Index, string Name, int Code, RectangleF Rect, double Xum, double Yum);

    // 输入绑定 → 键盘页 keycode:高 16 位是 usage page(0 或 7);page 为 0 时也接受低 16 位写成 0x07xx 的形式。
    public static int KeyCode(int binding)
    {
        // >>> keeps a negative binding from sign-extending into the page. Usages 4 to 231 are the
        // keyboard range. Both 0x00070004 and 0x00000704 give 4.
        var page = (uint)(binding >>> 16); var usage = (uint)(binding & 0xFFFF);
        if ((page == 0 || page == 7) && usage >= 4 && usage <= 231) return (int)usage;
        if (page == 0 && (usage >> 8) == 7 && (usage & 0xFF) >= 4 && (usage & 0xFF) <= 231) return (int)usage & 0xFF;
        return 0;
    }

    // ===== 报告构造 =====
    public static byte[] Request(Layout L, int id, int len)
    {
        var b = New(L.Req!, len);
        Put(b, L.Req!.First(LampId), id);
        return b;
    }

    public static Lamp ReadLamp(Layout L, byte[] b)
    {
        var r = L.Resp!;
        int I(uint u) => (int)Get(b, r.First(u));
        // A lamp whose response has no Programmable field counts as programmable.
        return new Lamp(I(LampId), I(PosX), I(PosY), I(PosZ), I(Purposes), I(Latency), I(RedLevels), I(GreenLevels), I(BlueLevels), I(IntensityLevels),
            !r.Has(Programmable) || I(Programmable) != 0, I(InputBinding));
    }

    public static byte[] ControlReport(Layout L, bool autonomous, int len)
    {
        var b = New(L.Control!, len);
        Put(b, L.Control!.First(Autonomous), autonomous ? 1 : 0);
        return b;
    }

    // 定长多灯:每包最多 PerMulti 颗,最后一包置更新完成标志。
    public static List<byte[]> MultiReports(Layout L, IReadOnlyList<(int id, int r, int g, int b, int i)> lamps, int len)
    {
        var m = L.Multi!;
        var list = new List<byte[]>();
        Field[] ids = m.All(LampId), rs = m.All(Red), gs = m.All(Green), bs = m.All(Blue), ins = m.All(Intensity);
        int per = ids.Length;
        if (per == 0) return list;
        for (int at = 0; at < lamps.Count; at += per)
        {
            int cnt = Math.Min(per, lamps.Count - at);
            var buf = New(m, len);
            // LampCount is written per packet, and slots past cnt stay zero.
            Put(buf, m.First(LampCount), cnt);
            // Only the last packet flags the update as complete. With 8 per packet and 20 lamps,
            // the packets carry 8, 8 and 4 lamps, and the third one is flagged.
            Put(buf, m.First(UpdateFlags), at + cnt >= lamps.Count ? 1 : 0);
            for (int k = 0; k < cnt; k++)
            {
                var x = lamps[at + k];
                Put(buf, ids[k], x.id);
                if (k < rs.Length) Put(buf, rs[k], x.r);
                if (k < gs.Length) Put(buf, gs[k], x.g);
                if (k < bs.Length) Put(buf, bs[k], x.b);
                if (k < ins.Length) Put(buf, ins[k], x.i);
            }
            list.Add(buf);
        }
        return list;
    }

    public static byte[] RangeReport(Layout L, int start, int end, int r, int g, int bl, int i, int len)
    {
        var rr = L.Range!;
        var b = New(rr, len);
        Put(b, rr.First(UpdateFlags), 1);
        Put(b, rr.First(IdStart), start);
        Put(b, rr.First(IdEnd), end);
        Put(b, rr.First(Red), r);
        Put(b, rr.First(Green), g);
        Put(b, rr.First(Blue), bl);
        Put(b, rr.First(Intensity), i);
        return b;
    }

    /// <summary>
    /// Only write roles pass, and b[0] must already hold the Report ID.
    /// </summary>
    public static bool AllowedSet(Layout L, byte[] b) => b != null && b.Length > 0
        && (Is(L.Req, b) || Is(L.Multi, b) || Is(L.Range, b) || Is(L.Control, b));
    public static bool AllowedGet(Layout L, byte id) => L.Attr?.Id == id || L.Resp?.Id == id;
    static bool Is(Report? r, byte[] b) => r != null && r.Id == b[0];

    // ===== 纯映射(无 I/O,可验证)=====
    public static int Scale(byte v, int levels, long logMax)
    {
        // Levels counts distinct values, so the top value is levels - 1, and 0 or 1 levels fall
        // back to 255. The +127 rounds to nearest: v = 200 with 64 levels gives (200*63+127)/255 =
        // 49, and v = 255 always reaches max.
        int max = levels >= 2 ? levels - 1 : 255;
        if (logMax > 0 && max > logMax) max = (int)logMax;   // 有些固件声明的 levels 比 logMax+1 多,写过去会被 clamp
        return (v * max + 127) / 255;
    }
    public static (int id, int r, int g, int b, int i) Color(Layout l, Lamp lamp, int c)
    {
        var r = l.Multi ?? l.Range;
        // LogMax comes from the first field of that usage, in Multi if present, otherwise Range.
        int S(byte v, int levels, uint usage) => Scale(v, levels, r!.First(usage)?.LogMax ?? 0L);
        byte hr = (byte)(c >> 16), hg = (byte)(c >> 8), hb = (byte)c;
        // c 是 0xRRGGBB。单色灯(没有 RGB 级别、只有亮度级别)用最亮的通道当亮度,其余亮度固定满值
        bool mono = lamp.RedLv <= 1 && lamp.GreenLv <= 1 && lamp.BlueLv <= 1 && lamp.IntensityLv >= 2;
        // A lamp that is not mono always gets full intensity.
        return (lamp.Id, S(hr, lamp.RedLv, Red), S(hg, lamp.GreenLv, Green), S(hb, lamp.BlueLv, Blue),
                S(mono ? Math.Max(hr, Math.Max(hg, hb)) : (byte)255, lamp.IntensityLv, Intensity));
    }

    // 一帧的报告:只发有变化(或 full)的可编程灯。颜色全一样且能走 Range 就用区段;否则定长多灯。
    public static List<byte[]> FrameReports(Layout l, Lamp[] lamps, int[] want, int[] shown, bool full, int len)
    {
        // shown and want are indexed like lamps, and a null shown sends every lamp. Lamps that are
        // not programmable are never sent.
        var items = lamps.Select((lamp, j) => (lamp, j)).Where(x => x.lamp.Programmable && (full || shown == null || shown[x.j] != want[x.j])).Select(x => Color(l, x.lamp, want[x.j])).ToList();
        if (items.Count == 0) return new();
        // The range path needs one colour for all lamps, every lamp programmable, and more changed
        // lamps than one multi packet holds. The range covers IDs 0 to lamps.Length - 1, with the
        // colour scaled by the first lamp's levels.
        if (l.Range != null && want.All(c => c == want[0])
             && lamps.All(x => x.Programmable) && items.Count > Math.Max(1, l.PerMulti))
        { var c = Color(l, lamps[0], want[0]); return new() { RangeReport(l, 0, lamps.Length - 1, c.r, c.g, c.b, c.i, len) }; }
        // With no multi report, Usable implies Range, so each lamp gets its own one-lamp range
        // report.
        return l.PerMulti == 0 ? items.Select(c => RangeReport(l, c.id, c.id, c.r, c.g, c.b, c.i, len)).ToList() : MultiReports(l, items, len);


    }

    // ===== 键帽几何:带 code 的标签按参考矩形重新排布并缩放进画布,没有参考矩形的排在底部一行 =====
    public static (string, System.Drawing.RectangleF)[]? Relayout(System.Collections.Generic.IReadOnlyList<(int Code, string Name, System.Drawing.RectangleF Rect)> keys, System.Func<int, System.Drawing.RectangleF?> refRect, Func<int, string> nameOf, System.Drawing.RectangleF canvas, int minKeys = 10)
    {
        int n = keys.Count;
        var placed = new Dictionary<int, System.Drawing.RectangleF>();

        // 有参考矩形的键先落位 —— 同 code 成组按 X 平分宽度。
        var groups = Enumerable.Range(0, n).Where(i => keys[i].Code > 0 && refRect(keys[i].Code) != null)
            .GroupBy(i => keys[i].Code).ToList();
        // Null is returned when fewer than minKeys distinct codes have a reference rectangle.
        if (groups.Count < minKeys) return null;
        foreach (var grp in groups)
        {
            var refbox = (System.Drawing.RectangleF)(refRect(grp.Key)!);
            var m = grp.OrderBy(i => keys[i].Rect.X).ThenBy(i => keys[i].Rect.Y).ToArray();
            float w = refbox.Width / m.Length;               // 同一 code 的多个标签平分参考矩形的宽度
            for (int j = 0; j < m.Length; j++)
                placed[m[j]] = m.Length == 1 ? refbox : new System.Drawing.RectangleF(refbox.X + w * j + (j > 0 ? 1 : 0), refbox.Y, w - (j > 0 ? 1 : 0) - (j < m.Length - 1 ? 1 : 0), refbox.Height);
        }

        // 没有参考矩形的键排到底部一行,行高按已落位键高度的中位数
        var missing = Enumerable.Range(0, n).Where(i => !placed.ContainsKey(i)).ToArray();
        var hs = placed.Values.Select(r => r.Height).OrderBy(h => h).ToArray();
        // This is the median height, taking the upper one for an even count.
        float m1 = hs[hs.Length / 2];
        float gh = missing.Length == 0 ? 0 : Math.Min(m1 * 0.7f, canvas.Height * 0.18f);     // 垫底行高受硬上限
        float gap = missing.Length == 0 ? 0 : Math.Max(2, m1 * 0.15f);
        var area = new System.Drawing.RectangleF(canvas.X, canvas.Y, canvas.Width, canvas.Height - gh - gap);
        var b = placed.Values.Aggregate(System.Drawing.RectangleF.Union);
        // scale: 适入子画布,但不放大
        float k = Math.Min(1f, Math.Min(area.Width / Math.Max(1, b.Width), area.Height / Math.Max(1, b.Height)));
        float ox = area.X + (area.Width - b.Width * k) / 2, oy = area.Y + (area.Height - b.Height * k) / 2;
        var outArr = new (string, System.Drawing.RectangleF)[n];
        foreach (var (i, r) in placed)
            outArr[i] = (nameOf(keys[i].Code), new System.Drawing.RectangleF(ox + (r.X - b.X) * k, oy + (r.Y - b.Y) * k, r.Width * k, r.Height * k));
        if (missing.Length != 0)
        {
            // Cells are square and shrink so every missing key fits the canvas width, with 12% of
            // each cell left as gap.
            float cell = Math.Min(gh, canvas.Width / missing.Length), face = cell * 0.12f;    // 正方键帽,四周留缝
            float left = canvas.X + (canvas.Width - cell * missing.Length) / 2;
            float top = canvas.Bottom - gh + (gh - cell) / 2;   // 在底部行内垂直居中
            for (int k2 = 0; k2 < missing.Length; k2++)
            {
                int i = missing[k2];
                outArr[i] = (keys[i].Code > 0 ? nameOf(keys[i].Code) : keys[i].Name,
                    new System.Drawing.RectangleF(left + cell * k2 + face / 2, top + face / 2, cell - face, cell - face));
            }
        }
        return outArr;

    }

    public static (Slot[] Slots, int[] LampSlot) BuildKeys(Lamp[] lamps, System.Drawing.RectangleF canvas, Func<int, string> nameOf, int maxSlots = 128)
    {
        var lampSlot = Enumerable.Repeat(-1, lamps.Length).ToArray();

        // ---- 收集:有按键绑定的灯按 code 归组;整把都没有绑定时每颗灯单独一组 ----
        var hasLampKeys = lamps.Any(l => l.Code != 0);
        var groups = new List<(int Code, List<int> lampIdx)>();
        var byCode = new Dictionary<int, int>();
        for (int i = 0; i < lamps.Length; i++)
        {
            int code = lamps[i].Code;
            // Lamps with the same code share one group, and groups keep the order of their first
            // lamp.
            if (code != 0) { if (!byCode.TryGetValue(code, out int idx)) { idx = groups.Count; byCode[code] = idx; groups.Add((code, new())); } groups[idx].lampIdx.Add(i); continue; }
            // When some lamps have key bindings, unbound lamps get no group here and go to the
            // nearest slot below.
            if (!hasLampKeys) groups.Add((0, new() { i }));
        }
        // Lamps of dropped groups keep -1 and are also sent to the nearest slot. The bounding box
        // only covers the kept groups.
        if (groups.Count > maxSlots) groups = groups.Take(maxSlots).ToList();      // 超出按键阵容量的组丢尾
        if (groups.Count == 0) return (Array.Empty<Slot>(), lampSlot);

        // ---- 原始几何:取包围盒,缩放并居中到画布 ----
        var all = groups.SelectMany(g => g.lampIdx).ToArray();
        // 9525 µm is half a 19050 µm key pitch.
        double pX = all.Min(i => lamps[i].X) - 9525, Px2 = all.Max(i => lamps[i].X) + 9525;
        double pY = all.Min(i => lamps[i].Y) - 9525, Py2 = all.Max(i => lamps[i].Y) + 9525;   // 四周各留半个键位
        // Math.Max(1, …) keeps a single lamp from dividing by zero. Unlike Relayout, this may
        // scale up.
        double sc = Math.Min(canvas.Width / Math.Max(1, Px2 - pX), canvas.Height / Math.Max(1, Py2 - pY));
        double ox = canvas.X + (canvas.Width - (Px2 - pX) * sc) / 2, oy = canvas.Y + (canvas.Height - (Py2 - pY) * sc) / 2;
        var slots = new Slot[groups.Count];
        for (int k = 0; k < groups.Count; k++)
        {
            var (code, lampsNow) = groups[k];
            double gx0 = lampsNow.Min(i => lamps[i].X), gx1 = lampsNow.Max(i => lamps[i].X);
            double gy0 = lampsNow.Min(i => lamps[i].Y), gy1 = lampsNow.Max(i => lamps[i].Y);
            double cx = (gx0 + gx1) / 2, cy = (gy0 + gy1) / 2;   // 组中心
            // A group spans its lamps' X range plus one pitch. A single bound lamp uses its
            // standard width, so a space bar is 6.25 × 19050 µm.
            double w = Math.Max(gx1 - gx0 + Pitch, code != 0 && lampsNow.Count == 1 ? WidthU(code) * Pitch : Pitch);   // 19050 µm = 1U 键距
            double h = Math.Max(gy1 - gy0 + Pitch, code != 0 ? HeightU(code) * Pitch : Pitch);
            w -= 1524; h -= 1524;                                                 // 相邻键之间留缝
            var r = new System.Drawing.RectangleF((float)(ox + (cx - w / 2 - pX) * sc), (float)(oy + (cy - h / 2 - pY) * sc), (float)(w * sc), (float)(h * sc));
            string name = code != 0 ? nameOf(code) : LampName(lamps[lampsNow[0]]);
            slots[k] = new Slot(k, name, code, r, cx, cy);
            foreach (var i in lampsNow) lampSlot[i] = k;
        }
        for (int i = 0; i < lamps.Length; i++)
            if (lampSlot[i] < 0)     // 没分到组的灯归最近的槽
            {
                double best = double.MaxValue;
                // Distance is compared squared, and on a tie the earlier slot wins.
                foreach (var s in slots) { var dx = s.Xum - lamps[i].X; var dy = s.Yum - lamps[i].Y; var d = dx * dx + dy * dy; if (d < best) { best = d; lampSlot[i] = s.Index; } }
            }
        return (slots, lampSlot);
    }

    // YM75:6 行各 16 个槽,按行只保留前 13/15 个并重新编号。
    public static (Slot[] Slots, int[] LampSlot) Ym75Keys(int vid, int pid, string product, Slot[] slots, int[] lampSlot)
    {
        if (vid != 0x39AB || pid != 0x9016 || !(product ?? "").Contains("YM75", StringComparison.OrdinalIgnoreCase) || slots.Length != 96) return (slots, lampSlot);
        // Rows are grouped by exact Y, so all 16 slots of a row must share one Y.
        var rows = slots.GroupBy(k => k.Yum).OrderBy(g => g.Key).Select(g => g.OrderBy(k => k.Xum).ToArray()).ToArray();
        if (rows.Length != 6 || rows.Any(r => r.Length != 16 || r.Select(k => k.Xum).Distinct().Count() != 16)) return (slots, lampSlot);
        // 13 + 5 × 15 = 88 slots remain. Lamps on dropped slots get -1.
        var keys = rows.SelectMany((r, i) => r.Take(i == 0 ? 13 : 15)).ToArray();
        var remap = keys.Select((k, i) => (k.Index, i)).ToDictionary(k => k.Index, k => k.i);
        return (keys.Select((k, i) => k with { Index = i }).ToArray(), lampSlot.Select(i => remap.TryGetValue(i, out var v) ? v : -1).ToArray());
    }

    // 空格键下挂多颗灯珠时:中间那颗留在空格槽,其余各占一个新槽。
    public static (int Space, int[] Picks) HorizontalSpace(Lamp[] lamps, Slot[] keys, int[] lampSlot, int maxSlots)
    {
        var space = keys.FirstOrDefault(k => k.Code == 0x2c);
        if (space == null) return (-1, Array.Empty<int>());
        var beads = lamps.Select((lamp, index) => (lamp, index)).Where(b => b.lamp.Code == 0x2c).OrderBy(b => b.lamp.X).ToArray();
        // Every bead must have its own index as ID, control purpose only, full RGB levels, one
        // shared Y and Z, and distinct X.
        if (beads.Length < 2 || keys.Length + beads.Length - 1 > maxSlots
            || beads.Any(b => !b.lamp.Programmable || b.lamp.Id != b.index || b.lamp.Purposes != 1
                || b.lamp.RedLv < 2 || b.lamp.GreenLv < 2 || b.lamp.BlueLv < 2
                || b.lamp.Y != beads[0].lamp.Y || b.lamp.Z != beads[0].lamp.Z)
            || beads.Select(b => b.lamp.X).Distinct().Count() != beads.Length)
            return (-1, Array.Empty<int>());
        int next = keys.Length; var picks = new int[beads.Length];
        for (int i = 0; i < picks.Length; i++)
        {
            // The middle bead keeps the space slot, the right-hand one of the two when the count
            // is even. The others get new indices from keys.Length up, so 5 beads with 96 keys
            // give 96, 97, space, 98, 99. lampSlot is changed in place.
            picks[i] = i == picks.Length / 2 ? space.Index : next++;
            lampSlot[beads[i].index] = picks[i];
        }
        return (space.Index, picks);
    }

    // 单颗灯对应的键宽/键高(U)
    static double WidthU(int code) => code switch
    {
        0x2C => 6.25,
        0x2A => 2,
        0x28 => 2.25,
        0x2B or 0x31 => 1.5,
        0x39 => 1.75,
        0xE1 => 2.25,
        0xE5 => 2.75,
        0xE0 or 0xE2 or 0xE3 or 0xE4 or 0xE6 or 0xE7 => 1.25,
        0x62 => 2,
        _ => 1
    };
    static double HeightU(int code) => code is 0x57 or 0x58 ? 2 : 1;

    /// <summary>
    /// Branding takes precedence over status, and status over accent.
    /// </summary>
    static string LampName(Lamp l) => ((l.Purposes & PurposeBranding) != 0 ? "Logo " : (l.Purposes & PurposeStatus) != 0 ? "状态灯 " : (l.Purposes & PurposeAccent) != 0 ? "灯条 " : "灯 ") + l.Id;
}
