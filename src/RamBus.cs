/*
 * Wraps an SMBus transfer call from a loaded module with a cross-process mutex and an address and
 * register whitelist, so that RAM lighting chips can be read or written while SPD and related
 * addresses are refused. Open tries two modules in order and reads their identity. Each public
 * read or write goes through Xfer, which runs Guard before taking the mutex and calling
 * XferLocked. Guard also tracks each ENE chip's register pointer in enePtr. An ENE write must
 * therefore first set the pointer with a word write to command 0. ReadOk, WriteOk, WritesEnabled
 * and RemapTargets start empty and refuse everything until callers fill them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// 主板 DRAM SMBus 的带安全围栏包装层。
/// 约定：
///  - 所有读写都要过下面的地址/命令白名单；
///  - SMBus 必须加 Global\Access_SMBUS.HTP.Method 互斥锁。
/// </summary>
internal sealed class RamBus : IDisposable
{
    // ---- 协议码 ----
    private const int Quick = 0, Byte = 1, ByteData = 2, WordData = 3, BlockData = 5;
    /// <summary>
    /// Device IDs checked by Whitelisted for vendor 0x8086.
    /// </summary>
    public static readonly ushort[] IntelDramSmbus = new ushort[]
        { 0x3A30, 0xA123, 0x2085, 0xA2A3, 0xA323, 0x06A3, 0xA3A3, 0x43A3, 0x7AA3, 0x7A23, 0x7F23 };
    /// <summary>
    /// Inclusive register ranges an ENE pointer may be set to; outside the color ranges, data
    /// writes are limited to a few exact registers in Guard.
    /// </summary>
    private static readonly (int lo, int hi)[] EneReadRegs =
        { (0x1000, 0x100F), (0x1030, 0x103F), (0x1C00, 0x1C3F), (0x8020, 0x8023) };
    /// <summary>
    /// Color ranges: the only registers accepting arbitrary byte and block writes, with the tracked
    /// pointer advancing after each write.
    /// </summary>
    private static readonly (int lo, int hi)[] EneColorRegs =
        { (0x8000, 0x800E), (0x8100, 0x811D) };

    private readonly PawnModule m;
    private readonly Mutex lockMx;
    public readonly string Kind; // "i801" / "PIIX4"

    // ---- 身份 ----
    public ushort Ven, Dev;
    public ulong IoBase;
    public bool Ddr5, Ddr4;
    /// <summary>
    /// Guard never consults Whitelisted.
    /// </summary>
    public bool Whitelisted => (Ven == 0x1022 && Dev == 0x790B) || (Ven == 0x8086 && IntelDramSmbus.Contains(Dev));
    /// <summary>
    /// Stays -1 unless the i801 write-protection query succeeds.
    /// </summary>
    public int SpdWriteProtect = -1;

    // ---- 安全默认：什么都不让 ----
    public readonly HashSet<byte> ReadOk = new();          // 只探过这些地址
    public readonly Dictionary<byte, string> WriteOk = new(); // 地址 -> 芯片标签
    public bool WritesEnabled;                             // 开启后才允许写
    public byte[] RemapTargets = Array.Empty<byte>();      // ENE Remap 允许的目标

    // ---- ENE 指针状态（只跟踪自己发的） ----
    private readonly Dictionary<byte, int> enePtr = new();
    public readonly List<string> WriteLog = new();
    public int Transfers, Writes;
    public long XferTicks;                                // Stopwatch 计时
    /// <summary>
    /// Example: 10 transfers and 20,000 ticks at a 10 MHz Stopwatch.Frequency give 2 ms in total,
    /// so 0.2 ms per transfer.
    /// </summary>
    public double MsPerXfer => Transfers == 0 ? 0 : XferTicks * 1000.0 / Stopwatch.Frequency / Transfers;

    private RamBus(PawnModule m, string kind)
    {
        this.m = m;
        Kind = kind;
        // Other processes opening the same global name share this lock; it is not owned at
        // creation.
        lockMx = new Mutex(false, @"Global\Access_SMBUS.HTP.Method");
    }

    /// <summary>按顺序试：i801 → PIIX4。都不通返回 null。</summary>
    public static RamBus Open(List<string> notes)
    {
        // i801 is tried first; the first module that loads, and for PIIX4 also selects port 0, is
        // returned.
        foreach (var (bin, kind) in new[] { ("SmbusI801.bin", "i801"), ("SmbusPIIX4.bin", "PIIX4") })
        {
            var m = PawnModule.Load(bin, out var err);
            if (m == null) { notes.Add($"{kind}: {err}"); continue; }
            var b = new RamBus(m, kind);
            // On success id[1] is the I/O base and id[2] packs vendor in bits 0-15 and device in
            // bits 16-31; on failure they stay zero and Whitelisted is false.
            if (m.Exec("ioctl_identity", Array.Empty<ulong>(), 3, out var id, out _))
            {
                b.IoBase = id[1]; b.Ven = (ushort)(id[2] & 0xFFFF); b.Dev = (ushort)((id[2] >> 16) & 0xFFFF);
            }
            m.Exec("ioctl_set_sleep_mode", new ulong[] { 2 }, 0, out _, out _);
            if (kind == "i801" && m.Exec("ioctl_write_protection", Array.Empty<ulong>(), 1, out var st, out _))
                b.SpdWriteProtect = (int)st[0];
            if (kind == "PIIX4")
            {
                // PIIX4 先切到端口 0
                if (!b.Locked(() => b.SelectPort0()))
                { notes.Add("PIIX4: 切不到端口 0"); b.Dispose(); continue; }
            }
            return b;
        }
        return null;
    }

    private bool SelectPort0()
    {
        // The one-element array passes a single zero argument, meaning port 0.
        return m.Exec("ioctl_piix4_port_sel", new ulong[1], 1, out _, out _);
    }

    // ---- 互斥 ----
    private T Locked<T>(Func<T> f)
    {
        bool got;
        // An abandoned mutex is still acquired by WaitOne, so it counts as obtained.
        try { got = lockMx.WaitOne(2000); } catch (AbandonedMutexException) { got = true; }
        // Callers see an exception rather than a -1 result when the 2 s wait times out.
        if (!got) throw new Exception("SMBus 被别的软件占着（2 秒没拿到总线锁），为安全起见中止");
        try { return f(); } finally { lockMx.ReleaseMutex(); }
    }

    // ---- 地址级硬拦截 ----
    public static bool Forbidden(byte a, bool ddr4OrUnknown)
    {
        // Checked before any list in Guard, so adding one of these addresses to ReadOk or WriteOk
        // has no effect.
        if (a is >= 0x30 and <= 0x37) return true;   // SPD
        if (a is >= 0x50 and <= 0x57) return true;   // SPD write protect
        if (a is >= 0x48 and <= 0x4F) return true;   // TS5111 温度传感器
        if (a > 0x7F) return true;
        // 0x18-0x1F：DDR4 / 未知类型时禁
        if (ddr4OrUnknown && a is >= 0x18 and <= 0x1F) return true;
        return false;
    }

    private static bool In((int lo, int hi)[] r, int v) => r.Any(x => v >= x.lo && v <= x.hi);

    /// <summary>
    /// 白名单检查。读只查地址名单；
    /// 写按芯片标签分流：海盗船只许固定的寄存器，ENE 要求先设指针再检查指针（apply / direct / 槽位 / remap / 颜色区）。
    /// </summary>
    private void Guard(byte a, bool write, byte cmd, int proto, byte[] data)
    {
        if (Forbidden(a, !Ddr5)) throw new RamSafetyException($"地址 0x{a:X2} 在禁止名单里（SPD / 写保护 / PMIC / 温度传感器）");
        if (!write)
        {
            // An address in WriteOk may be read even when it is absent from ReadOk.
            if (!ReadOk.Contains(a) && !WriteOk.ContainsKey(a))
                throw new RamSafetyException($"读 0x{a:X2} 不在探测名单里");
            // 可写地址也允许读
            return;
        }
        if (!WritesEnabled) throw new RamSafetyException($"只读阶段不许写（0x{a:X2}）");
        if (!WriteOk.TryGetValue(a, out var tag)) throw new RamSafetyException($"0x{a:X2} 不在可写名单里");

        if (tag == "corsair")
        {
            // Corsair chips allow only a byte write of 0 to 0x61 or 0x21, or a block write to 0x31
            // or 0x32 whose length byte is at most 32.
            if (!((proto == ByteData && cmd is 0x61 or 0x21 && data[0] == 0) ||
                  (proto == BlockData && cmd is 0x31 or 0x32 && data[0] <= 32)))
                throw new RamSafetyException($"海盗船 0x{a:X2}: 寄存器 0x{cmd:X2} 不在白名单（0x82 写配置 / 0x23 bootloader 等一律禁止）");
            return;
        }

        // ENE（含 remap 中可写的那一个）
        if (proto == WordData && cmd == 0x00)                                       // 指针
        {
            // The pointer arrives byte-swapped. WriteWordData(a, 0, 0x2080) sends [0x80, 0x20], so
            // p = 0x2080 and be = 0x8020.
            int p = data[0] | (data[1] << 8);
            int be = ((p & 0xFF) << 8) | (p >> 8);                                 // 字节序翻转
            if (!(In(EneReadRegs, be) || In(EneColorRegs, be) || be == 0x80A0 ||
                  (tag == "ene-remap" && (be == 0x80F8 || be == 0x80F9))))
                throw new RamSafetyException($"ENE 0x{a:X2}: 指针 0x{be:X4} 不在白名单");
            // The pointer is recorded before the transfer; Xfer removes it again if the write
            // fails.
            enePtr[a] = be;
            return;
        }
        if (!enePtr.TryGetValue(a, out int reg))
            throw new RamSafetyException($"ENE 0x{a:X2}: 没设指针就写");

        if (proto == ByteData && cmd == 0x01)                                      // 单字节写
        {
            byte v = data[0];
            // Apply accepts only 0x01 and Direct only 0 or 1. 0x80F8 takes a slot 0-7 and 0x80F9
            // an even byte whose value >> 1 is in RemapTargets; both need the ene-remap tag. For
            // example, 0xE0 requests address 0x70. A color register advances the pointer by one,
            // and any other register is refused.
            if (reg == 0x80A0) { if (v != 0x01) throw new RamSafetyException("ENE Apply 只许写 0x01（0xAA = 存进 EEPROM，禁止）"); }
            else if (reg == 0x8020) { if (v > 1) throw new RamSafetyException("ENE Direct 只许 0 / 1"); }
            else if (reg == 0x80F8) { if (tag != "ene-remap" || v > 7) throw new RamSafetyException("ENE 槽位号不对"); }
            else if (reg == 0x80F9) { if (tag != "ene-remap" || !RemapTargets.Contains((byte)(v >> 1)) || (v & 1) != 0) throw new RamSafetyException($"ENE 新地址 0x{v >> 1:X2} 不在允许范围"); }
            else if (In(EneColorRegs, reg)) { enePtr[a] = reg + 1; return; }            // 颜色，推进指针
            else throw new RamSafetyException($"ENE 0x{a:X2}: 寄存器 0x{reg:X4} 只许读不许写");
            return;
        }
        if (proto == BlockData && cmd == 0x03)                                      // 块写
        {
            // n is the length byte. Reg 0x8100 with n = 30 ends at 0x811D, inside the range, and
            // leaves the pointer at 0x811E.
            int n = data[0];
            if (n < 1 || n > 30 || !In(EneColorRegs, reg) || !In(EneColorRegs, reg + n - 1))
                throw new RamSafetyException($"ENE 块写 0x{reg:X4}+{n} 越出直控颜色区");
            enePtr[a] = reg + n;                                                      // 推进指针
            return;
        }
        throw new RamSafetyException($"ENE 0x{a:X2}: 不认识的写法 cmd 0x{cmd:X2} proto {proto}");
    }

    // ---- 单笔传输：输入为 addr/rw/cmd/proto 加 5 个 ulong 的 union ----
    private long Xfer(byte a, bool read, byte cmd, int proto, byte[] union)
    {
        // Padding to 40 bytes lets the loop below read five ulongs, and it lets Guard index
        // data[1] safely.
        union ??= new byte[40];
        if (union.Length < 40) Array.Resize(ref union, 40);
        // A Guard exception escapes before the try block, so a rejected write leaves the tracked
        // pointer unchanged.
        Guard(a, !read, cmd, proto, union);
        var inp = new ulong[9];
        inp[0] = a; inp[1] = (ulong)(read ? 1 : 0); inp[2] = cmd; inp[3] = (ulong)proto;
        // The union bytes become inputs 4-8 in machine byte order.
        for (int i = 0; i < 5; i++) inp[4 + i] = BitConverter.ToUInt64(union, i * 8);
        // r starts at -1, so a lock timeout or a thrown transfer still counts as failure in the
        // finally and clears the ENE pointer for writes.
        long r = -1;
        try
        {
            r = Locked(() =>
            {
                // PIIX4 reselects port 0 within the same lock hold before each transfer.
                if (Kind == "PIIX4" && !SelectPort0()) return -1;
                Transfers++;
                long t0 = Stopwatch.GetTimestamp();
                try { return XferLocked(a, read, cmd, proto, union, inp); }
                finally { XferTicks += Stopwatch.GetTimestamp() - t0; }
            });
        }
        finally
        {
            // 写没成功时芯片上的指针不可信，要求重新设指针
            if (r < 0 && !read) enePtr.Remove(a);
        }
        return r;
    }

    private long XferLocked(byte a, bool read, byte cmd, int proto, byte[] union, ulong[] inp)
    {
        // Writes are logged before the call, failures included, up to 400 entries. A block write
        // logs its length byte plus that many data bytes.
        if (!read) { Writes++; if (WriteLog.Count < 400) WriteLog.Add($"{a:X2} {cmd:X2} p{proto} {BitConverter.ToString(union, 0, proto == BlockData ? union[0] + 1 : proto == WordData ? 2 : 1)}"); }
        if (!m.Exec("ioctl_smbus_xfer", inp, 5, out var outp, out _))
            return -1;
        // A negative value is treated as failure by the callers.
        return (long)outp[0];
    }

    /// <summary>
    /// Returns -1 on failure, otherwise the low byte of the result.
    /// </summary>
    public int ReadByte(byte a) { var x = Xfer(a, true, 0, Byte, null); return x < 0 ? -1 : (int)(x & 0xFF); }
    public int ReadByteData(byte a, byte reg) { var x = Xfer(a, true, reg, ByteData, null); return x < 0 ? -1 : (int)(x & 0xFF); }
    public bool WriteByteData(byte a, byte reg, byte v) => Xfer(a, false, reg, ByteData, new[] { v }) >= 0;
    public bool WriteWordData(byte a, byte reg, ushort v) => Xfer(a, false, reg, WordData, new[] { (byte)v, (byte)(v >> 8) }) >= 0;
    public bool WriteBlockData(byte a, byte reg, byte[] d)
    {
        // 31 and 32 pass this check but are still refused by Guard on ENE chips.
        if (d.Length < 1 || d.Length > 32) throw new RamSafetyException("块写长度不对");
        // Layout is the length byte followed by the data.
        var u = new byte[40]; u[0] = (byte)d.Length; d.CopyTo(u, 1);
        return Xfer(a, false, reg, BlockData, u) >= 0;
    }

    public void Dispose() { m?.Dispose(); lockMx?.Dispose(); }
}
