using System;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;

namespace DeviceBattery
{
    // ==============================================================
    // 机械师 GK80 RGB (VID_258A&PID_0049):126 灯,走 GK102 同一条路径
    // (引擎 F87V1Link + GK102 键表 + 设备终止包)。
    // ==============================================================
    static class MachenikeGK80
    {
        // 方案配色存档从 gk102.* 就地迁移（只在 machenike 整条缺失时,幂等;原键留着当回退,不删）
        public static void MigratePlayback()
        {
            const string P = "lights.machenike-gk80-rgb."; const string O = "lights.gk102.";
            // Skips when already migrated, when this board already has its own "last", or when
            // gk102 has no "last" to copy. Repeated calls do nothing.
            if (Settings.Has(P + "migratedPlayback") || Settings.Has(P + "last") || Settings.String(O + "last") == null) return;
            foreach (var k in new[] { "last", "lastFree", "stopped" })
                if (!Settings.Has(P + k)) { var raw = Settings.RawText(O + k); if (raw != null) Settings.SetRawText(P + k, raw); }
            // The marker is set even when some source keys were missing, so later gk102 changes
            // are never copied over.
            Settings.Set(P + "migratedPlayback", true);
        }

        /// <summary>
        /// Finds the device with GK102.Find(true) and uses GK102.Keys. The input side is matched by
        /// the "GK80 RGB" product name via HidName.Same.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = "machenike-gk80-rgb", Title = "机械师 GK80 RGB · 测试", P = "lights.machenike-gk80-rgb.",
            DeviceTag = "VID_258A&PID_0049", InputProduct = n => HidName.Same(n, "GK80 RGB"), Keys = GK102.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(() => GK102.Find(true), GK102.Keys, "machenike-gk80-rgb",
                finalRestore: new byte[] { 0x08, 0x0A, 0x7A, 0x01 }, periodMs: 3.0),
            Present = () => GK102.Find(true) != null,
        };
    }
}
