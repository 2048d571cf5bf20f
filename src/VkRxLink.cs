using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

// VK99 Max V2 / VK99 V2 的 2.4G 接收器:经接收器推实时帧,停发 4 秒后写回原灯效并读 87 核对。

internal sealed class VkRxLink : IFrameLink, IFrameGapLink
{
    private readonly VkRx.Model m;
    private HidStream? stream;
    private VkRxCore? core;
    private byte[]? prev;
    private double lastWrite;
    private double nextTry;
    private bool streamed;
    private bool yielding;
    private bool loggedOff;
    private int frames, drops, fails;
    private const double FpsCap = 16;
    private const double KeepSec = 1.0;
    private const double SettleSec = 4.0;
    private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private static double Now => clock.Elapsed.TotalSeconds;

    private readonly object lk = new();
    private int restoreGen;
    private readonly HiResWait gap = new();
    private int featLen = 65;
    private double yieldAt = -10;

    public VkRxLink(VkRx.Model m)
    {
        this.m = m;
        // Restores the keyboard's own effect when the process exits. Exceptions are swallowed
        // because nothing can handle them during shutdown.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { RestoreNow(); } catch { } };
    }

    public bool Connected { get { lock (lk) return stream != null && core?.OkRt == true; } }
    public string OfflineNote =>
        "接收器没回应：键盘拨到 2.4G 档、按一下键唤醒，先完全退出 Valkyrie 驱动和 vkhub 网页";
    /// <summary>
    /// 2000 / 16 / 2 = 62.5, and Math.Round rounds that to the even neighbour, so this is 62 ms.
    /// </summary>
    public int FrameMs => (int)Math.Round(2000.0 / FpsCap / 2.0);
    public double MaxFrameGap => 3.0;

    private void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>
    /// Byte 0 of each feature report is the report ID and stays zero. Writes need at least 64
    /// payload bytes; reads drop the ID byte and return at most 64 bytes.
    /// </summary>
    private VkRxIO MakeIO(HidStream s, int fl) => new(p =>
    {
        try { var buf = new byte[fl]; Array.Copy(p, 0, buf, 1, 64); s.SetFeature(buf); return true; }
        catch { return false; }
    }, () =>
    {
        try
        {
            var buf = new byte[fl]; s.GetFeature(buf);
            return buf[1..Math.Min(buf.Length, 65)];
        }
        catch { return null; }
    }, ms =>
    {
        // Waits up to 20 ms use the high-resolution wait, because Thread.Sleep can overshoot short
        // waits.
        if (ms <= 20) gap.Ms(ms);
        else Thread.Sleep((int)ms);
    });

    private void Backoff()
    {
        fails++;
        // The first failure retries after 2 s and every later one after 5 s, until a successful
        // open resets the count.
        nextTry = Now + (fails == 1 ? 2 : 5);
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        if (Now < nextTry) return false;
        HidStream? st = null;
        HidDevice? dev = null;
        try { dev = VkRx.Find(m); st = dev?.Open(); } catch { st = null; }
        if (st == null)
        {
            if (!loggedOff)
            {
                // This is logged once per offline stretch, and the flag clears on a successful
                // open.
                loggedOff = true;
                Log("找不到 / 打不开接收器接口(2.4G 接收器（测试）：用前先完全退出 Valkyrie 驱动和 vkhub 网页，键盘拨到 2.4G 档；比插线慢（每秒最多 16 帧），打字卡就插线；推灯时键盘自带的指示灯不工作，大写 / 数字锁定改看 Caps / NumLock 键帽灯变白)");
            }
            Backoff();
            return false;
        }
        int fl = 65;
        try { fl = Math.Max(65, dev!.GetMaxFeatureReportLength()); } catch { }
        // 2.4G 会话慢:超时设 300ms,单次卡顿最坏也就 300ms,打字不会整块卡住。
        try { st.WriteTimeout = 300; st.ReadTimeout = 300; } catch { }
        var c = new VkRxCore(MakeIO(st, fl), Log);
        var r = c.Open();
        if (r != VkRxOpen.Ok)
        {
            try { st.Dispose(); } catch { }
            switch (r)
            {
                case VkRxOpen.WrongDid:
                    Log($"经接收器读到型号号 {c.Did},不是 VK99 Max V2 / VK99 V2(3997 / 3907),不推");
                    // Setting fails to 1 means a later Backoff waits 5 s, not 2.
                    fails = 1; nextTry = Now + 30; break;
                case VkRxOpen.Boot:
                    Log("键盘在 bootloader,不推");
                    fails = 1; nextTry = Now + 30; break;
                case VkRxOpen.No87:
                    // 读不到原灯效就没法保证写回:不冒险推灯,退出后键盘会想不起自己亮的是什么。
                    Log("读不到原灯效(87),没法保证写回,不推");
                    Backoff(); break;
                default:
                    if (!loggedOff)
                    {
                        loggedOff = true;
                        Log($"键盘没经接收器回答 8F(没开机 / 睡着 / 拨在别的档 / 官方驱动开着),{(fails == 0 ? 2 : 5)} 秒后再试");
                    }
                    Backoff(); break;
            }
            return false;
        }
        stream = st; core = c; featLen = fl;
        fails = 0; loggedOff = false;
        prev = null; frames = 0; drops = 0; streamed = false; lastWrite = 0;
        NoteBattery(c);
        Log($"接收器已连上({dev!.VendorID:X4}:{dev.ProductID:X4},型号号 {c.Did} {VkRxCore.Dids.GetValueOrDefault(c.Did ?? 0)},固件 {c.Fw},feature 长度 {fl});原灯效 {VkRxCore.Hex(c.Orig, 8)};每秒最多 {FpsCap:0} 帧,画面没变 {KeepSec:0} 秒补发");
        return true;
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            // Any send cancels a pending delayed restore started by Release.
            restoreGen++;
            // Wired presence is checked at most every 2 s. yieldAt starts at -10, so the first
            // send checks at once.
            if (Now - yieldAt > 2)
            {
                yieldAt = Now;
                bool now = VK99V2.Present();
                if (now != yielding)
                {
                    yielding = now;
                    Log(now ? "有线也插着,接收器这边停发" : "有线拔了,接收器这边恢复");
                    // 开始让出通道时,关掉本进程打开的 2.4G 接口,让官方 Windows 驱动能接管。
                    if (now) Close();
                }
            }
            if (yielding) return false;
            if (!EnsureOpen()) return false;
            var c = core!;
            // Frames are padded with zeros or cut to exactly 378 bytes.
            var send = new byte[378];
            Array.Copy(rgb, send, Math.Min(378, rgb.Length));
            double now_s = Now;
            // The cap is 1/16 s = 62.5 ms less 4 ms of slack, so a frame under 58.5 ms after the
            // last write is dropped. It is still reported as sent, so the caller does not count it
            // as a failure.
            if (lastWrite > 0 && now_s - lastWrite < 1.0 / FpsCap - 0.004) { drops++; return true; }
            // An unchanged frame is skipped, but it is re-sent once a second as a keep-alive.
            if (prev != null && prev.AsSpan().SequenceEqual(send) && now_s - lastWrite < KeepSec) return true;
            // After more than 3 s without a write (the same as MaxFrameGap), the session is
            // handshaken again before streaming resumes.
            if (streamed && now_s - lastWrite > 3.0) { c.Streaming = false; c.Handshake("resume"); NoteBattery(c); }
            c.Streaming = true;
            if (!c.Frame(send))
            {
                Log($"发送失败,断开,{(fails == 0 ? 2 : 5)} 秒后重连");
                c.Streaming = false;
                Close();
                Backoff();
                return false;
            }
            prev = send;
            lastWrite = Now;
            streamed = true;
            if (++frames == 1) Log("开始推 0F 实时帧");
            return true;
        }
    }

    /// <summary>
    /// The caller must hold lk. Clearing streamed prevents a second write-back of the original
    /// effect.
    /// </summary>
    private void Close()
    {
        try { stream?.Dispose(); } catch { }
        stream = null; core = null; prev = null; streamed = false;
    }

    // 电池读数:从 F7 状态里解析电量,按设备名记下。
    private void NoteBattery(VkRxCore c)
    {
        var f7 = c.LastStatus;
        if (f7 == null) return;
        if (BatteryParse.RyF7(f7) is { } val)
        {
            BatteryTap.Shared.Note(m.Tag, BatteryFamily.RyF7, val, "");
            return;
        }
        // 读回了但没解出合法电量,记下来便于日后补字段。
        Log("F7 状态里没有可信的电量:" + VkRxCore.Hex(f7, 10));
    }

    // 写回原灯效 + 核对读回。调用须已持 lk。
    private void RestoreLocked()
    {
        if (stream == null || core == null) return;
        core.Streaming = false;
        // The effect is written back only if a frame went out; otherwise the keyboard still shows
        // its own effect.
        if (streamed)
        {
            var (wrote, verified) = core.RestoreOnce();
            Log(wrote ? "已写回原灯效" + (verified ? ",读 87 核对一致" : ",读 87 核对不一致 / 没回包")
                      : "写回原灯效没发出去(接收器没回可发)");
        }
        Close();
    }

    public void Release()
    {
        int gen;
        double at;
        lock (lk)
        {
            if (stream == null) return;
            Log($"停止发送(推了 {frames} 帧,丢帧 {drops})");
            if (core != null) core.Streaming = false;
            // Any later Send, Release or RestoreNow bumps restoreGen and cancels this thread.
            gen = ++restoreGen;
            at = lastWrite;
        }
        new Thread(() =>
        {
            // Waits until 4 s after the last write, polling every 100 ms without holding lk so
            // sends are not blocked. For example, a last write 1 s before Release gives about 3 s
            // of waiting.
            while (Now - at < SettleSec)
            {
                lock (lk)
                {
                    if (restoreGen != gen) return;
                }
                Thread.Sleep(100);
            }
            lock (lk)
            {
                // This is checked again under the lock, because a send can slip in after the last
                // poll.
                if (restoreGen == gen) RestoreLocked();
            }
        })
        { IsBackground = true, Name = "vkrx-restore" }.Start();
    }

    /// <summary>
    /// Synchronous variant for process exit. It holds lk through the settle wait, which can last up
    /// to 4 s.
    /// </summary>
    private void RestoreNow()
    {
        lock (lk)
        {
            if (stream == null) return;
            restoreGen++;
            if (core != null) core.Streaming = false;
            if (streamed)
            {
                double left = SettleSec - (Now - lastWrite);
                if (left > 0) Thread.Sleep((int)(left * 1000));
            }
            RestoreLocked();
        }
    }
}
