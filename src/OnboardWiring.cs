/*
 * Install fills static delegate hooks on the onboard keyboard, lighting and keymap classes: model
 * lookup by VID/PID, a PSD lookup, light gates, an official-program check, and pausing light
 * players during keymap reads and writes. It only assigns hooks and calls none of them.
 */
using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>把键盘板载 HID 这条路接进各处的入口。</summary>
internal static class OnboardWiring
{
    static void HLog(string s) => KMLog.Write(s, "[改键·写进键盘]");

    public static void Install()
    {
        // 连着的是哪个 VID/PID 的键盘
        Func<int, int, int?> model = (v, p) =>
        {
            try
            {
                if (v == F87V1.Vid && p == F87V1.Pid)
                {
                    var h = F87V1.Find();
                    return h == null ? null : F87V1.Cached(h.DevicePath);
                }
                if (v == G75V2K1.Vid && p == G75V2K1.Pid)
                {
                    var h = G75V2K1.Find();
                    return h == null ? null : F87V1.Cached(h.DevicePath);
                }
            }
            catch { }
            // Returns null when an exception occurs, when the pair matches neither known model, or
            // when no device is found.
            return null;
        };
        OnboardMchoseMore.ByModel = model;
        // The same delegate instance serves both hooks.
        WelnoraOB.ModelHint = model;
        OnboardMchoseMore.G5Psd = (v, p) =>
        {
            try
            {
                var h = DevGate.FindFeat(v, p, 520);
                // Returns null when no device is found or the lookup throws.
                return h == null ? null : B75.CachedPsd(h.DevicePath);
            }
            catch { return null; }
        };

        // 灯效的闸门和官方程序是否在跑
        EvOnboardDriver.GateFor = id => EvModes.Of(id)?.Gate;
        EvOnboardDriver.OfficialRunning = EvModes.OfficialRunning;
        AsusOnboard.LightsGate = AsusLightsGate.Check;

        // 改键读写期间挂起这些板的灯效播放,不让播放线程踩上来
        OnboardKeymap.PauseLights = ids =>
        {
            var ls = Lights.All.Where(l => ids.Contains(l.Board.Id)).ToList();
            bool ok = true;
            // ok stays true only if every player confirms its Hold within 1500 ms. Because &=
            // doesn't short-circuit, every player is still held after one fails.
            foreach (var l in ls) ok &= l.Player.Hold("改键读写 ", 1500);
            if (ls.Count > 0)
                HLog($"挂起 {string.Join("、", ls.Select(l => l.Id))} 的播放" +
                     (ok ? "(播放线程已放掉通道)" : "(有播放线程 1.5 秒没确认,它的帧会被挡下)"));
            // The caller gets a release action that unholds the same players captured in ls and
            // totals the frames each Unhold reports.
            return () =>
            {
                int gap = ls.Sum(l => l.Player.Unhold());
                if (ls.Count > 0) HLog($"放开 {string.Join("、", ls.Select(l => l.Id))} 的播放" +
                     (gap > 0 ? $",挂起期间挡下 {gap} 帧" : ""));
            };
        };
    }
}
