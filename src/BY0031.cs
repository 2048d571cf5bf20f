using System;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;

namespace DeviceBattery
{
    // ==============================================================
    // BY 0031 VID_258A&PID_010C 126 灯(型号 BY 0031),
    // 走 F87V1Link,键表沿用 F87V1.Keys。
    // ==============================================================
    static class BY0031
    {
        // 需有 ID 6 / 520 字节特性报告,型号 49 且 PSD 为 03 00 00 00 00 31
        public static HidDevice Find()
        {
            var d = F87V1.Find(); if (d == null) return null;
            // Any throw from the descriptor, model or PSD read means "not this board" rather than
            // an error.
            try
            {
                bool has520 = d.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == 6 && r.Length == 520);
                if (!has520) return null;
                // 49 is 0x31, the PSD's last byte.
                if (F87V1.Model(d) != 49) return null;
                // SequenceEqual also demands exactly six bytes, so a longer PSD with the same
                // prefix is rejected. A null PSD is refused before the comparison.
                var p = F87V1.Psd(d.DevicePath); if (p == null || !p.SequenceEqual(new byte[] { 3, 0, 0, 0, 0, 49 })) return null;
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// periodMs is 0.1 here, against 3.0 for F99 and GK80.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = "by-010c-0031", Title = "258A 0031 键盘 · 测试",
            P = "lights.by-010c-0031.", DeviceTag = "VID_258A&PID_010C",
            Keys = F87V1.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(Find, F87V1.Keys, "by-010c-0031", periodMs: 0.1),
            Present = () => Find() != null,
        };
    }
}
