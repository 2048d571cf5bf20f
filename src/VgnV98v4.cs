/*
 * Finds one keyboard model family over HID. Each Model carries the PID to search for, and a
 * product-name check rejects other devices on the same IDs. That check is cached per device path.
 * The key map loads once from a JSON file when the class initializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using HidSharp;
using HidSharp.Reports;
using NAudio.CoreAudioApi;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery
{
    // VGN V98Pro V4 系列:按 PID 找接口,产品名不对的不认
    internal static class VgnV98v4
    {
        public const int Vid = 0x391D;
        public static bool NameOk(string n)
        {
            // Spaces and case are ignored, so "V98 Pro v4" passes; an empty name passes as well.
            string s = (n ?? "").Replace(" ", "").ToUpperInvariant();
            return s.Length == 0 || s.Contains("V98PROV4");
        }
        // 产品名的判定按设备路径缓存
        private static bool NameOk(HidDevice d)
        {
            // Lookup, name read and store all run under one lock, so the product name of a path is
            // read once even with concurrent finds.
            lock (names)
            {
                if (names.TryGetValue(d.DevicePath, out var ok)) return ok;
                string n;
                // A device whose name cannot be read is accepted but not cached, so the read is
                // tried again on the next find.
                try { n = d.GetProductName(); }
                catch { return true; }
                return names[d.DevicePath] = NameOk(n);
            }
        }
        public static HidDevice Find(Model m)
        {
            // The HidDevice overload of NameOk is chosen as the filter delegate; the usage and
            // length are passed as they stand.
            return HidFind.Find(Vid, m.Pid, 0xFF600061u, 64, null, NameOk);
        }
        /// <summary>
        /// Any exception while searching reports the model as absent.
        /// </summary>
        public static bool Present(Model m) { try { return Find(m) != null; } catch { return false; } }
        public static readonly Model K8 = new Model(8203, 0x150000000001ul, "vgn-v98pro-v4", "V98Pro V4 8K");
        public static readonly Model K1 = new Model(8204, 0x160000000001ul, "vgn-v98pro-v4-1k", "V98Pro V4 1K");
        public static readonly Model Timi = new Model(8220, 0x150000000035ul, "vgn-v98pro-v4-timi", "V98Pro V4 TIMI");
        public static readonly (KeySlot[] Keys, int N, (int, int)[] Walls) Map = UnitMap.Load("vgn_v98pro_v4_map.json");
        /// <summary>
        /// Verdicts by device path; only NameOk adds entries, and none are ever removed.
        /// </summary>
        private static readonly Dictionary<string, bool> names = new Dictionary<string, bool>();
        public sealed record Model(int Pid, ulong Uuid, string Tag, string Name);
    }
}
