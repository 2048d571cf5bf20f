using System;
using System.Collections.Generic;

namespace DeviceBattery
{
    // ==============================================================
    // 狼蛛 F75 一代（VID_258A&PID_010C,126 灯）
    // 帧走引擎 F87V1Link;键表 welnora_f75_map.json。
    // ==============================================================
    static class WelnoraF75
    {
        /// <summary>
        /// Model numbers are matched exactly; a number not listed makes Find return null, and the
        /// board reads as absent.
        /// </summary>
        public static readonly HashSet<int> Models = new HashSet<int> { 205, 225, 401, 92 };  // 0xCD/0xE1 + 401(双色) + 92(钛银红)

        /// <summary>
        /// A null (unreadable) model never counts as an F75; there is no DevGate fallback as in
        /// WelnoraF99.
        /// </summary>
        public static bool IsF75(int? model) => model != null && Models.Contains(model.Value);

        public static HidSharp.HidDevice Find()
        {
            var d = F87V1.Find();
            return (d != null && IsF75(F87V1.Model(d))) ? d : null;
        }

        /// <summary>
        /// Loaded at type initialisation, so a failing load surfaces as a
        /// TypeInitializationException on first use of WelnoraF75.
        /// </summary>
        public static readonly KeySlot[] Keys = CMK87.Load("welnora_f75_map.json").Keys;

        public static readonly Board Board = new Board
        {
            Id = "welnora-f75", Title = "F75 一代 RGB", P = "lights.welnora-f75.",
            DeviceTag = "VID_258A&PID_010C", Keys = Keys, Leds = 126,
            MakeLink = () => new F87V1Link(Find, Keys, "welnora-f75"),
            Present = () => Find() != null,
        };
    }
}
