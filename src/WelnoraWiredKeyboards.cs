using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery
{
    // WELNORA 系有线键盘共用 HID(VID_0C45&PID_800A / Usage FF13:0001)。这里按产品名分流,
    // 共用协议/路径放在 F98WiredLink,各型号挂各自键表
    static class F98Wired
    {
        public const int Vid = 0x0C45;      // MatrixSemi
        public const int Pid = 0x800A;
        public const uint Usage = 0xFF130001;
        public const string Product = "WELNORA-F98Pro V3";
        // 别的机型撞同一 VID/PID/Usage 时产品名不同:不能只按 Usage/VID 当 F98Pro V3 推
        public static readonly string[] Products = { "WELNORA-F98Pro V3", "WELNORA-F98Pro" };
        // 缓存「DevicePath→是 F98Pro V3 / 已告警未知名」,读不到名字时按已认过的路径判
        static readonly HashSet<string> knownF98 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both sets are guarded by the lock on knownF98. loggedNoName keeps the unreadable-name
        /// message to once per path per process.
        /// </summary>
        static readonly HashSet<string> loggedNoName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 读不到产品名的只认「之前读到且命中型号名单」的路径
        static void Log(string s) { try { string d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); System.IO.Directory.CreateDirectory(d); System.IO.File.AppendAllText(System.IO.Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [f98wired] {s}\n"); } catch { } }
        public static string ReadName(HidDevice d)
        {
            // Up to three attempts. A throw, a null, or an empty or all-whitespace name each count
            // as a miss. The name comes back trimmed, or null after three misses.
            for (int i = 0; i < 3; i++) { try { string s = (d.GetProductName() ?? "").Trim(); if (s.Length > 0) return s; } catch { } }
            return null;
        }
        public static bool IsF98(HidDevice d)
        {
            // An unreadable path becomes "", so all such devices share one cache entry.
            string path = ""; try { path = d.DevicePath ?? ""; } catch { }
            string name = ReadName(d);
            lock (knownF98)
            {
                if (name == null)
                {
                    // With no name, only a path already confirmed by name passes. An unseen path
                    // is refused rather than guessed, because other models share this
                    // VID/PID/Usage.
                    if (knownF98.Contains(path)) return true;
                    if (loggedNoName.Add(path)) Log("0C45:800A 读不到产品名,不当 F98Pro V3 推(撞号的 F108 Pro / S75 Pro 等认不出来);拔插一次或重开 Peldera 再试");
                    return false;
                }
                // Whole-name match that ignores case. "welnora-f98pro v3" passes; "WELNORA F98Pro" (no
                // hyphen) does not.
                bool ok = Products.Any(p => string.Equals(name, p, StringComparison.OrdinalIgnoreCase));
                // Paths are only added, never removed, so a confirmed path keeps passing for the
                // rest of the process while its name is unreadable.
                if (ok) knownF98.Add(path);
                return ok;
            }
        }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            {
                try
                {
                    // The sibling tests run before the descriptor parse. A throw on one device
                    // only skips that device, and the loop moves to the next.
                    if (!IsF98(d) || NOVA75.IsNova(d) || WelnoraS87Pro.IsS87(d) || WelnoraS75Pro.IsS75(d) || WelnoraF108Pro.IsF108(d) || WelnoraL99.IsL99(d) || WelnoraS98Pro.IsS98(d)) continue;
                    // Only the interface whose descriptor declares Usage is returned; the
                    // keyboard's other HID interfaces are skipped.
                    if (d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))) return d;
                }
                catch { }
            }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("f98_map.json");
    }

    static class NOVA75
    {
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("nova75_map.json");
        /// <summary>
        /// Any name containing NOVA75 in any case counts; an unreadable name does not.
        /// </summary>
        public static bool IsNova(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("NOVA75"); } catch { return false; } }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid))
                try { if (IsNova(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; } catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
    }

    static class WelnoraS87Pro
    {
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("welnora_s87pro_map.json");
        /// <summary>
        /// Substring test: any name containing S87 counts.
        /// </summary>
        public static bool IsS87(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("S87"); } catch { return false; } }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid))
                try { if (IsS87(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; } catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
    }

    static class WelnoraS75Pro
    {
        public const string Id = "welnora-s75pro";
        public const string Hint = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA S75Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准";
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("welnora_s75pro_map.json");
        /// <summary>
        /// Plain substring with no normalisation, so any name containing S75 in any case counts.
        /// </summary>
        public static bool IsS75(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("S75"); } catch { return false; } }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid))
                try { if (IsS75(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; } catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        /// <summary>
        /// Same link arguments as L99 and S98.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = Id, Title = "狼蛛 S75 Pro · 测试", P = "lights.welnora-s75pro.",
            DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
            MakeLink = () => new F98WiredLink(Find, Map.Keys, Id, 9, false, true, true, false, 8, true, 0.0, 0.0, true, false, false, null),
            Present = Present,
        };
    }

    static class WelnoraF108Pro
    {
        public const string Id = "welnora-f108pro";
        public const string Hint = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA F108Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准";
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("welnora_f108pro_map.json");
        public static bool IsF108(HidDevice d)
        {
            string name = F98Wired.ReadName(d);
            if (name == null) return false;
            // The name is upper-cased, then spaces, '-' and '_' are dropped, and the result must
            // be exact. "WELNORA F108 Pro" and "welnora_f108-pro" pass; "WELNORA F108 Pro V2" does not. An
            // unreadable name is false.
            return new string(name.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()) == "AULAF108PRO";
        }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid))
                try { if (IsF108(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; } catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        /// <summary>
        /// Differs from S75, L99 and S98 in three positional arguments: the seventh is false, the
        /// twelfth is 40.0 and the thirteenth is false.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = Id, Title = "狼蛛 F108 Pro · 测试", P = "lights.welnora-f108pro.",
            DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
            MakeLink = () => new F98WiredLink(Find, Map.Keys, Id, 9, false, true, false, false, 8, true, 0.0, 40.0, false, false, false, null),
            Present = Present,
        };
    }

    static class WelnoraL99
    {
        public const string Id = "welnora-l99";
        public const string Hint = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA L99 驱动；屏幕 Peldera 不控制；灯位不对请用校准";
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("welnora_l99_map.json");
        public static bool IsL99(HidDevice d)
        {
            string name = F98Wired.ReadName(d);
            if (name == null) return false;
            // The same normalisation, needing exactly AULAL99; "WELNORA L99 Pro" fails.
            return new string(name.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()) == "AULAL99";
        }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid))
                try { if (IsL99(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; } catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly Board Board = new Board
        {
            Id = Id, Title = "狼蛛 L99 · 测试", P = "lights.welnora-l99.",
            DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
            MakeLink = () => new F98WiredLink(Find, Map.Keys, Id, 9, false, true, true, false, 8, true, 0.0, 0.0, true, false, false, null),
            Present = Present,
        };
    }

    static class WelnoraS98Pro
    {
        public const string Id = "welnora-s98pro";
        public const string Hint = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA S98Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准";
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("welnora_s98pro_map.json");
        public static bool IsS98(HidDevice d)
        {
            string name = F98Wired.ReadName(d);
            if (name == null) return false;
            // Substring after normalisation: "WELNORA S98 Pro" becomes AULAS98PRO, which contains
            // S98.
            return new string(name.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()).Contains("S98");
        }
        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(F98Wired.Vid, F98Wired.Pid))
                try { if (IsS98(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(F98Wired.Usage))) return d; } catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly Board Board = new Board
        {
            Id = Id, Title = "狼蛛 S98 Pro · 测试", P = "lights.welnora-s98pro.",
            DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
            MakeLink = () => new F98WiredLink(Find, Map.Keys, Id, 9, false, true, true, false, 8, true, 0.0, 0.0, true, false, false, null),
            Present = Present,
        };
    }

}
