/*
 * Tracks session lock through SystemEvents and turns display notifications into tray actions.
 * OnDisplay drops repeated states, and the caller's screensOff flag, passed by ref, remembers
 * whether lights were suspended.
 */
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>锁屏继续推送:打开后锁屏 / 显示器关闭时灯效照常推,不暂停。决定显示器状态变化时托盘做什么。</summary>
internal static class LockKeep
{
    const string Key = "lights.lockKeep";
    public enum DisplayAct { None, KeepPushing, Suspend, Resume }

    static volatile bool locked;
    /// <summary>
    /// Starts at -1 so the first notification is never treated as a repeat.
    /// </summary>
    static int lastState = -1;

    static LockKeep()
    {
        try { SystemEvents.SessionSwitch += (_, e) => { if (e.Reason == SessionSwitchReason.SessionLock) locked = true; else if (e.Reason == SessionSwitchReason.SessionUnlock) locked = false; }; } catch { }
    }

    public static bool On { get => Settings.Bool(Key); set { Settings.Set(Key, value); KMLog.Write("锁屏继续推送 → " + (value ? "开" : "关"), "[睡眠]"); } }

    public static bool Active => On;

    public static string LogWhy() => locked ? "锁屏" : "显示器关闭";

    /// <summary>系统和显示器都醒了才续播。</summary>
    public static bool CanResume(bool sysAsleep, bool sysSlept, bool screensOff) => sysAsleep && !sysSlept && !screensOff;

    /// <summary>显示器状态 st(0 关 1 开 2 变暗);keep = 关了也继续推。同一状态重复通知返回 None。</summary>
    public static DisplayAct OnDisplay(int st, bool keep, ref bool screensOff)
    {
        // The previous state is swapped atomically. For example, st 0 with keep off gives Suspend
        // and sets screensOff. A later 1 or 2 then gives Resume, and a second 1 gives None.
        if (Interlocked.Exchange(ref lastState, st) == st) return DisplayAct.None;
        if (st == 0)
        {
            if (keep) return DisplayAct.KeepPushing;
            screensOff = true;
            return DisplayAct.Suspend;
        }
        bool was = screensOff;
        screensOff = false;
        return was ? DisplayAct.Resume : DisplayAct.None;
    }
}
