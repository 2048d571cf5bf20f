/*
 * Runs a per-model calibration dialog that lights one LED slot at a time and records which raw key
 * code the user presses for it, writing the slot-to-code map to a JSON file. The constructor
 * pauses playback on every light sharing the keyboard, switches the link to raw slot numbering and
 * installs a global keyboard hook once the form is shown. A 33 ms timer repaints the frame, and
 * key events from KeyInput.Shared drive Record and Back, which advance or rewind the slot. For the
 * kzzi-i98 model, frames go through a LatestCalibrationSender, and a generation counter blocks key
 * presses until the sender confirms that the frame for the current slot was delivered. Closing,
 * finishing and cleanup are guarded by flags so that each teardown step runs once whichever path
 * triggers it.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Drawing = System.Drawing;

namespace DeviceBattery;

/// 校准灯位:给任何机型用的——记下每个灯位对应的真正键码。
///
/// 流程:逐个点亮灯位 → 用户按亮着的那个键 → 记下键码。全部校正后写 Calibration/{机型}.json。
internal sealed class CalibForm : Form {
    readonly Lights L;

    /// 这台机器走哪条链路校准。
    readonly IFrameLink link;
    /// <summary>
    /// Invoked only after a successful save when the user accepts the restart prompt, after the
    /// form has been closed.
    /// </summary>
    readonly System.Action restart;

    /// <summary>
    /// slot is the LED index being calibrated; first is its starting value (0, or 1 for a few
    /// models) and offsets the progress display.
    /// </summary>
    int slot, first;
    bool done;

    /// i98 用后台发送器:只发最新一帧,灯真正亮了才收按键。
    readonly LatestCalibrationSender? background;
    /// <summary>
    /// These flags apply only to the background-sender path: finishing and closing block input and
    /// ticks during teardown, closeReady lets the second Close() through, and cleanupDone makes
    /// EndCalibration run once.
    /// </summary>
    bool finishing, closing, closeReady, cleanupDone;
    Task? shutdown;
    /// <summary>
    /// Bumped whenever the lit slot changes on the background path; confirmedGeneration catches up
    /// only when FrameCompleted reports that frame as sent, and -1 keeps the first slot unconfirmed
    /// until its frame lands.
    /// </summary>
    int calibrationGeneration;
    int confirmedGeneration = -1;

    /// 会占好几个灯位的长键(HID 用法码)。
    static readonly HashSet<int> LongKeys = new() { 44, 40, 42, 43, 49, 57, 225, 229, 224, 228 };

    /// 正在校准的机型 id。
    public static readonly HashSet<string> Running = new();
    /// <summary>
    /// Every light on the same physical keyboard whose player was held; all of them are released in
    /// EndCalibration.
    /// </summary>
    readonly List<Lights> held;

    readonly Dictionary<int, int> map = new();           // 灯位 → 键码
    readonly Stack<int> history = new();                 // 回退
    readonly HashSet<int> blank = new();                 // 没有键码的灯位,直接跳过
    readonly HashSet<int> down = new();                  // 当前按下的键(防止按住不放一下记好几个)
    /// <summary>
    /// 33 ms gives roughly 30 frames per second; the constructor slows one model to 67 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    readonly System.Windows.Forms.Label step = new() { AutoSize = false, Height = 40, Dock = System.Windows.Forms.DockStyle.Top,
        Font = new Drawing.Font("Microsoft YaHei UI", 14, System.Drawing.FontStyle.Bold), TextAlign = Drawing.ContentAlignment.MiddleLeft };
    readonly System.Windows.Forms.Label info = new() { AutoSize = false, Height = 26, Dock = System.Windows.Forms.DockStyle.Top,
        ForeColor = System.Drawing.Color.Gray };
    DateTime quietUntil = DateTime.MinValue;    // 刚记下一个就等灯换过来再收

    const int WH_KEYBOARD_LL = 13;
    nint kbHook;
    LowLevelKeyboardProc? kbProc;

    delegate nint LowLevelKeyboardProc(int n, nint w, nint l);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int id, LowLevelKeyboardProc fn, nint mod, uint thread);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint h);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint h, int n, nint w, nint l);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// Always true without the background sender; with it, true only after the frame for the
    /// current generation has been confirmed.
    /// </summary>
    bool CurrentSlotReady => background == null || calibrationGeneration == confirmedGeneration;

    public CalibForm(Lights l, System.Action restart) {
        L = l;
        this.restart = restart;
        // 这几台从灯位 1 起
        if (l.Id is "hp-gt06" or "hp-gt06-24g" or "leobog-hi87pro" or "leobog-hi87pro-24g")
            slot = first = 1;
        // 键码为 0 的灯位没有键,校准时跳过
        var st = KeyverseSt63.Model(l.Id);
        // Slots whose model code is 0 are never lit for input: Record steps over them, so they
        // never enter history and Back never lands on them.
        if (st != null) for (int i = 0; i < st.Codes.Length; i++) if (st.Codes[i] == 0) blank.Add(i);
        if (l.Id == "kuro-k89pro") timer.Interval = 67;
        Running.Add(L.Id);
        var m = EvModes.Of(L.Id);
        if (m != null) m.Calibrating = true;             // 同步告诉 EV 播放引擎别再发帧
        // 挂起同一把键盘上所有设备的播放
        held = Lights.All.Where(x => x.Board.SameKeyboard(l.Board)).ToList();
        if (!held.Contains(l)) held.Insert(0, l);
        bool barrier = true;
        // Hold is given a 1500 ms limit per player; barrier ends up false if any one of them did
        // not confirm in time, which only changes the log text.
        foreach (var x in held) barrier &= x.Player.Hold($"校准 {l.Id} ", 1500);
        KMLog.Write($"{l.Id} 接管:挂起 {string.Join("、", held.Select(x => x.Id))} 的播放" +
                    (barrier ? "(播放线程已放掉通道)" : "(有播放线程没及时确认,它的帧会被挡下)"), "[校准]");
        link = l.Board.MakeLink();
        // Unwrapping means the RawAll flags below are set on the link that actually writes the
        // frames.
        if (link is ExtraLink ex) link = ex.Inner;           // ExtraLink 包着的内层
        // 校准要按原始灯位发,不能让链路自己换编号——否则发出去的和屏幕上的对不上。
        if (link is F87V1Link v1) v1.RawAll = true;
        if (link is AsusKbLink ak) ak.RawAll = true;
        // The sender wraps this link's Send and Release and reports each delivered frame through
        // FrameCompleted.
        if (l.Id == "kzzi-i98") background = new LatestCalibrationSender(link.Send, link.Release, FrameCompleted);
        if (link is Tx75Link tx) tx.RawAll = true;
        if (link is K98ProLink k98) k98.RawAll = true;
        if (link is FlAlphaLink fl) fl.StatNote = "(校准窗口:画面不变只每 0.3 秒补一帧,不是播放帧率)";
        Text = $"校准灯位 · {l.Title}";
        Icon = Program.AppIcon;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        AutoScaleDimensions = new Drawing.SizeF(96, 96);
        ClientSize = new Drawing.Size(560, 330);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        KeyPreview = true;
        Padding = new System.Windows.Forms.Padding(18);
        Theme.Apply(this);
        var help = new System.Windows.Forms.Label { AutoSize = false, Height = 172, Dock = System.Windows.Forms.DockStyle.Top,
            Text = "键盘上每次只亮一个白色的键,按下它就进入下一个(已校准的键变成淡蓝)。\n\n" +
                   "• 没有键亮:点「跳过」\n• 键亮了但按下没反应(比如 Fn):点「亮了但按不出」\n" +
                   "• 空格、回车这类长键可能会亮好几次,每次都按它\n• 所有键都变成淡蓝后,点「完成」;按错了点「上一步」\n" +
                   "• 校准期间按键只用来校准,不会打字、也不会触发开始菜单、快捷键和亮度 / 音量,关掉窗口就恢复" };
        var bar = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 44,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft };
        // Clearing ActiveControl keeps focus off the buttons, and clicks within the quietUntil
        // window after a slot change are ignored, just like key presses.
        System.Windows.Forms.Button Button(string t, System.Action a) { var b = new System.Windows.Forms.Button { Text = t, AutoSize = true, Height = 34, TabStop = false }; b.Click += (_, _) => { ActiveControl = null; if (DateTime.UtcNow >= quietUntil) a(); }; bar.Controls.Add(b); return b; }
        Button("完成", Finish); Button("上一步", Back); Button("亮了但按不出", () => Record(-1)); Button("跳过", () => Record(0));
        Controls.Add(bar); Controls.Add(info); Controls.Add(help); Controls.Add(step);
        // 校准期间吞掉本窗口拿到的键盘事件
        KeyDown += (_, e) => { e.Handled = true; e.SuppressKeyPress = true; };
        KeyInput.Shared.RawKey += OnKey;
        timer.Tick += (_, _) => Tick();
        // The hook is installed only once the window is visible, and both timer and hook stop
        // again in the FormClosed handlers.
        Shown += (_, _) => { UpdateText(); timer.Start(); BlockKeys(true); };
        // On the background path the first close is cancelled, the sender is awaited, and Close()
        // is called again with closeReady set. If a finish or close is already running, that path
        // issues its own Close(), so this one only cancels.
        FormClosing += async (_, e) => {
            if (background == null || closeReady) return;
            e.Cancel = true;
            if (closing || finishing) return;
            closing = true;
            await ShutdownI98Async();
            closeReady = true;
            Close();
        };
        // Non-background cleanup happens here synchronously; the background path reuses the single
        // shutdown task, which has normally already completed by this point.
        FormClosed += (_, _) => {
            if (background != null) {
                _ = ShutdownI98Async();
                return;
            }
            timer.Stop();
            KeyInput.Shared.RawKey -= OnKey;
            link.Release();
            EndCalibration();
        };
        // Registered separately so the global hook is removed on both paths, including the early
        // return above.
        FormClosed += (_, _) => BlockKeys(false);
    }

    void BlockKeys(bool on) {
        if (on && kbHook == IntPtr.Zero) {
            // Negative codes must be passed on unprocessed; all other events return 1, so no
            // application receives keystrokes while the hook is installed.
            kbProc = (n, w, l) => n < 0 ? CallNextHookEx(IntPtr.Zero, n, w, l) : 1;   // 吞掉这一次按键(非 0)
            kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, kbProc, GetModuleHandle(null), 0);
            KMLog.Write(kbHook == IntPtr.Zero ? $"{L.Id} 屏蔽键盘输入失败({Marshal.GetLastWin32Error()}),按键照常生效" : $"{L.Id} 校准期间屏蔽键盘输入", "[校准]");
        } else if (!on && kbHook != IntPtr.Zero) { UnhookWindowsHookEx(kbHook); kbHook = IntPtr.Zero; }
    }

    /// <summary>
    /// Reached from FormClosed or from the background shutdown; cleanupDone makes repeated calls
    /// harmless.
    /// </summary>
    void EndCalibration() {
        if (cleanupDone) return;
        cleanupDone = true;
        Running.Remove(L.Id);
        if (done) L.Player.Stop();
        // 关窗 ≠ 校准完成:用户可能没按完(比如回退之后点×),这时也得把播放线程放开
        int lost = held.Sum(x => x.Player.Unhold());
        KMLog.Write($"{L.Id} 结束:放开 {string.Join("、", held.Select(x => x.Id))} 的播放" + (lost > 0 ? $",挂起期间挡下 {lost} 帧" : ""), "[校准]");
        var sm = EvModes.Of(L.Id);
        // If nothing resumed playback, the EV mode is ended on a pool thread rather than blocking
        // the UI thread.
        if (sm != null) { sm.Calibrating = false; if (!L.Player.Playing) System.Threading.Tasks.Task.Run(() => sm.EndNow("校准结束")); }
    }

    /// <summary>
    /// Called by the background sender, possibly from another thread, so the work is marshalled to
    /// the UI thread; the InvalidOperationException catch covers a window handle that vanished
    /// between the check and BeginInvoke.
    /// </summary>
    void FrameCompleted(int generation, bool ok) {
        if (IsDisposed || Disposing || closing || finishing) return;
        try {
        // A stale generation (the slot moved on since this frame was queued) or a repeated
        // confirmation is dropped. A failed send leaves the slot unconfirmed, so keys stay blocked
        // and nothing is recorded.
        BeginInvoke(new System.Action(() => {
            if (IsDisposed || Disposing || closing || finishing || done || generation != calibrationGeneration ||
                confirmedGeneration == generation)
                return;
            if (!ok) {
                info.Text = "灯位发送失败，请关闭校准后重试；未记录本次按键";
                return;
            }
            confirmedGeneration = generation;
            quietUntil = DateTime.UtcNow.AddMilliseconds(250);
            info.Text = "灯位已亮，请按亮着的键；也可以跳过或返回上一步";
        }));
        } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The ??= caches the first task, so FormClosing, FormClosed and FinishI98 all await a single
    /// shutdown rather than stopping the sender twice.
    /// </summary>
    Task ShutdownI98Async() => shutdown ??= ShutdownI98CoreAsync();

    async Task ShutdownI98CoreAsync() {
        timer.Stop();
        KeyInput.Shared.RawKey -= OnKey;
        await background!.StopAsync();
        EndCalibration();
    }

    // 校准期间只放行 Alt+F4,其余快捷键全部吞掉
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        => keyData != (System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4) ? true : base.ProcessCmdKey(ref msg, keyData);
        // 校准是独立阶段:方向键(焦点在按钮上时)不应移动窗口焦点

    protected override bool ProcessDialogKey(System.Windows.Forms.Keys keyData) => true;

    /// <summary>
    /// usage is the key code reported for keyboard id; events from other devices are ignored.
    /// </summary>
    void OnKey(string id, int usage, bool up) {
        if (id != L.Id || background != null && (finishing || closing || done)) return;
        if (up) { down.Remove(usage); return; }
        // Adding the key to down here means it must be released and pressed again after the light
        // changes before it can count.
        if (!CurrentSlotReady) {
            down.Add(usage);                               // 防止旧颜色还在时按住的键在灯光变化后重复提交
            info.Text = "正在切换灯位，请等灯亮后再按键";
            return;
        }
        if (!down.Add(usage) || DateTime.UtcNow < quietUntil) return;  // 按住不放只算一次;换颜色的这 0.25 秒里的按键丢掉
        // 已经校准过的键不能再校第二个灯位(长键除外)。
        if (map.ContainsValue(usage) && !LongKeys.Contains(usage)) {
            info.Text = "这个键已经校准过了,请按亮着的那个键";
            return;
        }
        Record(usage);
    }

    /// <summary>
    /// code is the pressed key's usage, -1 for lit but unpressable, or 0 for skip. Example: slot 5
    /// with blank {6} records 5, pushes 5, and moves slot to 7.
    /// </summary>
    void Record(int code) {
        if (background != null && (finishing || closing || !CurrentSlotReady) ||
            slot >= L.Board.Leds) return;
        if (code != 0) map[slot] = code; else map.Remove(slot);   // 跳过也可能是在重选:把旧记录清掉
        history.Push(slot);
        slot++;
        while (blank.Contains(slot)) slot++;                 // 跳过没有键码的灯位
        // No new generation is started once the last slot is passed, because Finish runs next and
        // nothing more needs confirming.
        if (background != null && slot < L.Board.Leds) calibrationGeneration++;
        quietUntil = DateTime.UtcNow.AddMilliseconds(250);   // 让灯换过来再收按键,见字段注释
        info.Text = code == -1 ? "记为「亮了但按不出」" : code == 0 ? "已跳过" : $"记下键码 {code}";
        if (slot >= L.Board.Leds) { Finish(); return; }
        UpdateText();
    }

    /// <summary>
    /// Restores the slot from before the last Record and deletes its entry, so that slot is lit and
    /// asked for again.
    /// </summary>
    void Back() {
        if (background != null && (finishing || closing || !CurrentSlotReady) || history.Count == 0) return;
        slot = history.Pop();
        if (background != null) calibrationGeneration++;
        map.Remove(slot);
        info.Text = "已回到上一个";
        UpdateText();
    }

    void UpdateText() {
        if (!CurrentSlotReady) info.Text = "正在切换灯位，请等灯亮后再按键";
        SetStepText();
    }

    /// <summary>
    /// Example: first = 1, Leds = 88, slot = 1 shows "1 / 87". Only codes above 0 count, so entries
    /// marked -1 are excluded.
    /// </summary>
    void SetStepText() => step.Text = $"第 {slot - first + 1} / {L.Board.Leds - first} 个灯位    已校准 {map.Count(kv => kv.Value > 0)} 个键";

    /// <summary>
    /// Frames are 3 bytes per LED, so 100 LEDs give 300 bytes. Bytes not written stay 0 (off), and
    /// the current slot is drawn after the map, so it always shows full white.
    /// </summary>
    void Tick() {
        if (background != null && (finishing || closing)) return;
        var raw = new byte[L.Board.Leds * 3];
        // 已校准的灯位用半亮的蓝色记住,按过的一眼能看出哪些做完了
        foreach (var pos in map.Keys) { raw[pos * 3] = 0; raw[pos * 3 + 1] = 0; raw[pos * 3 + 2] = 50; }
        if (slot < L.Board.Leds) { raw[slot * 3] = 255; raw[slot * 3 + 1] = 255; raw[slot * 3 + 2] = 255; }
        if (background != null) { background.Submit(raw, calibrationGeneration); return; }
        try { link.Send(raw); } catch { }
    }

    /// <summary>
    /// Non-background save path. done is set before Close() so that EndCalibration also stops the
    /// player.
    /// </summary>
    void Finish() {
        if (background != null) { FinishI98(); return; }
        if (done) return;
        timer.Stop();
        // Fewer than 10 real key codes offers exit without saving; declining restarts the timer
        // and calibration continues.
        if (map.Count(kv => kv.Value > 0) < 10) {
            if (MessageBox.Show(this, "校准的键太少,确定不保存直接退出?", "校准灯位",
                                System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            { Close(); return; }
            timer.Start();
            return;
        }
        // The check result is computed before done is set; a non-null warning still saves the file
        // but skips the restart prompt.
        string? kuroWarning = L.Id == "kuro-k89pro" ? KuroK89.Check(map, slot) : null;
        done = true;
        var path = Calibration.PathOf(L.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // 灯位编号写成字符串键
        var doc = new { machine = L.Id, name = L.Title, date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), leds = slot,
                        keys = map.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) };
        File.WriteAllText(path, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
        link.Release();
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { }
        if (kuroWarning != null) {
            MessageBox.Show(this,
                $"已保存校准记录，但普通灯效仍未接管。\n\n{kuroWarning}\n\n请先把选中的校准文件发给作者核对；这份记录不会启用普通播放。",
                "K89 Pro 校准待核对", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            Close();
            return;
        }
        var pick = MessageBox.Show(this, $"校准好了,共 {map.Count(kv => kv.Value > 0)} 个键。\n\n" +
                    $"结果文件已经在打开的文件夹里选中了({Path.GetFileName(path)}),麻烦发给作者。\n\n" +
                    "重启 Peldera 后生效,现在重启吗?", "校准灯位",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
        // The flag is set before Close() and restart() run.
        if (pick == System.Windows.Forms.DialogResult.Yes) { var s = EvModes.Of(L.Id); if (s != null) s.KeepForRestart = true; }  // 重启自动校准只拦这一次
        Close();
        if (pick == System.Windows.Forms.DialogResult.Yes) restart();
    }

    /// <summary>
    /// Background-path finish, async so the sender can be stopped before the dialog closes.
    /// finishing blocks input, ticks and confirmations throughout, and the finally clears it even
    /// when the user cancels.
    /// </summary>
    async void FinishI98() {
        if (done || finishing || closing) return;
        if (!CurrentSlotReady) { info.Text = "正在切换灯位，请等灯亮后再完成"; return; }
        finishing = true;
        timer.Stop();
        try {
            // Same 10-key threshold as Finish. Quitting here stops the sender first, then sets
            // closeReady so FormClosing lets Close() through.
            if (map.Count(kv => kv.Value > 0) < 10) {
                if (MessageBox.Show(this, "校准的键太少,确定不保存直接退出?", "校准灯位",
                                    System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes) {
                    timer.Start();
                    return;
                }
                closing = true;
                await ShutdownI98Async();
                closeReady = true;
                Close();
                return;
            }
            var path = Calibration.PathOf(L.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // 灯位编号写成字符串键
            var doc = new { machine = L.Id, name = L.Title, date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), leds = slot,
                            keys = map.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) };
            File.WriteAllText(path, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
            done = true;
            closing = true;
            // The sender is fully stopped, and EndCalibration has already run with done set,
            // before the result dialog appears.
            await ShutdownI98Async();
            try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { }
            var pick = MessageBox.Show(this, $"校准好了,共 {map.Count(kv => kv.Value > 0)} 个键。\n\n" +
                        $"结果文件已经在打开的文件夹里选中了({Path.GetFileName(path)}),麻烦发给作者。\n\n" +
                        "重启 Peldera 后生效,现在重启吗?", "校准灯位",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
            closeReady = true;
            Close();
            if (pick == System.Windows.Forms.DialogResult.Yes) restart();
        } catch (Exception ex) {
            KMLog.Write($"i98校准收尾失败：{ex.Message}", "[校准]");
            MessageBox.Show(this, $"校准未能完成：{ex.Message}", "校准灯位", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            if (!closing) timer.Start();
        } finally {
            finishing = false;
        }
    }
}
