/*
 * Runs an opt-in test of memory-module lighting over SMBus and builds a report in the dictionary
 * `R`, which `Upload` saves to a local log, posts and copies to the clipboard. `Launch` only
 * checks `PawnModule` and relaunches elevated, and `RunElevated` then drives `Run` through three
 * consent-gated steps. Step one reads the bus: it reads WMI module data, opens `RamBus`, and
 * probes the `Ene` and `Corsair` address ranges with `ReadOk` filled in. Step two sets
 * `WritesEnabled`, adds each chip to `WriteOk`, paints frames through `Draw`, and puts `Ene` chips
 * back in a `finally`. The static `eneWholeBlock` and `eneByteMode` flags carry the chosen `Ene`
 * write method across all frames.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// "RGB memory test": checks whether the lighting on memory modules can be driven directly over SMBus.
///
/// Addresses probed:
///   0x70–0x77 ENE lighting chips;
///   0x58–0x5F (plus 0x18–0x1F on DDR5) Corsair lighting chips.
///
/// Three stages:
///   stage 1 (read-only) — open the SMBus controller and list the addresses that answered;
///   stage 2 — switch the chips to direct control, paint a few frames, restore;
///   stage 3 (upload) — results as JSON, no serial numbers, no machine id.
/// </summary>
internal static class RamTest
{
    /// <summary>
    /// Process-name fragments matched case-insensitively as substrings; a match is only written to
    /// the report and the step-two prompt, and nothing is closed.
    /// </summary>
    static readonly string[] RgbApps =
    {
        "iCUE", "OpenRGB", "SignalRgb", "LightingService", "ArmouryCrate",
        "Trident Z Lighting Control", "TridentZ", "G.SKILL", "TeamGroup", "T-FORCE",
        "XPG PRIME", "RGBFusion", "MysticLight", "MSI.CentralServer",
    };

    /// <summary>
    /// Process-wide fallback flags: once a whole-block or per-LED block write fails, they stay in
    /// the slower mode for every later frame and chip, and both values are reported.
    /// </summary>
    static bool eneWholeBlock = true;
    static bool eneByteMode;
    const string Title = "内存条灯光测试";

    /// <summary>
    /// Yes/No prompt whose default button is No, used before the bus steps so that pressing Enter
    /// declines.
    /// </summary>
    static bool Ask(string q) =>
        MessageBox.Show(q, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes;
    /// <summary>
    /// Same prompt with Yes as the default, used for the "did you see it" questions and the gentler
    /// launch prompts.
    /// </summary>
    static bool AskYes(string q) =>
        MessageBox.Show(q, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes;
    static void Tell(string s, MessageBoxIcon icon = MessageBoxIcon.Information) =>
        MessageBox.Show(s, Title, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

    // ---------------------------------------------------------------------
    // Menu entry: RGB memory test
    // ---------------------------------------------------------------------
    public static void Launch()
    {
        // Without the driver, the only action is to offer its site, and the user has to start the
        // menu entry again after installing.
        if (!PawnModule.Installed)
        {
            if (AskYes("这个测试要先装 PawnIO 驱动。\n\nPawnIO 是一个开源、经过微软签名的硬件访问驱动，OpenRGB、FanControl、LibreHardwareMonitor 都用它读写主板上的 SMBus（内存条灯光就挂在这条总线上）。\n\nPeldera 不会自带或偷偷安装任何驱动：请从官网 pawnio.eu 下载安装（安装需要管理员权限），装好后再点一次这个菜单。\n\n现在打开 PawnIO 官网吗？"))
                try { Process.Start(new ProcessStartInfo("https://pawnio.eu") { UseShellExecute = true }); } catch { }
            return;
        }

        // The user confirms here before the UAC prompt appears.
        if (!AskYes("PawnIO 已安装。\n\n读写主板 SMBus 需要管理员权限：接下来会弹出 Windows 的权限确认（UAC），点「是」后测试在一个单独的窗口里分步进行，每一步动手前都会再问你。\n\n继续吗？"))
            return;

        // A false result means elevation did not happen, so the test never starts in this process.
        if (!Admin.Relaunch("--ram-test"))
            Tell("没有拿到管理员权限（UAC 里点了「否」），测试没有开始。");
    }

    // ---------------------------------------------------------------------
    // Elevated entry — the process relaunched with "--ram-test".
    // ---------------------------------------------------------------------
    public static void RunElevated()
    {
        // Report dictionary shared with `Run` and `Upload`; each stage adds keys, so an early
        // return still leaves a partial report to send.
        var r = new Dictionary<string, object?>
        {
            ["page"] = "ram-test", ["v"] = 2,
            ["peldera"] = Updater.Current, ["os"] = Environment.OSVersion.VersionString,
        };
        try
        {
            // `RamSafetyException` is kept apart from other failures so the report can tell a
            // blocked operation (`safetyAbort`) from an ordinary `error`.
            Run(r);
        }
        catch (RamSafetyException e)
        {
            // The exception text is reported and also shown to the user, because this is the only
            // case that stops with a warning dialog.
            r["safetyAbort"] = e.Message;
            Tell("安全检查拦下了一次不在白名单里的操作，测试已中止：\n\n" + e.Message, MessageBoxIcon.Warning);
        }
        catch (Exception e)
        {
            r["error"] = e.Message;
        }

        // Runs on every path, including declines and errors, so each attempt produces a report.
        Upload(r);
    }

    /// <summary>One memory module as Windows Management Instrumentation sees it.</summary>
    record Dimm(string Slot, string Maker, string Part, int Type, long Size, int Speed);

    /// <summary>Windows Management Instrumentation → physical memory module list.</summary>
    static List<Dimm> ReadDimms(Dictionary<string, object?> R)
    {
        // Local helpers return "" or 0 for a missing or wrongly typed property, so one incomplete
        // WMI row can't abort the whole list.
        static string Str(JsonElement j, string p)
            => j.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
        static long Num(JsonElement j, string p)
            => j.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

        var list = new List<Dimm>();
        try
        {
            // PowerShell queries `Win32_PhysicalMemory` and emits compact JSON, so WMI is read
            // without a direct management-library dependency.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Get-CimInstance Win32_PhysicalMemory | " +
                "Select-Object DeviceLocator,BankLabel,Manufacturer,PartNumber,SMBIOSMemoryType,Capacity,ConfiguredClockSpeed | ConvertTo-Json -Compress\"")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using var p = Process.Start(psi)!;
            var json = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            // Empty output returns an empty list, and later code then treats the DDR type as
            // unknown.
            if (string.IsNullOrWhiteSpace(json)) return list;

            var doc = JsonDocument.Parse(json).RootElement;
            // `ConvertTo-Json` emits a bare object rather than an array when there is a single
            // module, so both shapes are accepted here.
            var rows = doc.ValueKind == JsonValueKind.Array ? doc.EnumerateArray().ToList() : new List<JsonElement> { doc };
            // The slot falls back to `BankLabel` when `DeviceLocator` is empty, and capacity is
            // shifted right by 30, so 17179869184 bytes becomes 16 (GiB).
            foreach (var d in rows)
                list.Add(new Dimm(
                    Str(d, "DeviceLocator") is { Length: > 0 } s ? s : Str(d, "BankLabel"),
                    Str(d, "Manufacturer"), Str(d, "PartNumber"),
                    (int)Num(d, "SMBIOSMemoryType"), Num(d, "Capacity") >> 30, (int)Num(d, "ConfiguredClockSpeed")));
        }
        catch (Exception e) { R["wmiError"] = e.Message; }
        return list;
    }

    static void Run(Dictionary<string, object?> R)
    {
        // A WMI failure is recorded as `wmiError` and leaves an empty list, so the test still
        // proceeds.
        var dimms = ReadDimms(R);
        R["dimms"] = dimms.Select(d => $"{d.Slot} | {d.Maker} | {d.Part} | type {d.Type} | {d.Size}GB | {d.Speed}MHz").ToList();
        // SMBIOS memory type: 26 = DDR4 SDRAM, 34 = DDR5 SDRAM.
        bool ddr5 = dimms.Any(d => d.Type == 34);
        // When both types appear, DDR5 wins the label, and only `ddr5` widens the `Corsair` probe
        // range further down.
        bool ddr4 = dimms.Any(d => d.Type == 26);
        R["ddr"] = ddr5 ? "DDR5" : ddr4 ? "DDR4" : "unknown";
        R["pawnio"] = PawnModule.DriverVersion() ?? "—";

        // Other lighting suites that may be using the same bus — only reported.
        var procs = Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } })
                           .Where(n => RgbApps.Any(a => n.Contains(a, StringComparison.OrdinalIgnoreCase)))
                           .Distinct().ToList();
        R["rgbApps"] = procs;

        // Declining here records `stage1` as declined before any bus access, and the bus is never
        // opened.
        if (!Ask("第 1 步（只读）：识别主板的 SMBus 控制器，并在内存条灯光芯片所在的地址段里「读」几个寄存器，看有没有支持的灯光芯片。\n\n" +
                 "这一步一个字节都不写；不会碰内存条的 SPD 芯片（0x50–0x57）、写保护地址（0x30–0x37）和 DDR5 电源芯片（0x48–0x4F）。\n\n" +
                 (dimms.Count > 0 ? "Windows 报告的内存条：\n" + string.Join("\n", dimms.Select(d => $"  {d.Slot}：{d.Maker} {d.Part}（{(d.Type == 34 ? "DDR5" : d.Type == 26 ? "DDR4" : "类型 " + d.Type)}）")) + "\n\n" : "") +
                 "开始吗？"))
        { R["stage1"] = "declined"; return; }

        var notes = new List<string>();
        // `Open` explains its choices through `notes`, and a null return becomes an exception that
        // `RunElevated` records as `error`.
        var bus = RamBus.Open(notes);
        try
        {
            R["busNotes"] = notes;
            if (bus is null)
                throw new Exception("没能打开 SMBus：" + string.Join("；", notes));
            // The DDR flags are handed to the bus before any probing takes place.
            bus.Ddr5 = ddr5;
            bus.Ddr4 = ddr4;
            R["bus"] = $"{bus.Kind} {bus.Ven:X4}:{bus.Dev:X4} io 0x{bus.IoBase:X}";
            R["whitelisted"] = bus.Whitelisted;
            if (bus.SpdWriteProtect >= 0) R["spdWriteProtect"] = bus.SpdWriteProtect;
            // A controller that isn't whitelisted stops everything after detection, and its
            // identity is reported.
            if (!bus.Whitelisted)
            {
                R["stage1"] = "bus-not-whitelisted";
                Tell($"SMBus 控制器 {bus.Kind}（PCI {bus.Ven:X4}:{bus.Dev:X4}）不在 OpenRGB 识别内存条灯光的名单里，为安全起见不继续探测。\n\n结果会发给作者，用来判断要不要支持这块主板。", MessageBoxIcon.Information);
                return;
            }

            // ENE range 0x70–0x77; the second list holds 0x58–0x5F and, on DDR5 only, 0x18–0x1F as
            // well.
            var eneAddrs = Enumerable.Range(0x70, 8).Select(x => (byte)x).ToArray();
            var corsairAddrs = Enumerable.Range(0x58, 8).Concat(ddr5 ? Enumerable.Range(0x18, 8) : Enumerable.Empty<int>()).Select(x => (byte)x).ToArray();
            // Reads are registered for exactly these probe addresses, and at this stage no address
            // is in `WriteOk`.
            foreach (var a in eneAddrs.Concat(corsairAddrs)) bus.ReadOk.Add(a);

            // ---- Probe --------------------------------------------------
            var acks = new List<string>();
            var enes = new List<byte>();
            foreach (var a in eneAddrs)
            {
                // A plain receive-byte comes first; a failure is retried as a read of register 0,
                // and only a second failure skips the address.
                int v = bus.ReadByte(a);
                if (v < 0) v = bus.ReadByteData(a, 0);   // fall back to a read of register 0
                if (v < 0) continue;
                acks.Add($"{a:X2}");
                // An ENE chip reads back 0x00–0x0F from registers 0xA0–0xAF.
                bool str = true;
                // Loop stops at the first mismatch; for example, if register 0xA3 returns 0x05
                // then `str` is false and the address only counts as an ack.
                for (int i = 0xA0; i < 0xB0 && str; i++) str = bus.ReadByteData(a, (byte)i) == (i - 0xA0);
                if (str) enes.Add(a);
            }

            var corsairs = new List<byte>();
            foreach (var a in corsairAddrs)
            {
                // Register 0x43 must answer and then match one of the values tested below together
                // with 0x44, and an answer alone only marks an ack.
                int v = bus.ReadByteData(a, 0x43);
                System.Threading.Thread.Sleep(10);       // short pause between probes
                if (v < 0) continue;
                acks.Add($"{a:X2}");
                int t2 = bus.ReadByteData(a, 0x44);
                // Each `is ... or ...` pattern binds before `&&`, so this reads as (v in the set)
                // and (t2 in the set).
                if (v is 0x1a or 0x1b or 0x1c && t2 is 0x01 or 0x03 or 0x04)
                    corsairs.Add(a);
            }

            R["acks"] = acks;
            R["ene"] = enes.Select(a => a.ToString("X2")).ToList();
            R["corsair"] = corsairs.Select(a => a.ToString("X2")).ToList();
            R["stage1Transfers"] = bus.Transfers;
            R["stage1Writes"] = bus.Writes;

            // Affects only the "nothing found" message, matching the maker by name or by one of
            // two literal maker codes.
            bool anyKingston = dimms.Any(d => d.Maker.Contains("Kingston", StringComparison.OrdinalIgnoreCase) || d.Maker is "0198" or "017A");

            string found =
                (enes.Count > 0 ? "· ENE 灯光芯片（华硕 Aura 兼容，芝奇 / 十铨 / 威刚等常用）：" + string.Join(" ", enes.Select(a => $"0x{a:X2}")) + (enes.Contains(0x77) ? "（有模块还在出厂地址 0x77，需要先分配地址）" : "") + "\n" : "") +
                (corsairs.Count > 0 ? "· 海盗船灯光芯片：" + string.Join(" ", corsairs.Select(a => $"0x{a:X2}")) + "\n" : "");

            // An answer with no signature match ends the test at this point, still read-only, and
            // the replying addresses are listed.
            if (enes.Count == 0 && corsairs.Count == 0)
            {
                R["stage1"] = "nothing";
                Tell("第 1 步完成：没有找到这个测试支持的内存条灯光芯片。" +
                     (acks.Count > 0 ? "\n\n这些地址有应答：" + string.Join(" ", acks.Select(x => "0x" + x)) : "") +
                     (anyKingston ? "\n\n金士顿 FURY 的灯光芯片这个测试还不支持（OpenRGB 识别它需要先写命令），以后再做。" : "") +
                     "\n\n结果会发给作者。");
                return;
            }

            R["stage1"] = "found";
            if (!Ask("第 1 步找到了：\n" + found + "\n" +
                     "第 2 步会让内存条：全部亮红 3 秒 → 一根一根轮流亮白 → 跑 5 秒彩虹 → 恢复。大约 30 秒，中间会问你看到了什么。\n\n" +
                     "· 只用芯片的「直控（不保存）」模式；绝不发「保存到芯片」的命令，也不碰 SPD。\n" +
                     "· 跟 OpenRGB 用的是同一套命令；但任何直接写硬件的软件都不能保证 100% 没风险，请先保存好手头的工作。\n" +
                     (procs.Count > 0 ? $"· 检测到灯光软件正在运行：{string.Join("、", procs)}。强烈建议先退出它们（两边同时操作总线可能出错），再点「是」。\n" : "· 请确认 Armoury Crate / iCUE / 芝奇灯光软件 / OpenRGB / SignalRGB 都已退出。\n") +
                     (ddr5 ? "· 你用的是 DDR5：网上有 OpenRGB 在个别主板上读 DDR5 SPD 出问题的报告；这个测试不读写 SPD，但如果你在意，可以点「否」。\n" : "") +
                     "\n开始吗？"))
            { R["stage2"] = "declined"; return; }

            // Stays off through every read in step one; `stage1Writes` was captured earlier so the
            // report shows what was written before this point.
            bus.WritesEnabled = true;

            // ---- Stage 2: 先「分配地址」再「颜色模式」 -----
            var enesL = new List<Ene>();
            var corsL = new List<Corsair>();

            // Modules still at 0x77 share that address, so they are either given new addresses or
            // dropped from the list.
            if (enes.Contains(0x77))
            {
                if (Ask("有 ENE 灯光芯片还在出厂地址 0x77（几根内存条共用一个地址，没法分开控制）。\n\n" +
                        "接下来照 OpenRGB / 华硕 Armoury Crate 的做法给它们分配地址：往 0x77 写「槽位号」和「新地址（0x70–0x76 里空着的）」，" +
                        "每根内存条只认自己槽位的那条。\n" +
                        "这只改灯光芯片的总线地址，不改灯效、不碰 SPD；断电后会回到 0x77。\n\n继续吗？（点「否」就只测已经有独立地址的）"))
                {
                    // Only 0x77 is made writable for remapping, and the entry is removed right
                    // after the loop.
                    bus.WriteOk[0x77] = "ene-remap";          // 改 SMBus 地址只该发 0x77，不许给任何 SPD/Aura 地址开白名单

                    var targets = Enumerable.Range(0x70, 7).Select(x => (byte)x).ToArray();
                    bus.RemapTargets = targets;
                    // `gi` walks 0x70–0x76 across all slots; an address that answers a read is
                    // taken and skipped, so a free target is used once at most.
                    int gi = -1;
                    var log = new List<string>();
                    for (int slot = 0; slot < 8; slot++)
                    {
                        // 0x77 不再应答就停
                        if (bus.ReadByte(0x77) < 0) break;
                        int target;
                        // With 0x70 and 0x71 answering and 0x72 silent, `gi` ends at 2, and the
                        // slot's module is written address 0x72 << 1 = 0xE4.
                        do { gi++; target = gi < targets.Length ? bus.ReadByte(targets[gi]) : -1; /*有应答 = 已被占用*/ }
                        while (gi < targets.Length && target >= 0);
                        if (gi >= targets.Length) break;
                        // Slot number goes out first, then the shifted address; slots 0–7 are all
                        // tried while 0x77 keeps answering.
                        EneWrite(bus, 0x77, 0x80F8, (byte)slot);                       // hw.device_num = i
                        EneWrite(bus, 0x77, 0x80F9, (byte)(targets[gi] << 1));          // hw.address    = target << 1
                        log.Add($"slot{slot}->{targets[gi]:X2}");
                    }
                    // Remap permission and targets are cleared whatever the loop's outcome.
                    bus.WriteOk.Remove(0x77);
                    bus.RemapTargets = Array.Empty<byte>();
                    R["remap"] = log;
                    enes.Remove(0x77);
                    // Freed targets are scanned again with the same 0xA0–0xAF signature test, so
                    // only chips that moved there join `enes`.
                    foreach (var a in targets)
                        if (!enes.Contains(a) && (bus.ReadByte(a) >= 0 || bus.ReadByteData(a, 0) >= 0))
                        {
                            bool str = true; for (int i = 0xA0; i < 0xB0 && str; i++) str = bus.ReadByteData(a, (byte)i) == (i - 0xA0);
                            if (str) enes.Add(a);
                        }
                    // 0x77 still answering after the remap means some module didn't move, which
                    // the report notes.
                    if (bus.ReadByte(0x77) >= 0) R["remapLeftAt77"] = true;   // 没写进去
                }
                else { enes.Remove(0x77); R["remap"] = "declined"; }
            }

            foreach (byte a in enes)
            {
                // Each chip is writable until it is rejected, and every `continue` below removes
                // it again.
                bus.WriteOk[a] = "ene";
                var e = new Ene { Addr = a };
                byte[] nameReg = new byte[16];
                for (int i = 0; i < 16; i++) nameReg[i] = EneRead(bus, a, 0x1000 + i);     // DEVICE_NAME
                // The first 15 name bytes, cut at the first NUL, select the colour register and
                // LED count in the switch below.
                e.Name = Encoding.ASCII.GetString(nameReg, 0, 15).Split('\0')[0];

                byte[] subReg = new byte[16];                                               // SKU_NAME
                for (int i = 0; i < 16; i++) subReg[i] = EneRead(bus, a, 0x1030 + i);
                // A SKU string equal to this literal is reported and skipped before its config
                // block is read.
                if (Encoding.ASCII.GetString(subReg).Split('\0')[0] == "Micron")
                {
                    e.Name += " (Micron，跳过)";
                    R[$"ene{a:X2}"] = e.Name; bus.WriteOk.Remove(a);
                    continue;
                }
                // Config bytes 0x1C00–0x1C3F are read; byte 2 or 3 gives the LED count according
                // to the name group, and 32 of them go into the report.
                byte[] cfg = new byte[64];
                for (int i = 0; i < 64; i++) cfg[i] = EneRead(bus, a, 0x1C00 + i);
                (e.ColorReg, e.Leds) = e.Name switch
                {
                    "LED-0116" or "DIMM_LED-0102" or "DIMM_LED-0103" or "AUMA0-E8K4-0101"
                        => (0x8000, cfg[2]),
                    "AUDA0-E6K5-0101" or "AUMA0-E6K5-0106" or "AUMA0-E6K5-0105" or "AUMA0-E6K5-0104"
                        => (0x8100, cfg[2]),
                    "AUMA0-E6K5-1111" or "AUMA0-E6K5-1114" or "AUMA0-E6K5-0107" or "AUMA0-E6K5-1107"
                          or "AUMA0-E6K5-1110" or "AUMA0-E6K5-0008" or "AUMA0-E6K5-1113"
                        => (0x8100, cfg[3]),
                    _ => (0, 0),
                };
                // Register 0x8000 allows at most 5 LEDs and 0x8100 at most 10; an unknown name (0,
                // 0), or a count outside 1..max, is not driven.
                int colorReg = e.ColorReg, leds = e.Leds;
                int max = colorReg == 0x8000 ? 5 : 10;
                R[$"ene{a:X2}"] = $"{e.Name} leds={leds} cfg={BitConverter.ToString(cfg, 0, 32)}";
                if (colorReg == 0 || leds <= 0 || leds > max) { bus.WriteOk.Remove(a); continue; }

                e.OrigDirect = EneRead(bus, a, 0x8020);                 // direct-mode switch, remembered for the restore
                enesL.Add(e);
            }

            foreach (byte a in corsairs)
            {
                bus.WriteOk[a] = "corsair";
                // Both registers are written with 0 before the info reads, and a missing
                // acknowledgement aborts the whole test.
                if (!bus.WriteByteData(a, 0x61, 0) || !bus.WriteByteData(a, 0x21, 0))
                    throw new Exception($"海盗船 0x{a:X2} 没应答");
                byte[] info = new byte[32];
                // All 32 info bytes come from repeated reads of register 0x40 in turn, and a
                // single failed read aborts the test.
                for (int i = 0; i < 32; i++)
                {
                    int b = bus.ReadByteData(a, 0x40);
                    if (b < 0) throw new Exception($"海盗船 0x{a:X2} 读设备信息失败");
                    info[i] = (byte)b;
                }
                int crc = bus.ReadByteData(a, 0x42);
                // Pid and firmware build number are little-endian, so info[2]=0x01 and
                // info[3]=0x08 give Pid 0x0801.
                var c = new Corsair
                {
                    Addr = a,
                    Pid = (ushort)(info[2] | info[3] << 8),
                    Proto = info[28],
                    Fw = $"{info[9]}.{info[8]}.{info[10] | info[11] << 8}",
                };
                (c.Name, c.Leds, c.Reverse) = c.Pid switch
                {
                    0x0100 or 0x0101 => ("Vengeance RGB Pro DDR4", 10, false),
                    0x0200 or 0x0201 => ("Dominator Platinum RGB DDR4", 12, true),
                    0x0300 or 0x0301 => ("Vengeance RGB Pro SL DDR4", 10, false),
                    0x0400 or 0x0401 => ("Vengeance RGB RS DDR4", 6, false),
                    0x0600 or 0x0601 => ("Dominator Platinum RGB DDR5", 12, true),
                    0x0800 or 0x0801 or 0x0810 or 0x0811 => ("Dominator Titanium RGB DDR5", 12, true),
                    0x0700 or 0x0701 or 0x0900 or 0x0901 or 0x0910 or 0x0911 => ("Vengeance RGB DDR5", 10, false),
                    0x0A00 or 0x0A01 or 0x0A10 or 0x0A11 => ("Vengeance Shugo DDR5", 10, false),
                    0x0B00 or 0x0B01 => ("Vengeance RGB RS DDR5", 6, false),
                    _ => ("未知型号", 0, false),
                };
                // The checksum at register 0x42 must equal `Crc8` over the 32 info bytes.
                bool crcOk = crc == Crc8(info, info.Length);
                R[$"corsair{a:X2}"] = $"{c.Name} pid={c.Pid:X4} fw={c.Fw} proto={c.Proto} crc={(crcOk ? "ok" : "bad")} info={BitConverter.ToString(info)}";
                // A bad checksum, protocol below 4 or an unlisted Pid (0 LEDs) each keep the chip
                // read-only.
                if (!crcOk || c.Proto < 4 || c.Leds == 0) { bus.WriteOk.Remove(a); continue; }   // contents unknown — never write
                corsL.Add(c);
            }

            // `n` is the module count used by the chase, and `Draw` numbers modules with all `Ene`
            // chips first, then `Corsair`.
            int n = enesL.Count + corsL.Count;
            R["controllable"] = enesL.Select(e => $"ENE {e.Addr:X2} {e.Name} x{e.Leds}")
                           .Concat(corsL.Select(c => $"Corsair {c.Addr:X2} {c.Name} x{c.Leds}"))
                           .ToList();
            if (n == 0)
            {
                R["stage2"] = "no-controllable";
                Tell("找到的灯光芯片型号这个测试还认不全（或者不支持直控），没有改任何灯光。结果会发给作者。", MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Each chip is flagged `InDirect` only after both writes succeed, so a throw
                // partway leaves later chips out of the restore.
                foreach (var e in enesL) { EneWrite(bus, e.Addr, 0x8020, 1); EneWrite(bus, e.Addr, 0x80A0, 1); e.InDirect = true; }

                // ---- Red screen --------------------------------------------
                var sw = Stopwatch.StartNew();
                // A red frame goes out about every 200 ms for 3 seconds, roughly 15 frames, so the
                // colour is resent and held.
                while (sw.ElapsedMilliseconds < 3000)
                {
                    Draw((_, _) => (0xff, 0, 0), ref bus, enesL, corsL);
                    Thread.Sleep(200);
                }
                R["allRed"] = AskYes($"内存条是不是全都变成红色了？（找到 {n} 根可控的）\n\n是 = 全红；否 = 有的没变 / 颜色不对");

                // ---- One at a time — confirms every index maps to the right stick --------
                for (int i = 0; i < n; i++)
                {
                    // Each module in turn is lit white alone for 1.5 s; `local` is copied so the
                    // lambda sees the index for this pass.
                    sw.Restart();
                    int local = i;
                    while (sw.ElapsedMilliseconds < 1500)
                    {
                        // A module whose index doesn't match is sent black, so exactly one module
                        // shows light at a time.
                        Draw((k, _) => k == local ? ((byte)255, (byte)255, (byte)255) : ((byte)0, (byte)0, (byte)0), ref bus, enesL, corsL);
                        Thread.Sleep(200);
                    }
                }
                R["chase"] = AskYes($"刚才是不是一根一根轮流亮白（共 {n} 步，每步只亮一根）？");

                // ---- Rainbow + frame-rate measurement -----------------
                sw.Restart();
                int frames = 0;
                // Frames are counted for 5 s; each frame costs its bus time plus the 10 ms sleep,
                // so `fps` measures the real throughput.
                while (sw.Elapsed.TotalSeconds < 5.0)
                {
                    double ph = sw.Elapsed.TotalSeconds * 0.4;
                    // The hue drifts 0.4 of a cycle per second, with 0.15 added per module and
                    // 0.05 per LED.
                    Draw((k, i) => Hsv(ph + k * 0.15 + i * 0.05), ref bus, enesL, corsL);
                    frames++;
                    Thread.Sleep(10);
                }
                // Measured after the loop, using elapsed time (which runs a little over 5 s) as
                // the divisor.
                double fps = frames / sw.Elapsed.TotalSeconds;
                R["fps"] = Math.Round(fps, 1);
                R["msPerXfer"] = Math.Round(bus.MsPerXfer, 2);
                R["eneWholeBlock"] = eneWholeBlock;
                R["eneByteMode"] = eneByteMode;
                R["rainbow"] = AskYes($"刚才是不是在跑彩虹、颜色在流动？（每秒刷新约 {fps:0} 次）");
            }
            finally
            {
                // restore the direct-mode setting read before the test
                var restored = new List<string>();
                // Runs even when painting throws; the write failure of one chip is logged and the
                // others are still restored.
                foreach (var e in enesL.Where(e => e.InDirect))
                    try
                    {
                        // The value saved before the test is written back only when it is 0 or 1,
                        // and any other value (including -1) becomes 0.
                        EneWrite(bus, e.Addr, 0x8020, e.OrigDirect is 0 or 1 ? (byte)e.OrigDirect : (byte)0);
                        EneWrite(bus, e.Addr, 0x80A0, 1);
                        restored.Add($"{e.Addr:X2} ok");
                    }
                    catch (Exception ex) { restored.Add($"{e.Addr:X2} {ex.Message}"); }
                R["restore"] = restored;
            }

            R["writes"] = bus.Writes;
            R["writeLog"] = bus.WriteLog;

            // `Corsair` chips get no restore writes, so their question comes after a 5-second
            // pause instead.
            if (enesL.Count > 0)
                R["eneRestored"] = AskYes("ENE 内存条现在回到测试前的灯效了吗？");
            if (corsL.Count > 0)
            {
                // give the chips time to fall back on their own
                System.Threading.Thread.Sleep(5000);
                // The pause lets the chips fall back with nothing being written, and the answer
                // records whether they did.
                R["corsairRestored"] = AskYes("海盗船内存条：停止发送 5 秒后，灯光自己回到原来的灯效了吗？\n\n（如果停在最后一帧颜色也没关系：重启电脑或打开 iCUE 就会恢复，测试没有往内存条里保存任何东西）");
            }

            R["stage2"] = "done";
        }
        finally { bus?.Dispose(); }
    }

    // ---- ENE: two-byte register address, then the value --------------------------------

    static ushort Swap(int reg) => (ushort)(((reg << 8) & 0xFF00) | ((reg >> 8) & 0x00FF));

    /// <summary>
    /// `Swap` reverses the two bytes because SMBus word writes send the low byte first, so register
    /// 0x8020 goes out as 0x2080 and arrives high byte first; the read then comes from command
    /// 0x81.
    /// </summary>
    static byte EneRead(RamBus bus, byte a, int reg)
    {
        // Each access sets the pointer afresh, so no pointer state is shared between calls.
        if (!bus.WriteWordData(a, 0x00, Swap(reg))) throw new Exception($"ENE 0x{a:X2} 设指针 0x{reg:X4} 没应答");
        int v = bus.ReadByteData(a, 0x81);
        if (v < 0) throw new Exception($"ENE 0x{a:X2} 读 0x{reg:X4} 没应答");
        return (byte)v;
    }

    /// <summary>
    /// Pointer goes through command 0x00 and the value through 0x01, and either failure throws.
    /// </summary>
    static void EneWrite(RamBus bus, byte a, int reg, byte v)
    {
        if (!bus.WriteWordData(a, 0x00, Swap(reg)) || !bus.WriteByteData(a, 0x01, v))
            throw new Exception($"ENE 0x{a:X2} 写 0x{reg:X4} 没应答");
    }

    // ---- Whole block first; fall back to a block per LED, then to single bytes --

    static void EneColors(RamBus bus, Ene e, Func<int, (byte r, byte g, byte b)> color)
    {
        // Whole-block mode puts all LEDs in one transfer starting at `ColorReg`.
        if (eneWholeBlock && !eneByteMode)
        {
            var blk = new byte[e.Leds * 3];
            // Block bytes go in red, blue, green order, so (255, 0, 128) becomes 255, 128, 0.
            for (int k = 0; k < e.Leds; k++) { var (r, g, b) = color(k); blk[k * 3] = r; blk[k * 3 + 1] = b; blk[k * 3 + 2] = g; }
            if (!bus.WriteWordData(e.Addr, 0x00, Swap(e.ColorReg))) throw new Exception($"ENE 0x{e.Addr:X2} 没应答");
            if (bus.WriteBlockData(e.Addr, 0x03, blk)) return;
            // On a failed block the code falls through to per-LED writes in this same call, so the
            // frame still gets painted.
            eneWholeBlock = false;
        }

        for (int k = 0; k < e.Leds; k++)   // the chip takes red, blue, green
        {
            var (r, g, b) = color(k);
            var data = new byte[] { r, b, g };
            // LED k starts 3 bytes further on; with `ColorReg` 0x8100 and k=2 it is 0x8106.
            int target = e.ColorReg + k * 3;
            if (!bus.WriteWordData(e.Addr, 0x00, Swap(target))) throw new Exception($"ENE 0x{e.Addr:X2} 没应答");
            if (!eneByteMode)
            {
                if (bus.WriteBlockData(e.Addr, 0x03, data)) continue;
                // The pointer is set again before the byte-by-byte fallback, because the failed
                // block write came after the previous pointer write.
                eneByteMode = true;
                if (!bus.WriteWordData(e.Addr, 0x00, Swap(target))) throw new Exception($"ENE 0x{e.Addr:X2} 没应答");
            }
            foreach (var v in data)
                if (!bus.WriteByteData(e.Addr, 0x01, v)) throw new Exception($"ENE 0x{e.Addr:X2} 写颜色没应答");
        }
    }

    // ---- Vengeance/Dominator: raw colour stream -------------
    // Bytes 0-31 via block 49 (0x31), remainder via block 50 (0x32).
    // Stream = LED count + RGB per LED, last byte = 8-bit CRC over everything before it.

    static void CorsairColors(RamBus bus, Corsair c, Func<int, (byte r, byte g, byte b)> color)
    {
        // One count byte, three bytes per LED and one CRC byte; 6 LEDs gives 20.
        int total = c.Leds * 3 + 2;                 // Vengeance 10 LED = 32, Dominator 12 LED = 38
        // The buffer is never shorter than 32, so the first block always sends 32 bytes,
        // zero-padded after the CRC when the stream is shorter.
        var packet = new byte[Math.Max(total, 32)];
        packet[0] = (byte)c.Leds;
        for (int k = 0; k < c.Leds; k++)
        {
            // For `Reverse` models, LED k takes the colour of index Leds-1-k, so index 0 appears
            // at the other end.
            var (r, g, b) = color(c.Reverse ? c.Leds - 1 - k : k);
            packet[1 + k * 3] = r; packet[2 + k * 3] = g; packet[3 + k * 3] = b;
        }
        // The CRC covers the count byte and colours, meaning everything before its own slot.
        packet[total - 1] = Crc8(packet, total - 1);
        // With 12 LEDs, bytes 0–31 go via 0x31 and the remaining 6 via 0x32; 10 LEDs fit in the
        // first block alone.
        if (!bus.WriteBlockData(c.Addr, 0x31, packet.Take(32).ToArray()))
            throw new Exception($"海盗船 0x{c.Addr:X2} 块写失败（这块主板可能不支持 SMBus 块写）");
        if (total > 32 && !bus.WriteBlockData(c.Addr, 0x32, packet.Skip(32).Take(total - 32).ToArray()))
            throw new Exception($"海盗船 0x{c.Addr:X2} 第二块写失败");
    }

    /// <summary>8-bit CRC, polynomial 0x07.</summary>
    static byte Crc8(byte[] d, int n)
    {
        // Starts from zero with MSB-first shifts and no final XOR; the single byte 0x01 gives
        // 0x07.
        byte crc = 0;
        for (int i = 0; i < n; i++)
        {
            crc ^= d[i];
            // When the top bit is set, the shift is followed by an XOR with the polynomial.
            for (int j = 0; j < 8; j++) crc = (byte)(((crc & 0x80) != 0) ? ((crc << 1) ^ 0x7) : (crc << 1));
        }
        return crc;
    }

    /// <summary>Paints one frame: color(module index, LED index) for every controllable module.</summary>
    static void Draw(Func<int, int, (byte r, byte g, byte b)> color, ref RamBus bus, List<Ene> enesL, List<Corsair> corsL)
    {
        // The module index is shared across both lists so each module gets one distinct index.
        int k0 = 0;
        // The lambda captures `k0` but runs inside the call before `k0++`, so it sees this
        // module's index.
        foreach (var e in enesL) { EneColors(bus, e, i => color(k0, i)); k0++; }
        foreach (var c in corsL) { CorsairColors(bus, c, i => color(k0, i)); k0++; }
    }

    static (byte, byte, byte) Hsv(double h)
    {
        // Wraps any value, negatives included, into [0,6); 0.25 gives 1.5, sector 1, f=0.5, which
        // yields (127, 255, 0).
        h = ((h % 1) + 1) % 1 * 6;
        int i = (int)h; double f = h - i;
        double r = 0, g = 0, b = 0;
        switch (i)
        {
            case 0: r = 1; g = f; break;
            case 1: r = 1 - f; g = 1; break;
            case 2: g = 1; b = f; break;
            case 3: g = 1 - f; b = 1; break;
            case 4: r = f; b = 1; break;
            default: r = 1; b = 1 - f; break;
        }
        // Truncating casts mean the channels reach 255 only at exact 1.0.
        return ((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    // ---------------------------------------------------------------------
    // Upload results: local log, report server, clipboard.
    // ---------------------------------------------------------------------
    static void Upload(Dictionary<string, object?> R)
    {
        // Serialized once, and the same text goes to the log, the server and the clipboard.
        string raw = JsonSerializer.Serialize(R);
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Each run adds one line to `lights.log` under the local application-data folder, and
            // a failure here is ignored.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [ram] {raw}\n");
        }
        catch { }

        string? id = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // The POST times out after 15 seconds, and every failure is swallowed.
            var resp = http.PostAsync("https://reports.example/api/v1/report",
                new StringContent(raw, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
            // Success is judged only by an `id` in the reply body, and without one the user is
            // told the send failed.
            if (doc.TryGetProperty("id", out var i)) id = i.ToString();
        }
        catch { }

        // The clipboard copy is attempted in both outcomes so the user can still send the text.
        try { Clipboard.SetText(raw); } catch { }
        Tell(id is not null
                 ? $"测试结束，结果已经发给作者（编号 {id}），也复制到了剪贴板。谢谢！"
                 : "测试结束，但结果没发出去，已经复制到剪贴板，请直接粘贴发给作者。",
             MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runtime state of one drivable `Ene` chip collected during step two.
    /// </summary>
    sealed class Ene
    {
        public byte Addr;
        public string Name = "";
        public int Leds;
        public int ColorReg;
        public bool InDirect;
        /// <summary>
        /// -1 until read from 0x8020 and the restore treats it as 0.
        /// </summary>
        public int OrigDirect = -1;
    }

    /// <summary>
    /// Identity and layout data for one `Corsair` chip, decoded from its 32 info bytes.
    /// </summary>
    sealed class Corsair
    {
        public byte Addr;
        public ushort Pid;
        public int Proto;
        public string Fw = "";
        public string Name = "";
        public int Leds;
        public bool Reverse;
    }
}
