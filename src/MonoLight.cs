using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace DeviceBattery
{
    // 白光板键盘列表隐藏：按本机实测渲染给灯效评分，变化不够就藏。
    // 评分缓存在 lights.monoScores.<版本>，版本变化后重测。
    internal static class MonoLight
    {
        // 从 t=Base 起每 Step 取一帧，共 Frames 帧；评分低于 Threshold 视为变化不足。
        public const int Frames = 40;
        /// <summary>
        /// Samples t = 1000.0 to 1003.9.
        /// </summary>
        public const double Step = 0.1;
        public const double Base = 1000.0;
        public const double Threshold = 6;

        // 单灯亮度：max(255·min(1, 1.15·L)^0.8, 0.35·max(r,g,b))，L 为归一化亮度。
        public static byte Level(byte r, byte g, byte b)
        {
            double brt = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255;
            return (byte)Math.Clamp(Math.Round(Math.Max(255 * Math.Pow(Math.Min(1.0, 1.15 * brt), 0.8),
                0.35 * Math.Max(r, Math.Max(g, b))), MidpointRounding.AwayFromZero), 0, 255);
        }
        public static byte Level(byte[] rgb, int slot)
        {
            int i = slot * 3;
            // A slot past the end of the frame counts as 0.
            return i + 2 < rgb.Length ? Level(rgb[i], rgb[i + 1], rgb[i + 2]) : (byte)0;
        }
        public static bool Testable(ReactiveEffect r) => r.Ambient && !r.Music && !SkipNames.Contains(r.Name);

        // 取「帧内各灯亮度标准差」与「各灯随时间亮度标准差」两者平均值中的较大者。
        public static double Score(IReadOnlyList<byte[]> frames, KeySlot[] keys)
        {
            // Population deviation, clamped at 0 against rounding below zero.
            double Sd(double s, double q, int p) { var m = s / p; return Math.Sqrt(Math.Max(0, q / p - m * m)); }
            int K = keys.Length, n = frames.Count;
            // No keys or no frames scores 0.
            if (K == 0 || n == 0) return 0;
            var luma = new double[n, K];
            for (int i = 0; i < n; i++)
                for (int k = 0; k < K; k++) luma[i, k] = Level(frames[i], keys[k].Slot);
            double sum = 0, sumSq = 0;
            for (int f = 0; f < n; f++) { double s = 0, q = 0; for (int k = 0; k < K; k++) { s += luma[f, k]; q += luma[f, k] * luma[f, k]; } sum += Sd(s, q, K); }
            for (int k = 0; k < K; k++) { double s = 0, q = 0; for (int f = 0; f < n; f++) { s += luma[f, k]; q += luma[f, k] * luma[f, k]; } sumSq += Sd(s, q, n); }
            // Example: two keys flipping together between 0 and 255 give a per-frame deviation of
            // 0 and a per-key deviation of 127.5, so the score is 127.5.
            return Math.Max(sum / n, sumSq / K);
        }

        // 无按键输入时的环境渲染帧序列。
        public static List<byte[]> RenderFrames(ReactiveEffect r, KeySlot[] keys)
        {
            var w = new List<byte[]>(Frames);
            var none = new List<Press>();
            var noneIdx = new HashSet<int>();
            for (int i = 0; i < Frames; i++)
            {
                double t = Base + i * Step;
                w.Add(r.RenderT != null ? r.RenderT(t, 1, keys, default)
                                        : r.Render(t, none, noneIdx, 1, keys));
            }
            return w;
        }
        public static double ScoreEffect(ReactiveEffect r, KeySlot[] keys) => Score(RenderFrames(r, keys), keys);

        // 动图按同样的时间步取当时应显示的帧，再按同一方法评分。
        public static double ScoreGif(GifEffect g, KeySlot[] keys)
        {
            var cur = g.Sample(default, keys, false);
            if (cur.Count == 0) return 0;
            double period = 0;
            // Frames beyond the delay array reuse the last delay.
            for (int i = 0; i < cur.Count; i++) period += g.Delays[Math.Min(i, g.Delays.Length - 1)];

            var r = new List<byte[]>(Frames);
            for (int j = 0; j < Frames; j++)
            {
                // Time wraps at the summed delays. A zero period always shows the first frame.
                double tag = period > 0 ? j * Step % period : 0;
                int k = 0;
                for (; k < cur.Count - 1; k++)
                {
                    double fd = g.Delays[Math.Min(k, g.Delays.Length - 1)];
                    if (tag < fd) break;
                    tag -= fd;
                }
                r.Add(cur[k]);
            }
            return Score(r, keys);
        }

        static readonly object lk = new object();
        static Dictionary<string, double> scores;
        static bool running;
        public static readonly HashSet<string> Keep = new() { "r:纯白" };
        static readonly HashSet<string> SkipGroups = new() { "音乐律动", "复古小游戏" };
        static readonly HashSet<string> SkipNames = ReactiveEffect.AmbientGroups
            .Where(g => SkipGroups.Contains(g.Item1)).SelectMany(g => g.Item2).ToHashSet();
        /// <summary>
        /// Uses the three-part assembly version. Without a version it is "0".
        /// </summary>
        static readonly string Ver = typeof(MonoLight).Assembly.GetName().Version?.ToString(3) ?? "0";
        static string CacheKey => "lights.monoScores." + Ver;
        // 只留当前版本的评分缓存。
        static void PruneOld()
        {
            string keep = CacheKey;
            Settings.RemoveWhere(k => k.StartsWith("lights.monoScores.", StringComparison.Ordinal) && k != keep);
        }

        public static event Action Updated;
        static Dictionary<string, double> Scores
        {
            get
            {
                if (scores is not null) return scores;
                // Bad or "null" JSON leaves scores null, which becomes an empty map.
                try { scores = JsonSerializer.Deserialize<Dictionary<string, double>>(Settings.String(CacheKey) ?? "{}"); } catch { }
                try { PruneOld(); } catch { }
                return scores ??= new Dictionary<string, double>();
            }
        }
        public static bool Hidden(string id)
        {
            if (Keep.Contains(id)) return false;
            lock (lk) return Scores.TryGetValue(id, out var s) && s < Threshold;
        }
        public static bool Known(string id) { lock (lk) return Scores.ContainsKey(id); }

        public static void Ensure(IList<(string id, Func<double> test)> todo)
        {
            lock (lk)
            {
                // Only one worker runs at a time. Ids requested while it runs are dropped here,
                // but they stay unscored, so a later call picks them up.
                todo = todo.Where(t => !Scores.ContainsKey(t.id)).ToList();
                if (todo.Count == 0 || running) return;
                running = true;
            }
            new Thread(() =>
            {
                foreach (var (id, test) in todo)
                {
                    // 999 is at or above Threshold, so an effect that fails to render stays
                    // visible.
                    double s; try { s = test(); } catch { s = 999; } // 渲染异常按最高分记
                    lock (lk) Scores[id] = Math.Round(s, 2);
                }
                try
                {
                    string json;
                    // running is cleared before the settings write, so a new worker may start
                    // while this one is still saving.
                    lock (lk) { json = JsonSerializer.Serialize(Scores); running = false; }
                    try { PruneOld(); } catch { }
                    Settings.Set(CacheKey, json);
                    Updated?.Invoke();
                }
                catch (Exception e) { lock (lk) running = false; CrashGuard.Report("白光板灯效评分线程出错(接着跑)", e, false); }
            }) { IsBackground = true, Name = "mono-score", Priority = ThreadPriority.BelowNormal }.Start();
        }


        // 只记一次被隐藏的灯效。
        static bool logged;
        public static void LogOnce(IEnumerable<string> ids)
        {
            string line;
            lock (lk)
            {
                // Set even when nothing is hidden, so only the first call ever writes.
                if (logged) return; logged = true;
                var hidden = ids.Distinct()
                    .Where(id => !Keep.Contains(id) && Scores.TryGetValue(id, out var s) && s < Threshold)
                    .Select(id => id[2..] + "(" + Scores[id].ToString("0.0") + ")").ToList();
                line = $"[mono] 白光键盘列表隐藏 {hidden.Count} 个(score<{Threshold}):" + string.Join("、", hidden);
            }
            try { var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {line}\n"); } catch { }
        }
    }
}
