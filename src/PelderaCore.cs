using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Sockets;
using System.IO.Compression;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

#if !DEVICEBATTERY_LITE
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
#endif



namespace DeviceBattery
{

    // 灭火播放链路那组设备(NGMS / LIO87 / ATK-V67 MAX 等)的配置档协议。
    // 报告包 64 字节:
    //   [0]=04 [1..2]=从 [3] 起 61 字节的和(LE) [3]=命令
    //   [4]=负载长度 [5..6]=偏移(LE) [7]=状态 [8..]=数据
    // 一份灯效记录固定 64 字节,存在 payload[2..] 这段 0x40 字节里。
    // 出问题的 Dealer APP 写 payload[4..],把长度当成 05 的读取口会读出 payload[8..15] 的灯效字节,
    // 配置软件就报"长度不指向 payload 记录"。PelderaTray 不采用那条写入规则(它版本不同就拒绝写入)。
    // 配置软件把低清晰度模式(灯效 0xFE)当成独立灯效保存:另有一块 24 字节的 payload[0x50..0x67],
    // 配置 0~4 各占 6 字节(灯效 / 0x0A 亮度 / R·G·B / 补码),`05 00`(0 字节从偏移 0 读)能读出来,
    // 但当前没有安全写入口 —— 不 probe、不展示、不修改
    internal static class Lio87Proto
    {
        public const byte Begin = 0x01, End = 0x02, Read = 0x05, Write = 0x06;
        public const int RecLen = 64;                 // 一份灯效记录长度(= Stride)
        public const int Stride = 64;                 // 配置区每份灯效在 REPORT 里的偏移步长
        public const int Chunk = 56;                  // 55/59 字节的写在 0..54 空洞结构中因 0x03 冻结而被设备丢弃,必须避开
        public const byte SoftMode = 0xFE;            // 低清晰度软件配置位,进设备灯效守护流程
        public const int FrameBytes = 128 * 3;        // 0x12 流式灯效帧大小
        public enum Plan { Adopt, Apply, Skip }       // 当前档是不是我们写的,其余写法见 Decide()
        public enum Mig { None, Current, Migrated, Discarded }
        public enum Hold { Fe, White, PlainA }        // 怎么接管的:切 0xFE(+ 板载颜色白)/ 只把板载颜色改白 / 方式 A 不写
        public enum RecState { Orig, Fe, FeOld, White, Other } // 读到的记录和存下的原记录比:原样 / 我们写的 FE + 白 / 旧版只写 FE / 只改白 / 别人改过

        public static int RecOff(int profile, EvLayout L = null) { return profile * (L ?? EvLayout.Lio87).Stride; }

        // 配置软件也用这种线格式(chunk 大小 0x38)。[1]/[2] 是从 [3] 起 61 字节的和(LE)
        public static byte[] Pkt(byte cmd, int len = 0, int off = 0, byte[] data = null)
        {
            if (cmd != Read && cmd != Write && cmd != Begin && cmd != End)
                throw new ArgumentException("Lio87 配置只许发 01 / 02 / 05 / 06,不许 " + cmd.ToString("X2"));
            if (len < 0 || len > Chunk || off < 0 || off > 0xFFFF) throw new ArgumentException("长度 / 偏移不对");
            if ((cmd == Write) != (data != null) || (data != null && (data.Length > Chunk || data.Length < len)))
                throw new ArgumentException("写包数据不对");
            byte[] p = new byte[64];
            p[0] = 0x04; p[3] = cmd; p[4] = (byte)len; p[5] = (byte)(off & 0xFF); p[6] = (byte)(off >> 8);
            if (data != null) Array.Copy(data, 0, p, 8, data.Length);
            int sum = 0; for (int i = 3; i < 64; i++) sum += p[i];
            p[1] = (byte)sum; p[2] = (byte)(sum >> 8);
            return p;
        }
        public static byte[] BeginPkt() { return Pkt(Begin); }
        public static byte[] EndPkt()   { return Pkt(End); }
        public static byte[] ReadPkt(int len, int off) { return Pkt(Read, len, off); }

        // 读一整份灯效记录(按 Chunk 分成若干个 05 包)。不碰 06。
        // 探测只用第 1 个
        public static byte[][] ReadRecPkts(int profile, EvLayout L = null)
        {
            if (L == null) L = EvLayout.Lio87;
            var pkts = new List<byte[]>();
            for (int off = 0; off < L.RecLen; off += Chunk)
                pkts.Add(ReadPkt(Math.Min(Chunk, L.RecLen - off), RecOff(profile, L) + off));
            return pkts.ToArray();
        }
        public static byte[] ProbePkt(int profile, EvLayout L = null) { return ReadRecPkts(profile, L)[0]; }

        // 探测窗口抓到的第一个 05 应答里,数据段 [1] 是当前灯效号。
        // 数据段不足 2 字节算没有灯效号,返回 -1
        public static int ProbeMode(byte[] r, byte[] req)
        {
            byte[] d = ReadData(r, req);
            return d != null && d.Length >= 2 ? d[1] : -1;
        }

        // 回写整份灯效记录(记录原样回写,含 verify 用到的 [2]=00 和 FE;LIO87 原码清空整个 payload 后重写配置 0,FE 会进守护流程)。
        // 记录区在 0x12 流式之后被设备拒绝(直接切档 / FE / 恢复都试过,说明不是档号判断),
        // 只能趁整支设备被占着、没人读灯帧时写:游戏 / ATK HUB 运行时先放手恢复原灯效
        public static byte[][] WriteRecPkts(int profile, byte[] rec, EvLayout L = null)
        {
            if (L == null) L = EvLayout.Lio87;
            if (rec?.Length != L.RecLen) throw new ArgumentException("记录要正好 " + L.RecLen + " 字节");
            if (profile < 0 || profile > L.MaxProfile) throw new ArgumentException("配置号不在 0~" + L.MaxProfile);
            var pkts = new List<byte[]>();
            for (int off = 0; off < L.RecLen; off += Chunk)
            {
                int n = Math.Min(Chunk, L.RecLen - off);
                pkts.Add(Pkt(Write, n, RecOff(profile, L) + off, rec.Skip(off).Take(n).ToArray()));
            }
            return pkts.ToArray();
        }

        // 应答和请求对上了没(01 / 02 只看命令,其余还要对上长度和偏移)
        public static bool IsReply(byte[] r, int n, byte[] req)
        {
            if (r == null || n < 8 || r[0] != 0x04 || r[3] != req[3]) return false;
            byte c = req[3];
            return (c == Begin || c == End) || (r[4] == req[4] && r[5] == req[5] && r[6] == req[6]);
        }
        public static bool Ok(byte[] r) { return r[7] != 0xFF && r[7] != 0xFE; }

        // 05 的数据段:起始 8 + 请求的读取长度,只对匹配且 OK 的 05 应答取用。n = 实际读到的字节数
        public static byte[] ReadData(byte[] r, int n, byte[] req)
        {
            return IsReply(r, n, req) && Ok(r) && req[3] == Read && n >= 8 + req[4]
                ? r.Skip(8).Take(req[4]).ToArray() : null;
        }
        public static byte[] ReadData(byte[] r, byte[] req) { return ReadData(r, r?.Length ?? 0, req); }

        // 当前这份灯效记录合不合法。返回 null = 合法;否则返回原因。
        // [0] 必须正好是目标档号
        public static string Check(int profile, byte[] rec, EvLayout L = null)
        {
            if (L == null) L = EvLayout.Lio87;
            if (rec == null || rec.Length != L.RecLen) return "记录长度不对";
            if (profile < 0 || profile > L.MaxProfile) return $"配置号 {profile} 不在 0~{L.MaxProfile}";
            if (rec[0] != profile) return $"记录 [0] = {rec[0]:X2},和配置号 {profile} 对不上";
            if (rec[1] > 0x1F && rec[1] != 0xFE) return $"灯效号 {rec[1]:X2} 没见过"; // 没见过的灯效号就是读错布局的症状
            return null;
        }

        // crush80 的包规则(StrictRec 布局都照用,长度按布局,默认 crush80):只发 01 / 02 / 05 / 06,除此之外一律丢弃。
        // 05 只许 len 1 / RecLen / VerifyLen(crush80 = 39 / 56)、偏移 0;01 / 02 不带参数;06 只许写回原记录(或原记录改 [1] = FE)
        // orig = 写回前存的原记录;null 一律拒掉
        public static string Crush80Block(byte[] p, byte[] orig, EvLayout L = null)
        {
            if (p == null || p.Length != 64 || p[0] != 0x04) return "包长 / report ID 不对";
            int sum = 0; for (int i = 3; i < 64; i++) sum += p[i];
            if (p[1] != (byte)sum || p[2] != (byte)(sum >> 8) || p[7] != 0) return "包头不对";
            int cmd = p[3], len = p[4], off = p[5] | (p[6] << 8);
            bool Zero(int from) { for (int i = 8 + from; i < 64; i++) if (p[i] != 0) return false; return true; }
            if (L == null) L = EvLayout.Crush80;
            switch (cmd)
            {
                case Read:
                    if ((len != 1 && len != L.RecLen && len != L.VerifyLen) || off != 0 || !Zero(0)) return $"05 只许 len 1 / {L.RecLen} / {L.VerifyLen} @ 0";
                    break;
                case Begin:
                case End:
                    if (len != 0 || off != 0 || !Zero(0)) return cmd.ToString("X2") + " 带了参数";
                    break;
                case Write:
                    if (orig?.Length != L.RecLen) return "06:没有存下的原记录";
                    if (len != L.RecLen || off != 0 || !Zero(L.RecLen)) return $"06 只许 len {L.RecLen} @ 0";
                    var w = p.AsSpan(8, L.RecLen);
                    if (!w.SequenceEqual(orig) && !w.SequenceEqual(WithMode(orig, SoftMode))) return "06 数据既不是原记录也不是原记录改 [1] = FE";
                    break;
                default:
                    return "命令 " + cmd.ToString("X2") + " 不在白名单";
            }
            return null;
        }

        public static byte[] Unhex(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try { return s.Split(' ').Select(x => Convert.ToByte(x, 16)).ToArray(); } catch { return null; }
        }
        public static byte[] WithMode(byte[] rec, byte mode) { var r = (byte[])rec.Clone(); r[1] = mode; return r; }

        // 03 读设备信息(34 字节);不在配置写路白名单里,不走 Pkt
        public static byte[] InfoPkt()
        {
            var p = new byte[64];
            p[0] = 0x04; p[3] = 0x03; p[4] = 34;
            int sum = 0; for (int i = 3; i < 64; i++) sum += p[i];
            p[1] = (byte)sum; p[2] = (byte)(sum >> 8);
            return p;
        }

        // ── 板载颜色参与相乘的机型(L.WhiteAt >= 0)──────────────
        // 灯效号不动,板载颜色 [WhiteAt..WhiteAt+2] 改成 FF FF FF(方式 A 乘白 = 原色)
        public static byte[] WithWhite(byte[] rec, EvLayout L)
        {
            var r = (byte[])rec.Clone();
            if (L.WhiteAt >= 0) for (int i = 0; i < 3; i++) r[L.WhiteAt + i] = 0xFF;
            return r;
        }
        // 接管要写的记录:灯效 FE + 板载颜色白,一次写入
        public static byte[] FeTarget(byte[] rec, EvLayout L) { return WithWhite(WithMode(rec, SoftMode), L); }
        static bool IsWhite(byte[] rec, EvLayout L) { return L.WhiteAt >= 0 && rec.Length >= L.WhiteAt + 3 && rec.Skip(L.WhiteAt).Take(3).All(x => x == 0xFF); }

        // 方式 A 照推颜色就对:板载是彩色(彩色开关非 0)或单色白 —— 这时不切 0xFE、不改颜色
        public static bool PlainOk(byte[] rec, EvLayout L)
        {
            if (rec == null) return false;
            return (L.ColorFlagAt >= 0 && rec[L.ColorFlagAt] != 0) || IsWhite(rec, L);
        }

        // 读到的记录是哪种写法留下的(saved = 接管前存下的原记录)
        public static RecState StateOf(byte[] rec, byte[] saved, EvLayout L)
        {
            if (rec == null || saved == null || rec.Length != saved.Length) return RecState.Other;
            if (rec.SequenceEqual(saved)) return RecState.Orig;
            if (rec.SequenceEqual(FeTarget(saved, L))) return RecState.Fe;
            if (rec.SequenceEqual(WithMode(saved, SoftMode))) return RecState.FeOld;
            if (rec.SequenceEqual(WithWhite(saved, L))) return RecState.White;
            return RecState.Other;
        }

        // 推流中确认灯效(d = 05 读到的记录开头):键盘还是不是我们接管的样子。
        // Fe:灯效还是 FE;White:灯效还是原灯效(orig < 0 = 不知道,不比)且板载颜色还是白;
        // PlainA 没写过什么,不用让。读不出灯效号算没读到,照推
        public static bool StillOurs(byte[] d, Hold hold, int orig, EvLayout L)
        {
            if (d == null || d.Length < 2) return true;
            switch (hold)
            {
                case Hold.Fe: return d[1] == SoftMode;
                case Hold.White: return (orig < 0 || d[1] == orig) && (L.WhiteAt < 0 || d.Length < L.WhiteAt + 3 || IsWhite(d, L));
                default: return true;
            }
        }

        // 一眼能看的档次,日志里用:00020B EF D2 ...
        public static string Hex(byte[] b, int n = -1) { return b == null ? "(无)" : string.Join(" ", b.Take(n < 0 ? b.Length : Math.Min(n, b.Length)).Select(x => x.ToString("X2"))); }

        // 进守护层那一刻抓到的档当不当得了自家的争用档。
        // ·写路 = FE(设备已经在这一档上,记下就够)
        // ·其余也不记 —— 写路可能已经在 06 写档里(设备没 FE),记下会把我们自己的灯效存成"原灯效";
        //   档只要残留 = 我们自己的灯效(进档比写快,后面写的总盖掉它)
        public static Plan Decide(int profile, byte mode, bool hasPending, int pendingProfile)
        {
            if (mode == SoftMode) return hasPending && pendingProfile == profile ? Plan.Adopt : Plan.Skip; // 料看漏了的 FE 机型,且那档确实是我们留的
            return Plan.Apply;
        }

        // 结束时要不要恢复原灯效:不为重启保留、没被占着、且有存下的原灯效
        public static bool RestoreOnEnd(bool keepForRestart, bool held, bool hasPending) { return !keepForRestart && !held && hasPending; }

        // ── 配置档 ──────────────────────────────
        // 档的格式尾带布局:旧档(缺节段)和旧布局档(1.1.2 以前无条件按 0x1D 布局)都不许猜着写回 ——
        // 0x1D 布局在 0 号记录中间的 16 字节歪读曾被当成灯效存成"原灯效",还原写把记录从 offset 16 盖错

        public static string Pending(int profile, byte mode, EvLayout L = null) { return profile + "," + mode + "," + (L ?? EvLayout.Lio87).RecLen; }

        // 严格风格:三段、尾部长度等于目标布局长度、档号 / 模式在合法范围 —— 任一不对都不解释
        public static bool ParsePending(string s, out int profile, out byte mode, EvLayout L = null)
        {
            if (L == null) L = EvLayout.Lio87;
            profile = 0; mode = 0;
            var parts = (s ?? "").Split(',');
            return parts.Length == 3 && parts[2] == L.RecLen.ToString()
                && int.TryParse(parts[0], out profile) && byte.TryParse(parts[1], out mode)
                && profile >= 0 && profile <= L.MaxProfile && mode <= 0x1F;
        }

        // 档格式迁移(加载配置时照此执行;写回一律由下一次切档补顶,启动路上不碰设备)。
        //   · 旧档(两段)只对 lio87 合法:配置 0 的两种布局地址一样,换成新格式照用;
        //     其余配置号按旧布局写在 0 号记录中间,作废、不写
        //   · 认不出的档一律作废
        // 返回:Current = 档就是当前格式;Migrated:now = 换档,note 说一声;Discarded:now = null,note 说一声
        public static Mig MigratePending(string s, out string now, out string note, EvLayout L = null)
        {
            if (L == null) L = EvLayout.Lio87;
            now = s; note = null;
            if (string.IsNullOrEmpty(s)) { now = null; return Mig.None; }
            if (ParsePending(s, out _, out _, L)) return Mig.Current;
            if (L.Tag != EvLayout.Lio87.Tag) { now = null; note = "存的原灯效档 \"" + s + "\" 认不出,作废、不写"; return Mig.Discarded; }
            var parts = s.Split(',');
            if (parts.Length == 2 && int.TryParse(parts[0], out int p) && byte.TryParse(parts[1], out byte m) && p >= 0 && p <= 7 && m <= 0x1F)
            {
                if (p == 0)
                {
                    // 配置 0 用 0x1D 布局读恰是真实灯效,两种布局地址一样
                    now = Pending(0, m);
                    note = $"1.1.2 存的原灯效档 \"{s}\"(0x1D 布局,配置 0)两种布局地址一样,换成新格式照用:原灯效 {m:X2}";
                    return Mig.Migrated;
                }
                now = null;
                note = $"1.1.2 存的原灯效档 \"{s}\" 是配置 {p}:当时按 0x1D 布局写在偏移 {p * 29}(0 号记录中间),按新布局写回会写错地方 → 作废、不写。要换回原灯效请按 Fn + 灯效键";
                return Mig.Discarded;
            }
            now = null;
            note = "存的原灯效档 \"" + s + "\" 认不出,作废、不写";
            return Mig.Discarded;
        }

        // 0x12 流式显示协议:帧 = 128×3 字节
        // 整包布局:[1..2] 从 [3] 起 61 字节的和(LE)[3]=12 [4]=len [5..6]=偏移(LE) [7]=ss [8..63]=56字节数据
        // 128 灯 = 384 字节 = 7 包(最后一包 48 字节)
        public static int StreamPkts { get { return StreamPktsOf(FrameBytes); } }
        public static int StreamPktsOf(int bytes) { return (bytes + Chunk - 1) / Chunk; } // 按 Chunk 向上取整的包数
        public static byte[] StreamPkt(byte[] frame, int i, int bytes = FrameBytes)
        {
            int off = i * Chunk, n = Math.Min(Chunk, bytes - off);
            if (i < 0 || n <= 0) throw new ArgumentException("0x12 包号不对");
            var p = new byte[64];
            p[0] = 4; p[3] = 0x12; p[4] = (byte)n; p[5] = (byte)(off & 0xFF); p[6] = (byte)(off >> 8);
            if (frame != null) Array.Copy(frame, off, p, 8, Math.Max(0, Math.Min(n, frame.Length - off)));
            int s = 0; for (int j = 3; j < 64; j++) s += p[j];
            p[1] = (byte)s; p[2] = (byte)(s >> 8);
            return p;
        }
        public static bool IsStreamReply(byte[] r, int n, byte[] req, bool strictOff)
        {
            return r != null && n >= 8 && r[0] == 4 && r[3] == 0x12 && (!strictOff || (r[5] == req[5] && r[6] == req[6]));
        }

        // 停止守护前必须避开的官方灯效写路;Dealer 正在上传(改变自身动静)/ Welnora 等也必须一并算在内
        public static readonly string[] OfficialProcs = { "game-power-service", "AudioRecord", "GeekElite-Lio87", "V98Pro Driver", "V98Pro_Driver", "ATK HUB", "ATKHUB", "atk-hub" };
        // 进程名批量接口(testhook):给一组进程名(带不带 .exe、不分大小写),返回命中的官方写路名(白名单原名加 .exe)
        public static System.Collections.Generic.List<string> OfficialHits(System.Collections.Generic.IEnumerable<string> names)
        {
            var o = new System.Collections.Generic.List<string>();
            foreach (var n in names)
            {
                var b = (n ?? "").ToLowerInvariant();
                if (b.EndsWith(".exe")) b = b.Substring(0, b.Length - 4);
                var hit = OfficialProcs.FirstOrDefault(x => x.ToLowerInvariant() == b);
                if (hit != null && !o.Contains(hit + ".exe")) o.Add(hit + ".exe");
            }
            return o;
        }
        // p95 百分位(testhook):空序列返回 0
        public static double P95(System.Collections.Generic.List<double> v)
        { double[] s = (v ?? new System.Collections.Generic.List<double>()).OrderBy(x => x).ToArray(); return s.Length == 0 ? 0 : s[Math.Min(s.Length - 1, (int)Math.Ceiling(s.Length * 0.95) - 1)]; }
    }
}
