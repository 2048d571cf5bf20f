/*
 * Blocks writing settings into an ASUS lighting keyboard while a light player is playing on that
 * board, or after Peldera has pushed to it since startup, until the device is seen unplugged.
 * Pushed records a board id, DevicesChanged drops ids whose board is no longer present, and Check
 * returns a reason string, or null when writing may go ahead. The shared set is only touched under
 * its own lock.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

// 华硕灯光键盘写入门槛:Peldera 正在推灯,或这次开机后推过灯时,不让写进键盘
static class AsusLightsGate
{
    // 这次开机后 Peldera 给华硕灯光设备推过灯的 boardId
    static readonly HashSet<string> pushed = new();

    // 推过的设备被拔掉了 -> 从名单里去掉,下次插上可以放行写入
    public static void DevicesChanged()
    {
        List<string> ids;
        // Snapshot under the lock so the Present calls and log writes below run without holding
        // it.
        lock (pushed) ids = pushed.ToList();
        foreach (var id in ids)
        {
            var l = Lights.All.FirstOrDefault(l => l.Board.Id == id);
            // Present 判断异常就当作插着、保守不清
            bool present;
            try { present = l != null && l.Board.Present(); }
            catch { present = true; }
            if (!present)
            {
                lock (pushed) pushed.Remove(id);
                AsusKbLink.LogTo(id, "键盘拔掉了:下次插上就是板载灯效,写进键盘可以放行");
            }
        }
    }

    public static void Pushed(string boardId) { lock (pushed) pushed.Add(boardId); }

    // 返回不能写的原因,能写返回 null
    public static string Check(string boardId)
    {
        // The asus-azoth board also counts pushes and playing on asus-azoth-omni.
        var ids = boardId == "asus-azoth" ? new[] { boardId, "asus-azoth-omni" } : new[] { boardId };
        if (Lights.All.Any(l => ids.Contains(l.Board.Id) && l.Player.Playing))
            return "Peldera 正在给这块键盘推灯光:先在灯效窗口停止,再拔插一次 USB(让键盘回到板载灯效)再写";
        // 本轮开机后推过灯:拔插一次 USB 之前不放行
        lock (pushed)
            if (ids.Any(pushed.Contains)) return "这次开机后 Peldera 给这块键盘推过灯光:先停止灯效、拔插一次 USB(让键盘回到板载灯效)再写,不然当前的 Peldera 灯光会被一起存进键盘";
        return null;
    }
}
