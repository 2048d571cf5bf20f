using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DeviceBattery;

sealed class CalibForm : Form
{
    static HashSet<int> LongKeys => CalibrationSteps.LongKeys;

    /// <summary>
    /// Ids with an open calibration dialog: added in the constructor, removed in EndCalibration.
    /// </summary>
    public static readonly HashSet<string> Running = new();

    private readonly Lights L;
    private readonly IFrameLink link;
    private readonly System.Action restart;
    private readonly CalibrationSteps steps;
    private Dictionary<int, int> map => steps.Map;
    private Stack<int> history => steps.History;
    private HashSet<int> blank => steps.Blank;
    private int slot { get => steps.Slot; set => steps.Slot = value; } // 当前灯位:0 开始就是 0,1 开始就是 1
    private int first { get => steps.First; set => steps.First = value; } // 这一轮第一个灯位(跳空灯位后会变)
    private readonly CalibrationPresses presses = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    private readonly Label step = new()
    {
        AutoSize = false,
        Height = 40,
        Dock = DockStyle.Top,
        Font = L10n.UiFont(14, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly Label info = new()
    {
        AutoSize = false,
        Height = 26,
        Dock = DockStyle.Top,
        ForeColor = Color.Gray
    };
    private bool done;
    private readonly LatestCalibrationSender? background;
    private bool finishing;
    private bool closing;
    private bool closeReady;
    private bool cleanupDone;
    private Task? shutdown;
    /// <summary>
    /// Increases with every position change on the background path; confirmedGeneration holds the
    /// last one the sender reported as shown.
    /// </summary>
    private int calibrationGeneration;
    private int confirmedGeneration = -1;
    public static void Open(Lights l, System.Action restart)
    {
        // 双弹窗安全阀:该设备已有校准窗口时拒绝开新窗口(Wave2 B1'a — FM84 校准弹第二窗口的 Codex M4 根因)。
        if (l.Id == "ex60" && Ex60Diag.running) return; // ST-5: 诊断运行中禁止校准(与 RunWizard 阻止对称)
        // DIAG-EX-HE v2.2(codex 复核 V2-B2): 磁力轴设备禁校准 = RemoteConfig.BlockCalibration(覆盖 Open + RunWizard);
        // 不扩展是为免重撞 v2.1 三条已修 finding(HIGH-2 双路径 / HIGH-1 自动弹窗磨练)。
        if (RemoteConfig.BlockCalibration(l)) return;
        // One dialog per physical keyboard: SameKeyboard also matches sibling devices, and an
        // existing dialog is restored and brought forward instead.
        var existing = System.Windows.Forms.Application.OpenForms.OfType<CalibForm>().FirstOrDefault(f => f.L.Board.SameKeyboard(l.Board));
        if (existing != null) { if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal; existing.Activate(); return; }
        new CalibForm(l, restart).Show();
    }
    private readonly List<Lights> held;
    private nint captureWindow;

    private CalibForm(Lights l, System.Action restart)
    {
        L = l; this.restart = restart;
        steps = new CalibrationSteps(L.Board.Leds);
        // 这几款的灯位从 1 开始。
        if (L.Id == "skn-qinglong3-usb" || L.Id == "hp-gt06" || L.Id == "hp-gt06-24g" || L.Id == "leobog-hi87pro" || L.Id == "leobog-hi87pro-24g") first = slot = 1;
        // 灯位表里的空灯号(17、49)和没电路的灯号(63、127):点亮会回灭,而且会往前漂一个灯位,校准会永远接不上。
        var st63 = KeyverseSt63.Model(L.Id);
        // Positions whose code is 0 are blank and are passed over during the scan.
        if (st63 != null) for (int i = 0; i < st63.Codes.Length; i++) if (st63.Codes[i] == 0) blank.Add(i);
        if (L.Id == "nut75") foreach (var (led, _) in NUT75.Map.Item3) blank.Add(led);
        // Vega 108 只校准二进制协议物理 LED 索引 3..104,缺失/重复/异常灯号都会拒绝保存。
        if (L.Id == WeikavRx.Vega108.BoardId)
            for (int i = 0; i < L.Board.Leds; i++)
                if (Array.IndexOf(WeikavRx.Vega108.Order, i) < 0) blank.Add(i);
        if (L.Id == "kuro-k89pro") timer.Interval = 67; // 21 FPS 对校准够用,且恢复系统动画更温和
        Running.Add(L.Id);
        if (EvModes.Of(L.Id) is { } evSoft) evSoft.Calibrating = true;
        // 校准期间要碰驱动通道,所以先把这把键盘正在播的画面挡下:抢在校准之后就会把刚点的那个键闪掉。
        // 家族级封锁:同盘设备是同一个通道(Wave1B 教训:只挡 L.Id 会让另一把键盘的灯抢在校准之后写进去,校准矩阵里出现不存在的键)。
        held = Lights.All.Where(x => x.Board.SameKeyboard(L.Board)).ToList();
        // The device being calibrated is always held, and first in the list, even when Lights.All
        // does not report it as sharing the keyboard.
        if (!held.Contains(L)) held.Insert(0, L);
        bool confirmed = true;
        // '&=' on bool does not short-circuit, so Hold is called on every player even after one
        // fails to confirm; confirmed only records whether all of them did.
        foreach (var x in held) confirmed &= x.Player.Hold("校准 " + L.Id + " ", 1500);
        KMLog.Write(L.Id + " 接管:挂起 " + string.Join("、", held.Select(x => x.Id)) + " 的播放" + (confirmed ? "(播放线程已放掉通道)" : "(有播放线程没及时确认,它的帧会被挡下)"), "[校准]");
        var rawLink = L.Board.MakeLink();
        // The wrapped link is used directly, so the flags set below apply to the link that
        // actually sends.
        link = rawLink is ExtraLink ex ? ex.Inner : rawLink;
        // 松鼠Z4:按键存的是系灯位
        if (link is ISpaceSegmentLink sl2 && SpaceSegments.For(L.Id) != null) sl2.RawSpace = true;
        // F87 v1:校准要逐灯试,别把没灯的灭灯号平滑进去。
        if (link is F87V1Link f87v1) f87v1.RawAll = true;
        // FM84:要逐灯亮,或者本来就校准了存系灯位 → 别把没灯的 63/64 夹过去
        if (link is Ex60Link exl) { if (L.Id == "ex60" || SpaceSegments.For(L.Id) != null) exl.RawAll = true; }
        if (link is AsusKbLink ar) ar.RawAll = true;
        // Only this board streams frames through LatestCalibrationSender. Every 'background !=
        // null' branch below is the path for that sender.
        if (L.Id == "kzzi-i98")
            background = new LatestCalibrationSender(link.Send, link.Release, FrameCompleted);
        // Tx75 物理灯位:校准要逐个亮 43/44/17/18,别被重排层改写。
        if (link is Tx75Link tx75) tx75.RawAll = true;
        // 新歌 K98 Pro 校准:别把每盏灯乘 3(不然校准窗亮成白板寻不到键)。
        if (link is K98ProLink kk) { kk.RawAll = true; kk.RawLeds = L.Board.Leds; }
        if (link is EweadnLink eea) eea.NoYield = true;
        // 昊铭 GT81PRO 校准期间抑制背景刷远程的常亮帧(只节流,背景仍可追灯;校准自己调灯走 Send)
        if (link is F87V2Link far) far.Calibrating = true;
        // 雷蛇 Blackwidth V3 Pro:校准要逐灯点亮,别把 67-97 折回补洞位。
        if (link is RazerKbLink razerCal) razerCal.RawAll = true;
        if (link is FlAlphaLink flCal) flCal.StatNote = "(校准窗口:画面不变只每 0.3 秒补一帧,不是播放帧率)";
        Text = L10n.L("校准灯位 · {0}", L10n.Device(l.Title));
        Icon = Program.AppIcon; AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = L10n.Zh ? new Size(560, 330) : new Size(640, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true; Padding = new Padding(18);
        Theme.Apply(this);
        help = new Label { AutoSize = false, Height = L10n.Zh ? 172 : 236, Dock = DockStyle.Top, Text =
            L10n.L("键盘上每次只亮一个白色的键,按下它就进入下一个(已校准的键变成淡蓝)。") + "\n\n" +
            L10n.L("• 没有键亮:点「跳过」") + "\n" +
            L10n.L("• 键亮了但按下没反应(比如 Fn):点「亮了但按不出」") + "\n" +
            L10n.L("• 按键被驱动改成了宏 / 灯光 / 锁屏，或者是 Fn：点「手动指定」，在键盘图上点它") + "\n" +
            L10n.L("• 空格、回车这类长键可能会亮好几次,每次都按它") + "\n" +
            L10n.L("• 所有键都变成淡蓝后,点「完成」;按错了点「上一步」") + "\n" +
            L10n.L("• 校准期间保持此窗口在前台；Windows 系统快捷键仍有效。") };
        bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        Button? lastButton = null; double lastClick = double.NegativeInfinity;
        Button B(string t, System.Action a)
        {
            var b = new Button { Text = t, AutoSize = true, Height = 34, TabStop = false };
            // Clicks on the same button within 0.25 s are ignored, so one double-click cannot
            // record or step back twice. Clearing ActiveControl keeps focus off the buttons.
            b.Click += (_, _) => { ActiveControl = null; var now = Now.Seconds; if (ReferenceEquals(b, lastButton) && now - lastClick < 0.25) return; lastButton = b; lastClick = now; a(); };
            bar.Controls.Add(b);
            return b;
        }
        B(L10n.L("完成"), Finish);
        backBtn = B(L10n.L("上一步"), Back);
        manualBtn = B(L10n.L("手动指定"), () => ShowManual(!pickerBox.Visible));
        // -1 records "lit but no key"; 0 records a skip.
        B(L10n.L("亮了但按不出"), () => Record(-1));
        B(L10n.L("跳过"), () => Record(0));
        // Accepted only at LED 84, and only while 230 is not yet mapped, so right Alt cannot be
        // recorded twice.
        if (L.Id.StartsWith("langtu-t87", StringComparison.Ordinal)) B(L10n.L("右 Alt"), () => { if (slot == 84 && !map.ContainsValue(230)) Record(230); else info.Text = L10n.L("这项用于灯号 84 的右 Alt，请在右 Alt 实际亮起时选择"); });
        BuildPicker(); Controls.Add(pickerBox);
        // The add order sets the stacking order of the docked parts.
        Controls.Add(bar); Controls.Add(info); Controls.Add(help); Controls.Add(step);
        KeyDown += (_, e) => { e.Handled = true; e.SuppressKeyPress = true; };
        KeyInput.Shared.RawKey += OnKey;
        KeyInput.Shared.UnclaimedKey += OnUnclaimed;
        BuiltinKeyboard.Warm();
        timer.Tick += (_, _) => Tick();
        Activated += (_, _) => CaptureInput();
        Deactivate += (_, _) => ReleaseInput();
        Shown += (_, _) => { UpdateText(); timer.Start(); };
        Load += (_, _) => FitText(); // 销魂键盘这类字多的窗口,窗口栏会把它顶出屏幕
        // Deferred so the measurement runs after the DPI change has been applied.
        this.DpiChanged += (_, _) => BeginInvoke(FitText);
        step.TextChanged += (_, _) => FitText();
        info.TextChanged += (_, _) => FitText();
        FormClosing += async (_, e) =>
        {
            // With the background sender the first close is cancelled, the sender is stopped
            // asynchronously, and Close is called again with closeReady set so this handler lets
            // it through.
            if (background != null && !closeReady)
            {
                e.Cancel = true;
                // A close already in progress, or a finish in progress, owns the shutdown;
                // returning here keeps a second close from starting another one.
                if (closing || finishing) return;
                closing = true;
                await ShutdownI98Async();
                closeReady = true;
                Close();
            }
        };
        FormClosed += (_, _) => { ReleaseInput(); if (background != null) _ = ShutdownI98Async(); else { timer.Stop(); KeyInput.Shared.RawKey -= OnKey; KeyInput.Shared.UnclaimedKey -= OnUnclaimed; link.Release(); EndCalibration(); } };
    }

    private void CaptureInput()
    {
        if (done || closing) return;
        captureWindow = Handle;
        bool attached = KeyInput.Shared.KeyboardRoute.BeginCalibration(captureWindow);
        KMLog.Write(L.Id + " 前台校准" + (attached ? "直接接收 Raw Input" : "使用原 Raw Input 接收窗口") + "，按设备来源校准", "[校准]");
    }

    private void ReleaseInput()
    {
        if (captureWindow != IntPtr.Zero) KeyInput.Shared.KeyboardRoute.EndCalibration(captureWindow);
        captureWindow = IntPtr.Zero;
        // Press state is dropped whenever capture ends, so keys held across a focus change start
        // fresh.
        presses.Reset();
    }

    protected override void OnHandleDestroyed(System.EventArgs e) { ReleaseInput(); base.OnHandleDestroyed(e); }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        // 0xFF is WM_INPUT; raw input sent to this window while it holds the calibration route is
        // forwarded to KeyInput.
        if (m.Msg == 0xFF) KeyInput.Shared.OnRawInput(m.LParam, m.HWnd);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Keys are taken only while this window owns the calibration route, is the active form, and no
    /// finish or close is under way.
    /// </summary>
    private bool AcceptInput => captureWindow != IntPtr.Zero &&
        KeyInput.Shared.KeyboardRoute.Calibration == captureWindow &&
        ReferenceEquals(Form.ActiveForm, this) &&
        Enabled && !done && !closing && !finishing;
    private void EndCalibration()
    {
        // Reached from FormClosed and from the background shutdown; the flag makes the release of
        // held players run once.
        if (cleanupDone) return;
        cleanupDone = true;
        Running.Remove(L.Id);
        if (done) L.Player.Stop(keep: false); // 校准使用新版字节;停止播放,避免恢复旧版映射的画面。
        int missed = held.Sum(x => x.Player.Unhold()); // 放手的同时把期间被挡下的帧算出来
        KMLog.Write(L.Id + " 结束:放开 " + string.Join("、", held.Select(x => x.Id)) + " 的播放" + (missed > 0 ? $",挂起期间挡下 {missed} 帧" : ""), "[校准]");
        if (EvModes.Of(L.Id) is { } ev)
        {
            ev.Calibrating = false;
            // Run on a worker thread, and only when the player is not playing.
            if (!L.Player.Playing) Task.Run(() => ev.EndNow("校准结束"));
        }
    }

    private void FrameCompleted(int generation, bool ok)
    {
        if (IsDisposed || Disposing || closing || finishing) return;
        try
        {
            // The callback can arrive off the UI thread, so it is marshalled.
            // InvalidOperationException covers a window handle that no longer exists.
            BeginInvoke(new Action(() =>
            {
                // Results are dropped if they are stale (another generation), already confirmed,
                // or arrive once the dialog is closing or done.
                if (IsDisposed || Disposing || closing || finishing || done || generation != calibrationGeneration || confirmedGeneration == generation) return;
                if (!ok) info.Text = L10n.L(link.OfflineNote ?? "灯位发送失败，请关闭校准后重试；未记录本次按键");
                else { confirmedGeneration = generation; info.Text = L10n.L("灯位已亮，请按亮着的键；也可以跳过或返回上一步"); }
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Memoised so the shutdown runs exactly once, whichever of FormClosing, FormClosed or
    /// FinishI98 reaches it first; later callers await the same task.
    /// </summary>
    private Task ShutdownI98Async() => shutdown ??= ShutdownI98CoreAsync();

    private async Task ShutdownI98CoreAsync()
    {
        timer.Stop();
        KeyInput.Shared.RawKey -= OnKey;
        KeyInput.Shared.UnclaimedKey -= OnUnclaimed;
        await background!.StopAsync();
        EndCalibration();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Only Alt+F4 reaches normal handling. Every other command key is swallowed so calibration
        // presses never trigger buttons or shortcuts.
        if (keyData == (Keys.Alt | Keys.F4)) return base.ProcessCmdKey(ref msg, keyData);
        return true;
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        return true; // 校准已经接上原始按键,这个界面不该再靠 WinForms 决定 ESC/空格/方向键怎么走
    }

    /// <summary>收到了别的按键 —— 说清楚收到的是什么、为什么不记;每种来源记一次日志,反复按也不刷屏</summary>
    private readonly HashSet<string> otherSeen = new();
    private int otherKeys;
    private double inactiveNoteAt = double.NegativeInfinity;
    private bool inactiveLogged;
    private void NoteOther(string src, string why)
    {
        otherKeys++;
        info.Text = L10n.L("收到的按键不是这块键盘的({0}),没有记下;请按亮着的那个键,还是不行就点「亮了但按不出」", L10n.L(why));
        if (otherSeen.Add(src)) KMLog.Write($"{L.Id} 第 {slot} 个灯位时收到 {src} 的按键({why}),没记(累计 {otherKeys} 次)", "[校准]");
    }
    private void OnUnclaimed(string src, bool up) { if (AcceptInput && !up) NoteOther(src, "没认出是哪块键盘"); }

    private void OnKey(string id, int usage, bool up)
    {
        if (!AcceptInput)
        {
            // The out-of-focus hint is throttled to once a second and logged only once per dialog.
            if (!up && !done && !closing && !finishing && captureWindow != IntPtr.Zero && !ReferenceEquals(Form.ActiveForm, this) && Now.Seconds - inactiveNoteAt > 1)
            {
                inactiveNoteAt = Now.Seconds;
                info.Text = L10n.L("校准窗口不在前台,这下按键没有记下;请先点一下这个窗口,再按亮着的键");
                if (!inactiveLogged) { inactiveLogged = true; KMLog.Write($"{L.Id} 第 {slot} 个灯位时窗口不在前台,收到 {id} 的按键没记(只记这一次)", "[校准]"); }
            }
            return;
        }
        if (id != L.Id) { if (!up) NoteOther(id, "另一块键盘"); return; } // 家族共享一个 5×5 矩阵(汉化版 2026-07-26):自己家的另一把键盘也会按出这些键

        if (usage == 0)
        {
            // 这块键盘有按键响应,但 HID 码不在对照表里:媒体键 / 灯光键这类,用「手动指定」从键盘图上选
            if (!up) SuggestManual(L10n.L("收到这把键盘的按键，但认不出是哪个键（可能是媒体 / 灯光功能键），没有记下。点「手动指定」在键盘图上选它"));
            return;
        }
        // Key-ups only clear press state and are never recorded.
        if (up) { presses.Release(usage); return; }
        // A key only counts for the current position once that position has been shown. Without
        // the background sender that means the last successful Send was for this slot; with it,
        // the sender has confirmed the current generation.
        bool ready = background == null ? displayedSlot == slot : CurrentSlotReady;
        if (presses.Press(usage, ready) == CalibrationPresses.Result.Repeat) return;
        var result = steps.Press(usage, Now.Seconds, ready);
        switch (result.Kind)
        {
            case CalibrationSteps.Kind.Wait: info.Text = L10n.L("正在切换灯位，请等灯亮后再按键"); break;
            case CalibrationSteps.Kind.Already:
                // Converts the owning LED index into the position the user sees: with first = 1,
                // LED 5 is position 5; with first = 0, it is position 6.
                int held = result.At; info.Text = L10n.L("这个键已经记在第 {0} 格(灯号 {1})了。如果刚才按错,点「上一步」重来", held - first + 1, held);
                HighlightBack(true); break;
            case CalibrationSteps.Kind.Macro:
                // A macro result can carry a recorded LED that is being withdrawn; the generation
                // is bumped so the re-shown position has to be confirmed again.
                if (result.At >= 0) { KMLog.Write($"{L.Id} 灯号 {result.At} 收到一串按键(像宏),撤回不记", "[校准]"); if (background != null) calibrationGeneration++; }
                HighlightBack(false); SetStepText();
                SuggestManual(L10n.L("这个键一下发出了好几个键（像是驱动里设成了宏），没有记下。点「手动指定」在键盘图上选它")); break;
            case CalibrationSteps.Kind.Recorded: HighlightBack(false); AfterRecord(usage); break;
        }
    }

    private Button? backBtn;
    private Button manualBtn = null!;
    private Color backBack, backFore; private Font? backFont; private bool backLit;
    private void HighlightBack(bool on)
    {
        if (backBtn == null || on == backLit) return;
        if (on) { backBack = backBtn.BackColor; backFore = backBtn.ForeColor; backFont = backBtn.Font;
                  backBtn.BackColor = Color.FromArgb(0, 120, 215); backBtn.ForeColor = Color.White; backBtn.Font = new Font(backFont, FontStyle.Bold); }
        else { backBtn.BackColor = backBack; backBtn.ForeColor = backFore; backBtn.Font = backFont!; }
        backLit = on;
    }

    private void Record(int code)
    {
        HighlightBack(false);
        // Ignored past the last LED, and with the background sender until the current position is
        // confirmed and no finish or close is running.
        if ((background != null && (finishing || closing || !CurrentSlotReady)) || slot >= L.Board.Leds) return;
        steps.Record(code);
        AfterRecord(code);
    }

    /// <summary>记下一个灯位后的收尾:提示、关键盘图、进下一步。manual 不为 null 时记的是用户手动指到的那个键(手动指定)。</summary>
    private void AfterRecord(int code, string? manual = null)
    {
        // Every change of position bumps the generation, so CurrentSlotReady stays false until
        // FrameCompleted confirms a frame for the new one. Late confirmations for older frames are
        // then dropped.
        if (background != null && slot < L.Board.Leds) calibrationGeneration++;
        info.Text = manual != null ? L10n.L("手动指定为「{0}」", manual) : code == -1 ? L10n.L("记为「亮了但按不出」") : code == 0 ? L10n.L("已跳过") : L10n.L("记下键码 {0}", code);
        picker?.Invalidate();   // 键盘图立刻认出新记的键(淡蓝)
        if (slot >= L.Board.Leds) { Finish(); return; }
        UpdateText();
    }

    private void Back()
    {
        HighlightBack(false);
        if ((background != null && (finishing || closing || !CurrentSlotReady)) || history.Count == 0) return;
        steps.Back();
        if (background != null) calibrationGeneration++;
        info.Text = L10n.L("已回到上一个");
        picker?.Invalidate(); UpdateText();
    }

    #region 手动指定

    private Panel? pickerBox;
    private CalibKeyPicker? picker;
    private ComboBox? morePick;
    private readonly FlowLayoutPanel bar;
    private readonly Label help;
    private int displayedSlot = -1; private double? sendFailedAt;
    private bool tableBlank;

    private void BuildPicker()
    {
        pickerBox = new Panel { Dock = DockStyle.Bottom, Height = 220, Visible = false, Padding = new Padding(0, 4, 0, 4) };
        var row = new Panel { Dock = DockStyle.Top, Height = 30 };
        var rowHint = new Label { Dock = DockStyle.Fill, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft,
            Text = L10n.L("点键盘图上现在亮着的那个键（淡蓝 = 已经记过）") };
        morePick = new ComboBox { Dock = DockStyle.Right, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, TabStop = false };
        morePick.Items.Add(L10n.L("其他键…")); morePick.Items.Add("Fn");
        foreach (var k in KMKeys.Table) morePick.Items.Add(k.Name);
        morePick.SelectedIndex = 0;
        morePick.SelectedIndexChanged += (_, _) =>
        {
            int idx = morePick.SelectedIndex;
            if (idx <= 0) return;
            if (idx == 1) Pick(0, "Fn"); // 键码 0 = 没认出哪个键(媒体键 / 灯光键 / 锁屏键这类);「Fn」是显示名
            else { var k = KMKeys.Table[idx - 2]; Pick(k.Usage, k.Name); }
            morePick.SelectedIndex = 0; ActiveControl = null;
        };
        row.Controls.Add(rowHint); row.Controls.Add(morePick);
        picker = new CalibKeyPicker
        {
            Dock = DockStyle.Fill,
            KeyList = CalibPickKey.From(L.Board.Keys),
            IsAssigned = k => steps.Assigned(k.Code, k.Name)
        };
        picker.Picked += k => Pick(k.Code, k.Name);
        pickerBox.Controls.Add(picker); pickerBox.Controls.Add(row);
    }

    private void ShowManual(bool on)
    {
        if (pickerBox == null || pickerBox.Visible == on) return;
        pickerBox.Visible = on;
        manualBtn.Text = on ? L10n.L("收起键盘图") : L10n.L("手动指定");
        int delta = pickerBox.Height * (on ? 1 : -1);
        var wa = Screen.FromControl(this).WorkingArea;
        // WinForms 不会自动移动窗口:收起后新建的按钮(比如「上一步」)会被推到屏幕下面够不着,所以这里把窗口顶回屏幕内
        ClientSize = new Size(ClientSize.Width, Math.Min(ClientSize.Height + delta, wa.Height - (Height - ClientSize.Height)));
        if (Bottom > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
        ActiveControl = null;
    }

    /// <summary>手动指定:这个键盘图上点哪个键,那个键就是用户确认的。</summary>
    private void Pick(int code, string name)
    {
        if ((background != null && (finishing || closing || !CurrentSlotReady)) || slot >= L.Board.Leds) return;
        int prev = steps.Owner(code);
        // A confirmation is asked for only when a positive code already belongs to another
        // position and is not a long key, since long keys may own several positions.
        if (code > 0 && prev >= 0 && !LongKeys.Contains(code) &&
            MessageBox.Show(this, L10n.L("「{0}」已经记在第 {1} 格(灯号 {2})了", name, prev - first + 1, prev) + "\n\n" +
                L10n.L("改到现在这一格吗？原来那一格会变成没有键。"), L10n.L("校准灯位"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        HighlightBack(false);
        int old = steps.Assign(code, name);
        if (old >= 0) KMLog.Write($"{L.Id} 手动指定:{name} 从灯号 {old} 改到 {slot - 1}", "[校准]");
        // Non-positive codes such as Fn are passed on as -1. The manual name decides the message
        // that is shown.
        AfterRecord(code > 0 ? code : -1, manual: name);
    }

    /// <summary>代码认不出这个键时,弹 ✕ 提示并打开「手动指定」让用户自己选</summary>
    private void SuggestManual(string text) { info.Text = text; ShowManual(true); }

    #endregion
    /// <summary>标签在给定宽度下要占多高(点阵):原生控件不套主题,DPI 放大后一行字比写死的高度还高就会被截掉。
    /// <para>WinForms 的 PreferredSize 会按父控件的宽度收缩标签(不收缩的那些控件要自算),放大/缩小窗口宽度时窗口高度也会跟着变。</para></summary>
    private static int Need(Label l, int w) => l.GetPreferredSize(new Size(w - l.Padding.Horizontal, 0)).Height + l.Padding.Vertical;

    /// <summary>把说明区的高度按内容算出来:刚缩放(窗口栏没出来)拿到的是一半宽,放大没压成就会从行高两端被切掉。</summary>
    private void FitText()
    {
        if (IsDisposed || bar == null || !IsHandleCreated) return;
        int w = ClientSize.Width - Padding.Horizontal;
        if (w <= 0) return;
        // The logical sizes are minimums; labels grow when wrapped text needs more.
        step.Height = Math.Max(this.LogicalToDeviceUnits(40), Need(step, w) + this.LogicalToDeviceUnits(6));
        info.Height = Math.Max(this.LogicalToDeviceUnits(26), Need(info, w) + this.LogicalToDeviceUnits(4));
        // 帮助框是多行的一块:两端切掉一行时人就看不到它写了什么(销魂键盘检查出来的,2026-07-27)
        help.Height = Need(help, w) + this.LogicalToDeviceUnits(8);
        int barH = bar.Controls.Cast<Control>().Select(c => c.GetPreferredSize(Size.Empty).Height + c.Margin.Vertical).DefaultIfEmpty(0).Max();
        bar.Height = Math.Max(this.LogicalToDeviceUnits(44), barH + bar.Padding.Vertical + this.LogicalToDeviceUnits(4));
        int want = Padding.Vertical + step.Height + info.Height + help.Height + bar.Height + ((pickerBox?.Visible ?? false) ? pickerBox.Height : 0) + this.LogicalToDeviceUnits(12);
        var wa = Screen.FromControl(this).WorkingArea;
        int cap = wa.Height - (Height - ClientSize.Height); // 窗口不能高过一整屏(标题栏得在上面)
        if (want > ClientSize.Height) ClientSize = new Size(ClientSize.Width, Math.Min(want, cap));
        if (Bottom > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height); // 高度变了也把窗口顶回屏幕内(蚕豆家族/梵十尔等:上一步按钮被推到屏幕下面)
    }

    private void UpdateText()
    {
        if (!CurrentSlotReady) info.Text = L10n.L("正在切换灯位，请等灯亮后再按键");
        SetStepText();
    }

    private void SetStepText()
    {
        // Positions are counted from first. With Leds = 100 and first = 1, slot 1 shows as "1 /
        // 99".
        step.Text = L10n.L("第 {0} / {1} 个灯位", slot - first + 1, L.Board.Leds - first)
                    + "    " + L10n.L("已校准 {0} 个键", map.Count(kv => kv.Value > 0)); // 最后一行进度要说人话
    }

    /// <summary>校准灯位要逐灯亮:和background的平滑层撞上的话,亮起来/灭下去会被糊成同一个颜色(第19版教训)</summary>
    private void Tick()
    {
        if (background != null && (finishing || closing)) return;
        // 按键码表里的空格子(0x52/色块):第一次校准这个键盘的时候一路跳过,后来每次校准都靠人去「没反应就跳过」一个一个空过去 —— 现在第一个灯位就对着真正有键的灯
        if (!tableBlank && Eweadn.CalibBlank.TryGetValue(L.Id, out var tb)) { tableBlank = true; blank.UnionWith(tb); while (blank.Contains(slot) && slot < L.Board.Leds) slot++; if (history.Count == 0) first = slot; KMLog.Write($"{L.Id} 按键码表跳过 {tb.Count} 个没灯的空灯号,从第 {slot} 号开始", "[校准]"); UpdateText(); }
        // Three bytes per LED in R, G, B order. For LED 10 that is bytes 30..32: recorded LEDs get
        // 50 in the third byte, and the current slot is written last so its white overrides it.
        var f = new byte[L.Board.Leds * 3];
        foreach (int lit in map.Keys) f[lit * 3 + 2] = 50; // 淡蓝:认过了的键
        if (slot < L.Board.Leds) { f[slot * 3] = 255; f[slot * 3 + 1] = 255; f[slot * 3 + 2] = 255; } // 白:就是现在这一格,按它
        if (background != null)
        {
            background.Submit(f, calibrationGeneration);
            return;
        }
        // 校准是一帧一帧点亮的 —— 拿播放循环的后台写法就是「点了一格才亮」,永远的差一格。
        bool ok;
        try { ok = link.Send(f); } catch { ok = false; }
        if (ok)
        {
            sendFailedAt = null;
            if (displayedSlot != slot)
            {
                displayedSlot = slot;
                // Only the waiting and failure messages are replaced, so a 'recorded' or warning
                // message stays visible; ex60 always gets the ready message.
                if (L.Id == "ex60" ||
                    info.Text == L10n.L("正在切换灯位，请等灯亮后再按键") ||
                    info.Text == L10n.L("灯位发送失败，请关闭校准后重试；未记录本次按键"))
                    info.Text = L10n.L("灯位已亮，请按亮着的键；也可以跳过或返回上一步");
            }
        }
        else if (displayedSlot != slot)
        {
            sendFailedAt ??= Now.Seconds;
            // The failure message appears only after two seconds of continuous failure on a slot
            // that has not been shown yet; any successful send clears the timer.
            if (Now.Seconds - sendFailedAt.Value >= 2)
                info.Text = L10n.L(link.OfflineNote ?? "灯位发送失败，请关闭校准后重试；未记录本次按键");
        }
    }

    /// <summary>
    /// Always true without the background sender.
    /// </summary>
    private bool CurrentSlotReady => background == null || calibrationGeneration == confirmedGeneration;

    private void Finish()
    {
        if (background != null) { FinishI98(); return; }
        if (done) return;
        timer.Stop();
        // Fewer than ten keys with positive codes is treated as too little to save; answering no
        // resumes the lighting.
        if (map.Count(kv => kv.Value > 0) < 10)
        {
            if (MessageBox.Show(this, L10n.L("校准的键太少,确定不保存直接退出?"), L10n.L("校准灯位"),
                MessageBoxButtons.YesNo) == DialogResult.Yes) Close(); else timer.Start();
            return;
        }
        if (Calibration.LosesMade84Keys(L.Id, map))
        {
            // A scan that already ran past the last LED is stepped back one so the user can go on
            // filling positions.
            if (slot >= L.Board.Leds) Back();
            info.Text = L10n.L("部分按键的原灯位已分给其他键。请补全这些键的灯位，或关闭窗口保留原键位。");
            timer.Start();
            return;
        }
        string? kuroIssue = L.Id == "kuro-k89pro" ? KuroK89.Check(map, slot) : null;
        // Set before writing, so later input and ticks are ignored while the dialog saves and
        // closes.
        done = true;
        var path = Calibration.PathOf(L.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(new { board = L.Id, title = L.Title, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            scannedSlots = slot, leds = L.Board.Leds,
            slots = map.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
            manual = steps.Manual.Count > 0 ? steps.Manual.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) : null },
            new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
        File.WriteAllText(path, json);
        link.Release();
        // 把校准文件在资源管理器里选中
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        if (kuroIssue != null)
        {
            MessageBox.Show(this, L10n.L("已保存校准记录，但普通灯效仍未接管。") + "\n\n" + kuroIssue + "\n\n" + L10n.L("请先把选中的校准文件发给作者核对；这份记录不会启用普通播放。"), L10n.L("K89 Pro 校准待核对"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
            return;
        }
        var asked = MessageBox.Show(this, L10n.L("校准好了,共 {0} 个键。", map.Count(kv => kv.Value > 0)) + "\n\n" +
            L10n.L("结果文件已经在打开的文件夹里选中了({0}),麻烦发给作者。", Path.GetFileName(path)) + "\n\n" +
            L10n.L("重启 Peldera 后生效,现在重启吗?"), L10n.L("校准灯位"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        // Set before Close so it is already in place when closing cleanup runs.
        if (asked == DialogResult.Yes && EvModes.Of(L.Id) is { } evs) evs.KeepForRestart = true;
        Close();
        if (asked == DialogResult.Yes) restart();
    }

    private async void FinishI98()
    {
        if (done || finishing || closing) return;
        // Finishing waits for the current position's frame to be confirmed, like recording does.
        if (!CurrentSlotReady) { info.Text = L10n.L("正在切换灯位，请等灯亮后再完成"); return; }
        finishing = true;
        timer.Stop();
        try
        {
            if (map.Count(kv => kv.Value > 0) < 10)
            {
                if (MessageBox.Show(this, L10n.L("校准的键太少,确定不保存直接退出?"), L10n.L("校准灯位"), MessageBoxButtons.YesNo) != DialogResult.Yes) { timer.Start(); return; }
                // Leaving without saving still goes through the shutdown. closeReady then lets
                // FormClosing pass.
                closing = true;
                await ShutdownI98Async();
                closeReady = true;
                Close();
                return;
            }
            var path = Calibration.PathOf(L.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(new { board = L.Id, title = L.Title, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), scannedSlots = slot,
                slots = map.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            // Marked done only after the file is written; if saving throws, the catch restarts
            // lighting unless a close began.
            done = true;
            closing = true;
            await ShutdownI98Async();
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            var asked = MessageBox.Show(this, L10n.L("校准好了,共 {0} 个键。", map.Count(kv => kv.Value > 0)) + "\n\n" +
                L10n.L("结果文件已经在打开的文件夹里选中了({0}),麻烦发给作者。", Path.GetFileName(path)) + "\n\n" +
                L10n.L("重启 Peldera 后生效,现在重启吗?"), L10n.L("校准灯位"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            closeReady = true;
            Close();
            if (asked == DialogResult.Yes) restart();
        }
        catch (Exception ex)
        {
            KMLog.Write("i98校准收尾失败：" + ex.Message, "[校准]");
            MessageBox.Show(this, L10n.L("校准未能完成：{0}", ex.Message), L10n.L("校准灯位"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (!closing) timer.Start();
        }
        finally { finishing = false; }
    }
}
