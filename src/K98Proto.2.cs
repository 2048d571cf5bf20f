/*
 * Builds and parses the keyboard's 64-byte lighting reports: Ok gates which cmd/param pairs may be
 * sent, Packets splits a payload into checksummed reports, and Reply, Body and Uuid pull the
 * payload back out of a read buffer. For per-key colour uploads, IpiData clusters key colours with
 * Cluster and lays the groups into 56-byte-aligned segments with PackAligned, retrying with looser
 * thresholds until the result fits the packet budget. Decide turns two query replies into a
 * live-output mode, and the name helpers match HID product names. All members are static and keep
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    /// <summary>
    /// 键盘光效部分的纯协议逻辑(纯数据 + 纯函数,不碰设备)。
    ///
    /// 包:64 字节 HID 报文。字段:
    /// │ 报文 ID │ cmd │ param │ 保留 │ 包数 │ 包序号 │ dataLength
    ///   │ data × 56 │ checksum │。
    /// </summary>
    public static class K98Proto
    {
        /// <summary>Aurora 65 的 UUID。</summary>
        public const ulong Aurora65Uuid = 18691697672208;

        /// <summary>IPI 数据段最多占用的包数。</summary>
        public const int IpiMaxPackets = 4;

        // ---------- 报文 ----------
        private static readonly Dictionary<byte, byte[]> OkCmds = new Dictionary<byte, byte[]>
        {
            [0x82] = new byte[] { 1, 2, 15, 9 },
            [0x84] = new byte[] { 1 },
            [0x08] = new byte[] { 1, 2 },
        };

        public static bool Ok(byte cmd, byte param)
        {
            // An unknown cmd fails the lookup and rejects the pair; ps is only read when the
            // lookup succeeded.
            var ok = OkCmds.TryGetValue(cmd, out var ps);
            return ok && Array.IndexOf(ps!, param) >= 0;
        }

        /// <summary>把 data 按 56 字节切成 64 字节的包(带报文 ID、包数、序号、长度和校验和)。</summary>
        public static List<byte[]> Packets(byte rid, byte cmd, byte param, IReadOnlyList<byte> data)
        {
            var outp = new List<byte[]>();
            // A rejected cmd/param pair yields an empty list rather than an exception, so callers
            // send nothing.
            if (!Ok(cmd, param)) return outp;
            // Ceiling division with a floor of one: 100 bytes give (100+55)/56 = 2 packets (56
            // then 44 bytes), and empty data still gives one packet with length 0.
            int n = Math.Max((data.Count + 55) / 56, 1);
            for (int k = 0; k < n; k++)
            {
                int at = Math.Min(k * 56, data.Count), cnt = Math.Min(56, data.Count - at);
                var p = new byte[64];
                p[0] = rid; p[1] = cmd; p[2] = param; p[4] = (byte)n; p[5] = (byte)k; p[6] = (byte)cnt;
                for (int i = 0; i < cnt; i++) p[7 + i] = data[at + i];
                // The checksum sums the report ID and bytes 1 to 62, then stores 255 minus the low
                // byte of that sum in the last byte.
                int s = rid;
                for (int i = 1; i <= 62; i++) s += p[i];
                p[63] = (byte)(255 - s % 256);
                outp.Add(p);
            }
            return outp;
        }

        /// <summary>按该回的 cmd 从读回包里取出 (packetSize, data)。</summary>
        public static (int PacketSize, byte[] Data)? Reply(byte[] r, int count, byte cmd, byte param, byte rid)
        {
            // Tries a buffer that still starts with the report ID first, then one where it was
            // stripped; only a single-packet reply (count 1, index 0) for the same cmd and param
            // is accepted.
            foreach (int shift in new[] { 1, 0 })
            {
                if (count < shift + 62) continue;
                if (shift == 1 && r[0] != rid) continue;
                if (r[shift] != cmd || r[shift + 1] != param || r[shift + 3] != 1 || r[shift + 4] != 0) continue;
                // PacketSize is the reply's length field; data is read as the whole 56-byte field,
                // or fewer bytes if the buffer ends sooner.
                return (r[shift + 5], r.Skip(shift + 6).Take(56).ToArray());
            }
            return null;
        }

        /// <summary>回包 data 字段固定取 56 字节,真实长度在 packetSize 里,
        /// 所以这里用 packetSize 切(为 0 时原样返回)。</summary>
        public static byte[]? Body((int PacketSize, byte[] Data)? r)
            => r == null ? null : r.Value.PacketSize > 0 ? r.Value.Data.Take(Math.Min(r.Value.PacketSize, 56)).ToArray() : r.Value.Data;

        /// <summary>查询的前 6 个字节是设备 UUID。</summary>
        public static ulong? Uuid((int PacketSize, byte[] Data)? r)
        {
            var b = Body(r);
            if (b == null || b.Length < 6) return null;
            ulong v = 0;
            // Bytes are taken most significant first, so body bytes 0 to 5 form a 48-bit
            // big-endian value.
            for (int i = 0; i < 6; i++) v = (v << 8) | b[i];
            return v;
        }

        // ---------- IPI 的数据段编码 ----------
        // 每个色组编成 4 字节段头 {r, g, b, 段里键数},后接一串按键 id(各 1 字节)。

        public static List<byte> IpiData(IReadOnlyList<(byte RowId, byte R, byte G, byte B)> keys)
        {
            // 颜色聚类阈值从小到大逐档试,第一个能装进预算的就用。
            foreach (int thr in new[] { 0, 16, 24, 32, 48, 64, 96, 128, 192 })
            {
                // Threshold 0 merges only identical colours; each looser step trades colour
                // accuracy for fewer groups and fewer bytes.
                var groups = PackAligned(Cluster(keys, thr), IpiMaxPackets);
                if (groups != null) return groups;
            }
            // A threshold of 1000 exceeds any RGB distance, so every key joins the first group,
            // and the limit is raised to 99 packets; an empty list results only if that still
            // fails.
            return PackAligned(Cluster(keys, 1000), 99) ?? new List<byte>(); // 兜底
        }

        /// <summary>颜色相近(距离 ≤ t)的键聚成一组,再把取整后颜色相同的组合并。</summary>
        public static List<(byte R, byte G, byte B, List<byte> Keys)> Cluster(
            IReadOnlyList<(byte RowId, byte R, byte G, byte B)> keys, int t)
        {
            // 先按颜色距离聚类
            var raw = new List<(int[] Sum, int N, List<byte> Keys)>();
            foreach (var p in keys)
            {
                int[] sum = { p.R, p.G, p.B };
                // Greedy and order-dependent: a key joins the first group whose running mean
                // colour lies within Euclidean distance t, compared as squared values to avoid a
                // square root.
                int gi = raw.FindIndex(g =>
                {
                    double dist = 0;
                    for (int j = 0; j < 3; j++) {
                        double d = (double)g.Sum[j] / g.N - sum[j];
                        dist += d * d;
                    }
                    return dist <= (double)t * t;
                });
                if (gi >= 0)
                {
                    for (int j = 0; j < 3; j++) raw[gi].Sum[j] += sum[j];
                    // The tuple is a value copy, so the incremented count must be written back;
                    // Sum and Keys are reference types and are updated in place.
                    raw[gi] = (raw[gi].Sum, raw[gi].N + 1, raw[gi].Keys);
                    raw[gi].Keys.Add(p.RowId);
                }
                else raw.Add((sum, 1, new List<byte> { p.RowId }));
            }
            // 再把取整后同色的簇合并
            var gs = new List<(byte R, byte G, byte B, List<byte> Keys)>();
            foreach (var r_ in raw) {
                // The mean is rounded half away from zero, so a sum of 21 over 2 keys gives 10.5
                // and code 11; the cap at 255 keeps the byte in range.
                byte Code(int j) => (byte)Math.Min(255, Math.Round((double)r_.Sum[j] / r_.N, MidpointRounding.AwayFromZero));
                byte r = Code(0), gByte = Code(1), b = Code(2);
                int gi = gs.FindIndex(g => g.R == r && g.G == gByte && g.B == b);
                if (gi >= 0) gs[gi].Keys.AddRange(r_.Keys);
                else gs.Add((r, gByte, b, new List<byte>(r_.Keys)));
            }
            return gs;
        }

        /// <summary>段不跨包边界:放不下就开新包,不满 56 字节的包用末尾字节
        /// 补齐,补的字节数计入最后一段的键数。超过 max 包时返回 null。</summary>
        public static List<byte>? PackAligned(List<(byte R, byte G, byte B, List<byte> Keys)> groups, int max)
        {
            // 总长按 56 对齐
            var outp = new List<byte>();
            var cur = new List<byte>();
            // Offset of the newest segment header in cur, whose count byte absorbs the padding.
            int last = 0;
            void Flush()
            {
                if (cur.Count == 0) return;
                int pad = 56 - cur.Count;
                // Example: a single 14-byte segment with 10 keys gets pad 42, its count becomes
                // 52, and the last key id is repeated 42 times to fill the packet.
                if (pad > 0) { cur[last + 3] += (byte)pad; var t = cur[^1]; for (int i = 0; i < pad; i++) cur.Add(t); }
                outp.AddRange(cur);
                cur.Clear();
            }
            foreach (var g in groups)
                for (int i = 0; i < g.Keys.Count; i += 52)
                {
                    // Groups of more than 52 keys are split so that each segment, 4 header bytes
                    // plus keys, fits in one 56-byte packet.
                    var ks = g.Keys.Skip(i).Take(52).ToList();
                    if (cur.Count + 4 + ks.Count > 56) Flush();
                    last = cur.Count;
                    cur.Add(g.R); cur.Add(g.G); cur.Add(g.B); cur.Add((byte)ks.Count);
                    cur.AddRange(ks);
                }
            Flush();
            // Every flushed chunk is exactly 56 bytes, so this division counts packets exactly; no
            // groups gives an empty list, not null.
            if (outp.Count / 56 > max) return null;
            return outp;
        }

        /// <summary>
        /// Live-output modes returned by Decide, checked there in this order of precedence.
        /// </summary>
        public enum Rt { Cap, Rhythm, CapEmpty, No }

        // ---------- 实时帧输出能力判定(试投前先问固件) ----------
        public static Rt Decide((int PacketSize, byte[] Data)? cr, (int PacketSize, byte[] Data)? lr, out string why)
        {
            why = null;
            // 没回包时 Body 返回 null
            var cb = Body(cr); var lb = Body(lr);
            // Replies too short to hold the flag byte leave cap or rhy null instead of failing.
            int? cap = cb is { Length: > 9 } ? cb[9] : null, rhy = lb is { Length: > 17 } ? lb[17] : null;
            if (cap is { } c && (c & 1) != 0) return Rt.Cap;        // 实时帧输出位
            if (rhy is { } r && r >= 1) return Rt.Rhythm;           // 节奏可用
            // Reached only when neither flag is set: a cap reply with length 0 and an all-zero
            // data field is reported apart from a refusal.
            if (cr is { } c0 && c0.PacketSize == 0 && c0.Data.All(x => x == 0)) return Rt.CapEmpty;
            // why stays null for every result except No, where it names the flag values or notes
            // that neither query answered.
            why = cr != null || lr != null
                ? $"固件说不支持实时灯光(82 0F data[9] = {cap?.ToString() ?? "-"},82 09 data[17] = {rhy?.ToString() ?? "-"})"
                : "82 0F / 82 09 都没回包(官方驱动开着?)";
            return Rt.No;
        }

        // ---------- 设备身份 ----------
        // HID 产品名直接够分:Aurora 65 是 "AURORA65",HERO 68 是 "HERO68"。
        public static bool Hero68Name(string n) => (n ?? "").Replace(" ", "").ToUpperInvariant().Contains("HERO68");
        /// <summary>
        /// Spaces and case are ignored, and a null or empty name also counts as a match.
        /// </summary>
        public static bool Aurora65Name(string n)
        { var s = (n ?? "").Replace(" ", "").ToUpperInvariant(); return s.Length == 0 || s.Contains("AURORA65"); }
    }
}
