/*
 * Self-test of the shared onboard flow in MiscOnboard, run against an in-memory FakeCore instead
 * of a real board. Run goes through the flow in order: saving is refused before a factory backup
 * exists, the factory backup is taken only once, slots are mapped, stale current values are
 * rejected, only changed cells are written, a corrupted write is rolled back, the factory state is
 * restored, backup files are named and recognised, and the Mac JSON format round-trips. Each step
 * builds on the memory left by the step before it, so the order of the steps matters. SelfTest
 * points OnboardBackups at a throwaway directory for the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceBattery;

/// <summary>内置版面通用流程的自检:存档/回滚/只写改动的键/槽号换算/原厂备份只记一次。</summary>
internal static class MiscCommonTest
{
    /// <summary>
    /// Its state is kept in static fields, so every instance made by the factory lambda shares one
    /// memory; Run resets them before starting.
    /// </summary>
    private sealed class FakeCore : IMiscCore
    {
        public Action<string>? Log { get; set; }
        public static byte[][][][] Mem = null!;          // [配置][层][槽]
        public static int Writes;
        /// <summary>
        /// Only one write is corrupted, because Write clears this value after storing {9, 9}.
        /// </summary>
        public static int? BreakKey;                     // 下一次写到这个 Mac 键就把字节写坏

        public void Open() { }
        public void Dispose() { }
        /// <summary>
        /// The probe reports two profiles and two layers; Slots maps physical slot to Mac index, so
        /// physical 5 reads index 3 and physical 3 and 4 have no cell.
        /// </summary>
        public MiscProbe Probe() => new() { Serial = "S1", Profiles = 2,
            LayerNames = new[] { "默认层", "Fn 层" },
            Slots = new() { [0] = 0, [1] = 1, [2] = 2, [5] = 3 } };      // 物理槽→Mac 键

        /// <summary>
        /// Each cell is deep-copied so callers cannot change Mem through the returned arrays.
        /// </summary>
        public byte[][] ReadLayer(int p, int l) => Mem[p][l].Select(x => x.ToArray()).ToArray();
        public byte[][]? ReadDefaults(int p, int l) => null;
        public Dictionary<string, byte[]> ReadExtra() => new();
        public void Write(int p, int l, Dictionary<int, byte[]> cells, byte[][] cur)
        {
            foreach (var (k, v) in cells)
            {
                Writes++;
                if (k == BreakKey) { Mem[p][l][k] = new byte[] { 9, 9 }; BreakKey = null; continue; }
                Mem[p][l][k] = v.ToArray();
            }
        }
        /// <summary>
        /// Type byte 1 becomes a key with code r[1], so {1, 4} gives Key(4, 0); type 2 becomes
        /// (240, 0, 0); any other type becomes (251, type, 0).
        /// </summary>
        public MKKey ToMK(byte[] r) => r[0] switch { 1 => MKKey.Key(r[1], 0), 2 => new MKKey(240, 0, 0), _ => new MKKey(251, r[0], 0) };
        /// <summary>
        /// Only Type 16 with Code1 0 can be encoded; null marks a key this core cannot write.
        /// </summary>
        public byte[]? FromMK(MKKey k, byte[] old) => k.Type == 16 && k.Code1 == 0 ? new byte[] { 1, k.Code2 } : null;
        public int SettleMs => 0;
    }

    /// <summary>
    /// Cell 2 holds type 2, which the test expects to read back as not editable.
    /// </summary>
    private static byte[][] L() => new[] { new byte[] { 1, 4 }, new byte[] { 1, 5 }, new byte[] { 2, 0 }, new byte[] { 1, 6 } };

    private static void Run(List<string> failures, string dir)
    {
        FakeCore.Mem = new byte[][][][] { new[] { L(), L() }, new[] { L(), L() } };
        FakeCore.Writes = 0; FakeCore.BreakKey = null;
        var o = new MiscBoardInfo { Id = "zzmisc", Title = "测试(实验)", Vid = 1, Pid = 2, LayerNames = new[] { "层" }, Pause = new[] { "x" } };
        var o2 = new MiscOnboard(o, () => new FakeCore());

        // 没有原厂备份就不让写
        try { o2.Save(0, new() { [0] = new() { [0] = MKKey.Key(7) } }, Array.Empty<MKKey[]>(), null); failures.Add("没有原厂备份也写了"); } catch (OnboardException) { }

        // 原厂备份:配置和层名从板上读,再调用不重写
        var f = o2.EnsureFactory(null);
        // The probe's two layer names are expected to replace the single name in the board info.
        if (f.Item1 != 2 || !f.Item2 || o2.LayerNames.Length != 2) failures.Add("原厂备份配置 / 层数不对");
        FakeCore.Mem![0][0][0] = new byte[] { 1, 9 };            // 备份之后被改了一格
        if (o2.EnsureFactory(null).Item2) failures.Add("原厂备份被重写了");
        if (o2.Factory()?.User[0][0][0][1] != 4) failures.Add("原厂备份被覆盖");

        // 槽号按 Mac→物理换算
        var base_ = o2.ReadAll(0, null);
        // Six slots, since the highest physical slot is 5; physical 5 is {1, 6}, so Key(6);
        // physical 3 is unmapped, so Empty.
        if (base_.Item2[0].Length != 6 || base_.Item2[0][5] != MKKey.Key(6) || base_.Item2[0][3] != MKKey.Empty || base_.Item2[0][2].Editable)
            failures.Add("槽号换算不对");
        var edited = base_.Item2.Select(x => x.ToArray()).ToArray();
        // Changing the current value makes it disagree with the board, as if the board had changed
        // since it was read.
        edited[0][0] = MKKey.Key(4);                                 // 改当前值 →不让写
        try { o2.Save(0, new() { [0] = new() { [0] = MKKey.Key(7) } }, edited, null); failures.Add("当前值变了没拦"); } catch (OnboardException) { }

        // 只写改动的键
        FakeCore.Writes = 0;
        // Slot 0 goes from 4 to 7; slot 1 already holds 5; slot 2 must be reported and left
        // unwritten.
        var r = o2.Save(0, new()
        {
            [0] = new() { [0] = MKKey.Key(7), [1] = MKKey.Key(5), [2] = MKKey.Key(8) },   // 0 改了;1 字节相同不写;2 是鼠标键,不可改
        }, base_.Item2, null);
        if (FakeCore.Mem![0][0][0][1] != 7 || r.Written != 1 || FakeCore.Writes != 1) failures.Add($"只写改了的格:written {r.Written} writes {FakeCore.Writes}");
        if (FakeCore.Mem![0][0][2][0] != 2 || r.Failures.Count == 0) failures.Add("Fn 格被写了 / 没报");

        // 写坏了 → 还原
        FakeCore.BreakKey = 1;
        var base2 = o2.ReadAll(0, null);
        var r2 = o2.Save(0, new() { [1] = new() { [1] = MKKey.Key(30) } }, base2.Item2, null);
        if (r2.Verified != 0 || r2.Failures.Count == 0 || r2.RolledBack != 1) failures.Add("写坏没回滚");
        if (FakeCore.Mem![0][1][1][1] != 5) failures.Add("回滚后值不对");

        // 还原原厂回原样
        FakeCore.Mem![1][1][3] = new byte[] { 7, 7 };
        var r3 = o2.RestoreFactory(null);
        if (FakeCore.Mem![0][0][0][1] != 4 || FakeCore.Mem![1][1][3][0] != 7 || r3.Failures.Count == 0) failures.Add("还原原厂不对");

        // 备份文件名
        var files = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
        // The "before-" file comes from the earlier saves.
        if (!files.Contains("zzmisc-factory.json") || !files.Any(x => x.StartsWith("zzmisc-before-"))) failures.Add("备份文件名不对");
        var info = o2.Inspect(o2.FactoryPath);
        if (info?.Item1 != "factory" || info.Value.Item2 != 2) failures.Add("认不出自己的备份");
        var o3 = new MiscOnboard(new MiscBoardInfo { Id = "zzother", Title = "x", Vid = 1, Pid = 3, LayerNames = new[] { "a" }, Pause = new[] { "x" } }, () => new FakeCore());
        // A board with a different id must reject the file.
        if (o3.Inspect(o2.FactoryPath) != null) failures.Add("别人的备份也认");

        // Mac 备份文件能读
        var mac = System.Text.Json.JsonSerializer.Deserialize<MiscFullBackup>(
            "{\"created\":\"2026-11-14T03:22:11Z\",\"currentProfile\":0,\"device\":\"x\",\"extra\":{\"macro\":[1,2]},\"firmware\":\"1.0\","
            + "\"format\":\"peldera-onboard-misc\",\"id\":\"zzmisc\",\"info\":[],\"kind\":\"before\",\"layerNames\":[\"a\"],\"pid\":2,\"serial\":\"\","
            + "\"slots\":{\"3\":7},\"user\":[[[[16,0,4]]]],\"vid\":1}", OnboardBackups.Json);
        // "user" nests profile, layer, slot and bytes; a missing "defaults" must stay null.
        if (mac!.User[0][0][0][2] != 4 || mac.SlotMap()[3] != 7 || mac.Extra["macro"][1] != 2 || mac.Defaults != null) failures.Add("Mac 备份读不对");
        // 写出去不带 defaults,字段名和 Mac 一致
        var out_ = System.Text.Json.JsonSerializer.Serialize(mac, OnboardBackups.Json);
        if (out_.Contains("defaults") || !out_.Contains("\"currentProfile\"") || !out_.Contains("2026-11-14T03:22:11Z")) failures.Add("写出的备份字段和 Mac 不一致");
    }
    public static List<string> SelfTest()
    {
        var failures = new List<string>();
        // A new directory for each run keeps leftover files from affecting the name checks.
        var dir = Path.Combine(Path.GetTempPath(), "peldera-misc-selftest-" + Guid.NewGuid().ToString("N"));
        OnboardBackups.DirOverride = dir;
        try { Run(failures, dir); }
        catch (Exception ex) { failures.Add("公共流程:" + ex.Message); }
        finally { OnboardBackups.DirOverride = null; try { Directory.Delete(dir, true); } catch { } }
        return failures;
    }
}
