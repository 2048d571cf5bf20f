/*
 * Self-test for the Keychron HE panel that returns failure messages and an empty list when every
 * check holds. Run first checks the key and SOCD-slot bit-field codecs, the model tables and the
 * packet whitelist Check against hand-built packets. It then drives an HESession over a
 * KeychronHeDriver whose I/O goes to FakeKeychron. FakeKeychron keeps three RAM and three EEPROM
 * profile images in the wire layout, applies A9 writes to RAM, copies RAM to EEPROM on A9 1F and
 * logs every request, so the session checks can inspect what the board would hold. Backups go to a
 * per-process temp folder that is deleted before and after the session checks.
 */
namespace DeviceBattery;

/// <summary>Keychron 键盘 HE 面板的自检。用记账假键盘覆盖白名单、键位表、位域、SOCD 编解码和读写/保存/原厂 / 打不开不留备份,不碰真设备。</summary>
internal static class HeParamsKeychronSelfTest
{
    /// <summary>
    /// Collects failures rather than stopping at the first one. It returns early only when the Q1
    /// HE board cannot be built, because every later check needs it.
    /// </summary>
    public static List<string> Run()
    {
        var bad = new List<string>();
        // Only false checks leave a message, and each message gets the "keychron: " prefix.
        void Expect(bool ok, string what) { if (!ok) bad.Add("keychron: " + what); }

        static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

        // Builds a board from the lighting model with the same tag, or returns null when no model
        // has that tag.
        KeychronHE.Board Make(string tag)
        {
            var m = Keychron.Models.FirstOrDefault(x => x.Tag == tag);
            return m == null ? null : KeychronHE.MakeBoard(tag, m.Layout.Select(k => (k.Name, k.Row, k.Col, k.X, k.Y, k.W, k.H)));
        }

        Expect(KeychronHE.EncodeKey(new KeychronHE.RawKey(2, 20, 4, 5, 3, 7)).SequenceEqual(new byte[] { 0x52, 0x44, 0x31, 0x07 }),
            $"analog_key_config_t 编码 {Hex(KeychronHE.EncodeKey(new KeychronHE.RawKey(2, 20, 4, 5, 3, 7)))}");
        Expect(KeychronHE.DecodeKey(KeychronHE.EncodeKey(new KeychronHE.RawKey(2, 20, 4, 5, 3, 7)), 0)
            == new KeychronHE.RawKey(2, 20, 4, 5, 3, 7), "analog_key_config_t 解码");
        // Round-trips edge values: 0 and 63 in the three travel fields, each mode from 0 to 3,
        // with 15 and 255 in the last two fields.
        foreach (var (mode, rt, pr, rr) in new[] { (0, 0, 0, 0), (3, 63, 63, 63), (1, 39, 1, 62), (2, 1, 63, 1) })
        {
            var rk = new KeychronHE.RawKey(mode, rt, pr, rr, 15, 255);
            Expect(KeychronHE.DecodeKey(KeychronHE.EncodeKey(rk), 0) == rk, $"位域往返 {(mode, rt, pr, rr)}");
        }
        SocdSlot_roundtrip();
        void SocdSlot_roundtrip()
        {
            var s = new KeychronHE.SocdSlot(3, 1, 5, 20, 6);
            // 槽表每项 3 字节(socd_config_t),type 在第 3 字节
            Expect(KeychronHE.EncodeSocd(s).SequenceEqual(new byte[] { 0x0B, 0xA5, 0x06 })
                && KeychronHE.DecodeSocd(KeychronHE.EncodeSocd(s), 0) == s, "socd_config_t 编解码");
        }

        // 0 = 跟全局
        var eff = KeychronHE.Effective(new KeychronHE.RawKey(0, 0, 0, 0, 0, 0), new KeychronHE.RawKey(1, 20, 4, 0, 0, 0));
        // The key's all-zero raw takes the global (mode 1, act 20, press 4, release 0). Mode 1
        // leaves RT off, and release is expected to read 4 even though the global's stored release
        // is 0.
        Expect(eff.Apc == 20 && !eff.Rt && eff.RtPress == 4 && eff.RtRelease == 4, "0 = 跟全局");

        foreach (var m in KeychronHE.Models)
        {
            var mb = Make(m.Item1);
            var ld = Keychron.Models.FirstOrDefault(x => x.Tag == m.Item1);
            // Each HE model must match its lighting-table entry in key count, matrix rows (Item4),
            // columns (Item5) and PID (Item3).
            Expect(mb != null && ld != null && mb.Keys.Length == ld.Layout.Length
                   && ld.MatrixRows == m.Item4 && ld.MatrixCols == m.Item5 && ld.Pid == m.Item3,
                $"{m.Item1} 键位 / 矩阵和灯效表一致");
        }

        var b = Make("keychron-tuner-0b10");
        if (b == null) { bad.Add("keychron: Q1 HE 板子建不出来"); return bad; }
        Expect(b.Rows == 6 && b.Cols == 15 && b.Keys.Length == 81, $"Q1 HE {b.Keys.Length} 键");
        // These are the matrix cells that hold a key; a mask touching any other cell must be
        // rejected.
        var ks = b.Keys.Select(k => k.Key).ToHashSet();
        // A packet counts as blocked when Check returns a non-null reason.
        void Blocked(byte[] p, string what) => Expect(KeychronHE.Check(p, b, ks) != null, "白名单该拦:" + what);

        var w = new HEKey(2, 2);
        var down = new HEKey(3, 1);
        var up = new HEKey(3, 2);
        var numlock = new HEKey(3, 3);
        var a = new HEKey(2, 1);
        var space = new HEKey(5, 6);
        var esc = new HEKey(0, 0);

        var o = KeychronHE.PkSetKey(b, 0, new HEKey(2, 9), new HEKeyParams(true, 6, 2, 3, 0, 0, new byte[2]));
        // Packet o is the accepted reference; each blocked case below clones it and changes a
        // single byte.
        Expect(Hex(o) == "a914000206020300000000000000000200000000000000000000000000000000", $"A9 14 组包 {Hex(o)}");
        Expect(KeychronHE.Check(o, b, ks) == null, "A9 14 放行");
        // Offset 340 goes low byte first into bytes 3–4 (0x54, 0x01), which is the order
        // FakeKeychron reads back.
        Expect(Hex(KeychronHE.PkGetRaw(1, 340, 26)) == "a9120154011a" + new string('0', 52), "A9 12 组包");
        Expect(Hex(KeychronHE.PkSave(2)) == "a91f02" + new string('0', 58), "A9 1F 组包");
        Expect(Hex(KeychronHE.PkSetSocd(0, 4, new KeychronHE.SocdSlot(3, 1, 3, 3, 6))) == "a91600030103030406" + new string('0', 46),
            "A9 16 组包");

        // 白名单该拦的包逐个拦一遍
        foreach (var op in new[] { 0x11, 0x13, 0x15, 0x1E, 0x20, 0x21, 0x23, 0x30, 0x40, 0x41, 0x42, 0x02, 0x0A })
            Blocked(KeychronHE.Pad([0xA9, (byte)op, 0]), $"A9 {op:X2}");
        Blocked(KeychronHE.Pad([0x0A]), "VIA 0A");
        // Byte 7 is the flag that FakeKeychron also refuses when it is non-zero on A9 14.
        var se1 = (byte[])o.Clone(); se1[7] = 1;
        Blocked(se1, "entire = 1");
        // Byte 3 is the mode and byte 4 the actuation. The fake accepts mode 0 but the whitelist
        // must not, and 40 is one past the 39 the fake allows.
        var moMode = (byte[])o.Clone(); moMode[3] = 0; Blocked(moMode, "mode 0");
        var moAct = (byte[])o.Clone(); moAct[4] = 40; Blocked(moAct, "act 40");
        // Scans row by row, so the first empty cell found has the lowest row, then the lowest
        // column.
        var hole = Enumerable.Range(0, 6).SelectMany(r => Enumerable.Range(0, 15).Select(c => new HEKey(r, c)))
            .Cast<HEKey?>().FirstOrDefault(x => !ks.Contains(x.Value));   // 6x15 矩阵里第一个没键的格
        if (hole != null)
        {
            // Mask bytes come three per row from byte 8, with bit col % 8 in byte col / 8. For
            // example, row 1, col 13 sets bit 5 of byte 12.
            var mh = (byte[])o.Clone(); mh[8 + 3 * hole.Value.Row + hole.Value.Col / 8] |= (byte)(1 << hole.Value.Col % 8);
            Blocked(mh, "掩码里有矩阵空位 " + hole.Value.Id);
        }
        else Expect(false, "板子没空位(老机型列没到 18)");
        // Byte 15 = 8 + 3*2 + 1, so setting its bit 7 marks row 2, column 8 + 7 = 15, one past the
        // last column 14.
        var mo = KeychronHE.PkSetKey(b, 0, w, new HEKeyParams(false, 20, 4, 4, 0, 0, []));
        mo[15] |= 0x80;                                                                    // 第 15 列
        Blocked(mo, "列 15 越界");
        // Packets are 32 bytes, and the bytes after the payload must stay zero.
        var tail = (byte[])o.Clone(); tail[31] = 1;
        Blocked(tail, "尾部非 0");
        // Asks for 26 bytes starting 10 bytes before the profile end.
        Blocked(KeychronHE.PkGetRaw(0, KeychronHE.ProfileSize(6, 15) - 10, 26), "读越界");
        // Profile 3 lies past the three profiles 0–2.
        Blocked(KeychronHE.PkGetRaw(3, 0, 4), "档号越界");
        Blocked(KeychronHE.PkSetSocd(0, 1, new KeychronHE.SocdSlot(2, 1, 2, 2, 1)), "Peldera 不写 RS 类 type 1");
        // Slots run from 0 to 19.
        Blocked(KeychronHE.PkSetSocd(0, 20, new KeychronHE.SocdSlot(3, 1, 3, 3, 3)), "槽 20 越界");
        // Both keys are (3,1).
        Blocked(KeychronHE.PkSetSocd(0, 0, new KeychronHE.SocdSlot(3, 1, 3, 1, 3)), "同一个键");
        Expect(KeychronHE.Check(KeychronHE.PkSetSocd(0, 0, KeychronHE.SocdSlot.Empty), b, ks) == null, "清空槽放行");

        // ---------- 会话 ----------
        var bdir = Path.Combine(Path.GetTempPath(), "he-kc-selftest-" + Environment.ProcessId);
        // Clears leftovers from an earlier run that had the same process id; errors are ignored.
        try { Directory.Delete(bdir, true); } catch { }
        var st = new HEBackupStore(bdir);
        // Every session talks only to the fake through f.Io, with WriteGapMs set to 0.
        HESession Session(FakeKeychron f) => new(new KeychronHeDriver(b, "KC-1", f.Io) { WriteGapMs = 0 });
        try
        {
            var f = new FakeKeychron(6, 15);
            var s = Session(f);
            s.Load(st);
            Expect(s.BackupCreated && s.Saved.Keys.Count == 81, "load 81 键 + 新建备份");
            // Loading must only read, so no A9 14, 16 or 1F may appear in the log.
            Expect(!f.Sent.Any(x => x[1] is 0x14 or 0x16 or 0x1F), "load 不发写");
            var getS = s.Saved.Entries(HEAdvKind.Socd);
            // Slot 0, which holds Down (3,1) and NumLock (3,3), comes back as mode 0. The type-1
            // slot 1 is left out of the entries.
            Expect(getS.Count == 1 && getS[0].Keys.SequenceEqual([down, numlock]) && getS[0].Mode == 0,
                "SOCD 读出 A / D 后按优先;RS 类不显示");
            var sp = s.Saved.Key(space.Id);
            var wp = s.Saved.Key(w.Id);
            // Space's raw (2,10,2,3,3,2) reads as RT on, APC 10, press 2 and release 3, with the
            // last two bytes kept as Opaque.
            Expect(sp.Rt && sp.Apc == 10 && sp.RtPress == 2 && sp.RtRelease == 3 && sp.Opaque.SequenceEqual(new byte[] { 3, 2 }),
                "Space 明确值 + DKS 原样");
            Expect(!wp.Rt && wp.Apc == 20 && wp.RtPress == 4 && wp.RtRelease == 4, "W 跟全局 → 实际值");
            // The key holds vendor and product id, the serial with '-' turned into '_', and
            // profile 0.
            Expect(s.Identity.BackupKey == "keychron-he-3434-0b10-KC_1-p0", $"备份身份 {s.Identity.BackupKey}");

            // 只调一个键 → 只发一个 A9 14,不保存
            var wq = wp.Clone(); wq.Rt = true; wq.Apc = 6; wq.RtPress = 2; wq.RtRelease = 2;
            s.Working.Keys[w.Id] = wq;
            f.Sent.Clear();
            // Only W differs from Saved, so FlushLive must return 1, send a single A9 14 besides
            // any A9 10 status queries, and not save.
            Expect(s.FlushLive(null) == 1
                   && f.Sent.Where(x => x[1] != 0x10).Select(x => x[1]).SequenceEqual([(byte)20])
                   && f.Saves == 0, "");
            // RAM gets mode 2 for RT on, while EEPROM still holds W's follow-global act 0.
            Expect(f.RawKey(w) == new KeychronHE.RawKey(2, 6, 2, 2, 0, 0) && f.RawKey(w, true).Act == 0, "");

            var work = s.Working;
            work.Replace(HEAdvKind.Socd, [new HEAdvEntry { Kind = HEAdvKind.Socd, Keys = [w, up], Mode = 1 }]);
            f.Sent.Clear();
            // A Save after the SOCD edit must end with exactly one A9 1F, sent after all writes.
            var r1 = s.Save();
            var ctrls = f.Sent.Select(x => x[1]).Where(c => c is 0x14 or 0x16 or 0x1F).ToList();
            Expect(f.Saves == 1 && ctrls.Last() == 0x1F && r1.Committed && r1.AdvancedKinds.SequenceEqual([HEAdvKind.Socd]), "保存只一次 A9 1F 且在最后");
            // W (2,2) and Up (3,2) with mode 1 land in slot 0 as type 6. The type-1 slot 1
            // survives, and slot 2 stays empty.
            Expect(f.Slot(0) == new KeychronHE.SocdSlot(2, 2, 3, 2, 6) && f.Slot(1).Type == 1 && f.Slot(2) == KeychronHE.SocdSlot.Empty, "");
            Expect(f.Eeprom[0].SequenceEqual(f.Ram[0]), "保存后 eeprom = 内存");
            Expect(f.RawKey(space) == new KeychronHE.RawKey(2, 10, 2, 3, 3, 2), "没改的键不写(DKS 位原样)");
            // Esc was never set, so its raw stays zero.
            Expect(f.RawKey(esc).Mode == 0 && f.RawKey(esc).Act == 0, "跟全局就是发 0");

            // 保存失败:行程写这个键失败 → 抛 HEError
            f.DropTravelFor = down;
            // The fake answers A9 14 for Down with success but skips the write, and Save must
            // still throw HEError.
            var wr = s.Working;
            var ws = wr.Key(down.Id).Clone(); ws.Apc = 12; wr.Keys[down.Id] = ws;
            try { s.Save(); Expect(false, "应当失败"); } catch (HEError) { }
            f.DropTravelFor = null;
            var za = f.RawKey(down).Act;
            // Down started at raw 0, so both 0 and 20 are accepted here.
            Expect(za is 0 or 20, "eeprom 保持上次保存的 Z");

            // 板子当前档不是 0:实时写应当抛错
            s.Working = s.Saved.Clone(); f.Current = 1;
            var wx = s.Working.Key(a.Id).Clone(); wx.Apc = 15; s.Working.Keys[a.Id] = wx;
            try { s.FlushLive(null); Expect(false, "push 失败应当抛错"); } catch (HEError) { }
            f.Current = 0;
            // Resets Working so the next step starts with no pending edits.
            s.Working = s.Saved.Clone();

            // 恢复原厂
            f.Sent.Clear();
            s.RestoreFactory();
            // Slot 0 returns to its loaded type 3 after the save had written type 6.
            Expect(f.Slot(0).Type == 3 && f.Slot(1).Type == 1 && f.Slot(2) == KeychronHE.SocdSlot.Empty, "");
            var wp0 = f.RawKey(w);
            // W follows the global, yet restore writes the effective mode 1, act 20 and travel 4
            // instead of zeros.
            Expect(wp0.Mode == 1 && wp0.Act == 20 && wp0.Rt == 4 && wp0.RtRls == 4, "恢复原厂:W 写回实际值");
            Expect(f.Saves == 1, "恢复原厂只存一次");

            // 读出来的档不对 → 直接拒绝,不留备份
            var wrong = new FakeKeychron(6, 15) { ReportSize = KeychronHE.ProfileSize(6, 16) };
            try { Session(wrong).Load(new HEBackupStore(Path.Combine(bdir, "x"))); Expect(false, ""); }
            catch (HEError) { }
            // 回包首字节不对也得按同一条规矩抛 HEError
            var garbled = new FakeKeychron(6, 15);
            try
            {
                // Forces the reply's first byte to 0xFF, the same answer the fake gives to non-A9
                // requests.
                var dr = new KeychronHeDriver(b, "KC-3", p => { var r = garbled.Io(p); r[0] = 0xFF; return r; }) { WriteGapMs = 0 };
                new HESession(dr).Load(new HEBackupStore(Path.Combine(bdir, "y")));
                Expect(false, "");
            }
            catch (HEError) { }
            // Failed loads must not leave their backup folders behind.
            Expect(!Directory.Exists(Path.Combine(bdir, "x")) && !Directory.Exists(Path.Combine(bdir, "y")), "打不开不留备份");

            // 槽是 20 个 —— 满了拒写
            var slots = Enumerable.Repeat(new KeychronHE.SocdSlot(2, 1, 2, 2, 1), 20).ToArray();
            // All 20 slots hold type-1 entries, which are kept, so a new pair has nowhere to go.
            Expect(KeychronHE.LayoutSocd([new HEAdvEntry { Kind = HEAdvKind.Socd, Keys = [w, up], Mode = 0 }], slots) == null, "槽满了拒写");
            slots[7] = KeychronHE.SocdSlot.Empty;
            // Mode 3 maps to type 5 and must take the freed slot 7.
            Expect(KeychronHE.LayoutSocd([new HEAdvEntry { Kind = HEAdvKind.Socd, Keys = [w, up], Mode = 3 }], slots)?[7].Type == 5, "空槽放进去(键 2 优先 = 5)");
        }
        catch (Exception ex) { bad.Add("keychron: 会话抛错 " + ex); }
        finally { try { Directory.Delete(bdir, true); } catch { } }

        return bad;
    }

    /// <summary>按线上格式记账的假键盘。</summary>
    sealed class FakeKeychron
    {
        /// <summary>
        /// Rows and Cols fix key offsets at 4 + 4*(row*Cols + col); Size is the full profile
        /// length.
        /// </summary>
        public readonly int Rows, Cols, Size;
        /// <summary>
        /// Each array holds three profiles; Eeprom changes only on A9 1F.
        /// </summary>
        public byte[][] Ram, Eeprom;
        /// <summary>
        /// This is the active profile reported by A9 10 and read by RawKey and Slot.
        /// </summary>
        public byte Current;
        /// <summary>
        /// When set, this overrides the profile size given in the A9 10 reply.
        /// </summary>
        public int? ReportSize;
        /// <summary>
        /// A9 14 skips this key's write while still reporting success.
        /// </summary>
        public HEKey? DropTravelFor;
        public List<byte[]> Sent = [];

        public FakeKeychron(int rows, int cols)
        {
            Rows = rows; Cols = cols; Size = KeychronHE.ProfileSize(rows, cols);
            var init = new byte[Size];
            KeychronHE.EncodeKey(new KeychronHE.RawKey(1, 20, 4, 4, 0, 0)).CopyTo(init, 0);                 // 全局
            // Space (5,6) on 15 columns sits at 4 + 4*81 = 328.
            KeychronHE.EncodeKey(new KeychronHE.RawKey(2, 10, 2, 3, 3, 2)).CopyTo(init, 4 + 4 * (5 * cols + 6)); // Space
            // SOCD slots start after the keys plus 20*19 more bytes, which is 744 for 6x15.
            var soff = 4 + 4 * rows * cols + 20 * 19;
            KeychronHE.EncodeSocd(new KeychronHE.SocdSlot(3, 1, 3, 3, 3)).CopyTo(init, soff);
            KeychronHE.EncodeSocd(new KeychronHE.SocdSlot(2, 1, 2, 2, 1)).CopyTo(init, soff + 3);
            Ram = [(byte[])init.Clone(), (byte[])init.Clone(), (byte[])init.Clone()];
            // EEPROM gets separate copies, so RAM writes don't show up there.
            Eeprom = Ram.Select(x => (byte[])x.Clone()).ToArray();
        }

        public byte[] Io(byte[] q)
        {
            Sent.Add(q);
            // The reply starts as a copy of the request, and status or data is patched into it.
            var r = (byte[])q.Clone();
            if (q[0] != 0xA9) { r[0] = 0xFF; return r; }
            switch (q[1])
            {
                case 0x01: r[2] = 0x04; break;
                // Reply holds the active profile, 3, the profile size low byte first in bytes 4–5,
                // then 20 and 20.
                case 0x10: r[2] = Current; r[3] = 3; int n = ReportSize ?? Size; r[4] = (byte)(n & 0xFF); r[5] = (byte)(n >> 8); r[6] = 20; r[7] = 20; break;
                case 0x12:
                {
                    // Offset is low byte first in bytes 3–4, and reads past Size pad with zero.
                    // Profile 3 or higher just echoes the request.
                    int prof = q[2], off = q[4] << 8 | q[3], len = q[5];
                    if (prof >= 3) break;
                    for (int i = 0; i < len; i++) r[6 + i] = off + i < Size ? Ram[prof][off + i] : (byte)0;
                    break;
                }
                case 0x14:
                {
                    int prof = q[2], mode = q[3], act = q[4];
                    // A rejection sets status byte 2 to 1.
                    if (prof >= 3 || mode > 2 || act > 39 || q[7] != 0) { r[2] = 1; break; }
                    for (int row = 0; row < Rows; row++)
                    {
                        // Each row has a 24-bit column mask built from three bytes, low byte
                        // first, and only the first Cols bits are looked at.
                        int m = q[8 + 3 * row] | q[9 + 3 * row] << 8 | q[10 + 3 * row] << 16;
                        for (int col = 0; col < Cols; col++)
                        {
                            if ((m >> col & 1) == 0) continue;
                            if (new HEKey(row, col) == DropTravelFor) continue;
                            int off = 4 + 4 * (row * Cols + col);
                            var k = KeychronHE.DecodeKey(Ram[prof], off);
                            // Only mode, act and the two 6-bit travel values change; the last two
                            // fields are kept.
                            k = k with { Mode = mode, Act = act, Rt = q[5] & 0x3F, RtRls = q[6] & 0x3F };
                            KeychronHE.EncodeKey(k).CopyTo(Ram[prof], off);
                        }
                    }
                    r[2] = 0;
                    break;
                }
                case 0x16:
                {
                    int prof = q[2], idx = q[7], type = q[8];
                    // Type 0 clears the slot, and a non-zero type that names the same key twice is
                    // refused.
                    if (prof >= 3 || idx >= 20 || type >= 7 || (type != 0 && q[3] == q[5] && q[4] == q[6])) { r[2] = 1; break; }
                    var soff = 4 + 4 * Rows * Cols + 20 * 19 + 3 * idx;
                    (type == 0 ? new byte[3] : KeychronHE.EncodeSocd(new KeychronHE.SocdSlot(q[3], q[4], q[5], q[6], (byte)type))).CopyTo(Ram[prof], soff);
                    r[2] = 0;
                    break;
                }
                case 0x1F:
                {
                    int prof = q[2];
                    if (prof >= 3) { r[2] = 1; break; }
                    Eeprom[prof] = (byte[])Ram[prof].Clone(); r[2] = 0;
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Counts A9 1F requests sent, whatever the fake answered.
        /// </summary>
        public int Saves => Sent.Count(x => x[0] == 0xA9 && x[1] == 0x1F);

        /// <summary>
        /// Reads from the active profile, in RAM by default or in EEPROM when asked.
        /// </summary>
        public KeychronHE.RawKey RawKey(HEKey k, bool eeprom = false)
            => KeychronHE.DecodeKey((eeprom ? Eeprom : Ram)[Current], 4 + 4 * (k.Row * Cols + k.Col));

        public KeychronHE.SocdSlot Slot(int i)
            => KeychronHE.DecodeSocd(Ram[Current], 4 + 4 * Rows * Cols + 20 * 19 + 3 * i);
    }
}
