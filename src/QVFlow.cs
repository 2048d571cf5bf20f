/*
 * Reads a board's whole configuration into a QVBackup, and writes changed keymap cells back and
 * checks them. Snapshot asks for the protocol version and the layer count. It reads the keymap as
 * one block at the widest candidate column count, then settles the real width by comparing
 * single-key reads with that block. Encoders, macros, the onboard profile and advanced keys are
 * read only when the model or the board supports them. Apply takes an earlier snapshot and a list
 * of cell changes, writes each one, re-reads the keymap, and records verified cells, failures,
 * rollbacks and unexpected changes in the caller's OnboardResult.
 */
namespace DeviceBattery;

// 快照 / 写入 / 还原的固件无关部分,各类板子共用.
internal static class QVFlow
{
    /// <summary>
    /// Only a failure whose message starts with the no-reply text counts as a timeout; any other
    /// OnboardException from the asks below propagates.
    /// </summary>
    private static bool IsTimeout(OnboardException e) => e.Message.StartsWith("键盘没应答");

    /// <summary>
    /// When cells is given, it becomes the backup's slot table as it is; when null, slots are
    /// resolved from the keymap via QVMap.Resolve.
    /// </summary>
    public static QVBackup Snapshot(QVLink l, string kind, QVCell[]? cells)
    {
        var m = l.M;
        // 1. VIA 协议版本
        int ver = -1;
        try
        {
            var g = l.Ask(QmkVia.Pkt(0x01), out _);
            // The version is big-endian in bytes 1 and 2, so bytes 0x00, 0x0B give 11; a null
            // reply leaves ver at -1.
            if (g != null) ver = (g[1] << 8) | g[2];
        }
        catch (OnboardException e) when (IsTimeout(e) && (m.Flavor == QVFlavor.Bityuan || m.Flavor == QVFlavor.Duckbread)) { }
        // Bityuan and Duckbread boards may stay silent here. Qmk (standard VIA) and Keychron boards must
        // answer.
        if (ver < 0 && m.Flavor is QVFlavor.Qmk or QVFlavor.Keychron)
            throw OnboardException.Refused("键盘不回 VIA 协议版本(0x01),不是 VIA 固件,不开放");

        // 2. 层数
        int layers = -1;
        try
        {
            var g = l.Ask(QmkVia.Pkt(0x11), out _);
            if (g != null) layers = g[1];
        }
        catch (OnboardException e) when (IsTimeout(e) && m.FixedLayers != null) { }
        // The model's fixed count stands in whether the ask returned null or timed out.
        if (layers < 0 && m.FixedLayers is { } fx)
        {
            layers = fx;
            l.Log($"[改键] 键盘不回层数(0x11),按官方驱动固定 {fx} 层");
        }
        // Any value outside 1..32 refuses, including the -1 left when nothing answered and the
        // model has no fixed count.
        if (layers is < 1 or > 32) throw OnboardException.Refused($"读不出层数(0x11 回 {layers}),不开放");

        // The model setting wins; otherwise version 0xB or higher selects new keycodes, and an
        // unknown version (-1) selects old ones.
        bool newKc = m.NewKeycodes ?? (ver >= 0xB);
        // 矩阵列数可能有几种候选:先按最宽的整块读,再用单键读抽查定下来.
        var widths = new[] { m.Cols }.Concat(m.ColsAlt.Where(c => c != m.Cols)).ToArray();
        int R = m.Rows;
        // Ctx holds the widest width during the block read and is narrowed once sampling picks the
        // width.
        l.Ctx.Layers = layers; l.Ctx.Rows = R; l.Ctx.Cols = widths.Max();
        // Each cell takes two bytes, so 4 layers × 6 rows × 21 columns reads 1008 bytes.
        var raw = l.ReadBuffer(0x12, (layers * R * l.Ctx.Cols * 2));
        int minC = widths.Min();
        // Reads a big-endian keycode as if the buffer had C columns; with R=6 and C=15, layer 1
        // row 2 col 3 is at ((6+2)*15+3)*2 = 246, and offsets past the end give 0.
        ushort F(byte[] a, int C, int ly, int r, int c) { int o = ((ly * R + r) * C + c) * 2; return o + 1 >= a.Length ? (ushort)0 : (ushort)((a[o] << 8) | a[o + 1]); }
        // 抽查用的格子:所有候选列宽里都有的位置,均匀取最多 6 个
        var pts = m.Slots.Where(x => x.Row < R && x.Col < minC).ToArray();
        // With 17 candidate slots the step is 3, and indices 0,3,6,9,12,15 give six samples; with
        // 3 slots the step is 1 and all three are taken.
        int step = Math.Max(1, pts.Length / 5);
        var sample = Enumerable.Range(0, (pts.Length + step - 1) / step)
            .Select(i => pts[i * step]).Take(6).ToArray();
        var samples = new List<(int Layer, int Row, int Col, ushort Code)>();
        bool noKey = false;
        for (int la = 0; la < layers && !noKey; la++)
            foreach (var s in sample)
            {
                byte[]? g = null;
                // Any OnboardException on a single-key read counts the same as no reply.
                try { g = l.ReadKey(la, s.Row, s.Col, out _); } catch (OnboardException) { }
                // One missing reply stops sampling on every layer.
                if (g == null) { noKey = true; break; }
                // The keycode sits in bytes 4 and 5 of the single-key reply.
                samples.Add((la, s.Row, s.Col, (ushort)((g[4] << 8) | g[5])));
            }
        int Cols = m.Cols;
        if (noKey)
        {
            // 没法单键核对,只在矩阵列数唯一时才信整块读
            if (widths.Length != 1) throw OnboardException.Refused("矩阵列数不确定,键盘又不回单键读(04),没法核对,不开放");
            l.Log("[改键] 键盘不回单键读(04),跳过抽查,靠默认层键码核对");
        }
        else
        {
            // 单键读抽查:哪种列宽全部对上就用哪种;只有一种吻合才用,有几种都对得上就不开放
            var fits = widths.Where(c => samples.All(x => F(raw, c, x.Layer, x.Row, x.Col) == x.Code)).ToArray();
            // An empty sample list makes every width fit, so it passes only when there is a single
            // candidate.
            if (fits.Length != 1)
                throw OnboardException.Refused(fits.Length == 0 ? "单键读(04)和整块读(12)对不上,矩阵尺寸不对,不开放"
                    : "矩阵列数有几种都对得上(" + string.Join(",", fits) + "),没法确定,不开放");
            Cols = fits[0];
            if (widths.Length > 1) l.Log($"[改键] 矩阵按 {R} 行 × {Cols} 列(04 单读抽查 {samples.Count} 格都对)");
        }
        l.Ctx.Cols = Cols;
        // 按更宽的列数读时,截掉多读的尾部
        byte[] keymap = widths.Length == 1 ? raw : raw.Take(layers * R * Cols * 2).ToArray();

        // 2b. 出厂默认布局(Bityuan)
        byte[]? defaults = m.Flavor == QVFlavor.Bityuan ? l.ReadBuffer(0x1E, layers * R * Cols * 2) : null;

        // 3. 旋钮
        int encIds = 0;
        byte[]? encoders = null;
        // Encoders are read only if the model lists them and the first encoder query is answered;
        // four encoder ids are then assumed.
        if (m.Encoders && l.Ask(QmkVia.Pkt(0x14, 0, 0, 1), out _) != null)
        {
            encIds = 4;
            var eb = new List<byte>();
            // For each layer and id, direction 1 is read before 0, two bytes each, so the result
            // holds layers × 4 × 2 × 2 bytes.
            for (int la = 0; la < layers; la++)
                for (int id = 0; id < encIds; id++)
                    foreach (byte d in new byte[] { 1, 0 })
                    {
                        var g = l.Must(QmkVia.Pkt(0x14, (byte)la, (byte)id, d), "读旋钮");
                        eb.Add(g[4]); eb.Add(g[5]);
                    }
            encoders = eb.ToArray();
        }

        // 4. 宏:键盘回应才读
        int? macroCount = null;
        byte[]? macros = null;
        var mp = l.Ask(QmkVia.Pkt(0x0C), out _);
        if (mp != null)
        {
            // The macro count comes from byte 1, and the size is big-endian in bytes 1 and 2 of
            // the size reply.
            macroCount = mp[1];
            var g = l.Must(QmkVia.Pkt(0x0D), "读宏大小");
            int size = (g[1] << 8) | g[2];
            // Size 0 gives an empty array rather than null. This keeps a board that answers with
            // no macros apart from one that never answers.
            if (size > 16384) throw OnboardException.Refused($"宏缓冲 {size} 字节,不正常,不开放");
            l.Ctx.MacroSize = size;
            macros = size > 0 ? l.ReadBuffer(0x0E, size) : Array.Empty<byte>();
        }

        // 5. 板载档
        int? profile = m.Flavor == QVFlavor.Bityuan ? l.Profile() : null;

        // 6. 高级键
        var adv = m.Advanced > 0
            ? Enumerable.Range(0, m.Advanced).Select(i => l.Must(QmkVia.Pkt(0x02, 0x96, 0x20, 0, 0, 1, (byte)i, 0, (byte)i), "读高级键")).ToArray()
            : null;

        var b = new QVBackup
        {
            Kind = kind, Driver = m.DriverId, Model = m.Title, Device = l.Product,
            Vid = m.Vid, Pid = l.Pid, Serial = l.Serial, Created = DateTime.UtcNow,
            ViaVersion = ver, NewKeycodes = newKc, Layers = layers, Rows = R, Cols = Cols,
            Keymap = keymap, Defaults = defaults,
            EncoderIds = encIds, Encoders = encoders, MacroCount = macroCount, Macros = macros,
            Profile = profile, Advanced = adv,
        };
        // Created is cut to whole seconds, so 12:00:05.678 becomes 12:00:05.
        b.Created = new DateTime(b.Created.Ticks - b.Created.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        if (cells != null)
            b.Slots = cells;
        else
        {
            // Besides the cells, Resolve returns counts of keyed slots and of those matching the
            // default layer; these are used only for the log.
            var (res, keyed, total) = QVMap.Resolve(m, keymap, layers, R, Cols);
            b.Slots = res;
            l.Log($"[改键] 对位:{res.Length} 颗键有矩阵位置,有键码的 {total} 颗里 {keyed} 颗对上默认层");
        }
        return b;
    }

    // ---------- 写:只写改过的格,写完重读逐格核对 ----------
    // res / before / items 不依赖具体固件,各类板子共用
    public static void Apply(QVLink l, QVBackup before, List<(int Layer, int Row, int Col, ushort Was, ushort Now)> items, OnboardResult res)
    {
        // V reads the big-endian keycode at flat cell index p = (layer*Rows+row)*Cols+col, the
        // same layout Snapshot uses.
        ushort V(byte[] h, int p) => (ushort)((h[p * 2] << 8) | h[p * 2 + 1]);
        // Each write is tried on its own; a failing cell adds a failure and the loop goes on.
        foreach (var (la, r, c, was, now) in items)
            try
            {
                l.WriteKey(la, r, c, now);
                res.Written++;
                l.Log($"[改键] 写 层 {la} ({r},{c}):{was:X4} → {now:X4}");
            }
            catch (OnboardException e) { res.Failures.Add($"层 {la + 1} ({r},{c}):{e.Message}"); }
        // When nothing was written, there is no wait and no re-read.
        if (res.Written == 0) return;
        // 写完从键盘重读核对:写过的格应为新值,没写过的格应和写之前一样
        if (l.M.SaveDelay > 0) { l.Log($"[改键] 等 {l.M.SaveDelay} 秒让键盘存盘,别拔线"); Thread.Sleep(TimeSpan.FromSeconds(l.M.SaveDelay)); }
        // The re-read has the snapshot's length, so before.Rows and before.Cols index both buffers
        // alike.
        var after = l.ReadBuffer(0x12, before.Keymap.Length);
        // expect is the pre-write keymap with every requested cell set to its new value, failed
        // writes included; later, only cells outside items are compared against it.
        var expect = (byte[])before.Keymap.Clone();
        foreach (var (la, r, c, _, now) in items) { int p = (la * before.Rows + r) * before.Cols + c; expect[p * 2] = (byte)(now >> 8); expect[p * 2 + 1] = (byte)now; }
        int Pos(int ly, int r, int c) => (ly * before.Rows + r) * before.Cols + c;
        // A mismatch is written back to Was only when the read value differs from Was and is
        // itself writable; a failed rollback is ignored.
        foreach (var it in items)
            if (V(after, Pos(it.Layer, it.Row, it.Col)) == it.Now) res.Verified++;
            else { res.Failures.Add($"层 {it.Layer + 1} ({it.Row},{it.Col}) 读回 {V(after, Pos(it.Layer, it.Row, it.Col)):X4},应为 {it.Now:X4}"); if (V(after, Pos(it.Layer, it.Row, it.Col)) != it.Was && QVKeycode.Writable(V(after, Pos(it.Layer, it.Row, it.Col)))) { try { l.WriteKey(it.Layer, it.Row, it.Col, it.Was); res.RolledBack++; } catch (OnboardException) { } } }
        var seen = items.Select(it => Pos(it.Layer, it.Row, it.Col)).ToHashSet();
        int extra = 0;
        // Counts the cells outside items whose value differs from before, meaning they changed
        // without being written here.
        for (int i = 0; i < after.Length / 2; i++) if (!seen.Contains(i) && V(after, i) != V(expect, i)) extra++;
        if (extra > 0) res.Failures.Add($"另有 {extra} 格读回和写之前不一样(键盘在别处被改过?)");
    }
}
