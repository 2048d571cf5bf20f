/*
 * Loads a slot/code key table from JSON, drives an xsyd keyboard's vendor HID interface to read
 * and write key layers, factory tables and macro data, and defines the JSON backup that stores
 * those readings. XsydKMLink.Open must run before any query; every read or write helper funnels
 * through Q, which checks the packet against XsydKM's lists, drains stale input, writes one report
 * and polls for a matching reply. XsydKMBackup.Save writes factory backups and then reloads them
 * to confirm the data survived.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    // 第二期:xsyd 板载改键的配置表
    internal static class XsydKMMap
    {
        // 从内嵌资源读 json(内嵌里没有时退回读 res 目录下的同名文件)
        public static (int slot, int code)[] Load(string name)
        {
            try
            {
                // The embedded resource wins; only when it is absent is res/<name> under the app
                // base directory opened, and with neither the stream is null.
                using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                    ?? (System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "res", name))
                        ? System.IO.File.OpenRead(System.IO.Path.Combine(AppContext.BaseDirectory, "res", name)) : null);
                if (s == null) return Array.Empty<(int, int)>();
                // Entries lacking "slot" or "name" are skipped and a missing "code" becomes 0; a
                // parse error or a missing "keys" array lands in the catch and gives an empty
                // array, the same as a missing file.
                return System.Text.Json.Nodes.JsonNode.Parse(s)!["keys"]!.AsArray()
                    .Where(n => n?["slot"] != null && n["name"] != null)
                    .Select(n => (n!["slot"]!.GetValue<int>(), n["code"]?.GetValue<int>() ?? 0)).ToArray();
            }
            catch { return Array.Empty<(int, int)>(); }
        }
    }

    // 第二期:xsyd 板载改键。只发 XsydKM 白名单里的命令。
    internal sealed class XsydKMLink : IDisposable
    {
        private readonly XsydKM.Model m;
        private HidSharp.HidStream? s;
        private byte[] rbuf = Array.Empty<byte>();
        /// <summary>
        /// Default of one leading report-ID byte plus 64 payload bytes; Open may raise it, never
        /// lower it.
        /// </summary>
        private int outLen = 65;

        public XsydKMLink(XsydKM.Model model)
        {
            m = model;
            Product = Serial = "";
        }
        public string Product { get; private set; }
        public string Serial { get; private set; }
        public Action<string> Log = _ => { };

        /// <summary>
        /// Uppercases and strips spaces and hyphens, e.g. "a-b c" becomes "ABC".
        /// </summary>
        static string Norm(string? n) => (n ?? "").ToUpperInvariant().Replace(" ", "").Replace("-", "");

        public static HidSharp.HidDevice? Find(XsydKM.Model m)
        {
            // 列入 NeverVids 的机子从不认,避免误碰
            if (XsydKM.NeverVids.Contains(m.Vid)) return null;
            // Direct models search only usage page 0xFFB00001; others fall back to 0xFF800001. A
            // candidate needs matching VID/PID, an output report of at least 64 bytes and a
            // passing Has, and any exception during the check rejects it.
            if (m.Direct)
                return OnboardHid.Find(m.Vid, m.Pid, 0xFFB00001u, null,
                    d => { try { return d.VendorID == m.Vid && d.ProductID == m.Pid && d.GetMaxOutputReportLength() >= 64 && Has(d); } catch { return false; } });
            // 非直连:先找 0xFFB00001 用法页,找不到再找 0xFF800001
            return OnboardHid.Find(m.Vid, m.Pid, 0xFFB00001u, null,
                       d => { try { return d.VendorID == m.Vid && d.ProductID == m.Pid && d.GetMaxOutputReportLength() >= 64 && Has(d); } catch { return false; } })
                ?? OnboardHid.Find(m.Vid, m.Pid, 0xFF800001u, null,
                       d => { try { return d.VendorID == m.Vid && d.ProductID == m.Pid && d.GetMaxOutputReportLength() >= 64 && Has(d); } catch { return false; } });
            // A null model name accepts any device; otherwise the normalized product name must
            // contain m.Name as given, and an empty product name is also accepted.
            bool Has(HidSharp.HidDevice d) => m.Name == null || Norm(OnboardHid.Name(d)).Contains(m.Name) || Norm(OnboardHid.Name(d)) == "";
        }

        public void Open()
        {
            var dev = Find(m) ?? throw OnboardException.NoDevice(m.Title + "(写进键盘只支持 USB 有线)");
            try { s = dev.Open(); } catch { throw new OnboardException("打不开键盘的设置接口(先退出官方驱动 / 网页驱动)"); }
            // The 50 ms read timeout is the polling step that Q's reply loop relies on.
            s.ReadTimeout = 50;
            s.WriteTimeout = 500;
            // If the output length cannot be read, outLen keeps 65; rbuf is likewise at least 65
            // bytes.
            try { outLen = Math.Max(65, dev.GetMaxOutputReportLength()); } catch { }
            rbuf = new byte[Math.Max(65, dev.GetMaxInputReportLength())];
            Product = OnboardHid.Name(dev);
            try { Serial = dev.GetSerialNumber() ?? ""; } catch { }
            Log($"[改键·xsyd] 打开 {m.Title}({m.Vid:X4}:{m.Pid:X4} \"{Product}\")");
        }
        public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

        // 发一条命令、等回包。白名单外的命令不发(兜底)
        public byte[] Q(byte[] p, string what)
        {
            if (s == null) throw OnboardException.NoDevice(m.Title);
            if (p == null || !XsydKM.Allowed(p) || XsydKM.Forbidden(p) != null)
                throw OnboardException.Refused(what + ":命令不在白名单");
            // Command 03 04 gets a single attempt; any other gets up to three, each waiting up to
            // 1 s, so the worst case is about 3 s before Timeout.
            bool readParams = p[0] == 0x03 && p[1] == 0x04; // 03 04 只发一次,不重试
            var buf = new byte[outLen];
            // The command starts at offset 1, leaving byte 0 as report ID 0; the rest of the
            // report stays zero.
            p.CopyTo(buf, 1); // 不满长补零
            for (int retry = 0; retry < (readParams ? 1 : 3); retry++)
            {
                // 发前腾掉迟到的旧回包,免配错串
                try { s.ReadTimeout = 1; for (int k = 0; k < 64 && s.Read(rbuf) > 0; k++) { } } catch { }
                s.ReadTimeout = 50;
                try { s.Write(buf); } catch (Exception x) { throw OnboardException.SendFailed(x.Message); }
                var dl = DateTime.UtcNow.AddMilliseconds(1000);
                while (DateTime.UtcNow < dl)
                {
                    int n;
                    // Timeouts only loop back until the deadline; any other read error aborts the
                    // whole query as a send failure.
                    try { n = s.Read(rbuf); } catch (TimeoutException) { continue; }
                    catch (Exception x) { throw OnboardException.SendFailed(x.Message); }
                    // A read of one byte or less carries only the report ID and is ignored.
                    if (n <= 1) continue;
                    // The report-ID byte is dropped and the payload capped at 64 bytes, e.g. n =
                    // 65 gives 64 bytes.
                    var rp = rbuf.AsSpan(1, Math.Min(64, n - 1)).ToArray();
                    // Replies that do not match the sent command are discarded and polling
                    // continues.
                    if (XsydKM.Matches(rp, p)) return rp;
                }
            }
            throw OnboardException.Timeout(what);
        }
        /// <summary>
        /// Builds the packet from head, queries it, and returns reply byte 3.
        /// </summary>
        public int Byte3(string what, params byte[] head) => Q(XsydKM.Make(head), what)[3];

        // 读一层:6 行拼起来
        public int[] ReadLayer(int layer)
        {
            // Six row replies are concatenated in row order; a short row throws instead of
            // returning a partial layer.
            var o = new List<int>();
            for (int row = 0; row < 6; row++)
            {
                var r = XsydKM.RowValues(Q(XsydKM.ReadRow(layer, row), $"读层 {layer} 行 {row}"))
                    ?? throw new OnboardException($"读不全:层 {layer} 行 {row} 回包太短");
                o.AddRange(r);
            }
            return o.ToArray();
        }

        // 读出厂表(只读):某系统某层的出厂值,6 行拼起来
        public int[] ReadDefaultLayer(int system, int layer)
        {
            var o = new List<int>();
            for (int row = 0; row < 6; row++)
            {
                // Same row assembly as ReadLayer, but on the factory table for the given system.
                var r = XsydKM.RowValues(Q(XsydKM.ReadDefaultRow(system, layer, row), $"读出厂表 系统 {system} 层 {layer} 行 {row}"))
                    ?? throw new OnboardException("读不全:出厂表回包太短");
                o.AddRange(r);
            }
            return o.ToArray();
        }

        // 写一把键(单键映射):白名单外的命令由 Q 拒绝
        public void WriteKey(int layer, int slot, int value)
        {
            // XsydKM.Rc maps the slot to (row, column); an unmapped slot is refused before
            // anything is sent, and the value is logged as four hex digits.
            var rc = XsydKM.Rc(slot) ?? throw OnboardException.Refused($"slot {slot} 越界");
            Log($"[改键·xsyd] 写 层 {layer} slot {slot} (行 {rc.Item1} 列 {rc.Item2}) = {value:X4}");
            Q(XsydKM.WriteKey(layer, rc.Item1, rc.Item2, value), $"写层 {layer} slot {slot}");
        }

        // 读宏空间(只读,cmd 02 0e / 07 01 / 07 03)。
        // 任何一步读不全(超时 / 回包形状不对)→ 返回 null,调用方就不给还原(宁可没备份也别拿残缺数据断言"恢复"成功)
        public (string space, List<string> macros)? ReadMacros()
        {
            try
            {
                var head = Q(XsydKM.Make(new byte[] { 0x02, 0x0e, 0 }), "读宏空间");
                // Byte 3 of the head reply is the macro count, capped at 32.
                int count = Math.Min((int)head[3], 32);
                var macros = new List<string>();
                for (byte lt = 0; lt < count; lt++)
                {
                    var prop = Q(XsydKM.Make(new byte[] { 0x07, 0x01, lt }), $"读宏 {lt} 属性");
                    var buf = new List<byte>(prop.Take(64)); // 属性包前 64 字节,长度在第 4、5 字节
                    // When byte 3 is nonzero the length is little-endian in bytes 4 and 5, e.g.
                    // 0x2C, 0x01 gives 300, read as (300 + 14) / 15 = 20 data packets; lengths
                    // over 960 read no data packets.
                    int total = prop[3] == 0 ? 0 : prop[4] | (prop[5] << 8);
                    if (prop[3] != 0 && total > 0 && total <= 960)
                        for (int i = 0; i < (total + 14) / 15; i++)
                            buf.AddRange(Q(XsydKM.Make(new byte[] { 0x07, 0x03, lt, (byte)i }), $"读宏 {lt} 包 {i}").Take(64));
                    // Each macro string is its property packet followed by its data packets, as
                    // hex.
                    macros.Add(Convert.ToHexString(buf.ToArray()));
                }
                // An exception at any step, including a refusal or a too-short reply, makes the
                // whole read return null.
                return (Convert.ToHexString(head.Take(64).ToArray()), macros);
            }
            catch { return null; }
        }
    }

    // 第二期:xsyd 板载改键备份格式(kind=before/factory)
    internal sealed class XsydKMBackup
    {
        [System.Text.Json.Serialization.JsonPropertyName("format")] public string Format { get; set; } = "peldera-onboard-xsyd";
        [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; } = 1;
        [System.Text.Json.Serialization.JsonPropertyName("kind")] public string? Kind { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("info")] public string? Info { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("board")] public string? Board { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("vid")] public int Vid { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("pid")] public int Pid { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("product")] public string? Product { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("serial")] public string? Serial { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("created")] public string? Created { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("system")] public int System { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("config")] public int Config { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("configCount")] public int ConfigCount { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("layers")] public int[][]? Layers { get; set; } // [layer][slot]
        [System.Text.Json.Serialization.JsonPropertyName("defaults")] public int[][]? Defaults { get; set; } // [layer][slot] 出厂表(只读)
        // 宏:宏空间头包 + 每段属性和数据,十六进制存
        [System.Text.Json.Serialization.JsonPropertyName("macroSpace")] public string? MacroSpace { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("macros")] public List<string>? Macros { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("note")] public string Note { get; set; } = "第一期只读写当前系统 / 当前配置:另一套系统、其它板载配置没备份也没碰";
        /// <summary>
        /// Compares content only: Info, System, Config, ConfigCount, layers, defaults and macros;
        /// Kind, device identity, Created, MacroSpace and Note are ignored, and null macros equal
        /// only null.
        /// </summary>
        public bool SameData(XsydKMBackup o)
        {
            // The jagged arrays are compared with nested OnboardCmp.Same calls using plain int
            // equality.
            static bool Same(int[][]? a, int[][]? b) => OnboardCmp.Same(a, b, (x, y) => OnboardCmp.Same(x, y, (p, q) => p == q));
            return Info == o.Info && System == o.System && Config == o.Config && ConfigCount == o.ConfigCount && Same(Layers, o.Layers) && Same(Defaults, o.Defaults) && (Macros == null ? o.Macros == null : o.Macros != null && Macros.SequenceEqual(o.Macros));
        }
        public static XsydKMBackup Load(string path) => OnboardBackups.Load<XsydKMBackup>(path);
        public string Save(string id)
        {
            // A factory backup is saved, reloaded and compared with SameData; a failed reload or
            // any difference throws, so a caller never gets the path of a backup that does not
            // hold this data.
            if (Kind == "factory")
            {
                var f = OnboardBackups.SaveFactory(id, this);
                XsydKMBackup? rb = null;
                try { rb = Load(f); } catch { }
                if (rb == null || !rb.SameData(this)) throw new OnboardException("读不全:原厂备份文件写完读回不一致(或已有别的原厂备份)");
                return f;
            }
            // Any kind other than "factory" goes through SaveBefore with the current local time.
            return OnboardBackups.SaveBefore(id, this, DateTime.Now);
        }
    }
}
