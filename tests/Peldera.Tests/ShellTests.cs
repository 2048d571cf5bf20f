/*
 * Exercises the tray program: the log line format, display-power handling, signed remote config
 * and its per-client rules, boot agent timing, config backup, the updater's failure path,
 * translations and the live tray menu. The tray tests share one TrayApp from StartTray. They drive
 * it by pumping Windows Forms messages, opening the context menu so it builds its items, and
 * clicking those items. Settings a test writes are removed in its finally block, so later tests
 * see the defaults. The quit test compiles a launcher and runs the program as a separate process
 * with its own config and data folders.
 */
using System.Reflection;
using System.Windows.Forms;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class ShellTests
{
    [Fact]
    public void KMLogWritesTheLineFormatLogTapReads()
    {
        // The dashless GUID makes this run's line findable among older lines in the shared log,
        // and Last picks this run's copy.
        string id = Guid.NewGuid().ToString("N");
        KMLog.Write("测试 " + id, "[测试]");
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "lights.log");
        var line = File.ReadAllLines(log).Last(l => l.Contains(id));
        // The pattern pins the layout: a bracketed month-day and time stamp, a space, the tag as
        // passed, a space, then the message ending in the 32 hex digits.
        Assert.True(System.Text.RegularExpressions.Regex.IsMatch(line, @"^\[\d\d-\d\d \d\d:\d\d:\d\d\] \[测试\] 测试 [0-9a-f]{32}$"), line);
    }

    [Fact]
    public void DisplayOffSuspendsUnlessLockKeepAndRepeatsAreIgnored()
    {
        // off carries the display-off state from call to call through ref, so every expectation
        // below depends on the calls before it.
        bool off = false;
        // Starting with 1, the value that later resumes, makes the following 0 a change of state;
        // this first result is not checked.
        LockKeep.OnDisplay(1, false, ref off);
        // With the second argument true, a 0 answers KeepPushing and leaves off false, so no
        // suspend is recorded.
        Assert.Equal(LockKeep.DisplayAct.KeepPushing, LockKeep.OnDisplay(0, true, ref off));
        Assert.False(off);
        Assert.Equal(LockKeep.DisplayAct.None, LockKeep.OnDisplay(1, false, ref off));
        Assert.Equal(LockKeep.DisplayAct.Suspend, LockKeep.OnDisplay(0, false, ref off));
        Assert.True(off);
        // A second 0 while off is already true gives None, so a repeat never suspends twice.
        Assert.Equal(LockKeep.DisplayAct.None, LockKeep.OnDisplay(0, false, ref off));
        // CanResume stays false while off is true even with a true first argument. After Resume it
        // holds, unless its second argument is true.
        Assert.False(LockKeep.CanResume(true, false, off));
        Assert.Equal(LockKeep.DisplayAct.Resume, LockKeep.OnDisplay(1, false, ref off));
        Assert.True(LockKeep.CanResume(true, false, off));
        Assert.False(LockKeep.CanResume(true, true, off));
    }

    /// <summary>
    /// Platform win, the given version and language en; the remaining fields are 0 and false.
    /// </summary>
    static RemoteConfigCore.ClientInfo Client(string ver) => new("win", ver, 0, false, "en");

    [Fact]
    public void RemoteConfigRejectsUnsignedDocumentsAndOlderSequences()
    {
        // An RC1 document whose last part does not verify against UpdaterVerify.Pub parses to
        // null, and so does an empty string.
        Assert.Null(RemoteConfigCore.Parse("RC1.eyJzZXEiOjl9.AAAA", UpdaterVerify.Pub));
        Assert.Null(RemoteConfigCore.Parse("", UpdaterVerify.Pub));
        // A first argument below the second is refused, and an equal one is accepted.
        Assert.False(RemoteConfigCore.AcceptSeq(5, 6));
        Assert.True(RemoteConfigCore.AcceptSeq(6, 6));
        // HttpsUrl returns only https addresses: a javascript scheme and plain http both give
        // null, while an https URL comes back unchanged.
        Assert.Null(RemoteConfigCore.HttpsUrl("javascript:alert(1)"));
        Assert.Null(RemoteConfigCore.HttpsUrl("http://a.example/x"));
        Assert.Equal("https://a.example/x", RemoteConfigCore.HttpsUrl("https://a.example/x"));
    }

    [Fact]
    public void RemoteConfigAppliesKillsAndUpdateRulesToThisClientOnly()
    {
        // UpdMin 3.0.0 and UpdSuggest 4.0.0 bracket the versions tried below. 2.9.0 falls under
        // the minimum, 3.5.0 lies between the two, and 4.0.0 reaches the suggestion.
        var doc = new RemoteConfigCore.Doc { Seq = 3, UpdMin = "3.0.0", UpdSuggest = "4.0.0" };
        var why = new Dictionary<string, string> { ["en"] = "broken", ["zh"] = "坏了" };
        doc.Kill.Add(new("k1", "effect", ["Rain"], "", "", why));
        doc.Kill.Add(new("k2", "effect", ["Snow"], "mac", "", why));       // another platform
        doc.Kill.Add(new("k3", "effect", ["Fire"], "", "3.1.0", why));     // fixed after 3.1.0
        doc.Kill.Add(new("k4", "board", ["3434:0A00"], "", "", why));
        // n2's bound of 100 is passed by the Notices call at 1000 but not by the call at 50. n3's
        // list ties it to the board id k99.
        doc.Notices.Add(new("n1", "warn", new() { [""] = "hi" }, "https://a.example", false, 0, 0, []));
        doc.Notices.Add(new("n2", "info", new() { [""] = "old" }, null, false, 0, 100, []));
        doc.Notices.Add(new("n3", "error", new() { [""] = "k" }, null, false, 0, 0, ["k99"]));

        // For a client at 3.5.0, Rain's kill applies on any platform, Snow's only on mac, and
        // Fire's bound of 3.1.0 lies below 3.5.0, so Fire stays allowed.
        var a = new RemoteConfigCore.Applied(doc, Client("3.5.0"));
        Assert.True(a.EffectKilled("Rain"));
        Assert.False(a.EffectKilled("Snow"));
        Assert.False(a.EffectKilled("Fire"));
        Assert.Equal("broken", a.EffectReason["Rain"]);
        Assert.Equal("suggested", a.Update.Decision);
        Assert.Equal("required", new RemoteConfigCore.Applied(doc, Client("2.9.0")).Update.Decision);
        Assert.Equal("none", new RemoteConfigCore.Applied(doc, Client("4.0.0")).Update.Decision);

        // VidPidsOf takes VID 3434 and PID 0A00 from the device path in the 3434:0A00 form that
        // kill k4 lists, which is how BoardBlock finds it.
        var kb = new RemoteConfigCore.BoardInfo("x", "X", RemoteConfigCore.VidPidsOf("HID\\VID_3434&PID_0A00", null));
        Assert.Equal("k4", a.BoardBlock(kb)?.Id);
        Assert.Null(a.BoardBlock(new("y", "Y", ["1111:2222"])));

        // Notices takes the present boards, a time and the dismissed ids; all three notices are
        // filtered out here.
        var seen = a.Notices([kb], 1000, ["n1"]);
        Assert.Empty(seen);                                  // n1 dismissed, n2 expired, n3 for another board
        var k99 = a.Notices([new("k99", "K99", [])], 50, []);
        Assert.Equal(new[] { "n1", "n2", "n3" }, k99.Select(n => n.Id));
        // PickBanner takes n3, the only error-level notice, over the warn and info ones, even
        // though n3 comes last.
        Assert.Equal("n3", RemoteConfigCore.PickBanner(k99)!.Id);
    }

    [Fact]
    public void BootAgentWaitsForAFrameThenFallsBackAndFadesOut()
    {
        // The first flag true gives Agent. The second flag gives Builtin even at 0.1. An elapsed
        // value reaching the limit, 2 of 2, also falls back to Builtin.
        Assert.Equal(BootAgentCore.Step.Wait, BootAgentCore.Decide(false, false, 0.5, 2));
        Assert.Equal(BootAgentCore.Step.Agent, BootAgentCore.Decide(true, false, 0.5, 2));
        Assert.Equal(BootAgentCore.Step.Builtin, BootAgentCore.Decide(false, true, 0.1, 2));
        Assert.Equal(BootAgentCore.Step.Builtin, BootAgentCore.Decide(false, false, 2, 2));
        // FadeK is 1 when its first argument is 1 and 0 when that argument equals the second, 4.
        Assert.Equal(1d, BootAgentCore.FadeK(1, 4, 0.6));
        Assert.Equal(0d, BootAgentCore.FadeK(4, 4, 0.6));
        // The result 100 matches 200 × 1/3 + 50 × 2/3.
        Assert.Equal((byte)100, BootAgentCore.Mix(200, 50, 1, 1 / 3.0));
        // Duration reads the constant from the script text. 3.5 is kept, while 300 gives back the
        // second argument, 2.
        Assert.Equal(3.5, BootAgentCore.Duration("const duration = 3.5;", 2));
        Assert.Equal(2d, BootAgentCore.Duration("const duration = 300;", 2));
        // An entry carrying the Agent: prefix yields its id when that id is listed; a value not
        // found gives null.
        Assert.Equal("abc", BootAgentCore.Chosen("Agent:abc", ["abc"]));
        Assert.Null(BootAgentCore.Chosen("gone", ["abc"]));
    }

    [Fact]
    public void ConfigBackupImportRestoresAnExportedSettingAndRefusesOtherFiles()
    {
        try
        {
            // Export and Import without their dialogs: the same calls in the same order.
            Settings.Set("lights.tests.backup", 3);
            // Build is private, so reflection calls it with both flags false. Encode turns the
            // bundle into the bytes that Decode reads back.
            var file = ConfigBackupCore.Encode((CfgBundle)typeof(ConfigBackup).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [false, false]));
            Settings.Set("lights.tests.backup", 5);
            // Plan works out the decoded bundle's changes for platform win against the current raw
            // settings and folders. Merging its Settings puts 3 back over the 5 written after the
            // export.
            Settings.Merge(ConfigBackupCore.Plan(ConfigBackupCore.Decode(file), "win", Settings.Raw, ConfigBackup.Dirs).Settings);
            Assert.Equal(3, Settings.Int("lights.tests.backup"));
            // A document holding only version and platform is refused with CfgException rather
            // than imported as empty.
            Assert.Throws<CfgException>(() => ConfigBackupCore.Decode(System.Text.Encoding.UTF8.GetBytes("{\"version\":1,\"platform\":\"win\"}")));
        }
        finally { Settings.RemoveWhere(k => k.StartsWith("lights.tests.")); }
    }

    [Fact]
    public void UpdateCheckFailsWhenTheFeedsCannotBeReachedAndBogusChannelsAreIgnored()
    {
        // The feeds are on the placeholder host updates.example, which never resolves; posts run on the pool here.
        Updater.Shared.Start(new SynchronizationContext());
        try
        {
            // SetChannel takes global and ignores bogus. A bogus value written straight into the
            // setting reads back as auto.
            Updater.Shared.SetChannel("global");
            Updater.Shared.SetChannel("bogus");
            Assert.Equal("global", Updater.Channel);
            Settings.Set(Updater.ChannelKey, "bogus");
            Assert.Equal("auto", Updater.Channel);
            Updater.Shared.SetBeta(true);
            Assert.True(Updater.BetaOn);
            var found = new TaskCompletionSource<bool?>();
            // Check reports through its callback. With the feeds unreachable it reports null and
            // leaves MenuTitle null.
            Updater.Shared.Check(f => found.SetResult(f));
            // The 40 second wait bounds the test, so a callback that never comes fails the
            // assertion instead of hanging the run.
            Assert.True(found.Task.Wait(40000));
            Assert.Null(found.Task.Result);
            Assert.Null(Updater.Shared.MenuTitle);
        }
        finally { Settings.RemoveWhere(k => k.StartsWith("update.")); }
    }

    [Fact]
    public void AnEnglishSettingTranslatesTrayTextsAndLeavesUnknownOnesAsWritten()
    {
        Settings.Set(L10n.Key, "en");
        // Init after writing the key makes L answer in English. L translates a known text, fills
        // {0} into a translated format and returns an unknown text as written.
        L10n.Init();
        try
        {
            Assert.Equal("Quit", L10n.L("退出"));
            Assert.Equal("MIX 87 lighting…", L10n.L("{0} 灯效…", "MIX 87"));
            Assert.Equal("这条没有词条", L10n.L("这条没有词条"));
        }
        finally { typeof(L10n).GetProperty("Lang")!.SetValue(null, "zh"); Settings.RemoveWhere(k => k == L10n.Key); }   // Chinese again for the tests after
    }

    [Fact]
    public void TrayMenuGivesEachFoundBoardItsLightingEntry()
    {
        var app = StartTray();
        try
        {
            Assert.NotEmpty(app.LastPresent);   // the stand-in keyboard's boards (TestHome)
            var menu = Tray(app).ContextMenuStrip;
            menu.Show();   // Opening builds the menu
            foreach (var l in app.LastPresent)
                Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text.StartsWith(L10n.L("{0} 灯效…", L10n.Device(l.Title))));
            menu.Close();
        }
        finally { CloseWindows(); }
    }

    /// <summary>
    /// One TrayApp for the whole class, built on first use; later tests reuse it.
    /// </summary>
    static TrayApp? tray;

    /// <summary>The tray as Program.Main starts it, once a run as in the program, after its first scan; loginWanted set
    /// keeps its first start from writing the login Run key.</summary>
    static TrayApp StartTray()
    {
        if (tray == null)
        {
            // Gives the tray an icon when none has been set yet.
            Program.AppIcon ??= System.Drawing.SystemIcons.Application;
            Settings.Set("loginWanted", false);
            tray = new TrayApp();
        }
        // Every caller waits here until LastPresent is set, which marks the first scan as done.
        Pump(() => tray.LastPresent != null);
        return tray;
    }

    /// <summary>
    /// The NotifyIcon lives in the private field tray and is read by reflection.
    /// </summary>
    static NotifyIcon Tray(TrayApp app) => (NotifyIcon)typeof(TrayApp).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app);

    /// <summary>Runs the tray's messages until ok holds (20 s at most).</summary>
    static bool Pump(Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        // DoEvents runs the tray's queued messages on this thread, and the 10 ms sleep keeps the
        // loop from spinning.
        while (!ok() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        // A last check, so the result is also true when ok turned true right at the deadline.
        return ok();
    }

    /// <summary>Clicks the tray menu's item of that text, as the menu builds it when it opens.</summary>
    static void Click(TrayApp app, string text)
    {
        var menu = Tray(app).ContextMenuStrip;
        // Showing the menu builds its items. The item is found before Close and clicked after it,
        // so the menu is shut when the click runs. Single throws if no item, or more than one, has
        // that text.
        menu.Show();
        var item = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        menu.Close();
        item.PerformClick();
    }

    /// <summary>
    /// ToArray copies the list first, because closing a form changes OpenForms while it is being
    /// enumerated.
    /// </summary>
    static void CloseWindows() { foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); }

    [Fact]
    public void TheScanPlaysTheLastEffectToAFoundBoardOnTheStandInKeyboard()
    {
        var app = StartTray();
        // MIX 87 of the stand-in keyboard (TestHome) played 纯色 when the program last ran; the tray's refresh scans.
        var l = app.LastPresent.Single(x => x.Id == "mix87");
        // The setting holds two names joined by a colon, and the part after it, 纯色, is the effect
        // expected to play.
        Settings.Set(l.P + "last", "反应式:纯色");
        var log = Environment.GetEnvironmentVariable("PELDERA_HID_LOG");
        // Counts HID log lines of output reports to 3837:300d; a log that does not exist yet
        // counts as 0.
        int Sent() => File.Exists(log) ? File.ReadLines(log).Count(x => x.Contains(" 3837:300d output ")) : 0;
        int before = Sent();
        try
        {
            Click(app, L10n.L("立即刷新"));
            // More than ten new output lines after the refresh show that the effect reached the
            // board.
            Assert.True(Pump(() => Sent() > before + 10));
            Assert.Equal("纯色", l.Player.CurrentName);
        }
        finally
        {
            // Stopping the player and removing last and stopped keep this effect from starting
            // again in later tests.
            l.Stop();
            Settings.RemoveWhere(k => k == l.P + "last" || k == l.P + "stopped");
            CloseWindows();
        }
    }

    [Fact]
    public void ABatteryReplyShowsAsTheTraysReading()
    {
        // The stand-in's Logitech receiver answers the HID++ battery query for its K400 Plus: 85%.
        var app = StartTray();
        try
        {
            // The reading appears only after the battery reply, so Pump waits for 85% before the
            // exact text is compared.
            Assert.True(Pump(() => Tray(app).Text.Contains("85%")));
            Assert.Equal("Peldera · K400 Plus " + L10n.L("电量") + " 85%", Tray(app).Text);
        }
        finally { CloseWindows(); }
    }

    [Fact]
    public void DiagnosticsItemCopiesATextNamingTheFoundBoards()
    {
        var app = StartTray();
        try
        {
            // A dash goes in first, so text from an earlier copy cannot satisfy the wait below.
            Clipboard.SetText("-");
            Click(app, L10n.L("复制诊断信息（认不出键盘时发给作者）"));
            Assert.True(Pump(() => Clipboard.GetText().Contains("── 认出的键盘 ──")));
            var text = Clipboard.GetText();
            // Each present board must appear as an indented line holding its title and its id in
            // parentheses.
            Assert.All(app.LastPresent, l => Assert.Contains($"  {l.Board.Title} ({l.Id})", text));
        }
        finally { CloseWindows(); }
    }

    [Fact]
    public void AutostartItemStoresTheChoiceAndTakesItBack()
    {
        var app = StartTray();
        // was records the starting state, so the finally block can restore the Run key whatever
        // the clicks did.
        bool was = Autostart.RunKeyExists;   // a Run key of the login start (no scheduled task here)
        try
        {
            Click(app, L10n.L("开机启动"));
            // One click flips both the stored choice and the Run key, and a second click flips
            // them back.
            Assert.Equal((!was, !was), (Settings.Bool("loginWanted"), Autostart.RunKeyExists));
            Click(app, L10n.L("开机启动"));
            Assert.Equal((was, was), (Settings.Bool("loginWanted"), Autostart.RunKeyExists));
        }
        finally { if (Autostart.RunKeyExists != was) Autostart.Toggle(); CloseWindows(); }
    }

    /// <summary>Program.Main as the README starts it (--background: no window), with a click on the tray menu's last item,
    /// 退出, once the first scan is done.</summary>
    const string QuitStart = """
        using System; using System.Reflection; using System.Threading; using System.Windows.Forms;
        static class QuitStart
        {
            [STAThread]
            static void Main(string[] args)
            {
                var peldera = Assembly.LoadFrom(args[0]);
                var tray = peldera.GetType("DeviceBattery.TrayApp");
                new Thread(() =>
                {
                    object app;
                    while ((app = tray.GetField("Instance").GetValue(null)) == null || tray.GetProperty("LastPresent").GetValue(app, null) == null) Thread.Sleep(50);
                    var menu = ((NotifyIcon)tray.GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app)).ContextMenuStrip;
                    tray.GetMethod("Post").Invoke(app, new object[] { (Action)(() => { menu.Show(); menu.Items[menu.Items.Count - 1].PerformClick(); }) });
                }) { IsBackground = true }.Start();
                peldera.GetType("DeviceBattery.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
        }
        """;

    [Fact]
    public void QuitItemEndsTheProgramInOrder()
    {
        // A program of its own: its own settings, logs and report log, beside the stand-in keyboard of the tests.
        var dir = Path.Combine(Path.GetTempPath(), "peldera-quit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "QuitStart.cs"), QuitStart);
        var exe = Path.Combine(dir, "QuitStart.exe");
        // Compiles the launcher with mcs against Windows Forms; it must finish within 60 seconds
        // with exit code 0.
        using (var mcs = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mcs", $"-nologo -r:System.Windows.Forms.dll -out:\"{exe}\" \"{Path.Combine(dir, "QuitStart.cs")}\"") { UseShellExecute = false })!)
            Assert.True(mcs.WaitForExit(60000) && mcs.ExitCode == 0);
        var peldera = typeof(TrayApp).Assembly.Location;
        // The launcher gets the program assembly's path and --background, and it runs in that
        // assembly's folder.
        var start = new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" \"{peldera}\" --background") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(peldera) };
        // Separate XDG folders give the child process its own settings and data, which puts its
        // log under dir/data/Peldera.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        start.EnvironmentVariables["PELDERA_HID_LOG"] = Path.Combine(dir, "hid.log");
        using var p = System.Diagnostics.Process.Start(start)!;
        // A program still running after 60 seconds is killed, so no process outlives the test, and
        // the assertion then fails.
        bool ended = p.WaitForExit(60000);
        if (!ended) p.Kill();
        Assert.True(ended);
        // Quit ran (its log line) and ended the program itself: the deadline, which ends a quit that hangs, did not.
        var log = File.ReadAllText(Path.Combine(dir, "data", "Peldera", "lights.log"));
        Assert.Contains("托盘「退出」(用户点的)", log);
        Assert.DoesNotContain("退出超时", log);
    }
}
