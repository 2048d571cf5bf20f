namespace DeviceBattery;

internal sealed record DSOption(int Value, string Title);

internal sealed record DSCapability(
    string Id,
    string Title,
    DSKind Kind,
    DSOption[] Options,
    string UnsupportedReason = null)
{
    /// <summary>
    /// False for every value when the capability is unsupported or has no options.
    /// </summary>
    public bool Accepts(int value) => UnsupportedReason == null && Options.Any(o => o.Value == value);
}

internal sealed record DSSnapshot(string Scope, Dictionary<string, int> Values)
{
    /// <summary>
    /// Equal counts plus every key matching means the key sets are identical, regardless of order.
    /// </summary>
    public bool Same(DSSnapshot b) =>
        b != null && Scope == b.Scope && Values.Count == b.Values.Count
        && Values.All(p => b.Values.TryGetValue(p.Key, out var v) && v == p.Value);
    public DSSnapshot With(string id, int value)
    {
        // Copies, so the source snapshot stays unchanged for rollback comparison.
        var v = new Dictionary<string, int>(Values) { [id] = value };
        return new DSSnapshot(Scope, v);
    }
}

internal sealed class DSError(string s) : Exception(s);

internal sealed record DSModel(string Id, int Vid, int Pid)
{
    public static readonly DSModel Air75 = new("nuphy-air75v3", 0x19f5, 0x1028);
    public static readonly DSModel Hero84 = new("hero84he", 0x372e, 0x103e);
    public static readonly DSModel Aurora65 = new("aurora65", 0x372e, 0x105c);
    public static readonly DSModel[] All = { Air75, Hero84, Aurora65 };
    public bool Nuphy => Id == Air75.Id;
    public bool Sleep => Id == Aurora65.Id;
    public static DSModel For(string board) => All.FirstOrDefault(m => m.Id == board);
    public bool Matches(string name)
    {
        // Case, spaces, hyphens and underscores are ignored: "Air 75-V3" becomes "AIR75V3".
        var n = new string((name ?? "").ToUpperInvariant().Where(c => !" -_".Contains(c)).ToArray());
        return Nuphy ? n is "AIR75V3" or "NUPHYAIR75V3"
            : Id == Hero84.Id ? n == "HERO84HE" : n == "AURORA65";
    }
    public string[] Boards => Nuphy ? [Id]
        : Id == Hero84.Id ? ["hero84he", "hero68he", "hero68xs", "hero99he"] : ["aurora65", "aurora75pro"];

    public DSCapability[] Capabilities {
        get {
            DSOption[] two = [new(0, "关闭"), new(1, "开启")];
            DSCapability Toggle(string id, string title) => new(id, title, DSKind.Toggle, two);
            if (Nuphy) return
            [
                Toggle("mac.winLock", "Mac 模式：锁 Win"),
                Toggle("win.winLock", "Win 模式：锁 Win"),
                // 原厂驱动写 1..3 且界面显示“10 ... 30 ms”，因此这里不伪造 0ms。
                .. new[] { "mac", "win" }.Select(mode => new DSCapability(mode + ".debounce",
                    mode == "mac" ? "Mac 模式：键盘硬件防抖" : "Win 模式：键盘硬件防抖", DSKind.Choice,
                    new[] { 1, 2, 3 }.Select(v => new DSOption(v, $"{v * 10} ms")).ToArray())),
                // 它是键盘物理拨档，不是安全可写偏好；回读后展示即可。
                new("osMode", "系统模式", DSKind.Choice, [], "请使用键盘上的 Mac / Win 拨杆。"),
                // Air75 的 1025 作用域和休眠零值尚未被真机证真，开放写入属于猜。
                new("sleep", "键盘休眠", DSKind.Choice, [], "此型号的档值或单位尚未确认。"),
                new("pollRate", "回报率", DSKind.Choice, [], "此型号的档值或单位尚未确认。"),
            ];
            return
            [
                new("osMode", "系统模式", DSKind.Choice, [new(0, "Windows"), new(1, "macOS")]),
                Toggle("winLock", "锁 Win"),
                new("sleep", "键盘休眠", DSKind.Choice,
                    Sleep ? DSCodec.SleepValues.Select(v => new DSOption(v, v == 0 ? "从不休眠" : $"{v * 30} s")).ToArray() : [],
                    Sleep ? null : "此型号的档值或单位尚未确认。"),
                new("pollRate", "回报率", DSKind.Choice, [], "此型号的档值或单位尚未确认。"),
            ];
        }
    }
}

internal sealed class DSSession
{
    public DSSnapshot Saved { get; private set; }
    public DSSnapshot Load(IDSBackend io)
    {
        // Clear first so a failed load leaves no stale snapshot; two reads must agree.
        Saved = null; var a = io.Read(); var b = io.Read();
        if (!a.Same(b)) throw new DSError("两遍读取不一致，请重新读取。");
        // Only supported capabilities must be present with an accepted value.
        if (!io.Capabilities.Where(c => c.UnsupportedReason == null)
            .All(c => a.Values.TryGetValue(c.Id, out var v) && c.Accepts(v))) throw new DSError("键盘返回了未确认的档值，暂不开放。");
        return Saved = a;
    }
    public DSSnapshot Save(IDSBackend io, string id, int value)
    {
        var before = Saved;
        if (before == null || !io.Capabilities.Any(c => c.Id == id && c.Accepts(value))
            || !before.Values.TryGetValue(id, out var old)) throw new DSError("请先重新读取键盘设置。");
        // Re-read before writing; if the keyboard changed since Load, nothing is written and a
        // reload is forced.
        var current = io.Read(); var verify = io.Read();
        if (!current.Same(verify) || !current.Same(before)) { Saved = null; throw new DSError("两遍读取不一致，请重新读取。"); }
        // Unchanged value: no write.
        if (old == value) return before;
        var next = before.With(id, value);
        try
        {
            io.Write(id, value);
            var after = io.Read();
            // The read-back must equal the loaded snapshot with only this id changed.
            if (!after.Same(next)) throw new DSError("写后读回不一致。");
            return Saved = after;
        }
        catch
        {
            // Any failure, including a read-back mismatch, invalidates the snapshot.
            Saved = null;
            try
            {
                var rollbackA = io.Read();
                // Writing old back is only done into the scope it was read from.
                if (rollbackA.Scope != before.Scope) throw new DSError("设置作用域已变化。");
                io.Write(id, old);
                if (!io.Read().Same(before)) throw new DSError("回滚核对失败。");
            }
            catch { throw new DSError("保存失败，回滚未能核对。请重新读取并用原厂驱动检查。"); }
            throw new DSError("保存失败，已回滚并核对。请重新读取。");
        }
    }
}
