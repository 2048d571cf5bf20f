using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    // 腹灵系列及其同协议板子的实验支持:几家共用同一套协议,键表布局各家不同。
    internal static class MiscFlAlpha
    {
        public const double MinHitRate = 0.8;
        public const double MinDirectRate = 0.6;

        /// <summary>
        /// Every board gets usage page 1, usage 0, 64-byte reports and the "(实验)" title suffix, all
        /// of which SelfTest requires. Pause falls back to the id. With nuphy set, a board uses the
        /// alternate layer names and has no Mac layers; all other boards treat layers 2 and 3 as
        /// Mac layers.
        /// </summary>
        static MiscBoardInfo B(string id, string title, int vid, int pid, int conf, bool reg, bool defaults = true,
                               string[] name = null, string pause = null, bool nuphy = false) => new MiscBoardInfo
        {
            Id = id, Title = title + "(实验)",
            Vid = vid, Pid = pid, UsagePage = 1, Usage = 0,
            NameContains = name ?? new string[0], MinReport = 64,
            LayerNames = nuphy ? MiscFlAlphaProto.NuPhyLayerNames : MiscFlAlphaProto.LayerNames,
            MacLayers = nuphy ? new int[0] : new[] { 2, 3 },
            Pause = new[] { pause ?? id }, HasDefaults = defaults,
            Note = "只支持插线", Confidence = conf, Registered = reg,
        };

        /// <summary>
        /// Each int is cast to byte, so only its low 8 bits are kept.
        /// </summary>
        internal static byte[] Bytes(params int[] x) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(x, i => (byte)i));
        /// <summary>
        /// null prints as "nil", so a failure message still shows that nothing came back.
        /// </summary>
        internal static string Hex(byte[] a) => a == null ? "nil" : string.Join(" ", System.Linq.Enumerable.Select(a, x => x.ToString("X2")));

        // 读出来的键表。布局每台不同,各写一份。
        public static readonly int[] KAlpha75 = { 0, 52, 1, 49, 2, 56, 3, 71, 4, 47, 5, 12, 6, 69, 7, 67, 8, 76, 9, 20, 10, 82, 11, 30, 13, 44, 14, 33, 15, 13, 16, 6, 17, 16, 18, 57, 19, 23, 21, 64, 22, 255, 24, 229, 26, 68, 27, 65, 28, 46, 29, 18, 30, 78, 31, 41, 32, 81, 33, 59, 34, 32, 35, 9, 36, 62, 37, 5, 39, 15, 40, 225, 41, 63, 43, 24, 44, 51, 45, 48, 46, 40, 48, 19, 49, 37, 50, 42, 51, 38, 52, 228, 53, 43, 54, 79, 55, 31, 56, 8, 57, 10, 58, 61, 59, 17, 60, 224, 61, 54, 62, 226, 63, 21, 64, 230, 65, 28, 66, 55, 67, 70, 68, 80, 69, 73, 70, 45, 71, 66, 73, 39, 74, 75, 75, 53, 77, 58, 78, 60, 79, 25, 80, 34, 81, 11, 82, 27, 83, 14, 84, 227, 85, 35, 86, 29, 87, 36, 88, 4, 89, 22, 90, 26, 91, 7 };
        /// <summary>
        /// Like the table above, this is a flat list of pairs. Even indexes are layout slots
        /// (0–127, no repeats) and odd indexes are HID usage codes, with 255 marking Fn. SelfTest
        /// pins each table's length and a few entries, so editing a table means updating those
        /// checks too.
        /// </summary>
        public static readonly int[] KRkK99 = { 0, 41, 1, 53, 2, 43, 3, 57, 4, 225, 5, 224, 6, 76, 7, 71, 8, 58, 9, 30, 10, 20, 11, 4, 13, 227, 14, 74, 15, 83, 16, 59, 17, 31, 18, 26, 19, 22, 20, 29, 21, 226, 23, 84, 24, 60, 25, 32, 26, 8, 27, 7, 28, 27, 29, 88, 30, 75, 31, 85, 32, 61, 33, 33, 34, 21, 35, 9, 36, 6, 38, 78, 39, 73, 40, 62, 41, 34, 42, 23, 43, 10, 44, 25, 47, 77, 48, 63, 49, 35, 50, 28, 51, 11, 52, 5, 53, 44, 54, 95, 55, 92, 56, 64, 57, 36, 58, 24, 59, 13, 60, 17, 62, 96, 63, 93, 64, 65, 65, 37, 66, 12, 67, 14, 68, 16, 70, 97, 71, 94, 72, 66, 73, 38, 74, 18, 75, 15, 76, 54, 78, 86, 79, 87, 80, 67, 81, 39, 82, 19, 83, 51, 84, 55, 85, 230, 86, 82, 87, 81, 88, 68, 89, 45, 90, 47, 91, 52, 92, 56, 94, 89, 95, 79, 96, 69, 97, 46, 98, 48, 101, 255, 102, 90, 103, 98, 104, 70, 105, 42, 106, 49, 107, 40, 108, 229, 109, 80, 110, 91, 111, 99 };
        public static readonly int[] KR87 = { 0, 41, 1, 58, 2, 59, 3, 60, 4, 61, 5, 62, 6, 63, 7, 64, 8, 65, 9, 66, 10, 67, 11, 68, 12, 69, 13, 70, 14, 71, 15, 72, 16, 53, 17, 30, 18, 31, 19, 32, 20, 33, 21, 34, 22, 35, 23, 36, 24, 37, 25, 38, 26, 39, 27, 45, 28, 46, 29, 42, 30, 73, 31, 74, 32, 75, 33, 43, 34, 20, 35, 26, 36, 8, 37, 21, 38, 23, 39, 28, 40, 24, 41, 12, 42, 18, 43, 19, 44, 47, 45, 48, 46, 49, 47, 76, 48, 77, 49, 78, 50, 57, 51, 4, 52, 22, 53, 7, 54, 9, 55, 10, 56, 11, 57, 13, 58, 14, 59, 15, 60, 51, 61, 52, 62, 40, 63, 225, 64, 29, 65, 27, 66, 6, 67, 25, 68, 5, 69, 17, 70, 16, 71, 54, 72, 55, 73, 56, 74, 229, 75, 82, 76, 224, 77, 227, 78, 226, 79, 44, 80, 230, 81, 255, 82, 101, 83, 228, 84, 80, 85, 81, 86, 79 };
        public static readonly int[] KHacker = { 0, 41, 1, 58, 2, 59, 3, 60, 4, 61, 5, 62, 6, 63, 7, 64, 8, 65, 9, 66, 10, 67, 11, 68, 12, 69, 13, 73, 14, 53, 15, 30, 16, 31, 17, 32, 18, 33, 19, 34, 20, 35, 21, 36, 22, 37, 23, 38, 24, 39, 25, 45, 26, 46, 27, 42, 28, 76, 29, 43, 30, 20, 31, 26, 32, 8, 33, 21, 34, 23, 35, 28, 36, 24, 37, 12, 38, 18, 39, 19, 40, 47, 41, 48, 42, 49, 43, 75, 44, 57, 45, 4, 46, 22, 47, 7, 48, 9, 49, 10, 50, 11, 51, 13, 52, 14, 53, 15, 54, 51, 55, 52, 56, 40, 57, 78, 58, 225, 59, 29, 60, 27, 61, 6, 62, 25, 63, 5, 64, 17, 65, 16, 66, 54, 67, 55, 68, 56, 69, 229, 70, 82, 71, 224, 72, 227, 73, 226, 74, 44, 75, 230, 76, 255, 77, 80, 78, 81, 79, 79 };
        public static readonly int[] KAgx60 = { 0, 41, 13, 30, 14, 31, 15, 32, 16, 33, 17, 34, 18, 35, 19, 36, 20, 37, 21, 38, 22, 39, 23, 45, 24, 43, 25, 20, 26, 26, 27, 8, 28, 21, 29, 23, 30, 28, 31, 24, 32, 12, 33, 18, 34, 19, 35, 47, 36, 57, 37, 4, 38, 22, 39, 7, 40, 9, 41, 10, 42, 11, 43, 13, 44, 14, 45, 15, 46, 51, 47, 52, 48, 225, 49, 29, 50, 27, 51, 6, 52, 25, 53, 5, 54, 17, 55, 16, 56, 54, 57, 55, 58, 56, 59, 229, 60, 224, 61, 227, 62, 226, 63, 44, 64, 230, 65, 101, 66, 228, 67, 255, 71, 40, 73, 46, 74, 42, 76, 48, 77, 49 };
        public static readonly int[] KQk60 = { 0, 41, 1, 30, 2, 31, 3, 32, 4, 33, 5, 34, 6, 35, 7, 36, 8, 37, 9, 38, 10, 39, 11, 45, 12, 46, 13, 42, 14, 43, 15, 20, 16, 26, 17, 8, 18, 21, 19, 23, 20, 28, 21, 24, 22, 12, 23, 18, 24, 19, 25, 47, 26, 48, 27, 49, 28, 57, 29, 4, 30, 22, 31, 7, 32, 9, 33, 10, 34, 11, 35, 13, 36, 14, 37, 15, 38, 51, 39, 52, 40, 40, 41, 225, 42, 29, 43, 27, 44, 6, 45, 25, 46, 5, 47, 17, 48, 16, 49, 54, 50, 55, 51, 56, 52, 229, 53, 224, 54, 227, 55, 226, 56, 44, 57, 230, 58, 101, 59, 228, 60, 255 };
        public static readonly int[] KHalo65 = { 0, 20, 1, 8, 2, 28, 3, 45, 4, 74, 5, 25, 6, 55, 7, 255, 9, 4, 10, 7, 11, 10, 12, 18, 13, 49, 14, 6, 15, 54, 17, 79, 18, 29, 19, 21, 20, 11, 21, 19, 22, 75, 23, 27, 24, 14, 25, 229, 26, 78, 27, 30, 28, 33, 29, 36, 30, 39, 31, 76, 32, 5, 33, 230, 36, 225, 37, 32, 38, 23, 39, 12, 40, 42, 41, 224, 42, 13, 43, 15, 44, 40, 45, 41, 46, 31, 47, 34, 48, 37, 49, 46, 50, 226, 51, 16, 52, 56, 53, 81, 54, 57, 55, 22, 56, 9, 57, 24, 58, 48, 60, 17, 61, 51, 62, 82, 63, 43, 64, 26, 65, 35, 66, 38, 67, 47, 68, 227, 69, 44, 70, 52, 71, 80 };
        public static readonly int[] KWh80 = { 0, 16, 1, 225, 2, 14, 3, 57, 4, 12, 5, 43, 6, 37, 7, 53, 8, 65, 9, 41, 10, 224, 12, 54, 14, 15, 15, 4, 16, 18, 17, 20, 18, 38, 19, 30, 20, 66, 21, 58, 22, 227, 24, 55, 25, 29, 26, 51, 27, 22, 28, 19, 29, 26, 30, 39, 31, 31, 32, 67, 33, 59, 34, 226, 36, 56, 37, 27, 38, 52, 39, 7, 40, 47, 41, 8, 42, 45, 43, 32, 44, 68, 45, 60, 46, 44, 48, 229, 49, 6, 50, 40, 51, 9, 52, 48, 53, 21, 54, 46, 55, 33, 56, 69, 57, 61, 58, 230, 60, 82, 61, 25, 62, 75, 63, 10, 64, 49, 65, 23, 66, 42, 67, 34, 69, 62, 70, 228, 72, 81, 73, 5, 74, 78, 75, 11, 76, 74, 77, 28, 78, 73, 79, 35, 81, 63, 82, 255, 84, 79, 85, 17, 87, 13, 88, 77, 89, 24, 90, 76, 91, 36, 93, 64, 94, 80 };
        public static readonly int[] KAir60 = { 0, 41, 1, 30, 2, 31, 3, 32, 4, 33, 5, 34, 6, 35, 7, 36, 8, 37, 9, 38, 10, 39, 11, 45, 12, 46, 13, 42, 14, 43, 15, 20, 16, 26, 17, 8, 18, 21, 19, 23, 20, 28, 21, 24, 22, 12, 23, 18, 24, 19, 25, 47, 26, 48, 27, 49, 28, 57, 29, 4, 30, 22, 31, 7, 32, 9, 33, 10, 34, 11, 35, 13, 36, 14, 37, 15, 38, 51, 39, 52, 40, 40, 41, 225, 42, 29, 43, 27, 44, 6, 45, 25, 46, 5, 47, 17, 48, 16, 49, 54, 50, 55, 51, 56, 52, 229, 53, 224, 54, 227, 55, 226, 56, 44, 57, 230, 58, 101, 59, 228, 60, 255 };
        public static readonly int[] KK98Glw = { 0, 41, 1, 53, 2, 43, 3, 57, 4, 225, 5, 224, 6, 74, 7, 75, 8, 58, 9, 30, 10, 20, 11, 4, 13, 227, 14, 83, 15, 84, 16, 59, 17, 31, 18, 26, 19, 22, 20, 29, 21, 226, 23, 85, 24, 60, 25, 32, 26, 8, 27, 7, 28, 27, 30, 95, 31, 86, 32, 61, 33, 33, 34, 21, 35, 9, 36, 6, 38, 92, 39, 78, 40, 62, 41, 34, 42, 23, 43, 10, 44, 25, 48, 63, 49, 35, 50, 28, 51, 11, 52, 5, 53, 44, 54, 96, 55, 93, 56, 64, 57, 36, 58, 24, 59, 13, 60, 17, 62, 97, 63, 94, 64, 65, 65, 37, 66, 12, 67, 14, 68, 16, 70, 87, 71, 88, 72, 66, 73, 38, 74, 18, 75, 15, 76, 54, 80, 67, 81, 39, 82, 19, 83, 51, 84, 55, 85, 230, 86, 82, 87, 80, 88, 68, 89, 45, 90, 47, 91, 52, 92, 56, 93, 99, 94, 89, 95, 81, 96, 69, 97, 46, 98, 48, 101, 255, 102, 90, 103, 79, 104, 76, 105, 42, 106, 49, 107, 40, 108, 229, 109, 228, 110, 91, 111, 98 };
        public static readonly int[] KK75Glw = { 0, 41, 1, 53, 2, 43, 3, 57, 4, 225, 5, 224, 7, 30, 8, 20, 9, 4, 10, 29, 11, 227, 12, 58, 13, 31, 14, 26, 15, 22, 16, 27, 17, 226, 18, 59, 19, 32, 20, 8, 21, 7, 22, 6, 24, 60, 25, 33, 26, 21, 27, 9, 28, 25, 30, 61, 31, 34, 32, 23, 33, 10, 34, 5, 35, 44, 36, 62, 37, 35, 38, 28, 39, 11, 40, 17, 42, 63, 43, 36, 44, 24, 45, 13, 46, 16, 48, 64, 49, 37, 50, 12, 51, 14, 52, 54, 53, 230, 54, 65, 55, 38, 56, 18, 57, 15, 58, 55, 59, 255, 60, 66, 61, 39, 62, 19, 63, 51, 64, 56, 65, 228, 66, 67, 67, 45, 68, 47, 69, 52, 72, 68, 73, 46, 74, 48, 78, 69, 79, 42, 80, 49, 81, 40, 82, 229, 83, 80, 84, 76, 88, 82, 89, 81, 91, 74, 92, 77, 93, 75, 94, 78, 95, 79 };
        public static readonly int[] KFlash68 = { 0, 16, 1, 9, 2, 17, 3, 226, 4, 5, 5, 227, 6, 44, 7, 224, 8, 25, 9, 29, 10, 6, 11, 225, 12, 27, 13, 57, 14, 13, 15, 11, 16, 20, 17, 32, 18, 43, 19, 33, 20, 30, 21, 34, 22, 41, 23, 35, 24, 31, 25, 36, 26, 8, 27, 28, 28, 21, 29, 23, 30, 24, 31, 10, 32, 78, 33, 14, 34, 40, 35, 79, 36, 82, 37, 81, 38, 229, 39, 80, 40, 56, 41, 228, 42, 55, 43, 255, 44, 54, 45, 230, 46, 52, 47, 51, 48, 47, 49, 39, 50, 48, 51, 45, 52, 49, 53, 46, 54, 75, 55, 42, 56, 12, 57, 76, 58, 37, 59, 19, 60, 38, 61, 18, 63, 15, 64, 4, 65, 22, 66, 26, 67, 7 };

        /// <summary>
        /// The fifth argument is confidence, and a registered board needs at least 55. Unregistered
        /// entries stay in this list but get no driver. Every id here needs a case in Spec. A new
        /// 0x19F5 board must also be added to the sorted PID list in SelfTest. PID 0x2011 appears
        /// under two VIDs.
        /// </summary>
        public static readonly MiscBoardInfo[] Boards = new[]
        {
            B("fl-alpha75he", "腹灵 Alpha75 HE", 0x19F5, 0xFB84, 80, true, true),
            B("fl-alpha75he-fb93", "腹灵 Alpha75 HE", 0x19F5, 0xFB93, 70, true, true),
            B("rk-k99", "RK K99 星刃", 0x19F5, 0xA01C, 72, true, true),
            B("rk-k99-a049", "RK K99 星刃", 0x19F5, 0xA049, 65, true, true),
            B("rk-r87prov2", "RK R87 Pro V2", 0x19F5, 0xA021, 70, true, true),
            B("hacker75m", "Hacker75M", 0x19F5, 0xFC20, 60, true, true),
            B("agx60", "CNCLVTT AGX60", 0xFEED, 0x5EE4, 70, true, true, new[] { "AGX60" }),
            B("vgn-flash68", "VGN Flash68", 0x391D, 0x2007, 70, true, false),
            B("vgn-flash68-2011", "VGN Flash68", 0x391D, 0x2011, 65, true, false),
            B("qk60he", "Qwertykeys QK60 HE", 0x19F5, 0xFB8A, 65, true, true),
            B("qk60he-2011", "Qwertykeys QK60 HE", 0x19F5, 0x2011, 60, true, true, new[] { "QK60HE" }),
            B("nuphy-halo65he", "NuPhy Halo65 HE", 0x19F5, 0x6112, 75, true, true, nuphy: true),
            B("nuphy-halo65he-6113", "NuPhy Halo65 HE Pro", 0x19F5, 0x6113, 65, true, true, nuphy: true),
            B("nuphy-wh80", "NuPhy WH80", 0x19F5, 0xA011, 70, true, true, nuphy: true),
            B("nuphy-wh80-6139", "NuPhy WH80", 0x19F5, 0x6139, 60, true, true, nuphy: true),
            B("nuphy-air60he", "NuPhy Air60 HE", 0x19F5, 0xFEE0, 60, true, true, nuphy: true),
            B("kzzi-k98v2-glw", "珂芝 K98 V2 (GLW)", 0x19F5, 0xA01B, 70, true, true),
            B("kzzi-k75v2-glw", "珂芝 K75 V2 (GLW)", 0x19F5, 0xA02D, 65, true, true, new[] { "Kzzi-K75V2" }),
            // 键位布局没导出,不注册
            B("vgn-flash68-2009", "VGN Flash68+", 0x391D, 0x2009, 50, false, false),
            // 键表布局没确认,不注册
            B("readson-hw108", "赤暴 HW108", 0x258A, 0x0049, 45, false, true, new[] { "ZXW" }),
        };

        /// <summary>
        /// Each registered board gets one driver, whose factory builds a new MiscFlAlphaCore on
        /// every call.
        /// </summary>
        public static readonly IOnboardKeymapDriver[] Drivers = Boards
            .Where(b => b.Registered)
            .Select(b => (IOnboardKeymapDriver)new MiscOnboard(b, () => new MiscFlAlphaCore(b)))
            .ToArray();

        /// <summary>
        /// Any id not listed, including a misspelled one, falls to the default branch and comes
        /// back Unsupported with the HW108 reason. Only the Flash68 pair uses Direct slots, and
        /// only Alpha75 opens four profiles.
        /// </summary>
        public static MiscFlAlphaSpec Spec(string id)
        {
            switch (id)
            {
                case "fl-alpha75he":
                case "fl-alpha75he-fb93":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KAlpha75, MaxProfiles = 4, ProbeInfo = true };
                case "rk-k99":
                case "rk-k99-a049":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KRkK99, MaxProfiles = 1, ProbeInfo = true };
                case "rk-r87prov2":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KR87, MaxProfiles = 1, ProbeInfo = true };
                case "hacker75m":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KHacker, MaxProfiles = 1, ProbeInfo = true };
                case "agx60":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KAgx60, MaxProfiles = 1, ProbeInfo = true };
                case "vgn-flash68":
                case "vgn-flash68-2011":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.Direct, Keys = KFlash68, MaxProfiles = 1, ProbeInfo = true };
                case "qk60he":
                case "qk60he-2011":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KQk60, MaxProfiles = 1, ProbeInfo = true };
                case "nuphy-halo65he":
                case "nuphy-halo65he-6113":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KHalo65, MaxProfiles = 1, ProbeInfo = true };
                case "nuphy-wh80":
                case "nuphy-wh80-6139":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KWh80, MaxProfiles = 1, ProbeInfo = true };
                case "nuphy-air60he":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KAir60, MaxProfiles = 1, ProbeInfo = true };
                case "kzzi-k98v2-glw":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KK98Glw, MaxProfiles = 1, ProbeInfo = true };
                case "kzzi-k75v2-glw":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.From07, Keys = KK75Glw, MaxProfiles = 1, ProbeInfo = true };
                case "vgn-flash68-2009":
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.Unsupported, Why = "Flash68+ 的键位布局没导出,键号对不上", Keys = KFlash68 };
                default:
                    return new MiscFlAlphaSpec { Slots = MiscFlAlphaSlots.Unsupported, Why = "赤暴 HW108 的键表布局还没确认(疑似两层交错 768 字节)" };
            }
        }

        // === 自检 ===

        public static List<string> SelfTest()
        {
            var bad = new List<string>();
            void eq(byte[] a, byte[] head, string what)
            {
                // Packets are compared at their full 64 bytes, with the expected header padded
                // with zeros; a null packet also fails.
                var full = new byte[64];
                head.CopyTo(full, 0);
                if (a == null || !a.SequenceEqual(full)) bad.Add(what + ": " + Hex(a));
            }
            eq(MiscFlAlphaProto.ReadPacket(0x08, 0, 56), Bytes(0x55, 0x08, 0, 56, 56, 0, 0, 0), "08 首包");
            eq(MiscFlAlphaProto.ReadPacket(0x03, 0, 32), Bytes(0x55, 0x03, 0, 32, 32), "03 固件信息");
            // Addresses are linear: LayerBase(profile, layer) is profile*2048 + layer*512. Layer 2
            // of profile 0 therefore starts at 1024, and its second packet reads from 1080, sent
            // little-endian as 56, 4. Byte 3 is the low byte of the sum of bytes 4 onward: 56 + 56
            // + 4 = 116.
            eq(MiscFlAlphaProto.ReadPacket(0x07, MiscFlAlphaProto.LayerBase(0, 2) + 56, 56), Bytes(0x55, 0x07, 0, 116, 56, 56, 4, 0), "07 层 2 第二包");
            eq(MiscFlAlphaProto.ReadPacket(0x0C, 2048, 56), Bytes(0x55, 0x0C, 0, 64, 56, 0, 8, 0), "0C 配置 1 宏首包");
            // A layer holds 128 three-byte cells, which is 384 bytes, read as six 56-byte packets
            // plus a 48-byte tail at 336. Profile 3 layer 3 starts at 7680, so this tail sits at
            // 8016 (80 + 31*256) and its checksum is 48 + 80 + 31 = 159.
            eq(MiscFlAlphaProto.ReadPacket(0x08, MiscFlAlphaProto.LayerBase(3, 3) + 336, 48), Bytes(0x55, 0x08, 0, 159, 48, 80, 31, 0), "08 配置 3 层 3 末包");
            // A single-key write sends length 3 and that cell's own offset; key 3 of profile 0
            // layer 0 sits at byte 9. Checksum: 3 + 9 + 0x10 + 1 = 29.
            eq(MiscFlAlphaProto.WriteKeyPacket(0, 0, 3, Bytes(0x10, 1, 0)), Bytes(0x55, 0x09, 0, 29, 3, 9, 0, 0, 16, 1, 0), "09 单键写");
            // This is the highest cell: 7680 + 127*3 = 8061 (125 + 31*256). The checksum is 3 +
            // 125 + 31 + 0x30 + 0xE2 = 433, which wraps to 177.
            eq(MiscFlAlphaProto.WriteKeyPacket(3, 3, 127, Bytes(0x30, 0xE2, 0)), Bytes(0x55, 0x09, 0, 177, 3, 125, 31, 0, 0x30, 0xE2, 0), "09 配置 3 层 3 键 127 静音");
            // KeyOffset adds key*3 to LayerBase: 2048 + 1024 + 15 = 3087.
            if (MiscFlAlphaProto.KeyOffset(1, 2, 5) != 3087) bad.Add("KeyOffset");
            // === 命令白名单 ===
            var reads = new[] { 0x03, 0x07, 0x08, 0x0C };
            var cmds = new[] { 0x03, 0x07, 0x08, 0x09, 0x0C };
            // Every command byte is probed. Only 03, 07, 08 and 0C build read packets, and CmdOK
            // additionally admits 0x09, which is never sent as a read.
            for (int c = 0; c < 256; c++)
            {
                // 0x03 is probed with 32 bytes because it refuses any other length.
                var inReq = MiscFlAlphaProto.ReadPacket((byte)c, 0, c == 3 ? 32 : 8) != null;
                if (reads.Contains(c) != inReq) { if (reads.Contains(c)) bad.Add($"只读命令 {c:X2} 被拦"); else bad.Add($"命令 {c:X2} 能当读发"); }
                var inWr = MiscFlAlphaProto.CmdOK((byte)c);
                if (inWr != cmds.Contains(c)) bad.Add($"命令 {c:X2} 白名单不对");
            }
            // Each of these bytes must be refused by CmdOK and also listed in Forbidden.
            foreach (var c in new byte[] { 0xEE, 0x04, 0x06, 0x0b, 0x0d, 0x0e, 0x5f, 0x80, 0xDD })
                if (MiscFlAlphaProto.CmdOK(c) || !MiscFlAlphaProto.Forbidden.Contains(c)) bad.Add($"黑名单 {c:X2}");
            // 0x09 不能走读包
            if (MiscFlAlphaProto.ReadPacket(0x09, 0, 3) != null) bad.Add("09 当读发了");
            // === 读包几何 ===
            if (MiscFlAlphaProto.ReadPacket(0x08, 8137, 56) != null) bad.Add("08 越过 8192");
            // The whole map ends at 8192, so a read may end exactly there (8136 + 56) but not one
            // byte past it.
            if (MiscFlAlphaProto.ReadPacket(0x08, 8136, 56) == null) bad.Add("08 末包被拦");
            // The read length must be 1 to 56 and the offset must not be negative.
            if (MiscFlAlphaProto.ReadPacket(0x08, 0, 57) != null || MiscFlAlphaProto.ReadPacket(0x08, 0, 0) != null || MiscFlAlphaProto.ReadPacket(0x08, -1, 8) != null) bad.Add("08 长度 / 偏移没拦");
            // Command 0x03 is accepted only as a 32-byte read from offset 0.
            if (MiscFlAlphaProto.ReadPacket(0x03, 0, 8) != null || MiscFlAlphaProto.ReadPacket(0x03, 3, 32) != null) bad.Add("03 参数没拦");
            // === 写包越界 ===
            foreach (var (slot, ln, vi) in new[] { (4, 0, 0), (0, 4, 0), (0, 0, 128), (-1, 0, 0), (0, 0, -1) })
                if (MiscFlAlphaProto.WriteKeyPacket(slot, ln, vi, Bytes(0x10, 0, 4)) != null) bad.Add($"09 越界 {slot}/{ln}/{vi}");
            // === 写入值白名单 ===
            foreach (var bad_ in new[] {
                Bytes(0xF0, 0xFF, 0x01),
                Bytes(0x10, 0xFF, 0x00),
                Bytes(0x70, 0x01, 0x00),
                Bytes(0, 0, 0), Bytes(0x10, 0x00, 0xE8), Bytes(0x90, 0x01, 0x02), Bytes(0x40, 0x01, 0x00), Bytes(0x80, 0x00, 0x00), Bytes(0xE0, 0x00, 0x00), Bytes(0xFF, 0xFF, 0xFF), Bytes(0x10, 0x00, 0x04, 0x00) })
                if (MiscFlAlphaProto.WriteKeyPacket(0, 0, 0, bad_) != null) bad.Add("值 " + Hex(bad_) + " 没拦");
            // Writes accept only three-byte 0x10 cells with a modifier below 0xFF and a code up to
            // 231, plus 0x30 media cells. 10 00 E8 fails because 232 is past 231.
            foreach (var ok in new[] { Bytes(0x10, 0, 4), Bytes(0x10, 0, 0), Bytes(0x10, 2, 0), Bytes(0x10, 9, 6), Bytes(0x30, 0xE9, 0), Bytes(0x30, 0x23, 2) })
                if (MiscFlAlphaProto.WriteKeyPacket(0, 0, 0, ok) == null) bad.Add("值 " + Hex(ok) + " 被拦");
            // === 分块回写 ===
            var kls768 = Enumerable.Range(0, 128).Select(_ => Bytes(0x10, 0, 4)).ToArray();
            kls768[5] = Bytes(0xF0, 0xFF, 0x01); kls768[41] = Bytes(0x70, 0x02, 0); // Fn 格和宏格
            var want = kls768.Select(x => (byte[])x.Clone()).ToArray(); // 特殊格要原样带回
            want[0] = Bytes(0x10, 0, 5); want[40] = Bytes(0x30, 0xE2, 0); want[127] = Bytes(0x10, 0, 0);
            // Writes use the same 56-byte grid as reads, and only packets that hold a changed cell
            // are sent. Cell 0 is in packet 0 (512). Cell 40, at byte 120, falls in packet 2 (512
            // + 112 = 624). Cell 127, at byte 381, falls in the 48-byte tail (512 + 336 = 848).
            // Because 56 is not a multiple of 3, a cell can straddle two packets.
            var chunks = MiscFlAlphaProto.ChunkPackets(0, 1, kls768, want);
            if (chunks != null)
            {
                var offs = chunks.Select(x => x[5] | (x[6] << 8)).ToArray();
                var flens = chunks.Select(x => (int)x[4]).ToArray();
                if (!offs.SequenceEqual(new[] { 512, 624, 848 }) || !flens.SequenceEqual(new[] { 56, 56, 48 })) bad.Add("分块偏移 " + string.Join(",", offs) + " 长度 " + string.Join(",", flens));
                if (chunks.Any(x => x[1] != 0x09 || x[0] != 0x55 || x[3] != (byte)(x.Skip(4).Sum(b => b) & 0xFF))) bad.Add("分块包头 / 校验");
                // A packet carries every cell in its span, so the untouched Fn cell 5, at payload
                // byte 15, must go back with exactly the value that was read.
                if (!chunks[0].Skip(8).Take(6).SequenceEqual(Bytes(0x10, 0, 5, 0x10, 0, 4)) || !chunks[0].Skip(23).Take(3).SequenceEqual(Bytes(0xF0, 0xFF, 0x01))) bad.Add("分块内容(特殊格要原样带回)");
                if (!chunks[1].Skip(16).Take(3).SequenceEqual(Bytes(0x30, 0xE2, 0)) || !chunks[2].Skip(53).Take(3).SequenceEqual(Bytes(0x10, 0, 0))) bad.Add("分块内容 2");
            }
            else bad.Add("分块回写被拦");
            // 守卫:原值不是键的格不能改
            var tweaked = (byte[][])want.Clone(); tweaked[5] = Bytes(0x10, 0, 4);
            // Changing a cell whose read value is not an ordinary key, such as Fn or a macro,
            // makes the whole call return null rather than skipping that one cell.
            if (MiscFlAlphaProto.ChunkPackets(0, 0, kls768, tweaked) != null) bad.Add("分块改了 Fn 格没拦");
            tweaked = (byte[][])want.Clone(); tweaked[41] = Bytes(0x70, 0x03, 0);
            if (MiscFlAlphaProto.ChunkPackets(0, 0, kls768, tweaked) != null) bad.Add("分块改了宏格没拦");
            if (MiscFlAlphaProto.ChunkPackets(4, 0, kls768, want) != null || MiscFlAlphaProto.ChunkPackets(0, 0, kls768.Take(127).ToArray(), want) != null) bad.Add("分块越界没拦");
            // An unchanged table gives an empty list, not null, so an empty list means nothing to
            // send and null means refused.
            if (MiscFlAlphaProto.ChunkPackets(0, 0, kls768, kls768)?.Count != 0) bad.Add("没改也发了块");
            // === 应答匹配 ===
            var any = Bytes(0xAA, 0x08, 0x00, 0x00, 0x38, 0x38, 0x04, 0x00).Concat(new byte[56]).ToArray();
            // A read reply starts with 0xAA and must echo the command, the length in byte 4 and
            // the offset in bytes 5–6 (56 + 4*256 = 1080). It must also be full-sized, so a
            // 10-byte reply fails.
            if (!MiscFlAlphaProto.Matches(any, 0x08, 1080, 56, true)) bad.Add("应答匹配");
            // 长度 / 命令 / 偏移不对都不算匹配
            if (MiscFlAlphaProto.Matches(any, 0x08, 1080, 48, true) || MiscFlAlphaProto.Matches(any, 0x07, 1080, 56, true) || MiscFlAlphaProto.Matches(any, 0x08, 56, 56, true)) bad.Add("对不上的应答被当成匹配");
            if (MiscFlAlphaProto.Matches(Bytes(0xAA, 0x08, 0, 0, 56, 56, 4, 0, 1, 2), 0x08, 1080, 56, true)) bad.Add("短包被当成匹配");
            // 写应答,自发的包不算应答
            if (!MiscFlAlphaProto.Matches(Bytes(0xAA, 0x09, 0, 0, 3, 9, 0, 0), 0x09, 9, 3, false) || MiscFlAlphaProto.Matches(Bytes(0x55, 0x09, 0, 0, 3, 9, 0, 0), 0x09, 9, 3, false)) bad.Add("写应答匹配");
            // === 键表解码 ===
            Func<byte[], MKKey> tomk = MiscFlAlphaProto.ToMK;
            // 10 FF 00 decodes to Fn (type 0xF0), the same as a raw F0 cell. All-zero and all-FF
            // cells decode to Empty. An unknown type such as 0x90 becomes type 0xFB carrying the
            // raw type and the second byte. A key code of 0xF0 decodes as not editable.
            if (tomk(Bytes(0x10, 0xFF, 0)).Type != 0xF0 || tomk(Bytes(0xF0, 0xFF, 1)).Type != 0xF0 || tomk(Bytes(0x70, 3, 0)) != new MKKey(0x70, 3, 0) || tomk(Bytes(0, 0, 0)) != MKKey.Empty || tomk(Bytes(0xFF, 0xFF, 0xFF)) != MKKey.Empty || tomk(Bytes(0x90, 0x01, 0x02)) != new MKKey(0xFB, 0x90, 1) || tomk(Bytes(0x10, 0, 0xF0)).Editable)
                bad.Add("特殊键解码");
            // The wire order is type, modifier bits, key code, but MKKey.Key takes the code first:
            // 10 02 00 decodes to Key(0, 2), and Key(41, 8) encodes to 10 08 29.
            if (tomk(Bytes(0x10, 2, 0)) != MKKey.Key(0, 2) || tomk(Bytes(0x30, 0xE2, 0)) != MKKey.Media(0xE2) || tomk(Bytes(0x10, 0, 0)) != MKKey.Disabled)
                bad.Add("普通键解码");
            // 反解:全部合法格先解码再编码必须一致
            int rt = 0;
            // Every 0x10 cell with a modifier byte below 0xFF and a code up to 231 must survive
            // ToMK followed by FromMK. 0xFF is left out because it decodes as Fn, and codes past
            // 231 are not editable.
            for (int kt = 0; kt < 255; kt++) for (int k2 = 0; k2 <= 231; k2++)
            {
                var edit = Bytes(0x10, kt, k2);
                if (MiscFlAlphaProto.FromMK(tomk(edit)) is byte[] back ? !back.SequenceEqual(edit) : true) rt++;
            }
            // Media cells must round-trip for all 65536 byte pairs, not only for the values the
            // editor produces.
            for (int k1 = 0; k1 < 256; k1++) for (int k2 = 0; k2 < 256; k2++)
            {
                var edit = Bytes(0x30, k1, k2);
                if (MiscFlAlphaProto.FromMK(tomk(edit)) is byte[] back ? !back.SequenceEqual(edit) : true) rt++;
            }
            if (rt > 0) bad.Add($"FromMK(ToMK(x)) != x 共 {rt} 个");
            // 可改的格来回编码必须一致
            for (int kt = 0; kt < 256; kt++) foreach (var edit in new[] { Bytes(kt, 0, 4), Bytes(kt, 0xFF, 0) })
            {
                // Only cells that decode as Editable must round-trip; for the rest, a null from
                // FromMK is accepted.
                var v = tomk(edit);
                if (v.Editable && (MiscFlAlphaProto.FromMK(tomk(edit)) is byte[] back ? !back.SequenceEqual(edit) : true))
                    bad.Add("可改格来回不一致 " + Hex(edit));
            }
            // Fn, macro, Empty and the 10 FF 00 form must never encode, which keeps them from
            // being written back.
            if (MiscFlAlphaProto.FromMK(new MKKey(0xF0, 0xFF, 1)) != null || MiscFlAlphaProto.FromMK(new MKKey(0x70, 1, 0)) != null || MiscFlAlphaProto.FromMK(MKKey.Empty) != null || MiscFlAlphaProto.FromMK(new MKKey(0x10, 0xFF, 0)) != null)
                bad.Add("特殊键能编码");
            if ((MiscFlAlphaProto.FromMK(MKKey.Disabled) is byte[] e0 ? !e0.SequenceEqual(Bytes(0x10, 0, 0)) : true)
                || (MiscFlAlphaProto.FromMK(MKKey.Key(41, 8)) is byte[] e1 ? !e1.SequenceEqual(Bytes(0x10, 8, 41)) : true)
                || (MiscFlAlphaProto.FromMK(MKKey.Media(233)) is byte[] e2 ? !e2.SequenceEqual(Bytes(0x30, 233, 0)) : true))
                bad.Add("编码");
            // === 槽号 ===
            var lls256 = Enumerable.Range(0, 128).Select(_ => Bytes(0, 0, 0)).ToArray();
            lls256[0] = Bytes(0x10, 0, 41); // ESC
            lls256[1] = Bytes(0x10, 0, 4);  // A
            lls256[2] = Bytes(0x10, 0, 57); // 大写锁定
            lls256[9] = Bytes(0x10, 0, 57); // 第二颗大写锁定
            lls256[4] = Bytes(0x10, 2, 0);
            lls256[5] = Bytes(0x10, 0xFF, 0);
            lls256[6] = Bytes(0x10, 0x40, 0);
            lls256[3] = Bytes(0x10, 3, 0);
            // The list holds pairs of layout slot and expected key code. Modifier-only cells count
            // for their modifier code: 225 finds 10 02 00 in cell 4 and 230 finds 10 40 00 in cell
            // 6, while 255 finds the Fn cell. Cell 3, with two modifier bits set, matches nothing.
            var slots = MiscFlAlphaProto.SlotsFrom07(lls256, new[] { 31, 41, 7, 4, 9, 57, 50, 225, 22, 255, 60, 230, 61, 5 });
            // Code 57 sits in both cell 2 and cell 9. Slot 9 still gets cell 9, while slot 8
            // asking for 57 gets nothing, so a repeated code is resolved only when the slot number
            // is itself one of the matching cells. The expected totals are 6 matches out of 7
            // pairs.
            var want256 = new Dictionary<int, int> { [31] = 0, [7] = 1, [9] = 9, [50] = 4, [22] = 5, [60] = 6 };
            if (slots.Item1.Count != want256.Count || want256.Any(kv => !slots.Item1.TryGetValue(kv.Key, out var got) || got != kv.Value) || slots.Item2 != 6 || slots.Item3 != 7 || !slots.Item4)
                bad.Add("07 配槽号");
            if (MiscFlAlphaProto.SlotsFrom07(lls256, new[] { 8, 57 }).Item1.ContainsKey(8))
                bad.Add("同码多格时乱配");
            // When two slots ask for the same code, only one mapping is kept, so one device cell
            // never serves two slots.
            if (MiscFlAlphaProto.SlotsFrom07(lls256, new[] { 1, 4, 2, 4 }).Item1.Count != 1)
                bad.Add("同一设备键号配给了两个槽");
            // DirectHits counts only cells whose index equals the slot and whose code matches.
            // Cells 0 and 1 match; cell 2 holds 57, not 5.
            if (MiscFlAlphaProto.DirectHits(lls256, new[] { 0, 41, 1, 4, 2, 5 }) != 2)
                bad.Add("直配对照");
            // All-zero and all-FF reads must not pass as key tables.
            if (!MiscFlAlphaProto.LooksLikeKeys(kls768)
                || MiscFlAlphaProto.LooksLikeKeys(Enumerable.Range(0, 18).Select(_ => Bytes(0, 0, 0)).ToArray())
                || MiscFlAlphaProto.LooksLikeKeys(Enumerable.Range(0, 18).Select(_ => Bytes(0xFF, 0xFF, 0xFF)).ToArray())) bad.Add("像不像键表");
            // 不够一格的尾巴丢掉,只保留完整格
            var sp = MiscFlAlphaProto.Split(Bytes(1, 2, 3, 4, 5, 6, 7));
            if (sp.Length != 2 || !sp[0].SequenceEqual(Bytes(1, 2, 3)) || !sp[1].SequenceEqual(Bytes(4, 5, 6))) bad.Add("Split");
            // === 全部已支持板的键表布局 ===
            int? lk(int[] cs, int slot) { for (int i = 0; i + 1 < cs.Length; i += 2) if (cs[i] == slot) return cs[i + 1]; return null; }
            // Each table is checked for where Escape (0x29) and Fn sit, and for its length, which
            // is twice the entry count: 166 means 83 keys.
            if (lk(KAlpha75, 31) != 0x29 || lk(KAlpha75, 22) != 0xFF || KAlpha75.Length != 166) bad.Add("Alpha75 键表");
            if (lk(KRkK99, 0) != 0x29 || lk(KRkK99, 101) != 0xFF || KRkK99.Length != 202) bad.Add("RK K99 键表");
            if (lk(KR87, 0) != 0x29 || lk(KR87, 81) != 0xFF || KR87.Length != 174) bad.Add("R87 键表");
            if (lk(KHacker, 0) != 0x29 || lk(KHacker, 76) != 0xFF || KHacker.Length != 160) bad.Add("Hacker75M 键表");
            if (lk(KAgx60, 0) != 0x29 || lk(KAgx60, 67) != 0xFF || KAgx60.Length != 122) bad.Add("AGX60 键表");
            if (lk(KFlash68, 22) != 0x29 || lk(KFlash68, 43) != 0xFF || lk(KFlash68, 34) != 0x28 || KFlash68.Length != 134) bad.Add("Flash68 键表");
            if (lk(KQk60, 0) != 0x29 || lk(KQk60, 60) != 0xFF || KQk60.Length != 122) bad.Add("QK60 HE 键表");
            if (lk(KHalo65, 45) != 0x29 || lk(KHalo65, 7) != 0xFF || lk(KHalo65, 69) != 0x2C || lk(KHalo65, 62) != 0x52 || KHalo65.Length != 134) bad.Add("Halo65 HE 键表");
            if (lk(KWh80, 9) != 0x29 || lk(KWh80, 82) != 0xFF || lk(KWh80, 21) != 0x3A || lk(KWh80, 46) != 0x2C || KWh80.Length != 166) bad.Add("WH80 键表");
            if (lk(KAir60, 0) != 0x29 || lk(KAir60, 60) != 0xFF || KAir60.Length != 122) bad.Add("Air60 HE 键表");
            if (lk(KK98Glw, 0) != 0x29 || lk(KK98Glw, 101) != 0xFF || KK98Glw.Length != 196) bad.Add("K98 V2 GLW 键表");
            if (lk(KK75Glw, 0) != 0x29 || lk(KK75Glw, 59) != 0xFF || KK75Glw.Length != 164) bad.Add("K75 V2 GLW 键表");
            foreach (var ks in new[] { KAlpha75, KRkK99, KR87, KHacker, KAgx60, KFlash68, KQk60, KHalo65, KWh80, KAir60, KK98Glw, KK75Glw })
            {
                var ss = Enumerable.Range(0, ks.Length / 2).Select(j => ks[2 * j]).ToArray(); // 偶数下标是槽号
                if (ss.Distinct().Count() != ss.Length || ss.Any(x => x < 0 || x >= 128)) bad.Add("键表槽号重复 / 越界");
            }
            // === 板子表 ===
            if (Boards.Select(b => b.Id).Distinct().Count() != Boards.Length) bad.Add("板子 id 重复");
            foreach (var b in Boards)
            {
                if (!b.Title.EndsWith("(实验)")) bad.Add(b.Id + " 标题没带(实验)");
                if (b.Id.Contains("-factory") || b.Id.Contains("-before-") || b.Id.Contains('/')) bad.Add(b.Id + " id 不合法");
                if (b.Registered && b.Confidence < 55) bad.Add(b.Id + " 把握不够还注册了");
                if (b.Pause.Length == 0 || b.UsagePage != 1 || b.Usage != 0 || b.MinReport != 64) bad.Add(b.Id + " 接口 / 挂起");
                // Registering a board requires a Spec case that is not Unsupported.
                if (b.Registered && Spec(b.Id).Slots == MiscFlAlphaSlots.Unsupported) bad.Add(b.Id + " 注册了却不支持");
                if (b.Vid == 0x3837 || b.Vid == 0x41E4) bad.Add(b.Id + " 迈从的板子不归这组");
            }
            if (Boards.First(b => b.Id == "readson-hw108").Registered) bad.Add("HW108 不该注册");
            if (Boards.First(b => b.Id == "vgn-flash68-2009").Registered) bad.Add("Flash68+ 不该注册");
            if (Drivers.Length != Boards.Count(b => b.Registered)) bad.Add("Drivers 数量");
            var objInterface = Boards.Where(b => b.Vid == 0x19F5).Select(b => b.Pid).OrderBy(x => x).ToArray();
            // This is the sorted list of every 0x19F5 PID; it must be updated whenever such a
            // board is added or removed.
            if (!objInterface.SequenceEqual(new[] { 0x2011, 0x6112, 0x6113, 0x6139, 0xA011, 0xA01B, 0xA01C, 0xA021, 0xA02D, 0xA049, 0xFB84, 0xFB8A, 0xFB93, 0xFC20, 0xFEE0 }))
                bad.Add("19F5 PID 列表");
            // These 0x19F5 PIDs belong to another driver and must never be claimed here.
            var nuphyHw = new HashSet<int> { 0x1036, 0x1037, 0x1028, 0x102B };
            foreach (var b in Boards)
                if (b.Vid == 0x19F5 && nuphyHw.Contains(b.Pid)) bad.Add($"{b.Pid:X4} 撞了 NuPhyIo");
            // 19F5 本体的禁发命令
            foreach (var c in new byte[] { 0xEE, 0x5f, 0xA8, 0xA9, 0xB1, 0x80, 0x81, 0x82, 0x83, 0x84, 0x06, 0x0E, 0x04 })
                if (MiscFlAlphaProto.CmdOK(c) || !MiscFlAlphaProto.Forbidden.Contains(c) || MiscFlAlphaProto.ReadPacket(c, 0, 8) != null)
                    bad.Add($"19F5 禁发 {c:X2} 没拦");
            // 新加的板子
            {
                foreach (var id in new[] { "qk60he", "qk60he-2011", "nuphy-halo65he", "nuphy-halo65he-6113", "nuphy-wh80", "nuphy-wh80-6139", "nuphy-air60he", "kzzi-k98v2-glw", "kzzi-k75v2-glw" })
                {
                    var bInfo = Boards.FirstOrDefault(x => x.Id == id);
                    if (bInfo == null) { bad.Add(id + " 没加"); continue; }
                    if (!bInfo.Registered || bInfo.Vid != 0x19F5) bad.Add(id + " 没注册 / VID 不对");
                    var spec = Spec(id);
                    // The new boards must pair slots through 0x07 reads and expose only profile 0.
                    if (spec.Slots != MiscFlAlphaSlots.From07 || spec.MaxProfiles != 1) bad.Add(id + " 槽号要 07 现配、只开放配置 0");
                    else
                    {
                        var nuphy = id.StartsWith("nuphy-");
                        // Ids starting with "nuphy-" must use the alternate layer names and have
                        // no Mac layers, and every board must have exactly four layer names.
                        if (nuphy != bInfo.LayerNames.SequenceEqual(MiscFlAlphaProto.NuPhyLayerNames) || nuphy != (bInfo.MacLayers.Length == 0) || bInfo.LayerNames.Length != 4) bad.Add(id + " 层名 / Mac 层");
                    }
                }
                // On 0x19F5:2011, the board is told apart by the product name QK60HE.
                if (!(Boards.FirstOrDefault(b => b.Id == "qk60he-2011")?.NameContains ?? new string[0]).SequenceEqual(new[] { "QK60HE" })) bad.Add("19F5:2011 共用 PID 要按产品名 QK60HE 认");
                if (Boards.Any(b => b.Vid == 0x373B)) bad.Add("NANO68 Arbiter 批没核对,不该加");
            }
            // An empty list means every check passed.
            return bad;
        }
    }
}
