/*
 * Per-model lighting profiles. Each profile bundles a tag, a USB product id, a slot count, a blend
 * table, pacing and keep-alive values, and flags for full-frame sending and a lower layer. Fixed
 * models are static readonly instances. Families that span several product ids are built by
 * factory methods that take the pid and mostly append it to the tag as four lowercase hex digits.
 * The blend and Lower tables are loaded from JSON map files through the Mad60Q loaders while the
 * type initializes.
 */
using System;
using System.Linq;

namespace DeviceBattery
{
    internal sealed class Fgg2Model
    {
        public string Tag;
        public int Pid;
        public int LayoutN;
        /// <summary>
        /// Holds one inner array per entry, each a list of (src, w) pairs. Several models share one
        /// array instance instead of copying it, for example Nano68V2B and the Mad75DualFor copies,
        /// so changing an element changes it for every model holding it.
        /// </summary>
        public (int src, double w)[][] Blend;
        public bool Tuned;
        /// <summary>发送节拍(毫秒)。</summary>
        public double PaceMs;
        public double KeepAlive;
        /// <summary>每帧全量重发。</summary>
        public bool FullFrames;
        /// <summary>
        /// Defaults to an empty array, so a model built without a Lower value has no entries rather
        /// than null.
        /// </summary>
        public bool[] Lower = Array.Empty<bool>();
        public static Fgg2Model Mad60V2(int pid) => new Fgg2Model { Tag = $"mad60v2-{pid:x4}", Pid = pid, LayoutN = 65, Blend = Mad60V2Blend, Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true };
        public static Fgg2Model Mad68V2(int pid)
        {
            // A pid in Mad68V2DualPids gets the 144-slot dual layout with its own blend and Lower
            // table. Any other pid, for example 0x3261, gets 72 slots, Titan68's blend and an
            // empty Lower, tagged "mad68v2-3261".
            bool d = Mad68V2DualPids.Contains(pid);
            return new Fgg2Model { Tag = $"mad68v2-{pid:x4}", Pid = pid, LayoutN = d ? 144 : 72, Blend = d ? Mad68V2DualBlend : Titan68.Blend, Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true, Lower = d ? Mad68V2DualLower : Array.Empty<bool>() };
        }
        /// <summary>
        /// Pid 0x3292 returns the shared Mad75Dual instance itself. Any other pid, for example
        /// 0x32F3, gets a new model tagged "mad75dual-32f3" that copies Mad75Dual's values and
        /// shares its Blend and Lower arrays.
        /// </summary>
        public static Fgg2Model Mad75DualFor(int pid) => pid == Mad75Dual.Pid
            ? Mad75Dual
            : new Fgg2Model { Tag = $"mad75dual-{pid:x4}", Pid = pid, LayoutN = Mad75Dual.LayoutN, Blend = Mad75Dual.Blend, Tuned = false, PaceMs = Mad75Dual.PaceMs, KeepAlive = Mad75Dual.KeepAlive, FullFrames = Mad75Dual.FullFrames, Lower = Mad75Dual.Lower };
        public static Fgg2Model Mad75Single(int pid) => new Fgg2Model { Tag = $"mad75-{pid:x4}", Pid = pid, LayoutN = 88, Blend = Mad75SingleBlend, Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true };
        public static readonly Fgg2Model Quattro = new Fgg2Model { Tag = "mad60q", Pid = 0x3213, LayoutN = 283, Blend = Mad60Q.Blend, Tuned = true, PaceMs = 25, KeepAlive = 0.3, FullFrames = false, Lower = Mad60Q.LoadLower("mad60q_map.json") };
        public static readonly Fgg2Model Titan68 = new Fgg2Model { Tag = "titan68", Pid = 0x31D1, LayoutN = 72, Blend = Mad60Q.LoadBlend("titan68_map.json"), Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true };
        public static readonly int[] Mad60V2Pids = { 0x32BD, 0x3256, 0x32AC, 0x32B1, 0x32BE, 0x32BF, 0x32C7, 0x32D8 };
        private static readonly (int, double)[][] Mad60V2Blend = Mad60Q.LoadBlend("mad60v2_map.json");
        public static readonly int[] Mad68V2Pids = { 0x3261, 0x32AB, 0x32D0, 0x32E0 }; // 72# 单模块
        public static readonly int[] Mad68V2DualPids = { 0x3265, 0x32ED };              // 144# 双模块
        private static readonly (int, double)[][] Mad68V2DualBlend = Mad60Q.LoadBlend("mad68v2dual_map.json");
        private static readonly bool[] Mad68V2DualLower = Mad60Q.LoadLower("mad68v2dual_map.json");
        public static readonly Fgg2Model Mad75Dual = new Fgg2Model { Tag = "mad75dual", Pid = 0x3292, LayoutN = 176, Blend = Mad60Q.LoadBlend("mad75dual_map.json"), Tuned = false, PaceMs = 22, KeepAlive = 0.2, FullFrames = false, Lower = Mad60Q.LoadLower("mad75dual_map.json") };
        public static readonly int[] Mad75DualPids = { 0x3292, 0x32F3 };
        public static readonly int[] Mad75SinglePids = { 0x3293, 0x32BC };
        /// <summary>空格那几颗灯也按邻近键位摊色(Mad60QBlend.Spread)。现有型号都不用。</summary>
        public bool Spread;
        /// <summary>
        /// Must stay above Nano68V2B, because static field initializers run in text order and
        /// Nano68V2B reads Nano68V2.Blend. If this line moved below it, type initialization would
        /// throw.
        /// </summary>
        public static readonly Fgg2Model Nano68V2 = new Fgg2Model { Tag = "nano68v2", Pid = 0x32C4, LayoutN = 72, Blend = Mad60Q.LoadBlend("nano68v2_map.json"), Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true };
        /// <summary>
        /// The 32B7 batch: same layout and blend as Nano68V2.
        /// </summary>
        public static readonly Fgg2Model Nano68V2B = new Fgg2Model { Tag = "nano68v2-32b7", Pid = 0x32B7, LayoutN = 72, Blend = Nano68V2.Blend, Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true };
        /// <summary>空格的五段,取自空格分段表。</summary>
        public static readonly int[] Nano68V2SpaceSlots = SpaceSegments.For("nano68v2")?.Slots ?? Array.Empty<int>();
        public static readonly int[] Titan75TurboPids = { 0x3242, 0x32C0 };
        private static readonly (int, double)[][] Titan75TurboBlend = Mad60Q.LoadBlend("titan75turbo_map.json");
        /// <summary>
        /// The first PID keeps the bare tag, like its board id.
        /// </summary>
        public static Fgg2Model Titan75Turbo(int pid) => new Fgg2Model { Tag = pid == Titan75TurboPids[0] ? "titan75turbo" : $"titan75turbo-{pid:x4}", Pid = pid, LayoutN = 86, Blend = Titan75TurboBlend, Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true };
        /// <summary>
        /// Falls back to an empty array when SpaceSegments.For returns null or its Slots is null,
        /// so this field is never null.
        /// </summary>
        public static readonly int[] Titan75TurboSpaceSlots = SpaceSegments.For("titan75turbo")?.Slots ?? Array.Empty<int>();
        /// <summary>上下两层:每键一颗上灯、一颗下灯,Lower 标出下层。</summary>
        public static readonly Fgg2Model Titan75TurboDual = new Fgg2Model { Tag = "titan75turbo-dual", Pid = 0x327F, LayoutN = 172, Blend = Mad60Q.LoadBlend("titan75turbodual_map.json"), Tuned = false, PaceMs = 33, KeepAlive = 0.2, FullFrames = true, Lower = Mad60Q.LoadLower("titan75turbodual_map.json") };
        /// <summary>
        /// Declared last but only read inside Mad75Single, which no static initializer here calls,
        /// so the field is already loaded whenever it is used.
        /// </summary>
        private static readonly (int, double)[][] Mad75SingleBlend = Mad60Q.LoadBlend("mad75single_map.json");
    }
}
