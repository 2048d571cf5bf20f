using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>把 GK6X 族的一款键盘建成一个机型模型。</summary>
    sealed class Gk6xModel
    {
        public string Tag, Name, Title;
        public uint OkModel, OkFw;
        public uint? PendingModel;
        public (KeySlot[] Keys, int MaxSlot, (int Led, int Key)[] Edges) Map;
        public int[] Leds, SendChunks;
        public volatile string Issue;
        public Gk6xModel(string tag, string name, string title, uint okModel, uint okFw,
            uint? pendingModel, string mapRes)
        {
            Tag = tag; Name = name; Title = title;
            OkModel = okModel; OkFw = okFw;
            PendingModel = pendingModel;
            Map = UnitMap.Load(mapRes);
            // These are the key slots and edge LEDs, kept to 0..131 to match the boards' 132 LEDs,
            // then deduplicated and sorted before chunking.
            Leds = Map.Keys.Select(k => k.Slot).Concat(Map.Edges.Select(e => e.Led))
                .Where(l => l is >= 0 and < 132).Distinct().OrderBy(x => x).ToArray();
            SendChunks = Gk6xProto.Chunks(Leds);
        }
        /// <summary>true = 整帧发送，不分块。</summary>
        /// <remarks>访问键：lights.&lt;Tag&gt;.fullFrames</remarks>
        public bool FullFrames => Settings.Bool("lights." + Tag + ".fullFrames");
        public Gk6xProto.Verdict Judge(uint? model, uint? fw) =>
            Gk6xProto.Judge(model, fw, OkModel, OkFw, PendingModel);
    }

    /// <summary>
    /// GK6X 族键盘的 USB 灯光后端：查找设备、读 ModelID 并登记已知机型。
    /// </summary>
    internal static class Gk6x
    {
        /// <summary>
        /// All three models share this VID/PID, so only the ModelID read by ProbedModel tells them
        /// apart.
        /// </summary>
        public const int Vid = 0x1ea7;
        public const int Pid = 0x0907;
        public const uint Usage = 0xff000050;
        public const string Tag = "gk104pro";
        public const string Gk96Hint = "测试版，尚未实机验证；仅支持有线 GK96S Lite（ModelID 656801853 / FWID 0x94217610）；"
            + "先完全退出小呆虫 GK6X 驱动；灯位不对可校准；停止或退出 Peldera 后回到原来的灯效";
        public const string Hint = "只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；停止或退出 Peldera 后键盘回到原来的灯效";
        public const string Gk87Hint = "测试版，还没在真机上推过颜色；只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；"
            + "只开放 GK87 RGB（FWID 0x84222510）；灯位不对请用校准；停止或退出 Peldera 后键盘回到原来的灯效";

        // 机型表。
        public static readonly Gk6xModel Gk104 = new(Tag, "小呆虫 GK104 PRO", "小呆虫 GK104 PRO · 测试",
            okModel: 0x27260103, okFw: 0x84223310, pendingModel: 0x27260108,
            mapRes: "xiaodaichong_gk104pro_map.json");
        public static readonly Gk6xModel Gk87 = new("gk6x-gk87", "小呆虫 GK87 RGB", "小呆虫 GK87 RGB · 测试",
            okModel: 0x27260109, okFw: 0x84222510, pendingModel: null,
            mapRes: "gk6x_gk87_map.json");
        public static readonly Gk6xModel Gk96 = new("gk6x-gk96slite", "小呆虫 GK96S Lite", "小呆虫 GK96S Lite · 测试",
            okModel: 0x2726003D, okFw: 0x94217610, pendingModel: null,
            mapRes: "xiaodaichong_gk96slite_map.json");
        static readonly Gk6xModel[] models = { Gk104, Gk87, Gk96 };

        // ModelID 缓存：按设备路径记住探测结果。
        static readonly Dictionary<string, uint> modelCache = new();
        static readonly Dictionary<string, DateTime> probeFailedAt = new();

        /// <summary>读 ModelID 时持有的 I/O 锁。</summary>
        public static readonly object IoLock = new();

        /// <summary>
        /// These class-level accessors forward to the Gk104 model.
        /// </summary>
        public static (KeySlot[] Keys, int MaxSlot, (int Led, int Key)[] Edges) Map => Gk104.Map;
        public static int[] Leds => Gk104.Leds;
        public static int[] SendChunks => Gk104.SendChunks;
        public static bool FullFrames => Gk104.FullFrames;
        public static string Issue { get => Gk104.Issue;  set => Gk104.Issue = value; }

        public static HidDevice Find()
        {
            try
            {
                // 65 is the report length passed to HidFind. Any enumeration error counts as no
                // device.
                return HidFind.Find(Vid, Pid, Usage, 65);
            }
            catch { return null; }
        }
        /// <summary>
        /// A null or failing path becomes "", so such devices share one cache entry.
        /// </summary>
        static string Key(HidDevice d) { try { return d.DevicePath ?? ""; } catch { return ""; } }
        public static void Remember(HidDevice d, uint model)
        { if (d != null) lock (modelCache) modelCache[Key(d)] = model; }
        /// <summary>
        /// Returns null for unknown: no ID was read, a failure happened recently, or IoLock is
        /// already held. A busy lock is not recorded as a failure, so the next call may probe
        /// again.
        /// </summary>
        public static uint? ProbedModel(HidDevice d)
        {
            string key = Key(d);
            lock (modelCache) { if (modelCache.TryGetValue(key, out var c)) return c;
                // 刚探测失败的设备 10 秒内不重探
                if (probeFailedAt.TryGetValue(key, out var t) && (DateTime.UtcNow - t).TotalSeconds < 10) return null; }
            if (!Monitor.TryEnter(IoLock)) return null;
            try
            {
                // ModelID = Cmd1 sub 0x08
                byte[] rep = Gk6xProto.Pkt(0x01, 0x08, 0);
                // A packet refused by Allowed returns null without marking a failure.
                if (!Gk6xProto.Allowed(rep)) return null;
                // 读回复的总时长上限 300ms
                uint? id = null;
                try
                {
                    using var f = d.Open();
                    f.WriteTimeout = 200;
                    // Byte 0 is the report ID (0), and the 64-byte packet follows it.
                    var wire = new byte[65]; Array.Copy(rep, 0, wire, 1, 64);
                    var inBuf = new byte[Math.Max(65, d.GetMaxInputReportLength())];
                    f.Write(wire);
                    long t0 = Stopwatch.GetTimestamp();
                    // Replies other than Cmd1 are skipped until one arrives or the 300 ms budget
                    // is spent.
                    while (id is null)
                    {
                        double left = 300 - Compat.Elapsed(t0).TotalMilliseconds;
                        if (left <= 0) break;
                        // Each read waits only for the remaining budget, at least 1 ms. For
                        // example, 0.4 ms left rounds up to 1.
                        f.ReadTimeout = Math.Max(1, (int)Math.Ceiling(left));
                        int r;
                        try { r = f.Read(inBuf); }
                        catch (TimeoutException) { break; }
                        // A read of 65 bytes or more carries the report ID first. At least 12
                        // payload bytes are needed for the 4-byte ID at offset 8.
                        int so = r >= 65 ? 1 : 0;
                        // 判 Cmd1 再读偏移 8 的 ModelID
                        if (r - so >= 12 && inBuf[so] == 0x01) id = Gk6xProto.U32(inBuf, so, 8);
                    }
                }
                catch { id = null; }
                // A read ID is cached for this path for good. An open failure, an I/O failure or a
                // timeout starts the 10-second backoff instead.
                lock (modelCache) { if (id is { } v) modelCache[key] = v; else probeFailedAt[key] = DateTime.UtcNow; }
                return id;
            }
            finally { Monitor.Exit(IoLock); }
        }

        public static bool IsPresent(Gk6xModel m)
        {
            HidDevice d = Find(); if (d == null) return false;
            uint? id = ProbedModel(d);
            // GK104 是默认机型：读不到 ModelID → 当它在场；是别的已登记机型 → 不抢
            if (m == Gk104) return id is null || !models.Any(x => x != Gk104 && x.OkModel == id);
            return id == m.OkModel;
        }

        /// <summary>
        /// All boards share one DeviceTag, so Present picks the model. P matches the "lights." +
        /// Tag prefix that FullFrames reads.
        /// </summary>
        public static readonly Board Board = new()
        {
            Id = "gk104pro",
            Title = Gk104.Title,
            P = "lights.gk104pro.",
            DeviceTag = "VID_1EA7&PID_0907",
            Keys = Gk104.Map.Keys,
            Leds = 132,
            MakeLink = () => new Gk6xLink(Gk104),
            Present = () => IsPresent(Gk104),
        };
        public static readonly Board Gk96Board = new()
        {
            Id = Gk96.Tag,
            Title = Gk96.Title,
            P = "lights." + Gk96.Tag + ".",
            DeviceTag = "VID_1EA7&PID_0907",
            Keys = Gk96.Map.Keys,
            Leds = 132,
            MakeLink = () => new Gk6xLink(Gk96),
            Present = () => IsPresent(Gk96),
        };
        public static readonly Board Gk87Board = new()
        {
            Id = Gk87.Tag,
            Title = Gk87.Title,
            P = "lights." + Gk87.Tag + ".",
            DeviceTag = "VID_1EA7&PID_0907",
            Keys = Gk87.Map.Keys,
            Leds = 132,
            MakeLink = () => new Gk6xLink(Gk87),
            Present = () => IsPresent(Gk87),
        };
    }
}
