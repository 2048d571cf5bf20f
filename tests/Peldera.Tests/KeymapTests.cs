/*
 * Covers the keymap model from end to end. Profiles are parsed and saved, inline macros move into
 * a shared library, and macros are resolved and deleted. The Fn-layer state machine, macro
 * playback, recording and capture are exercised too. So is the shared KeymapEngine, which turns
 * the configuration into the plan its hook runs on. Most tests start from PageJson run through
 * Migrated: one profile with a base remap and one Fn macro. The engine, HotRange and hint-colour
 * tests change shared static state, so each sets up the state it needs first.
 */
using System.Text.Json;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class KeymapTests
{
    // A profile as the keymap page sends it: B on A, a Fn-layer macro written inline (the old form).
    const string PageJson = """
    {"enabled":true,"profiles":[{"id":"*","name":"所有键盘","layerKey":57,
      "base":{"4":{"type":"key","usage":5}},
      "fn":{"6":{"type":"macro","title":"复制","interval":20,"repeat":{"mode":"count","times":2},
        "steps":[{"usage":224,"edge":"down"},{"usage":6},{"usage":224,"edge":"up"}]}}}]}
    """;

    /// <summary>
    /// Parses the page form and moves its inline macro into the library, which every test built on
    /// it expects.
    /// </summary>
    static KMConfig Migrated() { var c = KMConfig.Parse(PageJson); c.MigrateInlineMacros(); return c; }

    [Fact]
    public void ProfileJsonRoundTripMovesInlineMacrosIntoTheLibrary()
    {
        var c = KMConfig.Parse(PageJson);
        // Exactly one inline macro is found and moved.
        Assert.Equal(1, c.MigrateInlineMacros());
        // Parsing the saved JSON again checks that both the library entry and the reference to it
        // survive a round trip.
        var back = KMConfig.Parse(c.ToJson());
        var p = Assert.Single(back.Profiles);
        Assert.Equal(57, p.LayerKey);
        Assert.Equal(5, p.Base["4"].Usage);
        var m = Assert.Single(back.Macros!);
        // The Fn binding now holds only the library macro's id, and its own steps are cleared.
        Assert.Equal(m.Id, p.Fn["6"].MacroId);
        Assert.Null(p.Fn["6"].Steps);
        Assert.Equal("复制", m.Name);
        // The middle step had no edge, and it stays null rather than becoming down or up.
        Assert.Equal(new[] { "down", null, "up" }, m.Steps.Select(s => s.Edge));
        Assert.Equal(2, KMRepeat.TimesOf(m.Repeat));
        // Saving again gives identical JSON, and a second migration finds nothing to move.
        Assert.Equal(c.ToJson(), back.ToJson());
        Assert.Equal(0, back.MigrateInlineMacros());
    }

    [Fact]
    public void ResolveTakesTheMacroFromTheLibraryAndDeletingItDropsItsBindings()
    {
        var c = Migrated();
        var a = c.Profiles[0].Fn["6"];
        // Resolve returns the steps, interval and name from the library, while the binding itself
        // keeps no steps.
        var r = c.Resolve(a)!;
        Assert.Equal(3, r.Steps!.Count);
        Assert.Equal(20, r.Interval);
        Assert.Equal("复制", r.MacroName);
        Assert.Null(a.Steps);
        // Deleting the macro also removes every binding that points at it; the base remap is
        // untouched.
        c.DeleteMacro(a.MacroId!);
        Assert.Null(c.Resolve(a));
        Assert.Empty(c.Profiles[0].Fn);
        Assert.Single(c.Profiles[0].Base);
    }

    [Fact]
    public void BringMacrosCopiesOnlyTheMacrosTheImportedProfileUses()
    {
        var file = Migrated();
        // An extra macro that nothing references, which must not be copied.
        file.Macros!.Add(new KMMacroDef { Id = "unused", Name = "x" });
        var mine = new KMConfig();
        // Copies into an empty config only the macros that the profile's bindings point at.
        mine.BringMacros(file.Profiles[0], file);
        Assert.Equal(file.Profiles[0].Fn["6"].MacroId, Assert.Single(mine.Macros!).Id);
    }

    [Fact]
    public void FnLayerTapRunsTheActionAndALoneLayerTapResendsTheKey()
    {
        var a = Migrated().Profiles[0].Base["4"];
        var m = new KMLayerMachine();
        // On profile "*", the Fn layer maps key 4 to action a, with 57 as the layer key.
        m.Fn["*"] = new Dictionary<int, KMAction> { [4] = a };
        m.LayerDown("*", 57, 1.0);
        // Pressing the key under the layer emits nothing; both the action's down and its up come
        // on release, 0.05 s later.
        Assert.Empty(m.Key(4, true, false, 1.05));
        Assert.Equal(new KMLayerMachine.Out[] { new KMLayerMachine.Act(a, true, "*", 4), new KMLayerMachine.Act(a, false, "*", 4) },
            m.Key(4, false, false, 1.1));
        // Releasing the layer key after it modified another key emits nothing.
        Assert.Empty(m.LayerUp(1.2));
        m.LayerDown("*", 57, 2.0);
        // When the layer key is held and released with nothing pressed in between, it is resent as
        // its own down and up.
        Assert.Equal(new KMLayerMachine.Out[] { new KMLayerMachine.Post(57, true), new KMLayerMachine.Post(57, false) }, m.LayerUp(2.1));
    }

    [Fact]
    public void MacroStepsPlayInOrderAndTheNextPassWaitsTheInterval()
    {
        var r = Migrated();
        var a = r.Resolve(r.Profiles[0].Fn["6"])!;
        // Expand turns the steps into edges with the interval between them, and the loop repeats
        // the pass as Repeat says, twice here.
        var loop = new KMRunLoop(KMMacro.Expand(a.Steps!, a.Interval!.Value), a.Repeat!, a.Interval.Value);
        var got = new List<(int, bool, int)>();
        while (loop.Next() is { } e) got.Add((e.Usage, e.Down, e.WaitMs));
        // A step with no edge expands into a press and a release, and only the very first edge
        // waits 0.
        var pass = new[] { (224, true, 0), (6, true, 20), (6, false, 20), (224, false, 20) };
        // The second pass begins with a 20 ms wait instead of 0 and then repeats the rest; after
        // two passes Next returns null.
        Assert.Equal(pass.Concat(new[] { (224, true, 20) }).Concat(pass.Skip(1)), got);
    }

    [Fact]
    public void StoppingAMacroReleasesPlainKeysFirstThenModifiersInReverse()
    {
        // Ctrl down, then Shift down, then A with no edge, looped by hold.
        var steps = new List<KMStep> { new() { Usage = 224, Edge = "down" }, new() { Usage = 225, Edge = "down" }, new() { Usage = 4 } };
        var loop = new KMRunLoop(KMMacro.Expand(steps, 10), new KMRepeat { Mode = "hold" }, 10);
        // After three Next calls, Ctrl, Shift and A are all pressed.
        for (int i = 0; i < 3; i++) loop.Next();
        loop.Stop();
        var rest = new List<(int, bool)>();
        while (loop.Next() is { } e) rest.Add((e.Usage, e.Down));
        // After Stop, the remaining output releases the plain key A first, then the modifiers in
        // the reverse of their pressing order.
        Assert.Equal(new[] { (4, false), (225, false), (224, false) }, rest);
    }

    [Fact]
    public void RecordingKeepsModifierEdgesAndSkipsKeysHeldAtTheStart()
    {
        // Key 5 is held when recording starts, so its release is not recorded.
        var rec = new KMRecorder(new[] { 5 });
        var steps = new[] { (5, false), (224, true), (4, true), (4, false), (224, false), (225, true), (225, false), (6, true) }
            .Select(e => rec.Feed(e.Item1, e.Item2)).Where(s => s != null).Select(s => s!).ToList();
        // Modifiers keep separate down and up edges. A plain key's press and release fold into one
        // step with no edge, and the step appears at its down, as key 6 shows with no up.
        Assert.Equal(new[] { (224, "down"), (4, null), (224, "up"), (225, "down"), (225, "up"), (6, null) }, steps.Select(s => (s.Usage, s.Edge)));
        // Read as a combo, these steps give the last modifier, 225, with key 6.
        Assert.Equal((225, 6), KMRecorder.LooseCombo(steps));
    }

    [Fact]
    public void KnobActionsAreStoredWithTheProfileAndDefaultsAreNotSaved()
    {
        var p = new KMProfile { Id = "1EA7:0907" };
        // A knob entry with no action is a default and is not stored, so Knobs stays null.
        KMKnobs.Set(p, new KMKnob { Knob = 2, Edge = "press", Page = 12, Usage = 226 });
        Assert.Null(p.Knobs);
        KMKnobs.Set(p, new KMKnob { Knob = 2, Edge = "press", Page = 12, Usage = 226, Action = new KMAction { Type = "media", Media = "playPause" } });
        var c = new KMConfig { Profiles = { p } };
        var back = KMConfig.Parse(c.ToJson()).Profiles[0];
        // Active resolves the round-tripped profile's knobs, keyed by Code of page and usage.
        var act = KMKnobs.Active(back, null, c.Resolve);
        Assert.Equal("playPause", act[KMKnobs.Code(12, 226)].Action.Media);
        // A stored knob action makes the profile no longer blank.
        Assert.False(back.IsBlank);
    }

    [Fact]
    public void PageEchoOfAComboPressesModifiersFirstAndReleasesThemLast()
    {
        // A Ctrl+A combo: modifier 224 goes down before the key and comes up after it.
        var (down, up) = KeymapPage.Echo(new KMAction { Type = "combo", Usage = 4, Mods = new() { "ctrl" } });
        Assert.Equal(new[] { KMKeys.Code(224), KMKeys.Code(4) }, down);
        Assert.Equal(new[] { KMKeys.Code(4), KMKeys.Code(224) }, up);
    }

    [Fact]
    public void WindowSideGrabTakesOnlyFnKeysWhileTheLayerKeyIsHeld()
    {
        var grabbed = new HashSet<int>();
        // With the second flag off nothing is grabbed, and key 5, not in the Fn key list, is let
        // through. Key 4 is grabbed, and a second down of it reports a repeat.
        Assert.False(KMPageAccel.Grab(230, false, new[] { 4 }, 4, true, grabbed, out _));
        Assert.False(KMPageAccel.Grab(230, true, new[] { 4 }, 5, true, grabbed, out _));
        Assert.True(KMPageAccel.Grab(230, true, new[] { 4 }, 4, true, grabbed, out var rep));
        Assert.False(rep);
        Assert.True(KMPageAccel.Grab(230, true, new[] { 4 }, 4, true, grabbed, out rep));
        Assert.True(rep);
        // The release of a grabbed key is taken even without a key list, and it empties the
        // grabbed set.
        Assert.True(KMPageAccel.Grab(230, false, null, 4, false, grabbed, out _));
        Assert.Empty(grabbed);
        // For 230, the page does not resend a lone tap but does need masking.
        Assert.False(KMPageAccel.TapResend(230));
        Assert.True(KMPageAccel.NeedMask(230));
    }

    [Fact]
    public void KeySourcePicksByProductNameThenByTheOnePresentBoard()
    {
        var cands = new[]
        {
            new KeyInputSource.Candidate("a", () => true, n => n == "A75"),
            new KeyInputSource.Candidate("b", () => true, null),
            new KeyInputSource.Candidate("c", () => false, null),
        };
        // A product name the first candidate recognises picks that candidate. Otherwise Select
        // falls back and picks b, while SelectByProduct on its own returns "".
        Assert.Equal("a", KeyInputSource.Select(cands, "A75"));
        Assert.Equal("b", KeyInputSource.Select(cands, "USB Keyboard"));
        Assert.Equal("", KeyInputSource.SelectByProduct(cands, "USB Keyboard"));
        // Generic names match regardless of case and extra spaces.
        Assert.True(KeyInputSource.GenericKeyboard(" usb  keyboard "));
    }

    [Fact]
    public void OnboardCodecSelfTestsPass()
    {
        // Both self-tests return a list of failures, so an empty list means every check passed.
        Assert.Empty(EvKM.SelfTest());
        Assert.Empty(RainyKMDriver.BackupSelfTest());
    }

    // The keymap page's setProfile, enable and hardMode go to the engine, and the plan its hook runs on follows them.
    [Fact]
    public void PageProfileReachesTheHookPlanUntilRemappingIsOffOrTheBoardIsOnboard()
    {
        // The engine is one process-wide instance, so the test first enables remapping and clears
        // every profile.
        var eng = KeymapEngine.Shared;
        var p = JsonSerializer.Deserialize<KMProfile>("""
            {"id":"3151:4002","layerKey":57,"base":{"4":{"type":"combo","usage":6,"mods":["ctrl"]}},"fn":{"5":{"type":"media","media":"mute"}}}
            """, KMConfig.Json)!;
        eng.Update(c => { c.Enabled = true; c.Profiles.Clear(); });
        eng.SetProfile(p);
        // The plan indexes profiles by board id, holding the remap of key 4 to 6 and the layer key
        // 57.
        var plan = eng.PlanNow.ById["3151:4002"];
        Assert.Equal((6, 57), (plan.Base[4].Usage!.Value, plan.Layer));
        Assert.Equal("mute", eng.PlanNow.Fn["3151:4002"][5].Media);
        // While the board owns its remapping in hardware, the profile is left out of the plan;
        // clearing that puts it back.
        eng.SetHardOwned("3151:4002", true);
        Assert.False(eng.PlanNow.ById.ContainsKey("3151:4002"));
        eng.SetHardOwned("3151:4002", false);
        // Disabling remapping empties the plan, and enabling it restores the plan, which leaves
        // the engine enabled for later tests.
        eng.Update(c => c.Enabled = false);
        Assert.False(eng.PlanNow.Any);
        eng.Update(c => c.Enabled = true);
        Assert.True(eng.PlanNow.Any);
    }

    [Fact]
    public void ExportedKeymapNamesItsBoardAndImportsBackWhole()
    {
        var eng = KeymapEngine.Shared;
        var mine = Migrated();
        eng.Update(c => { c.Profiles.Clear(); c.Profiles.Add(mine.Profiles[0]); c.Macros = mine.Macros; });
        // A unique temporary file name keeps repeated runs apart.
        string file = Path.Combine(Path.GetTempPath(), "peldera-km-" + Guid.NewGuid().ToString("N") + ".json");
        eng.Export(file, "K99", "3151:4002");
        var f = KeymapEngine.ReadFile(file);
        // The file records the model name and the id it was exported for.
        Assert.Equal(("K99", "3151:4002"), (f.Model, f.ModelId));
        // Emptying the engine first shows that the import restores both the profile and its macro.
        eng.Update(c => { c.Profiles.Clear(); c.Macros = null; });
        eng.ImportAll(f);
        Assert.Equal(5, eng.Config.Profiles.Single().Base["4"].Usage);
        Assert.NotNull(eng.Config.Resolve(eng.Config.Profiles[0].Fn["6"]));
        // Importing leaves the config's ModelId unset.
        Assert.Null(eng.Config.ModelId);
        File.Delete(file);
    }

    [Fact]
    public void ComboCaptureTakesHeldModifiersAndDeviceKeyCaptureTakesALoneModifier()
    {
        var combo = new KMCapture(KMCapture.Mode.Combo);
        // The first down of 4 gives nothing. Right Shift (229) is then held, and the next down of
        // 4 ends the capture with key 4 and mods "shift".
        Assert.Null(combo.Feed(4, true));
        Assert.Null(combo.Feed(229, true));
        var d = Assert.IsType<KMCapture.Done>(combo.Feed(4, true));
        Assert.Equal((4, "shift"), (d.Usage, string.Join("+", d.Mods)));
        // Esc (41) cancels a combo capture.
        Assert.IsType<KMCapture.Cancel>(new KMCapture(KMCapture.Mode.Combo).Feed(41, true));
        var dev = new KMCapture(KMCapture.Mode.Single);
        // In Single mode a modifier is taken on its release rather than its press, so a lone
        // modifier can be captured.
        Assert.Null(dev.Feed(224, true));
        Assert.Equal(224, Assert.IsType<KMCapture.Done>(dev.Feed(224, false)).Usage);
    }

    [Fact]
    public void HotRangeEndBeingSetDragsTheOtherAndTheFullRangeIsTheDefault()
    {
        // Ranges are stored per model and setting. Setting only the low end to 250, then only the
        // high end to 100, leaves both at 100, because setting one end past the other drags the
        // other with it.
        HotRange.Set("k99v3", "bright", 250, null);
        HotRange.Set("k99v3", "bright", null, 100);
        Assert.Equal((100.0, 100.0), HotRange.Get("k99v3", "bright"));
        // A range of 5 to 300 counts as the default full range.
        HotRange.Set("k99v3", "bright", 5, 300);
        Assert.True(HotRange.IsDefault("k99v3", "bright"));
    }

    [Fact]
    public void HintColourOverrideShowsInTheLegendUntilReset()
    {
        // The legend holds one entry before the colours, so colour i is read at index i + 1.
        string Hex(int i) => JsonSerializer.SerializeToNode(KeymapLayerHint.LegendJson())![i + 1]!["hex"]!.GetValue<string>();
        string was = Hex(2);
        KeymapLayerHint.SetColor(2, "#12ab34");
        // The override comes back as uppercase hex.
        Assert.Equal("#12AB34", Hex(2));
        KeymapLayerHint.ResetColors();
        Assert.Equal(was, Hex(2));
    }

    [Fact]
    public void FnLayerImportPlansChangedKeysAndSkipsTheLayerKeyAndSoftwareSettings()
    {
        // For each slot, the board's Fn layer (fn) and base layer (bas); slot 4 is the same on
        // both.
        var fn = new[] { MKKey.Key(5), MKKey.Media(0xE2), MKKey.Key(6, 1), MKKey.Key(7), MKKey.Key(8) };
        var bas = new[] { MKKey.Key(4), MKKey.Key(5), MKKey.Key(6), MKKey.Key(57), MKKey.Key(8) };
        var soft = new Dictionary<string, KMAction> { ["6"] = new() { Type = "disable" } };
        // Rows are slot, usage and name; 57 is the layer key, and IsModifier tells modifiers
        // apart.
        var plan = KMFnImport.Plan(new[] { (0, 4, "A"), (1, 5, "B"), (2, 6, "C"), (3, 57, "Caps"), (4, 8, "E") }, fn, bas, soft, 57, KMKeys.IsModifier);
        // Four planned rows, because the unchanged slot 4 (E) is dropped. A gets a key action and
        // B a media action read as mute. C is skipped for its software setting on "6", and Caps
        // for being the layer key.
        Assert.Equal(new[] { "key", "media", null, null }, plan.Select(x => x.Action?.Type));
        Assert.Equal("mute", plan[1].Action!.Media);
        Assert.NotNull(plan[2].Skip);
        Assert.NotNull(plan[3].Skip);
    }

    [Fact]
    public void HandFeelPresetsSetActuationWithinTravelAndFactoryGivesTheBackup()
    {
        var caps = Z60HE.Caps;
        // Raw converts each value into the board's raw units, and key is also passed to Factory as
        // the backup.
        var key = new HEKeyParams { Apc = caps.Raw(1.5), TopDz = caps.Raw(1.0), BottomDz = caps.Raw(0.3), RtPress = 10, RtRelease = 10 };
        // The Game preset, with 4.0 as the fourth argument, sets actuation to 0.6 and rapid
        // trigger on at 0.15, and keeps the top dead zone below actuation.
        var game = HEPresets.Apply(HEPreset.Game, key, caps, caps.Raw(4.0));
        Assert.Equal((caps.Raw(0.6), true, caps.Raw(0.15)), (game.Apc, game.Rt, game.RtPress));
        Assert.True(game.TopDz < game.Apc);
        // Typing, applied on top of game with 1.8, sets actuation to 1.8, turns rapid trigger off
        // and clears the bottom dead zone.
        var typing = HEPresets.Apply(HEPreset.Typing, game, caps, caps.Raw(1.8));
        Assert.Equal((caps.Raw(1.8), false, 0), (typing.Apc, typing.Rt, typing.BottomDz));
        // Factory gives back the backup's actuation, not game's.
        Assert.Equal(key.Apc, HEPresets.Apply(HEPreset.Factory, game, caps, caps.Raw(4.0), key).Apc);
    }
}
