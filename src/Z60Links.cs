using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HidSharp;

namespace DeviceBattery {
// 骇石 G98 V3。2321 只切到启用的配置;普通包只放 2304 / 514 / 776。

internal sealed class Z60SharedLink : IZ60Link, IDisposable {
    private readonly MiscHid hid;
    public Z60SharedLink(MiscBoardInfo b) { hid = new MiscHid(b); }
    public Action<string> Log { get => hid.Log; set => hid.Log = value; }
    public string Serial => hid.Serial;
    public void Open() => hid.Open();
    public void Dispose() => hid.Dispose();
    public byte[] Transact(byte[] p, Func<byte[], bool> match, string what)
        => hid.Transact(p, match, what, 0, 800, 3);
    public void Pump(int ms) => MiscHid.Pump(ms);
}

// EX60 的设置接口独占打开。
internal sealed class Z60Ex60Link : IZ60Link, IDisposable {
    private readonly MiscBoardInfo board;
    private Stream io;
    public Action<string> Log { get; set; } = _ => { };
    public string Serial { get; private set; } = "";

    public Z60Ex60Link(MiscBoardInfo b) { board = b; }

    public void Open() {
        var open = MiscZ60.Ex60Open
            ?? throw OnboardException.Refused("EX60 的独占设置接口不可用,不开放写进键盘");
        try {
            // The serial is best effort. The first nonblank one wins, and any failure leaves it
            // empty without blocking the open.
            foreach (var d in DeviceList.Local.GetHidDevices(board.Vid, board.Pid)) {
                try { var s = d.GetSerialNumber(); if (!string.IsNullOrWhiteSpace(s)) { Serial = s.Trim(); break; } }
                catch { }
            }
        } catch { }
        Thread.Sleep(250); // 让浏览器断干净
        Exception last = null;
        // Only IOException is retried: up to 6 tries, 150 ms apart. Any other exception from open
        // propagates at once.
        for (int i = 0; i < 6 && io == null; i++) {
            try { io = open(); }
            catch (IOException ex) { last = ex; Thread.Sleep(150); }
        }
        if (io == null) {
            Log("[写进键盘] EX60 独占打开失败:" + last?.Message);
            throw OnboardException.Refused("EX60 的设置接口被占用:请关掉骇石 HUB 网页和「按键手感」窗口后再试");
        }
        Log($"[写进键盘] 独占打开 {board.Title} 设置接口");
    }
    public void Dispose() {
        try { io?.Dispose(); } catch { }
        io = null;
    }
    public void Pump(int ms) { if (ms > 0) Thread.Sleep(ms); }

    public byte[] Transact(byte[] p, Func<byte[], bool> match, string what) {
        if (io == null) throw OnboardException.NoDevice(board.Title);
        if (p == null || p.Length != 32) throw OnboardException.Refused($"{what}:包不合法,没发");
        // The 32-byte packet goes out after one leading zero byte, 33 bytes in all. Reads are only
        // kept when they are 33 bytes long and start with 0.
        var buf = new byte[33];
        p.CopyTo(buf, 1);
        // Each of the up to 3 writes waits up to 800 ms for a matching reply. Replies that do not
        // match are skipped, not treated as errors.
        for (int wr = 0; wr < 3; wr++) {
            try {
                using (var c = new CancellationTokenSource(300))
                    io.WriteAsync(buf.AsMemory(), c.Token).AsTask().GetAwaiter().GetResult();
                var end = DateTime.UtcNow.AddMilliseconds(800);
                var ans = new byte[33];
                while (true) {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    int n;
                    try {
                        using var c = new CancellationTokenSource(left);
                        n = io.ReadAsync(ans.AsMemory(), c.Token).AsTask().GetAwaiter().GetResult();
                    } catch (OperationCanceledException) { break; }
                    // Short reads, and reads with a nonzero first byte, are ignored while the
                    // deadline still runs.
                    if (n != 33 || ans[0] != 0) continue;
                    var replyData = ans.AsSpan(1, 32).ToArray();
                    if (match(replyData)) return replyData;
                }
            } catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) {
                throw OnboardException.SendFailed(ex.Message);
            }
        }
        throw OnboardException.Timeout(what);
    }
}
}
