namespace DeviceBattery;

// 写之前把开关打开、写完恢复;Pending 表示开关是我们打开的、还没恢复
internal sealed class AsusEx20Gate
{
    public bool Pending { get; private set; }

    public AsusEx20Gate(bool pending = false)
    {
        Pending = pending;
    }

    // 64 字节状态报告:27 00 00 00 <0/1>;其余形状读不出状态
    public static bool? Status(byte[] b)
    {
        // Only exactly 64 bytes starting 27 00 00 00 with byte 4 equal to 0 or 1 give a state;
        // anything else is null.
        if (b == null || b.Length != 64 || b[0] != 0x27 || b[1] != 0 || b[2] != 0 || b[3] != 0 || b[4] > 1) return null;
        return b[4] == 1;
    }

    public bool Prepare(Func<bool?> read, Func<bool, bool> write, Action<bool> save)
    {
        // A switch left on earlier (pending passed in) is restored first; if that fails nothing is
        // written.
        if (Pending && !Restore(read, write, save)) return false;
        // Already on, or state unreadable: proceeds without taking ownership, so Restore will not
        // turn it off.
        if (read() != false) return true;
        Pending = true;
        // Saved before writing so a crash mid-write still leaves a record to restore.
        save(true);
        if (write(true) && read() == true) return true;
        Restore(read, write, save);
        return false;
    }

    public bool Restore(Func<bool?> read, Func<bool, bool> write, Action<bool> save)
    {
        if (!Pending) return true;
        if (read() != false)
        {
            // If turning it off cannot be confirmed, Pending stays true and is retried next time.
            if (!(write(false) && read() == false)) return false;
        }
        Pending = false;
        save(false);
        return true;
    }
}
