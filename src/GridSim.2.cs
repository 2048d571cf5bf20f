/*
 * Base class for grid effects advanced in fixed steps. Subclasses supply Reset, Step and Draw, and
 * Frame calls them so that Step always advances by Dt however irregular the calls to Frame are.
 */
namespace DeviceBattery;

    /// <summary>热位模拟：按固定步长推进一个 6×19 网格，再画成颜色。</summary>
    internal abstract class GridSim {
        /// <summary>
        /// The fixed seed gives each instance the same random sequence after it is constructed.
        /// </summary>
        protected readonly Random Rnd = new(7);
        protected double SimT = double.NaN;    // 已经模拟到的时刻
        protected readonly double Dt;          // 模拟步长（秒）
        protected double Lag;                  // 当前帧 t 距上一个模拟点多少秒
        protected abstract void Reset();
        protected abstract void Step();
        protected abstract void Draw(RGB[,] g);
        protected GridSim(double dt) => Dt = dt;

        private double frameT = double.NaN;
        readonly RGB[,] frame = new RGB[6, 19];
        public RGB[,] Frame(double t) {
            // A repeated t returns the cached array unchanged, and callers share this one array,
            // which the next new t overwrites.
            if (t == frameT) return frame;
            // 时间走回头，或者跳得太远时重置，从 t 前 8 秒开始预演
            if (double.IsNaN(SimT) || t < SimT - 0.5 || t > SimT + 30) {
                Reset(); SimT = t - 8;
            }
            while (SimT + Dt <= t) { Step(); SimT += Dt; }
            // Lag lies in [0, Dt] and tells Draw how far t is past the last step.
            Lag = Math.Clamp(t - SimT, 0, Dt);
            // Cells Draw leaves untouched come out as the default color.
            Array.Clear(frame);
            Draw(frame);
            frameT = t;
            return frame;
        }
    }
