using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    // kzzi I98 整帧链路：自带帧钟；打字让路窗口内放慢发送；写入失败即停发，不自动重试。
    internal sealed class I98Link : IFrameLink
    {
        F87V1.Dev transport; string path;
        private readonly HiResWait timer = new HiResWait();
        private readonly object gate = new object();
        private readonly I98FrameClock clock;
        bool fault, prepared;
        double maxMs, lastMs, packMs, sendMs, waitMs, lastSent = -1, statsAt = -1;
        int attempts, sent, skips, errors;
        byte[] previous;
        private readonly List<double> sendSamples = new List<double>();
        double sendEma = -1;

        // 普通档 1/30；打字让路时降速，但仍发送（绝不暗）。
        private const double TypingHold = 0.6;         // 停打后多久才恢复普通档
        private const double TypingGap = 1.0 / 15.0;   // 打字让路窗口内的发送间隔
        private const double MaxGap = 0.15;            // 慢发单次最大间隔

        double gapSum, gapMax;
        int typingWrites, gapN;
        bool typing;
        public bool TypingYieldUsesActivity => true;

        static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

        public I98Link()
        {
            clock = new I98FrameClock(() => Now, s => timer.Ms(s * 1000.0));
        }

        public bool Connected => transport != null && !fault;
        public bool SelfPaced => true;
        /// <summary>
        /// Frame budget in ms: 40 while the typing window is active, 34 otherwise.
        /// </summary>
        public int FrameMs => TypingYieldWindow.Active("kzzi-i98") ? 40 : 34;
        void Log(string s)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [kzzi-i98] {s}\n");
            }
            catch { }
        }

        // 只等下一帧的时间预算，绝不在此发送。
        public bool BeforeRender(WaitHandle wake)
        {
            // The same gate is taken by Send and Release, so a frame wait never overlaps a write
            // or a teardown.
            lock (gate)
            {
                clock.Gap = NextGap();
                waitMs += clock.Wait() * 1000.0;
                prepared = true;
                return true;
            }
        }
        // 打字让路窗口内用较稀的间隔，且至少为写耗时 EMA 的 3 倍，上限 MaxGap。
        double NextGap()
        {
            if (!TypingYieldWindow.Active("kzzi-i98"))
            {
                typing = false;
                return 1.0 / 30.0;
            }
            typing = true;
            double g = typing ? TypingGap : 0.04;
            if (sendEma > 0)
                g = Math.Max(g, sendEma * 3.0 / 1000.0);   // 保持远大于单次发送耗时的余量
            return Math.Min(MaxGap, g);
        }

        void Close()
        {
            try { transport?.Dispose(); } catch { }
            transport = null; previous = null;
        }
        public bool Send(byte[] rgb)
        {
            lock (gate)
            {
                // Send still waits for the next frame when BeforeRender was skipped. The prepared
                // flag keeps it to one wait per frame.
                if (!prepared) { clock.Gap = NextGap(); waitMs += clock.Wait() * 1000.0; }
                prepared = false; double now = Now; if (statsAt < 0) statsAt = now; attempts++;
                if (fault) { Stats(now); return false; }
                try
                {
                    if (transport == null)
                    {
                        var d = KzziI98.Find();
                        if (d == null) { Stats(Now); return false; }
                        path = d.DevicePath ?? "";
                        transport = new F87V1.Dev(d, "kzzi-i98", null);
                        // The identity check holds the per-path device lock, so other I/O on the
                        // same path cannot interleave with it. A mismatch throws into the fault
                        // path.
                        lock (DevGate.Io(path)) if (!KzziI98.Identify(transport))
                                throw new Exception("B10.09/126-slot identity mismatch");
                        Log($"perf-v3 B10.09 08-only RAM已启用；30fps起帧；打字让路开关开时25fps/打字15fps/间隔≥3倍写耗时 highRes={timer.HighRes}；全RGB，0.2秒静态去重；未发04/06配置命令");
                        clock.MarkWrite();
                    }
                    double p0 = Now; var rep = KzziI98.Pack(rgb); packMs += (Now - p0) * 1000.0;
                    double t = Now;
                    // 0.2秒保活：相同包 0.2 秒内跳过，超过则重发。
                    if (previous != null && rep.AsSpan().SequenceEqual(previous) && t - lastSent < 0.2) { skips++; Stats(t); return true; }
                    waitMs += clock.WaitWrite() * 1000.0; t = Now;
                    // lastSent stays at -1 until the first real write, so gap stats start only
                    // from the second write.
                    if (lastSent > 0) { double g = (t - lastSent) * 1000.0; gapSum += g; gapN++; gapMax = Math.Max(gapMax, g); }
                    // Timing is recorded in finally so a throwing write still shows in lastSendMs.
                    // EMA example: 10 ms then a 20 ms write gives 12 ms.
                    try { transport.Set(rep); } finally { lastMs = (Now - t) * 1000.0; maxMs = Math.Max(maxMs, lastMs); sendMs += lastMs; sendSamples.Add(lastMs); sendEma = sendEma < 0 ? lastMs : sendEma * .8 + lastMs * .2; }
                    if (typing) typingWrites++;
                    // 单次写入超过 250ms 视为故障并停发。
                    if (lastMs > 250) throw new Exception($"单次写入过慢 {lastMs:F1}ms");
                    // previous is only updated after a write succeeds, so a failed frame is never
                    // used for de-duplication.
                    lastSent = Now; previous = rep; sent++;
                    Stats(lastSent); return true;
                }
                catch (Exception x)
                { errors++; fault = true; Log($"异常停发 lastSendMs={lastMs:F1}，禁止自动重试；完全重启Lumo后可再测：" + x.Message); Close(); Stats(Now); return false; }
            }
        }
        void Stats(double now)
        {
            // Logs at most once every 10 s, then resets all window counters.
            double dt = now - statsAt; if (dt < 10) return;
            var arr = sendSamples.OrderBy(x => x).ToArray();
            double avg = arr.Length == 0 ? 0 : sendMs / arr.Length;
            // With 20 samples the p95 index is ceil(19) - 1 = 18, the 19th smallest sample.
            double p95 = arr.Length == 0 ? 0 : arr[Math.Max(0, (int)Math.Ceiling(arr.Length * .95) - 1)];
            Log($"perf-v3 {dt:F1}秒 renderFps={attempts / dt:F1} writeFps={sent / dt:F1} cacheFps={skips / dt:F1} attempts={attempts} writes={sent} cache={skips} packAvgMs={(attempts > 0 ? packMs / attempts : 0):F3} sendAvgMs={avg:F2} sendP95Ms={p95:F2} sendMaxMs={maxMs:F2} waitMs={waitMs:F1} typingWrites={typingWrites} gapAvgMs={(gapN > 0 ? gapSum / gapN : 0):F1} gapMaxMs={gapMax:F1} sendEmaMs={sendEma:F1} errors={errors} fault={fault}");
            statsAt = now; attempts = sent = skips = typingWrites = gapN = 0;
            maxMs = packMs = sendMs = waitMs = gapSum = gapMax = 0; sendSamples.Clear();
        }
        public void Release()
        {
            // Cancel runs outside the gate so a Send blocked inside transport.Set can be
            // interrupted before Release waits for the lock.
            try { transport?.Cancel(); } catch { }
            // Close clears previous, and lastSent is reset to -1. The first frame after
            // reconnecting is therefore always written.
            lock (gate) { Close(); clock.Reset(); prepared = false; lastSent = -1; Log("已停发；等待固件超时返回板载灯效，未写配置恢复"); }
        }
    }
}
