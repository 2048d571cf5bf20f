/*
 * Keeps, for each key usage, the latest time it was seen by the hook and the latest raw down and
 * raw up times. From these it answers two questions by returning a reason string, or null when
 * nothing looks wrong. FreshPress asks whether a new press suggests a release was lost. LayerStale
 * asks whether a layer key that is thought to be held has really been released.
 */
using System.Collections.Generic;

namespace DeviceBattery
{
    /// <summary>钩子和 Raw Input 追踪按键状态的判定，从 KMInput 挪出来只是为了能在 Tests 里单测。</summary>
    internal sealed class KMKeyWatch
    {
        private readonly Dictionary<int, double> hookAt = new Dictionary<int, double>();
        private readonly Dictionary<int, double> rawDownAt = new Dictionary<int, double>();
        private readonly Dictionary<int, double> rawUpAt = new Dictionary<int, double>();
        /// <summary>
        /// The usage of the latest hook press that was not a repeat; 0 means none, and Forget
        /// resets it to 0 for that key.
        /// </summary>
        private int lastDown;

        /// <summary>连发的最长间隔,超过就认为连发断了。</summary>
        public const double RepGap = 1.5;

        /// <summary>钩子和 Raw Input 都没有层键的消息时,等多久再认定是卡了。</summary>
        public const double RawlessTimeout = 20.0;

        public void Hook(int u, bool down, bool rep, double now)
        {
            hookAt[u] = now;
            if (down && !rep) lastDown = u;
        }

        /// <summary>只 up=true 才记松开,其余记为按下。</summary>
        public void Raw(int u, bool up, double now)
        {
            if (u != 0) (up ? rawUpAt : rawDownAt)[u] = now;
        }

        public void Forget(int u)
        {
            hookAt.Remove(u);
            if (lastDown == u) lastDown = 0;
        }

        /// <summary>每一次新按下都记一行会刷屏,所以只在"好像出问题了"时记。</summary>
        public string FreshPress(int u, double now)
        {
            if (!hookAt.TryGetValue(u, out double h)) return null;
            if (rawUpAt.TryGetValue(u, out double r) && r > h) return "Raw Input 收到过它的松开";
            if (lastDown == u && now - h > RepGap) return $"隔了 {now - h:0.0} 秒又按下(连发不会断这么久)";
            return null;
        }

        /// <summary>
        /// Raw Input 的松开消息不带设备标识符。这里要求按下记录晚于层键按下，
        /// 并且晚于那次松开，才认为层键又被按住了。
        /// </summary>
        public string LayerStale(int orig, double downAt, double now, bool rawOnly = false)
        {
            bool raw = rawUpAt.TryGetValue(orig, out double u) && u > downAt;
            // A raw down up to 0.1 s before the layer press still counts; for example, with downAt
            // 10.0, a raw down at 9.95 counts.
            bool rawDownAfter = rawDownAt.TryGetValue(orig, out double rawDown) && rawDown >= downAt - 0.1;
            // A raw up after the press means stale, unless a raw down came later than that up,
            // which shows the key was pressed again.
            if (raw && !(rawDownAfter && rawDown > u)) return "Raw Input 收到了层键松开,钩子没收到";
            if (rawDownAfter || rawOnly) return null;
            // With no hook record, time is measured from the layer press itself.
            double t = hookAt.TryGetValue(orig, out double h) ? h : downAt;
            // This applies only while orig is still the last fresh press: held keys repeat, so
            // with now 12.0 and t 10.0 the 2.0 s silence exceeds RepGap.
            if (lastDown == orig && now - t > RepGap) return $"层键 {now - t:0.0} 秒没有连发(按着的话会一直连发)";
            if (now - t > RawlessTimeout) return $"层键 {now - t:0} 秒没动静、Raw Input 也没有它的消息";
            return null;
        }
    }
}
