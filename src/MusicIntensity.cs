/*
 * Stores the music-mode sensitivity level in Settings as one of the names in Keys, and maps a
 * level name to a tuple of analysis parameters.
 */
using System;

namespace DeviceBattery
{
    /// <summary>音乐模式的灵敏度档位,存在设置里;每档对应一组分析参数。</summary>
    internal static class MusicIntensity
    {
        public const string Key = "lights.musicIntensity";
        public const bool Visible = false;
        public static readonly string[] Keys = { "soft", "std", "strong", "fast" };   // 从低到高
        private static volatile string cur;
        public static string Current => "soft";
        public static bool Fast => Current == "fast";

        /// <summary>
        /// Any name not in Keys, including null, becomes "soft". Analysis likewise falls back to
        /// the soft values (38, false, 2.2, 0.08) for unknown names, and "std" and "fast" share one
        /// set.
        /// </summary>
        private static string Norm(string v) => Array.IndexOf(Keys, v) < 0 ? "soft" : v;
        /// <summary>
        /// cur and the stored setting always receive the same normalized name.
        /// </summary>
        public static void Set(string v) { cur = Norm(v); Settings.Set(Key, cur); }

        /// <summary>(慢速系数, FILT 在, 降噪倍数, 均值秒)</summary>
        public static (double span, bool filt, double mul, double dur) Analysis(string k) => k switch
        {
            "std" or "fast" => (26, true, 4.0, 0.15),
            "strong"        => (20, true, 6.0, 0.25),
            _               => (38, false, 2.2, 0.08),   // soft
        };
    }
}
