/*
 * Drives reading, backing up, editing and restoring one board's onboard keymap through an
 * IMiscCore created fresh for each session. Session wraps every device access: it holds the listed
 * pause boards, opens a core, runs the body and disposes the core. ReadFull is the common reader.
 * EnsureFactory uses it twice to take a verified factory backup. Save and RestoreBackup each first
 * store a before-change backup from it, then write through WriteVerify, which reads each layer
 * back and rolls back cells that came out wrong. probedNames carries the layer names of the last
 * probe or loaded factory backup to LayerNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    internal sealed class MiscOnboard : IOnboardKeymapDriver
    {
        public readonly MiscBoardInfo Board;
        private readonly Func<IMiscCore> makeCore;
        /// <summary>
        /// Null until a probe or factory backup has been seen; until then LayerNames falls back to
        /// the board's configured names.
        /// </summary>
        private string[] probedNames;

        public MiscOnboard(MiscBoardInfo b, Func<IMiscCore> core)
        {
            Board = b;
            makeCore = core;
        }

        public string Id => Board.Id;
        public string Title => Board.Title;
        public string Note => Board.Note;
        public bool HasDefaults => Board.HasDefaults;
        public string[] LayerNames => probedNames ?? Board.LayerNames;
        public string[] PauseBoardIds => Board.Pause;
        public string FactoryPath => OnboardBackups.FactoryPath(Board.Id);

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the name check is skipped only when the board
        /// has neither include nor exclude filters.
        /// </summary>
        public bool Matches(int vid, int pid, string product)
        {
            return vid == Board.Vid && pid == Board.Pid
                && (Board.NameContains.Length == 0 && Board.NameExcludes.Length == 0 || MiscHid.NameOK(Board, product));
        }

        /// <summary>
        /// A new core is created, opened and disposed on each call, so no device handle outlives
        /// one operation; the whole call runs inside OnboardKeymap.Held with the board's pause
        /// list.
        /// </summary>
        private T Session<T>(Action<string> log, Func<IMiscCore, T> body)
        {
            return OnboardKeymap.Held<T>(Board.Pause, () =>
            {
                using (IMiscCore core = makeCore())
                {
                    core.Log = log ?? (_ => { });
                    core.Open();
                    return body(core);
                }
            });
        }

        /// <summary>
        /// Reads every profile and layer into a backup. It refuses when the device reports no
        /// profiles, no layer names or no slots, or returns an empty layer.
        /// </summary>
        public MiscFullBackup ReadFull(IMiscCore c, string kind)
        {
            MiscProbe probe = c.Probe();
            if (probe.Profiles < 1 || probe.LayerNames == null || probe.LayerNames.Length == 0)
                throw OnboardException.Refused("读不出层数,不开放写进键盘");
            if (probe.Slots.Count == 0)
                throw OnboardException.Refused("键号对不上 Peldera 键位,不开放写进键盘");
            probedNames = probe.LayerNames;

            byte[][][][] user = new byte[probe.Profiles][][][];
            byte[][][][] defaults = new byte[probe.Profiles][][][];
            // Defaults are read only while every earlier default read succeeded. The first null
            // stops further default reads and discards all of them, so a backup never holds a
            // partial defaults table.
            bool haveDefaults = true;
            for (int profile = 0; profile < probe.Profiles; profile++)
            {
                user[profile] = new byte[probe.LayerNames.Length][][];
                defaults[profile] = new byte[probe.LayerNames.Length][][];
                for (int layer = 0; layer < probe.LayerNames.Length; layer++)
                {
                    byte[][] cells = c.ReadLayer(profile, layer);
                    if (cells == null || cells.Length == 0)
                        throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 读到空表");
                    user[profile][layer] = cells;
                    if (haveDefaults)
                    {
                        byte[][] defaultCells = c.ReadDefaults(profile, layer);
                        if (defaultCells != null)
                            defaults[profile][layer] = defaultCells;
                        else
                            haveDefaults = false;
                    }
                }
            }

            // Slot indexes are bounds-checked against the cell count of profile 0, layer 0.
            foreach (var (slot, index) in probe.Slots)
            {
                if (index < 0 || index >= user[0][0].Length)
                    throw OnboardException.Refused($"槽 {slot} 的键号 {index} 越界");
            }

            // Slot keys become strings here, and MiscFullBackup.SlotMap parses them back; Defaults
            // are kept only when all layers were read and the board declares defaults.
            return new MiscFullBackup
            {
                Kind = kind,
                Id = Board.Id,
                Device = Board.Title,
                Created = DateTime.UtcNow,
                Vid = Board.Vid,
                Pid = Board.Pid,
                Serial = probe.Serial ?? "",
                Firmware = probe.Firmware ?? "",
                Info = probe.Info ?? Array.Empty<byte>(),
                CurrentProfile = probe.CurrentProfile,
                LayerNames = probe.LayerNames,
                Slots = probe.Slots.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
                User = user,
                Defaults = haveDefaults && Board.HasDefaults ? defaults : null,
                Extra = c.ReadExtra() ?? new Dictionary<string, byte[]>(),
            };
        }

        /// <summary>
        /// Returns null instead of throwing when the factory file is missing or unreadable, or
        /// belongs to another board id.
        /// </summary>
        public MiscFullBackup Factory()
        {
            try
            {
                MiscFullBackup backup = MiscFullBackup.Load(FactoryPath);
                return backup?.Id == Board.Id ? backup : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the profile count and whether a new factory backup was written; an existing
        /// backup is reused without opening the device.
        /// </summary>
        public (int, bool) EnsureFactory(Action<string> log)
        {
            MiscFullBackup existing = Factory();
            if (existing != null)
            {
                probedNames = existing.LayerNames;
                return (existing.User.Length, false);
            }
            return Session<(int, bool)>(log, c =>
            {
                MiscFullBackup first = ReadFull(c, "factory");
                // Two back-to-back reads must agree; otherwise the read is treated as unstable and
                // nothing is saved.
                MiscFullBackup second = ReadFull(c, "factory");
                if (!first.SameData(second))
                    throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
                // Sanity check on the first layer. For example, with 104 slots at least 52 cells
                // must decode as editable keys, and with one slot at least one.
                int editable = first.User[0][0].Count(x => c.ToMK(x).Editable);
                if (editable < Math.Max(1, first.Slots.Count / 2))
                    throw OnboardException.Refused($"读出来的键位不像完整的键表(普通键只有 {editable} 个),先不开放写进键盘");
                string path = OnboardBackups.SaveFactory<MiscFullBackup>(Board.Id, first);
                log?.Invoke($"[写进键盘] 原厂备份已存:{path}({first.User.Length} 个板载配置 × {first.LayerNames.Length} 层)");
                return (first.User.Length, true);
            });
        }

        /// <summary>
        /// Builds a slot-indexed key array sized by the highest slot. For the map {0: 5, 3: 7} it
        /// returns four keys with slots 1 and 2 left empty; a slot whose index is beyond the layer
        /// also stays empty.
        /// </summary>
        private static MKKey[] ToSlots(byte[][] cells, Dictionary<int, int> map, IMiscCore c)
        {
            int count = map.Count == 0 ? 0 : map.Keys.Max() + 1;
            MKKey[] keys = new MKKey[count];
            for (int i = 0; i < count; i++)
                keys[i] = MKKey.Empty;
            foreach (var (slot, index) in map)
            {
                if (index < cells.Length)
                    keys[slot] = c.ToMK(cells[index]);
            }
            return keys;
        }

        /// <summary>
        /// Returns the board title, the user keys per layer and the defaults per layer; the
        /// defaults are null if the board has none or any layer's defaults could not be read.
        /// </summary>
        public (string, MKKey[][], MKKey[][]) ReadAll(int profile, Action<string> log)
        {
            return Session<(string, MKKey[][], MKKey[][])>(log, c =>
            {
                MiscProbe probe = c.Probe();
                if (profile < 0 || profile >= probe.Profiles)
                    throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
                probedNames = probe.LayerNames;
                MKKey[][] user = Enumerable.Range(0, probe.LayerNames.Length)
                    .Select(l => ToSlots(c.ReadLayer(profile, l), probe.Slots, c))
                    .ToArray();
                MKKey[][] defaults = null;
                if (Board.HasDefaults)
                {
                    defaults = new MKKey[probe.LayerNames.Length][];
                    for (int layer = 0; layer < defaults.Length; layer++)
                    {
                        byte[][] cells = c.ReadDefaults(profile, layer);
                        if (cells == null)
                        {
                            defaults = null;
                            break;
                        }
                        defaults[layer] = ToSlots(cells, probe.Slots, c);
                    }
                }
                return (Board.Title, user, defaults);
            });
        }

        /// <summary>
        /// Writes only the given cells, then reads the layer back and compares it with both the
        /// intended values and the pre-write layer in orig. A failed write is recorded, but
        /// verification still runs because part of the write may have landed.
        /// </summary>
        private void WriteVerify(IMiscCore c, int profile, int layer, Dictionary<int, byte[]> cells, byte[][] orig, OnboardResult res, string what)
        {
            if (cells.Count == 0)
                return;
            try
            {
                c.Write(profile, layer, cells, orig);
                res.Written += cells.Count;
            }
            catch (Exception ex)
            {
                res.Failures.Add(what + " 写入失败:" + ex.Message);
            }

            byte[][] readBack = c.ReadLayer(profile, layer);
            // A different cell count means the indexes cannot be trusted, so the whole operation
            // is aborted instead of rolled back.
            if (readBack.Length != orig.Length)
                throw OnboardException.Refused(what + " 读回长度不对");

            var rollback = new Dictionary<int, byte[]>();
            foreach (var (index, wanted) in cells)
            {
                if (OnboardCmp.Bytes(readBack[index], wanted))
                {
                    res.Verified++;
                }
                else
                {
                    res.Failures.Add($"{what} 键 {index} 读回不一致");
                    // Cells that failed but still hold their old value need no rollback.
                    if (!OnboardCmp.Bytes(readBack[index], orig[index]))
                        rollback[index] = orig[index];
                }
            }
            // Any cell that was not meant to change but did is also reverted to its old value.
            for (int i = 0; i < orig.Length; i++)
            {
                if (!cells.ContainsKey(i) && !OnboardCmp.Bytes(readBack[i], orig[i]))
                {
                    res.Failures.Add($"{what} 键 {i} 没改却变了");
                    rollback[i] = orig[i];
                }
            }

            if (rollback.Count > 0)
            {
                try
                {
                    // readBack is passed as the baseline because it is what the device now holds.
                    // RolledBack counts only cells a fresh read confirms as restored, and rollback
                    // errors are swallowed so the results gathered so far are still returned.
                    c.Write(profile, layer, rollback, readBack);
                    byte[][] again = c.ReadLayer(profile, layer);
                    res.RolledBack += rollback.Count(kv => OnboardCmp.Bytes(again[kv.Key], kv.Value));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Refuses to run without a factory backup, then takes and stores a fresh before-change
        /// backup. Every change is checked before any write, so a stale or invalid request writes
        /// nothing.
        /// </summary>
        public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log)
        {
            if (Factory() == null)
                throw OnboardException.Refused("还没有原厂备份,不写");
            return Session<OnboardResult>(log, c =>
            {
                var result = new OnboardResult();
                MiscFullBackup before = ReadFull(c, "before");
                if (profile < 0 || profile >= before.User.Length)
                    throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
                result.Backup = OnboardBackups.SaveBefore<MiscFullBackup>(Board.Id, before, before.Created);
                log?.Invoke("[写进键盘] 改动前备份:" + result.Backup);

                Dictionary<int, int> slotMap = before.SlotMap();
                byte[][][] layers = before.User[profile];

                foreach (var (layer, keys) in changes)
                {
                    if (layer < 0 || layer >= layers.Length)
                        throw OnboardException.Refused($"层 {layer + 1} 不存在");
                    foreach (int slot in keys.Keys)
                    {
                        if (!slotMap.TryGetValue(slot, out int index))
                            throw OnboardException.Refused($"槽 {slot} 没有对应的键号");
                        // expected is the slot-indexed table from an earlier ReadAll. The device's
                        // current key must still equal it; otherwise the keymap has changed since
                        // it was read and the save is refused.
                        if (layer >= expected.Length || slot >= expected[layer].Length || c.ToMK(layers[layer][index]) != expected[layer][slot])
                            throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被官方驱动改过),请重新读取");
                    }
                }

                // Layers and slots are written in ascending order, with one WriteVerify per layer.
                // A special key on either side, or a value the core cannot encode, is reported and
                // skipped, and unchanged encodings are dropped.
                foreach (var (layer, keys) in changes.OrderBy(x => x.Key))
                {
                    var cells = new Dictionary<int, byte[]>();
                    foreach (var (slot, wanted) in keys.OrderBy(x => x.Key))
                    {
                        int index = slotMap[slot];
                        byte[] current = layers[layer][index];
                        MKKey currentKey = c.ToMK(current);
                        if (!currentKey.Editable || !wanted.Editable)
                        {
                            result.Failures.Add($"层 {layer + 1} 槽 {slot} 是特殊键,不写");
                        }
                        else
                        {
                            byte[] encoded = c.FromMK(wanted, current);
                            if (encoded == null)
                                result.Failures.Add($"层 {layer + 1} 槽 {slot}:这个键值键盘不支持");
                            else if (!OnboardCmp.Bytes(encoded, current))
                                cells[index] = encoded;
                        }
                    }
                    WriteVerify(c, profile, layer, cells, layers[layer], result, $"层 {layer + 1}");
                }

                // The settle pause runs only when something was written.
                if (result.Written > 0)
                    MiscHid.Pump(c.SettleMs);
                return result;
            });
        }

        /// <summary>
        /// Restores only the user tables. Before anything is written, the backup's identity must
        /// match the board, its profile and layer counts must match the device, and when the backup
        /// carries device info, that info must match too.
        /// </summary>
        public OnboardResult RestoreBackup(MiscFullBackup b, Action<string> log)
        {
            if (b == null || b.Id != Board.Id || b.Vid != Board.Vid || b.Pid != Board.Pid)
                throw OnboardException.Refused("这不是 " + Board.Title + " 的备份");
            return Session<OnboardResult>(log, c =>
            {
                var result = new OnboardResult();
                MiscFullBackup current = ReadFull(c, "before");
                if (current.User.Length != b.User.Length || current.LayerNames.Length != b.LayerNames.Length)
                    throw OnboardException.Refused($"键盘现在是 {current.User.Length} 个配置 × {current.LayerNames.Length} 层,备份是 {b.User.Length} × {b.LayerNames.Length},对不上,不还原");
                if (b.Info.Length != 0 && !OnboardCmp.Bytes(current.Info, b.Info))
                    throw OnboardException.Refused("键盘的设备信息和备份不一致(换了固件?),不还原");
                result.Backup = OnboardBackups.SaveBefore<MiscFullBackup>(Board.Id, current, current.Created);

                for (int profile = 0; profile < b.User.Length; profile++)
                {
                    for (int layer = 0; layer < b.User[profile].Length; layer++)
                    {
                        byte[][] now = current.User[profile][layer];
                        byte[][] saved = b.User[profile][layer];
                        // A layer whose cell count differs is skipped whole rather than partly
                        // written.
                        if (now.Length != saved.Length)
                        {
                            result.Failures.Add($"配置 {profile + 1} 层 {layer + 1} 键数不一样,跳过");
                            continue;
                        }
                        var cells = new Dictionary<int, byte[]>();
                        // Only cells that differ are written; a cell is skipped and reported when
                        // either its current or its saved value is a special key.
                        for (int k = 0; k < now.Length; k++)
                        {
                            if (OnboardCmp.Bytes(now[k], saved[k]))
                                continue;
                            if (!c.ToMK(now[k]).Editable || !c.ToMK(saved[k]).Editable)
                                result.Failures.Add($"配置 {profile + 1} 层 {layer + 1} 键 {k} 是特殊键,跳过(可用官方驱动恢复)");
                            else
                                cells[k] = saved[k];
                        }
                        WriteVerify(c, profile, layer, cells, now, result, $"配置 {profile + 1} 层 {layer + 1}");
                    }
                }

                if (result.Written > 0)
                    MiscHid.Pump(c.SettleMs);
                return result;
            });
        }

        public OnboardResult RestoreFactory(Action<string> log)
        {
            return RestoreBackup(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
        }

        public OnboardResult Restore(string path, Action<string> log)
        {
            return RestoreBackup(MiscFullBackup.Load(path), log);
        }

        /// <summary>
        /// Returns the backup's kind and profile count, or null when the file cannot be loaded or
        /// belongs to another board.
        /// </summary>
        public (string, int)? Inspect(string path)
        {
            try
            {
                MiscFullBackup backup = MiscFullBackup.Load(path);
                if (backup == null || backup.Id != Board.Id || backup.Vid != Board.Vid || backup.Pid != Board.Pid)
                    return null;
                return (backup.Kind, backup.User.Length);
            }
            catch
            {
                return null;
            }
        }
    }
}
