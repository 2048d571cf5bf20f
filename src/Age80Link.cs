using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using HidSharp;        // HidStream 的 Read 带超时（Age80Hid）

namespace DeviceBattery
{
    // 键盘（有线）或接收器（2.4G）的灯光链路。
    //
    // 先发初始画面 10 包，再发 6A 开始外部控制；之后用 5F HSV 包更新画面
    // (每包 9 颗灯,10 包一遍),每包等回显；停止时发 6B 恢复原灯效。
    internal sealed class Age80Link : IFrameLink
    {
        public bool Connected => connected;
        public bool Started { get; private set; }
        public int Rejects { get; private set; }
        public int Drops { get; private set; }
        public int FrameMs => 33;            // 约 30fps
        public string OfflineNote => rx
            ? "接收器没回应：打开键盘、拨到 2.4G 档，按一下键唤醒（蓝牙不支持）"
            : "键盘没回应：用 USB 线连接（蓝牙不支持），拔插一次再试";

        readonly bool rx;
        readonly string tag;
        readonly IAge80Port port;
        readonly object io = new();
        bool connected, logged;
        DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue, lastSend = DateTime.MinValue;
        int statN, statPk; double statMs, statMax; DateTime statAt = DateTime.UtcNow;
        List<byte[]> prev = new();

        /// <summary>
        /// The receiver gets twice the echo wait of the wired link.
        /// </summary>
        int WaitMs => rx ? 300 : 150;
        const double MinGapMs = 33.333333333333336;     // 两次 5F HSV 之间至少间隔这么久（30.000fps）
        const double FullEverySec = 3.0;               // 每隔这么久全发一整遍, 兜底保活

        // quitHook=false 用于自检反复构造,不挂进程退出回调
        public Age80Link(bool rx, IAge80Port port = null, bool quitHook = true)
        {
            this.rx = rx; tag = rx ? "age80-rx" : "age80";
            // 0xD001 is the receiver and 0xA001 is the wired keyboard, matching the log text in
            // EnsureOpen.
            this.port = port ?? new Age80HidPort(rx ? Age80.RxPid : Age80.WiredPid);
            // Exceptions are swallowed so that handing the lights back can't break process exit.
            if (quitHook) AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Release(); } catch { } };
        }

        void Log(string s)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch { }
        }
        static string Hex(byte[] p) => string.Join(" ", p.Take(4).Select(b => b.ToString("X2")));  // 日志里显示包的前 4 字节

        // 请求-等待回显
        Age80.Reply Req(byte[] p, int waitMs = 0)
        {
            if (!Age80.Allowed(p)) { Log("拦下不在白名单的包 " + Hex(p)); return Age80.Reply.Timeout; }
            var r = Age80.Check(p, port.Xfer(p, waitMs > 0 ? waitMs : WaitMs));
            // 键盘拒绝的包计数；首次和每 200 次记一次日志
            if (r == Age80.Reply.Rejected) { Rejects++; if (Rejects == 1 || Rejects % 200 == 0) Log($"键盘拒绝 {Hex(p)}(累计 {Rejects} 次)"); }
            return r;
        }

        void Fail(string why)
        {
            // 没收到回显：关掉接口,2 秒后由 EnsureOpen 重连并重新发 6A
            Drops++; Log($"{why}没收到回显,断开,2 秒后重连并重新发 6A(累计 {Drops} 次)");
            port.Close(); connected = false; Started = false; prev = new(); lastTry = DateTime.UtcNow;
        }

        bool EnsureOpen()
        {
            if (connected) return true;
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 2) return false;   // 没插上就别每帧去扫
            lastTry = DateTime.UtcNow;
            if (!port.Open())
            {
                if (!logged) { logged = true; Log($"找不到 / 打不开灯光接口(CC96:{(rx ? 0xD001 : 0xA001):X4} 0xFF60 / 0x61{(rx ? ",键盘要开着、拨到 2.4G" : ",要插线")})"); }
                return false;
            }
            connected = true; logged = false; Started = false; prev = new();
            statN = 0; statPk = 0; statMs = 0; statMax = 0; statAt = DateTime.UtcNow;
            return true;
        }

        public bool Send(byte[] rgb)
        {
            lock (io)
            {
                if (!EnsureOpen()) return false;
                var pkt = Age80.Packets(rgb);

                if (!Started)
                {
                    // All initial-frame packets must be echoed before 6A is sent. One timeout
                    // aborts the start, and the next attempt resends everything.
                    foreach (var p in pkt) if (Req(p) == Age80.Reply.Timeout) { Fail("初始画面 5F"); return false; }
                    var r = Req(Age80.Cmd(106), waitMs: 500);   // 6A：开始外部控制
                    if (r == Age80.Reply.Timeout) { Fail("6A(开始外部控制)"); return false; }
                    // A rejected 6A disconnects but does not count as a drop. The 2 s wait comes
                    // from lastTry.
                    if (r == Age80.Reply.Rejected) { Log("6A 被拒绝,断开,2 秒后再试"); port.Close(); connected = false; lastTry = DateTime.UtcNow; return false; }
                    Started = true; prev = pkt; lastFull = lastSend = DateTime.UtcNow;
                    Log("已开始外部控制(初始画面 10 包 + 6A);5F HSV 每包 9 颗 × 10 包,每包等回显;停止发 6B 恢复");
                    return true;
                }

                // A frame arriving under 33.3 ms after the last send is dropped, but true is
                // returned so the caller doesn't treat it as a failure. prev is not updated, so
                // the next frame is compared against what was actually sent.
                if ((DateTime.UtcNow - lastSend).TotalMilliseconds < MinGapMs) return true;
                lastSend = DateTime.UtcNow;
                // A count mismatch also forces a full send, so prev[i] below is never indexed past
                // its end. Every 3 s all 10 packets go out even if unchanged, which keeps control
                // alive.
                bool full = (DateTime.UtcNow - lastFull).TotalSeconds > FullEverySec || prev.Count != pkt.Count;
                var t0 = DateTime.UtcNow;
                for (int i = 0; i < pkt.Count; i++)
                    if (full || !pkt[i].AsSpan().SequenceEqual(prev[i]))
                    {
                        statPk++;
                        var r = Req(pkt[i]);              // 5F 包:如实等回显,收到即发下一包;统计时一起算
                        if (r == Age80.Reply.Timeout) { Fail("5F"); return false; }
                    }
                prev = pkt;
                if (full) lastFull = DateTime.UtcNow;
                var ms = (DateTime.UtcNow - t0).TotalMilliseconds;
                statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                if ((DateTime.UtcNow - statAt).TotalSeconds >= 10)
                {
                    Log($"10 秒统计:{statN} 帧 {statPk} 包,每帧发送平均 {statMs / Math.Max(1, statN):F1}ms、最长 {statMax:F1}ms,被拒累计 {Rejects} 次,断开重连累计 {Drops} 次");
                    statN = 0; statMs = 0; statMax = 0; statPk = 0; statAt = DateTime.UtcNow;
                }
                return true;
            }
        }

        public void Release()
        {
            lock (io)
            {
                // 6B is sent only after a successful 6A on a live connection. After Fail nothing
                // is sent, because Started is already false.
                if (!Started || !connected) return;
                var r = Req(Age80.Cmd(107), waitMs: 500);   // 6B：将照明系统返回键盘
                Started = false; prev = new();
                Log(r == Age80.Reply.Ok ? "已发 6B,恢复原灯效"
                    : "6B 没收到回显(" + (r == Age80.Reply.Rejected ? "被拒绝" : "超时") + ")");
            }
        }

        // 强制重建链路:先 Release(发 6B)再关掉接口、丢掉旧画面,下一帧立即重连并重发 10 包 + 6A。
        public void Reset()
        {
            Release();
            lock (io)
            {
                port.Close();
                connected = false; Started = false; prev = new();
                // MinValue skips the 2 s throttle in EnsureOpen, so the next Send reconnects at
                // once.
                lastTry = DateTime.MinValue;
            }
        }
    }
}
