/*
 * Reads and writes the onboard keymap of one wired keyboard through 64-byte HID feature reports,
 * limited to single key cells of the profile currently active on the keyboard. Static helpers
 * build request packets, vet every outgoing packet against a command whitelist, parse replies and
 * convert 6-byte key cells to and from MKKey values; Core uses them to talk to the device, and
 * Drivers wraps each registered board for the rest of the program. Core.Probe must succeed first:
 * it reads firmware, profile count, profile list and active profile, and only then sets the
 * profile state that Allowed needs before it accepts any key read or write. Keys are addressed by
 * KeyID, and Slots maps each 6×18 grid position to a row of the ascending Kids list, which is also
 * the row order of both factory tables. SelfTest checks the packets, the whitelist and the codecs,
 * then runs an end-to-end pass against the in-memory Sim device.
 */
namespace DeviceBattery;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

// 达尔优 COOL98(实验):只支持 USB 有线 260D:0161。
// 报告 64 字节(不含报告号)、Target 0;只发白名单里的命令:
//   00 80 固件、05 80 配置个数 / 配置列表、05 83 当前配置、01 83 读一个键、01 03 写一个键。
// 只读写键盘当前板载配置的普通层和 Fn 层;Fn 键本身不写。
internal static class MiscDareu
{
    /// <summary>
    /// Every outgoing packet is exactly this long: Pkt allocates this size, Allowed rejects any
    /// other length, and Strip treats a reply one byte longer as carrying a leading report number.
    /// </summary>
    public const int Len = 64; // 报告长(不含报告号)

    /// <summary>
    /// Passed as the target of every SetFeature and GetFeature call in Core.
    /// </summary>
    public const byte Target = 0;

    /// <summary>
    /// Open compares the board's IDs with these two constants and refuses any other device, so a
    /// board entry with another product ID cannot be opened even if it were registered.
    /// </summary>
    public const int Vid = 0x260D;
    public const int Pid = 0x0161; // USB 有线

    // 6×18 = 108 格,格里是 KeyID,0 为空位
    public const int Rows = 6, Cols = 18;

    /// <summary>
    /// WritePacket and Allowed both refuse a write aimed at this KeyID, while reads of it are still
    /// permitted.
    /// </summary>
    public const byte FnKid = 107;           // Fn 键,不可写
    /// <summary>
    /// Each nonzero byte is a KeyID at grid row r, column c, and zero marks a position with no key.
    /// The position r*Cols+c is the slot number used on the UI side, so slot 101 is row 5, column
    /// 11, which holds KeyID 107.
    /// </summary>
    public static readonly byte[][] LedMatrix = {
        new byte[]{1,2,3,4,5,6,7,8,9,10,11,12,13,0,53,34,55,0},
        new byte[]{17,18,19,20,21,22,23,24,25,26,27,28,29,31,35,36,37,38},
        new byte[]{39,40,41,42,43,44,45,46,47,48,49,50,51,52,56,57,58,0},
        new byte[]{60,61,62,63,64,65,66,67,68,69,70,71,0,73,74,75,76,59},
        new byte[]{78,0,80,81,82,83,84,85,86,87,88,89,91,92,93,94,95,96},
        new byte[]{97,98,99,0,102,0,0,0,0,0,106,107,109,110,111,112,113,114},
    };
    /// <summary>
    /// Flattening the grid, dropping zeros and sorting gives 97 distinct KeyIDs. The index of a
    /// KeyID in this array is its row in DefaultNormal and DefaultFn, the index that Write receives
    /// from callers, and the order in which ReadLayer reads keys.
    /// </summary>
    public static readonly byte[] Kids = LedMatrix.SelectMany(r => r).Where(x => x != 0).OrderBy(x => x).ToArray();
    /// <summary>
    /// Membership set that ReadPacket, WritePacket and Allowed use to reject KeyIDs that are not in
    /// the grid, such as 0, 14 or 115.
    /// </summary>
    public static readonly HashSet<byte> KidSet = new(Kids);
    /// <summary>
    /// Built during type initialization from LedMatrix and Kids. Static field initializers run in
    /// textual order, so both fields must stay declared above this one or BuildSlots would see
    /// null.
    /// </summary>
    public static readonly Dictionary<int, int> Slots = BuildSlots();

    // 禁用命令(用于 Allowed 白名单检查)
    public static readonly HashSet<ushort> Forbidden = new() { 0x0008, 0x0004, 0x0023, 0x0501, 0x0502, 0x0503, 0x0505, 0x0602, 0x0603, 0x0604, 0x0605, 0x0102, 0x0104, 0x0105, 0x0109, 0x0302, 0x0304, 0x0305, 0x0307, 0x0308 };
    /// <summary>
    /// Command classes refused outright, whatever the command byte; Allowed checks them before any
    /// per-command rule.
    /// </summary>
    public static readonly HashSet<byte> ForbiddenClasses = new() { 9, 10, 12, 13 };
    /// <summary>
    /// Each entry is the class byte shifted left eight bits, ORed with the command byte. Allowed
    /// refuses any code not listed here, even one that is absent from both forbidden sets.
    /// </summary>
    public static readonly HashSet<ushort> AllowedCmds = new() { 0x0080, 0x0580, 0x0583, 0x0183, 0x0103 }; // 00 80 / 05 80 / 05 83 / 01 83 / 01 03

    /// <summary>
    /// First bytes of the cells that may be written: 0 for a disabled key, 6 for a keyboard key, 8
    /// for a media key.
    /// </summary>
    public static readonly HashSet<byte> WriteFids = new() { 0, 6, 8 };
    /// <summary>
    /// Holds every value from 1 to 255 except 6 and 8, so the only first bytes outside it are 0, 6
    /// and 8. CellWritable checks both this set and WriteFids, and SelfTest asserts that the two do
    /// not overlap.
    /// </summary>
    public static readonly HashSet<byte> ForbiddenFids = new(Enumerable.Range(1, 255).Select(x => (byte)x).Where(x => x is not (6 or 8)));

    // ============================================================ 出厂表
    // 每键 6 字节,按 KeyID 升序,共 97 键:
    //   00 00 00 00 00 00 禁用 / 06 修饰 键码 00 00 00 键盘键 / 08 高 低 00 00 00 多媒体键;其余类型只读。
    public static readonly byte[][] DefaultNormal = {
        new byte[]{6,0,41,0,0,0},
        new byte[]{6,0,58,0,0,0},
        new byte[]{6,0,59,0,0,0},
        new byte[]{6,0,60,0,0,0},
        new byte[]{6,0,61,0,0,0},
        new byte[]{6,0,62,0,0,0},
        new byte[]{6,0,63,0,0,0},
        new byte[]{6,0,64,0,0,0},
        new byte[]{6,0,65,0,0,0},
        new byte[]{6,0,66,0,0,0},
        new byte[]{6,0,67,0,0,0},
        new byte[]{6,0,68,0,0,0},
        new byte[]{6,0,69,0,0,0},
        new byte[]{6,0,53,0,0,0},
        new byte[]{6,0,30,0,0,0},
        new byte[]{6,0,31,0,0,0},
        new byte[]{6,0,32,0,0,0},
        new byte[]{6,0,33,0,0,0},
        new byte[]{6,0,34,0,0,0},
        new byte[]{6,0,35,0,0,0},
        new byte[]{6,0,36,0,0,0},
        new byte[]{6,0,37,0,0,0},
        new byte[]{6,0,38,0,0,0},
        new byte[]{6,0,39,0,0,0},
        new byte[]{6,0,45,0,0,0},
        new byte[]{6,0,46,0,0,0},
        new byte[]{6,0,42,0,0,0},
        new byte[]{6,0,75,0,0,0},
        new byte[]{6,0,83,0,0,0},
        new byte[]{6,0,84,0,0,0},
        new byte[]{6,0,85,0,0,0},
        new byte[]{6,0,86,0,0,0},
        new byte[]{6,0,43,0,0,0},
        new byte[]{6,0,20,0,0,0},
        new byte[]{6,0,26,0,0,0},
        new byte[]{6,0,8,0,0,0},
        new byte[]{6,0,21,0,0,0},
        new byte[]{6,0,23,0,0,0},
        new byte[]{6,0,28,0,0,0},
        new byte[]{6,0,24,0,0,0},
        new byte[]{6,0,12,0,0,0},
        new byte[]{6,0,18,0,0,0},
        new byte[]{6,0,19,0,0,0},
        new byte[]{6,0,47,0,0,0},
        new byte[]{6,0,48,0,0,0},
        new byte[]{6,0,49,0,0,0},
        new byte[]{6,0,76,0,0,0},
        new byte[]{6,0,78,0,0,0},
        new byte[]{6,0,95,0,0,0},
        new byte[]{6,0,96,0,0,0},
        new byte[]{6,0,97,0,0,0},
        new byte[]{6,0,87,0,0,0},
        new byte[]{6,0,57,0,0,0},
        new byte[]{6,0,4,0,0,0},
        new byte[]{6,0,22,0,0,0},
        new byte[]{6,0,7,0,0,0},
        new byte[]{6,0,9,0,0,0},
        new byte[]{6,0,10,0,0,0},
        new byte[]{6,0,11,0,0,0},
        new byte[]{6,0,13,0,0,0},
        new byte[]{6,0,14,0,0,0},
        new byte[]{6,0,15,0,0,0},
        new byte[]{6,0,51,0,0,0},
        new byte[]{6,0,52,0,0,0},
        new byte[]{6,0,40,0,0,0},
        new byte[]{6,0,92,0,0,0},
        new byte[]{6,0,93,0,0,0},
        new byte[]{6,0,94,0,0,0},
        new byte[]{6,2,0,0,0,0},
        new byte[]{6,0,29,0,0,0},
        new byte[]{6,0,27,0,0,0},
        new byte[]{6,0,6,0,0,0},
        new byte[]{6,0,25,0,0,0},
        new byte[]{6,0,5,0,0,0},
        new byte[]{6,0,17,0,0,0},
        new byte[]{6,0,16,0,0,0},
        new byte[]{6,0,54,0,0,0},
        new byte[]{6,0,55,0,0,0},
        new byte[]{6,0,56,0,0,0},
        new byte[]{6,32,0,0,0,0},
        new byte[]{6,0,82,0,0,0},
        new byte[]{6,0,89,0,0,0},
        new byte[]{6,0,90,0,0,0},
        new byte[]{6,0,91,0,0,0},
        new byte[]{6,0,88,0,0,0},
        new byte[]{6,1,0,0,0,0},
        new byte[]{6,8,0,0,0,0},
        new byte[]{6,4,0,0,0,0},
        new byte[]{6,0,44,0,0,0},
        new byte[]{6,64,0,0,0,0},
        new byte[]{10,64,0,0,0,0}, // KeyID 107:Fn
        new byte[]{6,16,0,0,0,0},
        new byte[]{6,0,80,0,0,0},
        new byte[]{6,0,81,0,0,0},
        new byte[]{6,0,79,0,0,0},
        new byte[]{6,0,98,0,0,0},
        new byte[]{6,0,99,0,0,0},
    };
    /// <summary>
    /// Same 97-row layout and order as DefaultNormal, holding the factory cells of the Fn layer;
    /// ReadDefaults returns copies of it for layer 1. Many rows start with bytes other than 0, 6
    /// and 8, so CellWritable refuses to write those values back.
    /// </summary>
    public static readonly byte[][] DefaultFn = {
        new byte[]{44,3,0,0,0,0},
        new byte[]{8,0,112,0,0,0},
        new byte[]{8,0,111,0,0,0},
        new byte[]{8,1,148,0,0,0},
        new byte[]{8,1,138,0,0,0},
        new byte[]{8,2,33,0,0,0},
        new byte[]{8,0,182,0,0,0},
        new byte[]{8,0,205,0,0,0},
        new byte[]{8,0,181,0,0,0},
        new byte[]{8,0,226,0,0,0},
        new byte[]{8,0,234,0,0,0},
        new byte[]{8,0,233,0,0,0},
        new byte[]{45,3,0,0,0,0},
        new byte[]{6,0,53,0,0,0},
        new byte[]{25,1,0,0,0,0},
        new byte[]{25,2,0,0,0,0},
        new byte[]{25,3,0,0,0,0},
        new byte[]{6,0,33,0,0,0},
        new byte[]{6,0,34,0,0,0},
        new byte[]{6,0,35,0,0,0},
        new byte[]{6,0,36,0,0,0},
        new byte[]{6,0,37,0,0,0},
        new byte[]{6,0,38,0,0,0},
        new byte[]{6,0,39,0,0,0},
        new byte[]{6,0,45,0,0,0},
        new byte[]{6,0,46,0,0,0},
        new byte[]{6,0,42,0,0,0},
        new byte[]{6,0,75,0,0,0},
        new byte[]{6,0,83,0,0,0},
        new byte[]{6,0,84,0,0,0},
        new byte[]{6,0,85,0,0,0},
        new byte[]{6,0,86,0,0,0},
        new byte[]{6,0,43,0,0,0},
        new byte[]{6,0,20,0,0,0},
        new byte[]{6,0,26,0,0,0},
        new byte[]{6,0,8,0,0,0},
        new byte[]{6,0,21,0,0,0},
        new byte[]{6,0,23,0,0,0},
        new byte[]{6,0,28,0,0,0},
        new byte[]{6,0,24,0,0,0},
        new byte[]{6,0,12,0,0,0},
        new byte[]{6,0,18,0,0,0},
        new byte[]{63,3,0,0,0,0},
        new byte[]{53,1,1,0,0,0},
        new byte[]{61,1,0,0,0,0},
        new byte[]{6,0,49,0,0,0},
        new byte[]{6,0,76,0,0,0},
        new byte[]{6,0,78,0,0,0},
        new byte[]{6,0,95,0,0,0},
        new byte[]{6,0,96,0,0,0},
        new byte[]{6,0,97,0,0,0},
        new byte[]{6,0,87,0,0,0},
        new byte[]{6,0,57,0,0,0},
        new byte[]{6,0,4,0,0,0},
        new byte[]{6,0,22,0,0,0},
        new byte[]{6,0,7,0,0,0},
        new byte[]{6,0,9,0,0,0},
        new byte[]{6,0,10,0,0,0},
        new byte[]{6,0,11,0,0,0},
        new byte[]{6,0,13,0,0,0},
        new byte[]{6,0,14,0,0,0},
        new byte[]{6,0,15,0,0,0},
        new byte[]{6,0,51,0,0,0},
        new byte[]{6,0,52,0,0,0},
        new byte[]{6,0,40,0,0,0},
        new byte[]{6,0,92,0,0,0},
        new byte[]{6,0,93,0,0,0},
        new byte[]{6,0,94,0,0,0},
        new byte[]{6,2,0,0,0,0},
        new byte[]{6,0,29,0,0,0},
        new byte[]{6,0,27,0,0,0},
        new byte[]{6,0,6,0,0,0},
        new byte[]{6,0,25,0,0,0},
        new byte[]{6,0,5,0,0,0},
        new byte[]{6,0,17,0,0,0},
        new byte[]{6,0,16,0,0,0},
        new byte[]{6,0,54,0,0,0},
        new byte[]{6,0,55,0,0,0},
        new byte[]{6,0,56,0,0,0},
        new byte[]{6,32,0,0,0,0},
        new byte[]{54,4,0,0,0,0},
        new byte[]{6,0,89,0,0,0},
        new byte[]{6,0,90,0,0,0},
        new byte[]{6,0,91,0,0,0},
        new byte[]{6,0,88,0,0,0},
        new byte[]{6,1,0,0,0,0},
        new byte[]{47,3,0,0,0,0},
        new byte[]{6,4,0,0,0,0},
        new byte[]{54,1,1,0,0,0},
        new byte[]{53,4,1,0,0,0},
        new byte[]{10,64,0,0,0,0},
        new byte[]{6,16,0,0,0,0},
        new byte[]{48,0,1,0,0,0},
        new byte[]{54,4,0,1,0,0},
        new byte[]{48,0,0,0,0,0},
        new byte[]{6,0,98,0,0,0},
        new byte[]{6,0,99,0,0,0},
    };

    /// <summary>
    /// Board descriptions; only entries with Registered set become drivers. The second entry is
    /// unregistered, and Core.Open would refuse it anyway because its product ID differs from Pid.
    /// </summary>
    public static readonly MiscBoardInfo[] Boards = {
        new MiscBoardInfo {
            // SelfTest requires this Id, a Title ending in the bracketed suffix, Registered set,
            // and a Pause list equal to the Id, so changing these fields makes the self-test fail.
            Id = "dareu-cool98", Title = "达尔优 COOL98（有线）(实验)",
            Vid = Vid, Pid = Pid, UsagePage = 0x0c, Usage = 0x01, MinReport = 64,
            LayerNames = new[]{ "当前配置 普通层", "当前配置 Fn 层" },
            Pause = new[]{ "dareu-cool98" },
            HasDefaults = true,
            Note = "只支持插线(2.4G 接收器、蓝牙不支持);只改键盘当前板载配置(Fn+1/2/3 切的那个)的普通层和 Fn 层;先关掉达尔优网页驱动并退出 DareuAutoService",
            Confidence = 75, Registered = true,
        },
        new MiscBoardInfo {
            Id = "dareu-cool98-he", Title = "达尔优 COOL98 磁轴版(实验)",
            Vid = Vid, Pid = 0x0191, UsagePage = 0x0c, Usage = 0x01, MinReport = 64,
            LayerNames = new[]{ "当前配置 普通层", "当前配置 Fn 层" },
            Pause = Array.Empty<string>(),
            Confidence = 40, Registered = false,
        },
    };

    /// <summary>
    /// Each driver gets a factory delegate that creates a fresh Core for the board, so hardware
    /// state such as the open HID handle and the probed profile lives in each Core rather than in
    /// these statics.
    /// </summary>
    public static readonly IOnboardKeymapDriver[] Drivers = Boards.Where(b => b.Registered)
        .Select(b => (IOnboardKeymapDriver)new MiscOnboard(b, () => new Core(b))).ToArray();

    // ============================================================ 组包 / 解析
    private static Dictionary<int, int> BuildSlots()
    {
        // Keys are slot numbers r*Cols+c and values are rows in Kids; empty grid positions get no
        // entry, so the 108 positions yield 97 entries.
        var slots = new Dictionary<int, int>();
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++)
                if (LedMatrix[r][c] != 0) slots[r * Cols + c] = Array.IndexOf(Kids, LedMatrix[r][c]);
        return slots;
    }

    // 包格式:00 size cls cmd profile 00 数据(最多 58 字节)
    public static byte[] Pkt(byte cls, byte cmd, byte size, byte prof = 0, params byte[] data)
    {
        // The buffer starts zeroed, so byte 5 and every byte after the data stay 0, which Allowed
        // relies on when it checks for trailing zeros.
        var p = new byte[Len];
        p[0] = 0; p[1] = size; p[2] = cls; p[3] = cmd; p[4] = prof;
        // Data starts at offset 6 and is cut at 58 bytes so the packet never grows past Len; extra
        // bytes are dropped without notice.
        for (int i = 0; i < data.Length && i < 58; i++) p[6 + i] = data[i];
        return p;
    }

    /// <summary>
    /// Firmware query with size 3 and no data; Probe reads the version from bytes 6 to 8 of the
    /// reply.
    /// </summary>
    public static byte[] FwPacket() => Pkt(0x00, 0x80, 3);
    /// <summary>
    /// Profile count query with size 1; the count comes back in byte 6 of the reply.
    /// </summary>
    public static byte[] ProfCountPacket() => Pkt(0x05, 0x80, 1);
    public static byte[] ProfListPacket(int n)
    {
        // Returns null for a count outside 1 to 48, the same range Allowed accepts in byte 6 of
        // this command; Probe narrows it further to 1 to 8.
        if (n < 1 || n > 48) return null;
        // Size is the count plus 2, and the data is the count followed by 0; for n = 3 the packet
        // begins 00 05 05 80 00 00 03 00.
        return Pkt(0x05, 0x80, (byte)(n + 2), 0, (byte)n, 0);
    }
    /// <summary>
    /// Active profile query with size 0; the active profile index comes back in byte 4 of the
    /// reply.
    /// </summary>
    public static byte[] ActivePacket() => Pkt(0x05, 0x83, 0);

    public static byte[] ReadPacket(byte prof, byte kid, int layer)
    {
        // Null signals an unknown KeyID or a layer other than 0 or 1; ReadLayer turns it into a
        // refusal.
        if (!KidSet.Contains(kid) || layer < 0 || layer > 1) return null;
        // Size 8 with KeyID and layer as data; reading KeyID 113 on layer 1 of profile 2 gives the
        // bytes 0, 8, 1, 0x83, 2, 0, 113, 1 followed by zeros.
        return Pkt(0x01, 0x83, 8, prof, kid, (byte)layer);
    }

    public static byte[] WritePacket(byte prof, byte kid, int layer, byte[] cell)
    {
        // Refuses the Fn KeyID and any cell that CellWritable rejects, so a null return means
        // nothing may be sent.
        if (!KidSet.Contains(kid) || kid == FnKid || layer < 0 || layer > 1 || !CellWritable(cell)) return null;
        // The data is KeyID, layer and then the six cell bytes, filling bytes 6 to 13; writing
        // cell 6, 0, 98, 0, 0, 0 to KeyID 113 on layer 0 of profile 1 gives 0, 8, 1, 3, 1, 0, 113,
        // 0, 6, 0, 98, 0, 0, 0.
        return Pkt(0x01, 0x03, 8, prof, new byte[] { kid, (byte)layer }.Concat(cell).ToArray());
    }

    /// <summary>
    /// Usage byte range accepted in keyboard cells, 0x04 to 0xA4 inclusive; values from 0xA5 up,
    /// including 0xE0 to 0xE7, are refused.
    /// </summary>
    public static bool UsageOK(byte u) => u >= 0x04 && u <= 0xA4;

    /// <summary>
    /// True when every byte from index from to the end is 0; a start index at or past the end also
    /// gives true.
    /// </summary>
    private static bool Zeros(byte[] a, int from)
    {
        for (int i = from; i < a.Length; i++)
            if (a[i] != 0) return false;
        return true;
    }

    // 只允许写 禁用 / 键盘键 / 多媒体键 三种格
    public static bool CellWritable(byte[] c)
    {
        // Rejects null, any length other than 6, and any first byte other than 0, 6 or 8.
        if (c == null || c.Length != 6 || ForbiddenFids.Contains(c[0]) || !WriteFids.Contains(c[0])) return false;
        // Disabled cells must be all zeros. Keyboard cells need bytes 3 to 5 zero and either a
        // modifier alone (usage 0, modifier nonzero) or a usage in range. Media cells need bytes 3
        // to 5 zero and a nonzero code in bytes 1 and 2. So 6, 0, 5, 0, 0, 0 passes, while 6, 0,
        // 0, 0, 0, 0 and 8, 0, 0, 0, 0, 0 fail.
        return c[0] switch
        {
            0 => Zeros(c, 1),
            6 => Zeros(c, 3) && (c[2] == 0 ? c[1] != 0 : UsageOK(c[2])),
            8 => Zeros(c, 3) && (c[1] | c[2]) != 0,
            _ => false,
        };
    }

    // 白名单:命令、size、配置下标、键号、层、值和尾部全 0 都要对上
    public static bool Allowed(byte[] p, byte[] profiles, byte? current)
    {
        // The packet must be exactly Len bytes with byte 0 zero; the self-test relies on this to
        // reject a first byte of 0x10 and lengths of 63 and 65.
        if (p == null || p.Length != Len || p[0] != 0) return false;
        byte cls = p[2], cmd = p[3];
        // Class and command combined into one code, for example class 1 with command 0x83 becomes
        // 0x0183.
        ushort code = (ushort)(cls << 8 | cmd);
        if (ForbiddenClasses.Contains(cls) || Forbidden.Contains(code) || !AllowedCmds.Contains(code)) return false;
        switch (code)
        {
            case 0x0080:
                // Firmware query: only size 3, profile byte 0 and every byte from 5 on zero.
                return p[1] == 3 && p[4] == 0 && Zeros(p, 5);
            case 0x0583:
                // Active profile query: size 0 and every byte from 4 on zero.
                return p[1] == 0 && p[4] == 0 && Zeros(p, 5);
            case 0x0580:
                // The profile command has two accepted shapes, the count query and the list query,
                // and both need bytes 4 and 5 zero.
                if (p[4] != 0 || p[5] != 0) return false;
                // Count query: size 1 and no data at all.
                if (p[1] == 1) return Zeros(p, 6);
                // List query: byte 6 is a count from 1 to 48, the size is that count plus 2, byte
                // 7 is 0 and the rest is zero, which is exactly the shape ProfListPacket builds.
                return p[6] >= 1 && p[6] <= 48 && p[1] == p[6] + 2 && p[7] == 0 && Zeros(p, 8);
            case 0x0103:
            case 0x0183:
                // Key reads and writes need a probed current profile that is in the probed list
                // and equal to byte 4, so while current is null, before Probe succeeds, every key
                // packet is refused. Byte 6 must be a known KeyID and byte 7 a layer of 0 or 1.
                if (current is not byte cur || p[1] != 8 || p[4] != cur || profiles == null || !profiles.Contains(cur)
                    || p[5] != 0 || !KidSet.Contains(p[6]) || p[7] > 1) return false;
                // A read carries no cell, so everything from byte 8 on must be zero.
                if (code == 0x0183) return Zeros(p, 8);
                // A write must not target the Fn KeyID, bytes 8 to 13 must form a writable cell,
                // and the rest of the packet must be zero.
                return p[6] != FnKid && CellWritable(p[8..14]) && Zeros(p, 14);
            default:
                return false;
        }
    }

    // 去掉报告号
    public static byte[] Strip(byte[] a)
    {
        // A reply one byte longer than Len is taken to carry a leading report number, which is
        // dropped.
        if (a.Length == Len + 1) return a[1..];
        // Otherwise a first byte with a nonzero low nibble is kept as the status byte and the
        // array is returned unchanged; an empty array is also returned as it is.
        if (a.Length == 0 || (a[0] & 0x0F) != 0) return a;
        // A first byte with a zero low nibble is dropped as a report number, so the result is one
        // byte shorter.
        return a[1..];
    }

    /// <summary>
    /// A reply is accepted when it has at least 14 bytes, its status low nibble is 2, and it echoes
    /// the expected class and command; the simulator sets byte 0 to 2 on every reply it gives.
    /// </summary>
    public static bool Ok(byte[] r, byte cls, byte cmd) =>
        r != null && r.Length >= 14 && (r[0] & 0x0F) == 2 && r[2] == cls && r[3] == cmd;

    public static byte[] ParseRead(byte[] r, byte prof, byte kid, int layer)
    {
        // Besides the status check, the reply must echo the requested profile, KeyID and layer, so
        // a late reply to an earlier request cannot be taken for this one.
        if (!Ok(r, 0x01, 0x83) || r[4] != prof || r[6] != kid || r[7] != layer) return null;
        // The six cell bytes sit at offsets 8 to 13, the same place WritePacket puts them.
        return r[8..14];
    }

    public static byte[] ParseProfiles(byte[] r, int n)
    {
        // Byte 6 of the reply must echo the requested count and byte 7 must be 0; the length check
        // makes sure the n list bytes from offset 8 exist.
        if (!Ok(r, 0x05, 0x80) || r[6] != n || r[7] != 0 || r.Length < 8 + n) return null;
        var list = r[8..(8 + n)];
        // A list with a repeated profile index is refused; for n = 3, the list 1, 1, 3 yields
        // null, while 1, 2, 3 is returned.
        if (list.Distinct().Count() != n) return null;
        return list;
    }

    public static MKKey ToMK(byte[] c)
    {
        // A null or wrongly sized cell becomes an MKKey of type 0xFB with zero codes.
        if (c == null || c.Length != 6) return new MKKey(0xFB, 0, 0);
        byte fid = c[0];
        bool tailZero = Zeros(c, 3);
        // Each of the next three cases accepts exactly the cells that CellWritable accepts for
        // that first byte, so every cell decoded as disabled, key or media can be written back.
        if (fid == 0 && Zeros(c, 1)) return MKKey.Disabled;
        // The key value takes the usage from byte 2 and the modifier from byte 1; 6, 5, 4, 0, 0, 0
        // decodes as usage 4 with modifier 5.
        if (fid == 6 && tailZero && (c[2] == 0 ? c[1] != 0 : UsageOK(c[2]))) return MKKey.Key(c[2], c[1]);
        // The media code uses byte 1 as the high byte and byte 2 as the low byte; 8, 1, 148 gives
        // 1*256+148 = 404.
        if (fid == 8 && tailZero && (c[1] | c[2]) != 0) return MKKey.Media(c[1] << 8 | c[2]);
        // Both factory tables hold this form at the Fn KeyID's row, and it maps to type 0xF0.
        if (fid == 10 && c[1] == 0x40) return new MKKey(0xF0, 0, 0);
        // First bytes 12 to 15 map to type 0x70 and keep byte 1.
        if (fid >= 12 && fid <= 15) return new MKKey(0x70, c[1], 0);
        // Everything else, including cells whose first byte is right but whose content is not,
        // maps to type 0xFB carrying the first byte and byte 1; SelfTest expects such values, for
        // example 6, 0, 225, 0, 0, 0, not to be Editable.
        return new MKKey(0xFB, fid, c[1]);
    }

    public static byte[] FromMK(MKKey k)
    {
        switch (k.Type)
        {
            case 0x10:
                // For a key value, Code1 holds the modifier and Code2 the usage, the reverse of
                // their order in the cell.
                byte mod = k.Code1, usage = k.Code2;
                // A modifier usage from 0xE0 to 0xE7 is folded into the modifier bit mask and the
                // usage is cleared; usage 229 with modifier 1 sets bit 5, giving modifier 33 and
                // the cell 6, 33, 0, 0, 0, 0.
                if (usage >= 0xE0 && usage <= 0xE7)
                {
                    mod |= (byte)(1 << (usage - 0xE0));
                    usage = 0;
                }
                // No modifier and no usage encodes as the all-zero disabled cell.
                if (mod == 0 && usage == 0) return new byte[6];
                if (usage != 0 && !UsageOK(usage)) return null;
                var cell = new byte[] { 6, mod, usage, 0, 0, 0 };
                // The final CellWritable check means only writable cells are returned; null tells
                // the caller that the value cannot be stored.
                return CellWritable(cell) ? cell : null;
            case 0x30:
                // Code2 is the high byte and Code1 the low byte of the media code; a code of 545
                // yields the cell 8, 2, 33, 0, 0, 0.
                int media = k.Code2 << 8 | k.Code1;
                // A zero media code has no cell form, since CellWritable rejects a media cell
                // whose code is zero.
                if (media == 0) return null;
                return new byte[] { 8, (byte)(media >> 8), (byte)(media & 0xFF), 0, 0, 0 };
            default:
                // Every other MKKey type, including the 0xF0, 0x70 and 0xFB values that ToMK
                // produces, returns null, so those cells cannot be set from the UI side.
                return null;
        }
    }

    /// <summary>
    /// Formats the first n bytes as two-digit uppercase hex separated by spaces, for log and error
    /// messages.
    /// </summary>
    public static string Hex(byte[] b, int n) =>
        b == null ? "null" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    /// <summary>
    /// Byte-for-byte equality; a null argument gives false, even when both are null.
    /// </summary>
    internal static bool Same(byte[] a, byte[] b) => a != null && b != null && a.SequenceEqual(b);

    // ============================================================ 硬件存取
    public sealed class Core : IMiscCore, IDisposable
    {
        /// <summary>
        /// Defaults to a no-op; callers may replace it, and the Log?.Invoke calls below also cope
        /// with it being set to null.
        /// </summary>
        public Action<string> Log { get; set; } = _ => { };
        private readonly MiscBoardInfo board;
        private MiscHid hid;
        /// <summary>
        /// When set, Open does no hardware work, Put hands each packet to this delegate and uses
        /// its return as the reply, and Wait does not sleep.
        /// </summary>
        private readonly Func<byte[], byte[]> fake; // 离线自测用
        /// <summary>
        /// Profile list and active index from the last successful Probe. Allowed needs both for key
        /// packets, and Probe clears them first, so a failed Probe leaves key access closed.
        /// </summary>
        private byte[] profiles = Array.Empty<byte>();
        private byte? current;                    // 当前配置下标:只拿它那两层

        public Core(MiscBoardInfo b, Func<byte[], byte[]> fake = null) { board = b; this.fake = fake; }
        public int SettleMs => 300;

        public void Open()
        {
            // The simulated device needs no handle.
            if (fake != null) return;
            if (board.Vid != Vid || board.Pid != Pid)
                throw OnboardException.Refused("只支持 COOL98 有线 260D:0161");
            // A null result from the device search is reported as no device; the path check after
            // it refuses any device path that contains "bth", ignoring case.
            var dev = MiscHid.Find(board) ?? throw OnboardException.NoDevice(board.Title);
            // 蓝牙连接走 bth 路径,不支持
            if ((dev.DevicePath ?? "").Contains("bth", StringComparison.OrdinalIgnoreCase))
                throw OnboardException.Refused("蓝牙连接不支持写进键盘,请插 USB 线");
            // Passes this Core's logger on, or a no-op when it is null. hid is assigned only after
            // Open succeeds, so a failed open leaves it null and Put then reports no device.
            var h = new MiscHid(board) { Log = Log ?? (_ => { }) };
            h.Open();
            hid = h;
        }

        /// <summary>
        /// Can be called more than once; the handle is cleared after disposal.
        /// </summary>
        public void Dispose() { hid?.Dispose(); hid = null; }

        /// <summary>
        /// Delays only against real hardware, which keeps simulated runs fast.
        /// </summary>
        private void Wait(int ms) { if (fake == null) Thread.Sleep(ms); }

        // 发包入口:先过白名单,白名单外的一律不发。
        private byte[] Put(byte[] p)
        {
            // Every packet Core sends, from Probe, ReadLayer and Write, passes through this check
            // against the current probed state, so a refused packet throws before anything reaches
            // the device or the simulator.
            if (!Allowed(p, profiles, current))
            {
                Log?.Invoke($"[写进键盘] 白名单拦下 {Hex(p, 14)},不发");
                throw OnboardException.Refused($"命令不在白名单({Hex(p, 4)})");
            }
            // The simulated reply goes through Strip like a real one; a null reply stays null, and
            // Q treats it as no answer.
            if (fake != null) { var f = fake(p); return f == null ? null : Strip(f); }
            if (hid == null) throw OnboardException.NoDevice(board.Title);
            // On hardware no reply is returned here; Q fetches it afterwards with GetFeature.
            hid.SetFeature(p, Target);
            return null;
        }

        // 发包后读回包,用 match 认领;对不上就按"没回"处理,绝不使用。最多发 tries 次。
        private byte[] Q(byte[] p, string what, Func<byte[], bool> match, int tries = 3)
        {
            // Each attempt sends the packet again; a tries value below 1 still gives one attempt.
            for (int i = 0; i < Math.Max(1, tries); i++)
            {
                if (fake != null)
                {
                    var r = Put(p);
                    if (r != null && match(r)) return r;
                }
                else
                {
                    Put(p);
                    // After each send the reply is polled up to 20 times, 10 ms apart, and read
                    // errors are swallowed and count as no reply; with the default 3 attempts that
                    // is up to 60 polls before a timeout.
                    for (int k = 0; k < 20; k++)
                    {
                        try
                        {
                            var r = Strip(hid.GetFeature(Len, Target));
                            // A reply that does not match is thrown away and polling continues, so
                            // a stale reply from an earlier command is never used.
                            if (match(r)) return r;
                        }
                        catch { }
                        Wait(10);
                    }
                }
            }
            // Reached only when no attempt produced a matching reply.
            throw OnboardException.Timeout(what);
        }

        public MiscProbe Probe()
        {
            // Only the product ID is checked here; the vendor ID is checked when Open runs against
            // hardware.
            if (board.Pid != Pid) throw OnboardException.Refused("只支持 COOL98 有线 260D:0161");
            // State is cleared first, so the whitelist refuses key reads and writes until every
            // step below succeeds.
            profiles = Array.Empty<byte>(); current = null;
            var fw = Q(FwPacket(), "00 80 固件", r => Ok(r, 0x00, 0x80));
            var pc = Q(ProfCountPacket(), "05 80 配置个数", r => Ok(r, 0x05, 0x80));
            // The count comes from byte 6 of the count reply.
            int n = pc[6];
            // Only 1 to 8 profiles are accepted here, although the packet builder and the
            // whitelist allow up to 48.
            var lp = (n >= 1 && n <= 8) ? ProfListPacket(n) : null;
            if (lp == null) throw OnboardException.Refused($"板载配置个数 {n} 不对,不开放写进键盘");
            // The match delegate parses each candidate reply, so a reply with a wrong echoed
            // count, duplicate indexes or too few bytes is ignored and the query retried; the
            // accepted reply is then parsed again for its list.
            var pl = ParseProfiles(Q(lp, "05 80 配置列表", r => ParseProfiles(r, n) != null), n);
            var ac = Q(ActivePacket(), "05 83 当前配置", r => Ok(r, 0x05, 0x83));
            // The active index is byte 4 of the reply, and it must appear in the list just read.
            byte cur = ac[4];
            if (!pl.Contains(cur))
                throw OnboardException.Refused($"当前配置 {cur} 不在配置列表 [{string.Join(", ", pl)}] 里,不开放写进键盘");
            // 原厂备份记下了做备份时的配置下标(Info[3]);键盘现在的配置和它不同就不继续。
            string ff = OnboardBackups.FactoryPath(board.Id);
            // If the backup file cannot be loaded, the error is swallowed and the check is
            // skipped; a backup with another Id or a shorter Info also lets Probe continue.
            if (File.Exists(ff))
            {
                MiscFullBackup backup = null;
                try { backup = MiscFullBackup.Load(ff); } catch { }
                if (backup != null && backup.Id == board.Id && backup.Info != null && backup.Info.Length >= 4 && backup.Info[3] != cur)
                    throw OnboardException.Refused(
                        $"原厂备份是在板载配置 {backup.Info[3]} 下做的,键盘现在是配置 {cur};请在键盘上切回配置 {backup.Info[3]}(Fn+1/2/3)再进写进键盘");
            }
            // The whitelist state is set only after every check has passed; from here on, Allowed
            // accepts key packets for this profile only.
            profiles = pl; current = cur;
            Log?.Invoke($"[写进键盘] COOL98 固件 {Hex(fw.AsSpan(6, 3).ToArray(), 3)},配置列表 [{string.Join(", ", pl)}],当前配置 {cur}(只开放当前配置的两层)");
            // The caller sees a single profile, index 0, which LayerProfile maps to the keyboard's
            // active profile. Info is three firmware bytes, the active index, the count and then
            // the list; with the simulator it is 0, 1, 1, 1, 3, 1, 2, 3, and Info[3] is the index
            // the backup check above compares.
            return new MiscProbe
            {
                Firmware = $"{fw[6]:x2}{fw[7]:x2}{fw[8]:x2}", Serial = hid?.Serial ?? "",
                Profiles = 1, CurrentProfile = 0,
                LayerNames = new[]{ $"配置 {cur} 普通层", $"配置 {cur} Fn 层" },
                Slots = new Dictionary<int, int>(Slots),
                // 指纹:固件版本 + 当前配置 + 配置个数 + 配置列表
                Info = new[]{ fw[6], fw[7], fw[8], cur, (byte)n }.Concat(pl).ToArray(),
            };
        }

        // 只开放当前配置(profile 0)的两层,返回当前配置下标。
        private byte LayerProfile(int profile, int layer)
        {
            // Profile 0 is the only index offered and stands for the active profile; the returned
            // byte is the real profile index that goes into packets.
            if (profile != 0) throw OnboardException.Refused("只开放键盘当前的板载配置");
            if (layer < 0 || layer > 1) throw OnboardException.Refused($"层 {layer + 1} 不存在");
            // Refuses until Probe has succeeded.
            if (current == null) throw OnboardException.Refused("还没读到当前配置");
            return current.Value;
        }

        public byte[][] ReadLayer(int profile, int layer)
        {
            byte cur = LayerProfile(profile, layer);
            var rows = new List<byte[]>();
            // Reads all 97 keys with one query each in ascending KeyID order, so the rows line up
            // with Kids and the factory tables; a timeout on any key aborts the whole layer.
            foreach (byte kid in Kids)
            {
                var req = ReadPacket(cur, kid, layer)
                    ?? throw OnboardException.Refused($"键号 {kid} 越界");
                var r = Q(req, $"01 83 键 {kid} 层 {layer}", x => ParseRead(x, cur, kid, layer) != null);
                // The matched reply is parsed again to extract its six cell bytes.
                rows.Add(ParseRead(r, cur, kid, layer));
            }
            if (rows.Count != Kids.Length)
                throw OnboardException.Refused($"层 {layer + 1} 没读全");
            // A layer in which every cell is all zeros is refused as an implausible read.
            if (!rows.Any(c => c.Any(x => x != 0)))
                throw OnboardException.Refused($"层 {layer + 1} 读到全 0");
            if (layer == 0)
            {
                int regular = rows.Count(c => c[0] == 6); // 键盘键格
                // For the normal layer, at least 48 cells (97 / 2 in integer division) must be
                // keyboard cells with first byte 6.
                if (regular < Kids.Length / 2)
                    throw OnboardException.Refused($"普通层只有 {regular} 个普通键,不像完整键表");
            }
            return rows.ToArray();
        }

        public byte[][] ReadDefaults(int profile, int layer)
        {
            LayerProfile(profile, layer);
            // LayerProfile is called only for its checks; the tables are deep-copied so callers
            // can change the returned cells without touching the statics.
            return (layer == 0 ? DefaultNormal : DefaultFn).Select(x => (byte[])x.Clone()).ToArray();
        }

        // 不读额外数据
        public Dictionary<string, byte[]> ReadExtra() => new();

        // 先把所有包组好并过白名单,全部通过才逐包写。
        public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] cur0)
        {
            byte cur = LayerProfile(profile, layer);
            var reqs = new List<(int i, byte[] p)>();
            // cells maps rows in Kids to new cell bytes, and ordering by row sends the writes in
            // ascending KeyID order.
            foreach (var (i, g) in cells.OrderBy(x => x.Key))
            {
                if (i < 0 || i >= Kids.Length) throw OnboardException.Refused($"设备键号 {i} 越界");
                var p = WritePacket(cur, Kids[i], (byte)layer, g);
                // Every packet is built and vetted before the first write is sent, so a single bad
                // cell refuses the whole batch and nothing on the keyboard changes.
                if (p == null || !Allowed(p, profiles, current))
                    throw OnboardException.Refused($"键 {Kids[i]} 的值 {Hex(g, 6)} 不允许写");
                reqs.Add((i, p));
            }
            foreach (var (i, p) in reqs)
            {
                // Each write gets two attempts and matches on the echoed class and command,
                // followed by a 10 ms pause; a timeout part way through leaves the earlier writes
                // in place.
                Q(p, $"01 03 键 {Kids[i]} 层 {layer}", r => Ok(r, 0x01, 0x03), 2);
                Wait(10);
            }
        }

        /// <summary>
        /// Both conversions defer to the static codecs above.
        /// </summary>
        public MKKey ToMK(byte[] raw) => MiscDareu.ToMK(raw);
        public byte[] FromMK(MKKey k, byte[] old) => MiscDareu.FromMK(k);
    }

    // ============================================================ 自测
    public static List<string> SelfTest()
    {
        // Collects the message of every failed check; an empty returned list means every check
        // passed.
        var bad = new List<string>();
        void Check(bool ok, string what) { if (!ok) bad.Add(what); }
        // Builds a Len-byte buffer that starts with the given bytes, the same zero-padded shape
        // Pkt produces.
        static byte[] Z(params byte[] head) { var buf = new byte[Len]; head.CopyTo(buf, 0); return buf; }
        static byte[] B(params int[] vals) => vals.Select(v => (byte)v).ToArray();
        // Row of a KeyID in Kids and in the factory tables.
        static int Di(byte kid) => Array.IndexOf(Kids, kid);

        Check(Kids.Length == 97 && KidSet.Count == 97 && Slots.Count == 97, $"键数不是 97:{Kids.Length} / {Slots.Count}");
        Check(DefaultNormal.Length == 97 && DefaultFn.Length == 97 && DefaultNormal.Concat(DefaultFn).All(x => x.Length == 6), "出厂表长度不对");
        // Spot checks of the slot-to-KeyID mapping; slot 101 must hold KeyID 107, the Fn key.
        foreach (var (slot, kid) in new (int, byte)[] { (0, 1), (14, 53), (15, 34), (16, 55), (31, 31), (71, 59), (85, 92), (94, 102), (101, 107), (105, 112), (106, 113), (107, 114) })
            Check(Slots.TryGetValue(slot, out int row) && Kids[row] == kid, $"槽 {slot} 应是 KeyID {kid}");
        // Slots whose grid byte is zero must have no entry.
        foreach (int slot in new[] { 13, 17, 53, 66, 73, 93, 95, 99 })
            Check(!Slots.ContainsKey(slot), $"空位槽 {slot} 不该有键");
        Check(Slots.Keys.All(s => s >= 0 && s < Rows * Cols), "槽号越界");
        Check(Same(DefaultNormal[Di(1)], B(6, 0, 41, 0, 0, 0)) && Same(DefaultNormal[Di(113)], B(6, 0, 98, 0, 0, 0)) && Same(DefaultNormal[Di(78)], B(6, 2, 0, 0, 0, 0)), "出厂普通层抽查不对");
        Check(Same(DefaultNormal[Di(FnKid)], B(10, 0x40, 0, 0, 0, 0)) && DefaultFn[Di(1)][0] == 44 && Same(DefaultFn[Di(10)], B(8, 0, 226, 0, 0, 0)), "出厂 Fn 层抽查不对");

        // 组包
        Check(Same(FwPacket(), Z(0, 3, 0, 0x80)), "00 80 组包不对");
        Check(Same(ProfCountPacket(), Z(0, 1, 5, 0x80)), "05 80 第一包不对");
        // Covers both edges of the range: counts 0 and 49 must yield null.
        Check(Same(ProfListPacket(3), Z(0, 5, 5, 0x80, 0, 0, 3, 0)) && ProfListPacket(0) == null && ProfListPacket(49) == null, "05 80 第二包不对");
        Check(Same(ActivePacket(), Z(0, 0, 5, 0x83)), "05 83 组包不对");
        Check(Same(ReadPacket(1, 1, 0), Z(0, 8, 1, 0x83, 1, 0, 1, 0)), "01 83 组包不对");
        Check(Same(ReadPacket(2, 113, 1), Z(0, 8, 1, 0x83, 2, 0, 113, 1)), "01 83 Fn 层组包不对");
        Check(Same(WritePacket(1, 113, 0, B(6, 0, 98, 0, 0, 0)), Z(0, 8, 1, 3, 1, 0, 113, 0, 6, 0, 98, 0, 0, 0)), "01 03 组包不对");
        Check(Same(WritePacket(1, 113, 0, B(6, 0, 5, 0, 0, 0)), Z(0, 8, 1, 3, 1, 0, 113, 0, 6, 0, 5, 0, 0, 0)), "01 03 改 B 组包不对");
        // KeyID 14 is absent from the grid, 0 marks an empty position, 115 lies past the largest
        // KeyID 114, and layer 2 does not exist.
        Check(ReadPacket(1, 14, 0) == null && ReadPacket(1, 0, 0) == null && ReadPacket(1, 115, 0) == null && ReadPacket(1, 1, 2) == null, "读:键号 / 层越界没拦");
        Check(WritePacket(1, FnKid, 0, B(6, 0, 4, 0, 0, 0)) == null, "Fn 键(107)能写");
        // WritePacket must refuse each listed cell: first bytes other than 0, 6 and 8, a disabled
        // cell with a nonzero byte, keyboard cells with a nonzero tail, zero content or an
        // out-of-range usage, a zero media code, a media cell with a nonzero tail, and a five-byte
        // cell.
        foreach (var cell in new[] {
            B(44, 3, 0, 0, 0, 0), B(41, 0, 0, 0, 0, 0), B(42, 1, 0, 0, 0, 0), B(25, 1, 0, 0, 0, 0), B(23, 0, 0, 0, 0, 0),
            B(27, 0, 0, 0, 0, 0), B(10, 0x40, 0, 0, 0, 0), B(12, 1, 0, 0, 0, 0), B(45, 3, 0, 0, 0, 0), B(54, 4, 0, 0, 0, 0),
            B(7, 1, 0, 0, 0, 0), B(1, 1, 0, 0, 0, 0), B(96, 0, 0, 0, 0, 0), B(255, 0, 0, 0, 0, 0), B(0, 1, 0, 0, 0, 0),
            B(6, 0, 4, 1, 0, 0), B(6, 0, 0, 0, 0, 0), B(6, 0, 225, 0, 0, 0), B(6, 0, 255, 0, 0, 0), B(8, 0, 0, 0, 0, 0),
            B(8, 0, 226, 0, 0, 1), B(6, 0, 4, 0, 0) })
            Check(WritePacket(1, 1, 0, cell) == null, "值 " + Hex(cell, 6) + " 能写");
        Check(!ForbiddenFids.Overlaps(WriteFids) && ForbiddenFids.Contains(44) && ForbiddenFids.Contains(41) && ForbiddenFids.Contains(42)
            && Enumerable.Range(23, 5).All(x => ForbiddenFids.Contains((byte)x)), "值黑名单不全");

        // 白名单
        byte[] pl = B(1, 2, 3);
        // Packets from the builders for profile 1, which the checks below treat as current, with
        // the profile list 1, 2, 3.
        var good = new[] {
            FwPacket(), ProfCountPacket(), ProfListPacket(3), ActivePacket(), ReadPacket(1, 1, 0), ReadPacket(1, FnKid, 1),
            WritePacket(1, 113, 0, B(6, 0, 5, 0, 0, 0)), WritePacket(1, 2, 1, B(8, 0, 226, 0, 0, 0)),
            WritePacket(1, 2, 1, new byte[6]), WritePacket(1, 78, 0, B(6, 2, 0, 0, 0, 0)) };
        Check(good.All(g => Allowed(g, pl, 1)), "白名单里的包被拦了");
        // Key reads must be refused before a profile is probed, for a profile other than the
        // current one, and when the current profile is not in the list.
        Check(!Allowed(ReadPacket(1, 1, 0), pl, null), "没读到当前配置也放 01 83");
        Check(!Allowed(ReadPacket(2, 1, 0), pl, 1), "读非当前配置放行了");
        Check(!Allowed(WritePacket(2, 1, 0, B(6, 0, 4, 0, 0, 0)), pl, 1), "写非当前配置放行了");
        Check(!Allowed(ReadPacket(4, 1, 0), pl, 4), "配置不在列表也放行");
        // Edits a valid write packet by hand to show that Allowed checks the bytes themselves
        // rather than how the packet was built.
        var hand = WritePacket(1, 1, 0, B(6, 0, 4, 0, 0, 0));
        hand[6] = FnKid;
        Check(!Allowed(hand, pl, 1), "手拼 01 03 写 Fn 放行了");
        hand[6] = 1; hand[8] = 44; hand[9] = 3; hand[10] = 0;
        Check(!Allowed(hand, pl, 1), "手拼 01 03 写 44 恢复出厂放行了");
        var tail = ReadPacket(1, 1, 0);
        tail[20] = 1;
        Check(!Allowed(tail, pl, 1), "01 83 后面不是 0 放行了");
        var target = FwPacket();
        target[0] = 0x10;
        Check(!Allowed(target, pl, 1), "TargetId 不是 0 放行了");
        Check(!Allowed(FwPacket()[..63], pl, 1) && !Allowed(FwPacket().Concat(new byte[1]).ToArray(), pl, 1), "长度不是 64 放行了");
        Check(!Allowed(Pkt(0x00, 0x80, 1), pl, 1) && !Allowed(Pkt(0x05, 0x83, 1), pl, 1), "size 不对放行了");
        // Forbidden class and command pairs, tried at several sizes with a profile byte of 1, must
        // all be refused.
        foreach (var (cls, cmd) in new[] { (0, 8), (0, 4), (0, 0x23), (5, 3), (5, 1), (5, 2), (5, 5), (6, 2), (6, 5), (1, 2), (1, 5), (1, 9), (3, 2), (3, 8), (9, 0), (10, 0x40), (12, 1), (13, 1) })
            foreach (byte size in new byte[] { 0, 1, 2, 8 })
                Check(!Allowed(Pkt((byte)cls, (byte)cmd, size, 1, 1), pl, 1), $"forbidden {cls:X2} {cmd:X2} 放行了");
        // Sweeps all 65536 class and command pairs in two packet shapes and five sizes; any code
        // that passes must be in AllowedCmds.
        var passed = new HashSet<ushort>();
        for (int cls = 0; cls < 256; cls++)
            for (int cmd = 0; cmd < 256; cmd++)
                foreach (byte size in new byte[] { 0, 1, 3, 5, 8 })
                {
                    if (Allowed(Pkt((byte)cls, (byte)cmd, size), pl, 1)) passed.Add((ushort)(cls << 8 | cmd));
                    if (Allowed(Pkt((byte)cls, (byte)cmd, size, 1, 1, 0, 6, 0, 4), pl, 1)) passed.Add((ushort)(cls << 8 | cmd));
                }
        Check(passed.IsSubsetOf(AllowedCmds) && !Forbidden.Overlaps(AllowedCmds),
            "穷举放行了白名单外的命令:" + string.Join(",", passed.Except(AllowedCmds).Select(x => x.ToString("X4"))));

        // 回包解析
        var rep = Z(2, 8, 1, 0x83, 1, 0, 113, 0, 6, 0, 98, 0, 0, 0);
        // The reply has status 2 and echoes profile 1, KeyID 113 and layer 0, so ParseRead returns
        // its six cell bytes; mismatched echoes, a status of 1 and a 12-byte reply must give null.
        Check(Same(ParseRead(rep, 1, 113, 0), B(6, 0, 98, 0, 0, 0)), "01 83 回包解析不对");
        Check(ParseRead(rep, 1, 112, 0) == null && ParseRead(rep, 2, 113, 0) == null && ParseRead(rep, 1, 113, 1) == null, "01 83 回包对不上没拦");
        rep[0] = 1;
        Check(ParseRead(rep, 1, 113, 0) == null, "状态不是 2 没拦");
        Check(ParseRead(Z(2, 8, 1, 0x83, 1, 0, 113, 0)[..12], 1, 113, 0) == null, "短包没拦");
        // Strip must drop a zero report number from a 65-byte array and keep a 64-byte array whose
        // first byte is status 2.
        Check(Same(Strip(new byte[1].Concat(Z(2, 8, 1, 0x83)).ToArray()), Z(2, 8, 1, 0x83)) && Same(Strip(Z(2, 1)), Z(2, 1)), "去报告号不对");
        Check(Same(ParseProfiles(Z(2, 5, 5, 0x80, 0, 0, 3, 0, 1, 2, 3), 3), B(1, 2, 3))
            && ParseProfiles(Z(2, 5, 5, 0x80, 0, 0, 3, 0, 1, 1, 3), 3) == null
            && ParseProfiles(Z(2, 5, 5, 0x80, 0, 0, 2, 0, 1, 2), 3) == null, "配置列表解析不对");

        // 界面值编解码
        Check(ToMK(B(6, 0, 41, 0, 0, 0)) == MKKey.Key(41, 0) && ToMK(B(6, 2, 0, 0, 0, 0)) == new MKKey(0x10, 2, 0) && ToMK(B(6, 5, 4, 0, 0, 0)) == MKKey.Key(4, 5), "普通 / 修饰 / 组合键解码不对");
        Check(ToMK(new byte[6]) == MKKey.Disabled && ToMK(B(8, 0, 226, 0, 0, 0)) == MKKey.Media(226) && ToMK(B(8, 1, 148, 0, 0, 0)) == MKKey.Media(404), "禁用 / 媒体解码不对");
        Check(ToMK(B(10, 0x40, 0, 0, 0, 0)).Type == 0xF0 && ToMK(B(12, 3, 0, 0, 0, 0)) == new MKKey(0x70, 3, 0) && ToMK(B(44, 3, 0, 0, 0, 0)) == new MKKey(0xFB, 44, 3), "Fn / 宏 / 恢复出厂解码不对");
        // Cells that must not decode as Editable values.
        foreach (var cell in new[] { B(6, 0, 225, 0, 0, 0), B(6, 0, 0, 0, 0, 0), B(6, 0, 4, 9, 0, 0), B(0, 1, 0, 0, 0, 0), B(8, 0, 0, 0, 0, 0), B(25, 1, 0, 0, 0, 0), B(6, 0, 4) })
            Check(!ToMK(cell).Editable, Hex(cell, 6) + " 不该能改");
        // Encoding checks, including the folding of modifier usages 224 and 229 into the modifier
        // byte.
        Check(Same(FromMK(MKKey.Key(4, 0)), B(6, 0, 4, 0, 0, 0)) && Same(FromMK(MKKey.Key(5, 3)), B(6, 3, 5, 0, 0, 0))
            && Same(FromMK(MKKey.Key(224, 0)), B(6, 1, 0, 0, 0, 0)) && Same(FromMK(MKKey.Key(229, 1)), B(6, 33, 0, 0, 0, 0)), "编码普通 / 组合 / 修饰不对");
        Check(Same(FromMK(MKKey.Disabled), new byte[6]) && Same(FromMK(MKKey.Media(226)), B(8, 0, 226, 0, 0, 0)) && Same(FromMK(MKKey.Media(545)), B(8, 2, 33, 0, 0, 0)), "编码禁用 / 媒体不对");
        // Values that must not encode: media code 0, usages 255 and 165, and the types that ToMK
        // uses for cells it cannot write.
        Check(FromMK(MKKey.Media(0)) == null && FromMK(MKKey.Key(255, 0)) == null && FromMK(MKKey.Key(165, 0)) == null
            && FromMK(new MKKey(0xF0, 0, 0)) == null && FromMK(new MKKey(0x70, 1, 0)) == null && FromMK(new MKKey(0xFB, 44, 3)) == null
            && FromMK(MKKey.Empty) == null, "不支持的值没置灰");
        // Round-trip sample set: both factory tables plus generated keyboard, modifier-only, media
        // and disabled cells.
        var samples = DefaultNormal.Concat(DefaultFn).ToList();
        foreach (byte usage in new byte[] { 4, 41, 98, 164 })
            foreach (byte mod in new byte[] { 0, 1, 34, 128, 255 })
                samples.Add(new byte[] { 6, mod, usage, 0, 0, 0 });
        foreach (byte mod in new byte[] { 1, 2, 0x40, 128, 255 })
            samples.Add(new byte[] { 6, mod, 0, 0, 0, 0 });
        foreach (var (hi, lo) in new (byte, byte)[] { (0, 1), (0, 233), (1, 138), (2, 156), (255, 255) })
            samples.Add(new byte[] { 8, hi, lo, 0, 0, 0 });
        samples.Add(new byte[6]);
        int editable = 0;
        // Every sample that decodes as Editable must encode back to the identical bytes and be
        // writable, and more than 150 such samples are required.
        foreach (var cell in samples.Where(v => ToMK(v).Editable))
        {
            editable++;
            Check(Same(FromMK(ToMK(cell)), cell), $"来回不一致:{Hex(cell, 6)} → {ToMK(cell)} → {Hex(FromMK(ToMK(cell)), 6)}");
            Check(CellWritable(cell), "可改格 " + Hex(cell, 6) + " 写不进去");
        }
        Check(editable > 150, $"可改格太少 {editable}");

        // 端到端(仿真设备)
        string dir = Path.Combine(Path.GetTempPath(), "peldera-dareu-selftest-" + Guid.NewGuid().ToString("N"));
        // Backups from this run go to a fresh temporary directory; the finally block restores the
        // override and deletes the directory.
        OnboardBackups.DirOverride = dir;
        try
        {
            var sim = new Sim();
            var board = Boards[0];
            // The driver gets a Core whose fake delegate is the simulator, so Open, Put and Wait
            // do no hardware work.
            var onboard = new MiscOnboard(board, () => new Core(board, sim.Respond));
            Check(board.Registered && board.Id == "dareu-cool98" && board.Title.EndsWith("(实验)") && board.Pause.SequenceEqual(new[] { "dareu-cool98" }), "板子定义不对");
            Check(Drivers.Length == 1 && Drivers[0].Id == "dareu-cool98", "注册的驱动不对");

            // Making the factory backup must report profile 1 and name both layers after it.
            var ensured = onboard.EnsureFactory(null);
            Check(ensured.Item1 == 1 && ensured.Item2 && onboard.LayerNames.SequenceEqual(new[] { "配置 1 普通层", "配置 1 Fn 层" }),
                $"原厂备份配置 / 层数不对:{ensured} {string.Join(",", onboard.LayerNames)}");
            var factory = onboard.Factory();
            // Info must be the simulator's fingerprint 0, 1, 1, 1, 3, 1, 2, 3, and the backed-up
            // and default layers must equal the factory tables.
            Check(factory != null && Same(factory.Info, B(0, 1, 1, 1, 3, 1, 2, 3))
                && factory.User[0][0].Zip(DefaultNormal).All(x => Same(x.Item1, x.Item2))
                && factory.Defaults != null && factory.Defaults[0][1].Zip(DefaultFn).All(x => Same(x.Item1, x.Item2)), "");
            // The backup run may send only whitelisted packets, never a write and never a read of
            // another profile.
            Check(!sim.Sent.Any(p => p[2] == 1 && p[3] == 3) && sim.Sent.All(p => Allowed(p, pl, 1)), "做原厂备份时发了写包 / 白名单外的包");
            Check(!sim.Sent.Any(p => p[2] == 1 && p[4] != 1), "读了非当前配置");

            // Results are per slot, 108 per layer: slot 106 holds KeyID 113's key, slot 101 the Fn
            // key as type 0xF0, and empty slot 13 is Empty.
            var read = onboard.ReadAll(0, null);
            Check(read.Item2.Length == 2 && read.Item2[0].Length == 108 && read.Item2[0][106] == MKKey.Key(98, 0) && read.Item2[0][101].Type == 0xF0
                && !read.Item2[1][0].Editable && read.Item2[1][9] == MKKey.Media(226), "读出的界面值不对");
            Check(read.Item3 != null && read.Item3[0][106] == MKKey.Key(98, 0) && read.Item2[0][13] == MKKey.Empty, "出厂表 / 空位不对");

            sim.Sent.Clear();
            // Asks for one normal-layer change and two Fn-layer changes; only the normal-layer
            // write to KeyID 113 may be sent, the two Fn-layer changes must be reported as
            // failures, and the simulator's other profiles must keep their factory values.
            var saved = onboard.Save(0, new Dictionary<int, Dictionary<int, MKKey>>
            {
                [0] = new() { [106] = MKKey.Key(5, 0) },
                [1] = new() { [0] = MKKey.Key(4, 0), [101] = MKKey.Key(4, 0) },
            }, read.Item2, null);
            var writes = sim.Sent.Where(p => p[2] == 1 && p[3] == 3).ToList();
            Check(saved.Written == 1 && saved.Verified == 1 && writes.Count == 1 && Same(writes[0], Z(0, 8, 1, 3, 1, 0, 113, 0, 6, 0, 5, 0, 0, 0)),
                $"保存只该写 Num0 一包:{saved.Written}/{saved.Verified} {string.Join(" | ", writes.Select(x => Hex(x, 14)))}");
            Check(saved.Failures.Count == 2 && sim.Mem[1][1][0][0] == 44 && sim.Mem[1][1][Di(FnKid)][0] == 10, "Fn 层 Esc(恢复出厂)/ Fn 键被写了或没报");
            Check(sim.Mem[2][0].Zip(DefaultNormal).All(x => Same(x.Item1, x.Item2)) && sim.Mem[3][0].Zip(DefaultNormal).All(x => Same(x.Item1, x.Item2)), "别的配置被动了");

            sim.Sent.Clear();
            // Restoring must send exactly one write, which puts KeyID 113 back to its factory
            // cell.
            var restored = onboard.RestoreFactory(null);
            Check(restored.Written == 1 && Same(sim.Mem[1][0][Di(113)], B(6, 0, 98, 0, 0, 0)) && sim.Sent.Count(p => p[3] == 3) == 1,
                $"还原原厂不对:{restored.Written}");

            // With the simulated keyboard on profile 2, reading must fail, and asking for profile
            // index 1 must fail too; throughout, every packet must pass the whitelist and no class
            // 5, command 3 packet may be sent.
            sim.Current = 2;
            try { onboard.ReadAll(0, null); bad.Add("切了配置还开放"); } catch (OnboardException) { }
            sim.Current = 1;
            try { onboard.ReadAll(1, null); bad.Add("配置下标 1 也开放了"); } catch (OnboardException) { }
            Check(sim.Sent.All(p => Allowed(p, pl, 1)) && !sim.Sent.Any(p => p[2] == 5 && p[3] == 3), "发过白名单外的包 / 切档");
        }
        catch (Exception ex)
        {
            bad.Add("端到端:" + ex.Message);
        }
        finally
        {
            OnboardBackups.DirOverride = null;
            try { Directory.Delete(dir, true); } catch { }
        }
        return bad;
    }

    // ============================================================ 仿真
    // 离线仿真设备:响应 00 80 / 05 80 / 05 83 / 01 83 / 01 03,其余不回。
    private sealed class Sim
    {
        /// <summary>
        /// Keyed by profile index; each entry holds two layers of 97 cells in Kids order, filled
        /// with copies of the factory tables so that writes leave the statics unchanged.
        /// </summary>
        public Dictionary<byte, byte[][][]> Mem = new(); // 配置下标 → 层 → 键 → 6 字节
        public byte Current = 1;
        public byte[] List = { 1, 2, 3 };
        public List<byte[]> Sent = new();   // 端点收到的每个命令
        public Sim()
        {
            foreach (byte pc in List)
                Mem[pc] = new[] {
                    DefaultNormal.Select(x => (byte[])x.Clone()).ToArray(),
                    DefaultFn.Select(x => (byte[])x.Clone()).ToArray() };
        }
        public byte[] Respond(byte[] p)
        {
            // Each packet is recorded as a copy, then echoed with status byte 2 and the answer
            // filled in; a null return means no reply, which Q treats as a miss.
            Sent.Add((byte[])p.Clone());
            var rep = (byte[])p.Clone();
            rep[0] = 0x02; // 已执行
            byte cls = p[2], cmd = p[3];
            if (cls == 0x00 && cmd == 0x80)
            {
                // Firmware bytes of the simulated device.
                rep[6] = 0; rep[7] = 0x01; rep[8] = 0x01;
            }
            else if (cls == 0x05 && cmd == 0x80)
            {
                // Size 1 marks the count query; otherwise the list is written from byte 8, while
                // byte 6 keeps the echoed count that ParseProfiles requires.
                if (p[1] == 0x01) rep[6] = (byte)List.Length;
                else { for (int i = 0; i < List.Length; i++) rep[8 + i] = List[i]; }
            }
            else if (cls == 0x05 && cmd == 0x83) rep[4] = Current;
            else if (cls == 0x01 && cmd == 0x83)
            {
                int row = Array.IndexOf(Kids, p[6]);
                // Unknown KeyIDs and unknown profiles get no reply.
                if (row < 0 || !Mem.TryGetValue(p[4], out var layers)) return null;
                for (int i = 0; i < 6; i++) rep[8 + i] = layers[p[7]][row][i];
            }
            else if (cls == 0x01 && cmd == 0x03)
            {
                int row = Array.IndexOf(Kids, p[6]);
                if (row < 0) return null;
                // Stores bytes 8 to 13 of the packet as the cell, which later reads then return.
                Mem[p[4]][p[7]][row] = p.AsSpan(8, 6).ToArray();
            }
            else return null;
            return rep;
        }
    }
}
