using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace DeviceBattery;

internal sealed partial class LightsWebForm : Form
{
    /// <summary>
    /// Returns the filter that hides effects a single-colour board can't show. Only effects scored
    /// here can be hidden, and the one playing now never is.
    /// </summary>
    private Func<string, bool> MonoHide()
    {
        // Boards that aren't single-colour hide nothing, and no scoring jobs are queued.
        if (!L.Board.Mono) return _ => false;
        var keys = L.Board.Keys;
        var jobs = new List<(string Id, Func<double> Run)>();
        var known = new List<string>();
        foreach (var (group, names) in ReactiveEffect.AmbientGroups)
            foreach (var raw in names)
            {
                // Effects in a family are scored through the variant the user picked, not the name
                // listed in the group.
                var fam = ReactiveEffect.Family(raw);
                var name = fam is { } f ? L.ChosenVariant(f.Item1) : raw;
                var fx = L.Reactives.FirstOrDefault(x => x.Ambient && x.Name == name);
                if (fx is null || !MonoLight.Testable(fx)) continue;
                var id = Id(fx);
                known.Add(id);
                jobs.Add((id, () => MonoLight.ScoreEffect(fx, keys)));
            }
        // GIF effects are scored by a separate scorer against the same key set.
        foreach (var ge in L.Effects)
        {
            var g = ge;
            var id = Id(g);
            known.Add(id);
            jobs.Add((id, () => MonoLight.ScoreGif(g, keys)));
        }
        // Favourite families are stored as "fam:" plus the family name. k[4..] drops that prefix.
        // These are skipped when an id is already queued, so a family shown in both places is
        // scored once.
        foreach (var k in Favs.Where(k => k.StartsWith("fam:")))
        {
            var fx = L.Reactives.FirstOrDefault(x => x.Name == L.ChosenVariant(k[4..]));
            if (fx is null || !MonoLight.Testable(fx)) continue;
            var id = Id(fx);
            if (known.Contains(id)) continue;
            known.Add(id);
            jobs.Add((id, () => MonoLight.ScoreEffect(fx, keys)));
        }
        // Queues every scoring job before the filter is built. Hidden() can only answer for ids
        // that already have a score.
        MonoLight.Ensure(jobs);
        // Logs only once every collected id has a result, not while some are still pending.
        if (known.All(MonoLight.Known)) MonoLight.LogOnce(known);
        var p = L.Player;
        // A playing overlay takes precedence over a playing base effect for the id kept visible.
        var cur = p.CurrentReactive is { } r ? Id(r) : p.Current is { } e ? Id(e) : null;
        var tested = known.ToHashSet();
        return id => id != cur && tested.Contains(id) && MonoLight.Hidden(id);
    }

    /// <summary>
    /// Builds the overlay list grouped for display. The order of the passes matters: each overlay
    /// is claimed by the first group that takes it, and whatever is left goes to "其他".
    /// </summary>
    private object Overlays()
    {
        var list = new List<object>();
        var used = new HashSet<ReactiveEffect>();
        foreach (var (group, names) in ReactiveEffect.ReactiveGroups)
        {
            var rs = names.Select(n => L.Overlays.FirstOrDefault(r => r.Name == n))
                          .Where(r => r is not null).Cast<ReactiveEffect>().ToList();
            used.UnionWith(rs);
            if (rs.Count > 0) list.Add(new { g = group, rows = rs.Select(r => new { id = Id(r), title = r.Name, th = Thumb(r), isNew = ReactiveEffect.IsNew(r.Name) }).ToList() });
        }
        foreach (var group in new[] { "Agent 灯效", "音乐律动" })
        {
            // One tile per family: the one playing now, else the saved variant
            // pick, else the family's first.
            var rs = L.Overlays.Where(r => !used.Contains(r)
                                            && (group == "Agent 灯效" ? r.Name.StartsWith("Agent:", StringComparison.Ordinal) : r.Music)).ToList();
            // Every variant of a family is marked used, not just the one shown, so the others
            // don't reappear under "其他".
            used.UnionWith(rs);
            // Overlays without a family are grouped under their own name, so each becomes its own
            // tile.
            var fams = rs.GroupBy(r => ReactiveEffect.Family(r.Name)?.Item1 ?? r.Name);
            var items = fams.Select(g => g.FirstOrDefault(r => r.Name == L.Player.CurrentOverlay?.Name)
                                         ?? g.FirstOrDefault(r => r.Name == L.ChosenVariant(g.Key))
                                         ?? g.First()).Select(Row).ToList();
            list.Add(new { g = group, rows = items });
        }
        var other = L.Overlays.Where(r => !used.Contains(r)).ToList();
        if (other.Count > 0) list.Add(new { g = "其他", rows = other.Select(r => new { id = Id(r), title = r.Name, th = Thumb(r) }).ToList() });
        return list;
    }

    private object ProState() => new { unlocked = Pro.Unlocked, owner = Pro.Owner, trialLeft = Pro.TrialLeft };

    /// <summary>
    /// Collects every lighting setting for the chosen device into one object for the page.
    /// Device-specific fields are null on other devices.
    /// </summary>
    private object SettingsObj()
    {
        var cur = L.Player;
        var (bgOn, bgColor, bgLevel, bgSat) = L.BaseBgCfg(L.BaseName);
        // ovColor falls back to #FF3CAC when nothing is saved. musicEase is capped at 1 even if
        // the stored strength is higher.
        return new
        {
            speed = cur.Speed, bright = cur.Brightness,
            ovSpeed = cur.OverlaySpeed, ovGain = cur.OverlayGain,
            keyRise = cur.KeyRise, keyFall = cur.KeyFall, keyRampOn = cur.KeyRampOn,
            ovColorOn = cur.OverlayColor.HasValue,
            ovColor = Settings.String(L.P + "ovColor") ?? "#FF3CAC",
            saturation = cur.BaseSat, musicEase = Math.Min(1d, MusicEase.Strength),
            flipH = L.Transform.FlipH, flipV = L.Transform.FlipV,
            rev = L.Transform.Reverse,
            idle = LightPlayer.IdleMinutes(L.Id),
            idleClock = LightPlayer.IdleClockMinutes(L.Id),
            smooth = LightPlayer.Smooth,
            gameEco = GameEco.Enabled, gameEcoFps = GameEco.FpsEnabled,
            typingYield = TypingYield.Enabled,
            debounce = KeyDebounce.UiState,
            osdColor = $"#{LightPlayer.OsdColor:X6}", osdOn = LightPlayer.OsdOn,
            zoneHint = ZoneHintConfig.Saved, zoneHintOn = ZoneHintConfig.Enabled,
            zoneHintSame = ZoneHintConfig.LinkSame, zoneHintLink = ZoneHintConfig.SavedLink,
            folder = L.Folder,
            boot = new { on = BootAnim.Enabled, style = BootAnim.Style,
                onPlug = BootAnim.OnPlug, onLaunch = BootAnim.OnLaunch, onWake = BootAnim.OnWake,
                onResume = BootAnim.OnResume, onStop = BootAnim.OnStop,
                agent = BootAnim.AgentId, agents = AgentFxStore.List.Select(e => new { id = e.Id, name = e.Name }).ToArray(),
                agentPro = !Pro.Unlocked },
            autoMusic = L.AutoMusic,
            autoFx = L.AutoFxEffect is { } amFx ? Id(amFx) : null,
            autoCombo = AmCombos(out var combos), autoCombos = combos,
            autoBack = L.AutoMusicBack, autoFade = L.AutoMusicFade,
            onlyApps = AppAudio.OnlyApps, apps = AppAudio.Saved,
            musicStyle = MusicStyle.Current, styleBase = MusicStyle.CustomBase,
            styleVals = MusicStyle.CustomValues,
            styleShow = MusicStyle.Keys.Take(3).ToDictionary(k => k, k => new { f = MusicStyle.ShowFactors(k), note = MusicStyle.BaseNote(k) }),
            strips =
                Made84StripSettings.Is(L.Board) ? Made84StripSettings.State(L.Board)
                : L.Id == "asus-tx75" ? HiveStrip.State(L.P, Tx75.Zones, MsgAll(Tx75.StripNotes), true)
                : L.Board.Strips.Length == 0 && !LegacyStrip.Supported(L.Board) && L.Id != "asus-falchion75he"
                  && KmZones.LogoZone(L.Board) is { } logoZone
                    ? HiveStrip.State(L.P, new[] { logoZone }, MsgAll(KmZones.LogoNotes), true)
                : HiveStrip.State(L.P, KmZones.CardZones(L.Board),
                    EweadnUnder.AuroraIds.Contains(L.Id) ? MsgAll(EweadnUnder.AuroraNotes)
                    : EweadnUnder.Has(L.Id) ? MsgAll(EweadnUnder.StripNotes)
                    : LegacyStrip.Supported(L.Board) ? MsgAll(LegacyStrip.Notes)
                    : L.Id == "blockboy-fk680prov2" ? MsgAll(BlockboyFK680.StripNotes)
                    : L.Id == "nut75" ? MsgAll(NUT75.StripNotes) : null,
                    !LegacyStrip.Supported(L.Board)),
            made84SideTest = Made84StripSettings.Is(L.Board),
            made84SideAvailable = L.Player.HiveInner?.CanTestMade84Side == true,
            made84SideFollow = L.Player.HiveInner?.Made84SideFollow == true,
            stripsPending = Made84StripSettings.Pending(L.Board),
            ambientControl = AmbientControl.Shown(L.Board),
            ambientNative = EweadnUnder.Has(L.Id) ? EweadnUnder.Migrate(L.P) : AmbientControl.Native(L.P),
            heroAirLightbox = L.Id == "hero68he" && Hero68AirAmbient.Available,
            heroAirLightboxNative = Hero68AirAmbient.Native,
            hiveOverallSupported = L.Player.HiveInner?.HiveOverallSupported == true,
            hiveOverallMode = L.Player.HiveInner?.HiveOverallMode ?? "auto",
            hiveOverallProfile = L.Player.HiveInner?.HiveOverallProfile ?? 0,
            hiveOverallActual = L.Player.HiveInner?.HiveOverallActual,
            hiveOverallNote = L10n.Msg(L.Player.HiveInner?.HiveOverallNote
                                       ?? "请选择 Hive 配置后读取开关。"),
            zoneUi = ZoneUi(),
            dk68Display = L.Id == "gk102" ? (bool?)GK102Display.Enabled : null,
            g515Iso = L.Id.StartsWith("g515-") ? (bool?)Settings.Bool($"lights.{L.Id}.layoutISO", false) : null,
            logiJis = LogiLayout.Capable.Contains(L.Id) ? (bool?)LogiLayout.Pending(L.Id) : null,
            k99Dither = (L.Id == "k99" || L.Id == "k99wired") ? (bool?)(Settings.Int("lights.k99.ditherStep", 0) >= 2) : null,
            stripBright = StripBright.Shown(L.Board) ? (double?)StripBright.Get(L.P) : null,
            wb = WhiteBalance.Get(L.P),
            wbTest = WhiteBalance.Testing(L.P),
            wbDef = WhiteBalance.Default(L.P),
            wbLow = WhiteBalance.Low(L.P),
            wbSt63 = L.P.StartsWith("lights.keyverse-st63"),
            wbVivid = WhiteBalance.Vivid(L.P), wbLowDef = WhiteBalance.LowDefault(L.P),
            wbTestC = WhiteBalance.TestColor,
            nanoSpare = L.Id.StartsWith("nano68pro-arb")
                ? (Settings.String("lights.nano68pro-arb.spareTest") ?? "") : null,
            sideFollow = L.Board.Side is { RequiresAce68GtFirmware: false } side
                ? side.Active(L.P) : SideBar.Follow(L.P),
            ledBlend = L.Id == "mad60q" ? (bool?)Mad60Q.BlendOn : null,
            iteLightbar = L.Id == "ite8291-600b" ? new {
                mode = Ite8291.LightbarMode, color = Ite8291.LightbarHex,
                bright = Ite8291.LightbarBrightness, speed = Ite8291.LightbarSpeed } : null,
            lampUp = Eweadn.DualLampIds.Contains(L.Id) ? (bool?)Settings.Bool(L.P + "lampUp", true) : null,
            lampDn = Eweadn.DualLampIds.Contains(L.Id) ? (bool?)Settings.Bool(L.P + "lampDn", true) : null,
            lockLed = LockLed.Shown(L.Board.CalKeys) ? (bool?)LockLed.Enabled(L.P, L.Id) : null,
            hubYield = Eweadn.HubYieldable(L.Id) ? (bool?)Eweadn.AutoYield(L.P) : null,
            matrix = Box63Matrix.Ids.Contains(L.Id) ? MatrixSel() : null,
            matrixText = Box63Matrix.Ids.Contains(L.Id) ? Box63Matrix.Text(L.P) : null,
            matrixTextFollow = Box63Matrix.Ids.Contains(L.Id) ? (bool?)Box63Matrix.TextFollow(L.P) : null,
            matrixNow = Box63Matrix.Ids.Contains(L.Id)
                        ? MatrixTitle(Box63PresetCtl.Current(L.Id)) : null,
            trayBattery = TrayApp.TrayBattery,
            taskbarText = TaskbarText.Enabled,
            showFps = FrameStats.ShowFps,
            fpsCap = FpsCap.Get(L.P), fpsCaps = FpsCap.ChoicesFor(L.P), fpsCapDef = FpsCap.Default(L.P),
            ovFollow = cur.OvFollow, ovSat = cur.OvSat, ovExclusive = cur.OvExclusive,
            ovBlend = cur.OvBlend,
            musFollow = cur.MusFollow, musBright = cur.MusBright, musSat = cur.MusSat,
            fxUnified = Lights.UnifiedFx,
            fxLocks = new[] { "keys" }.Concat(Made84StripSettings.Zones(L.Board).Select(z => z.Id))
                .Distinct().ToDictionary(z => z, z => FxParameterLocks.Parameters.ToDictionary(p => p, p => Lights.FxLocked(p, z))),
            winSingle = Lights.SingleWindow,
            musBg = new { on = bgOn, color = bgColor, level = bgLevel, sat = bgSat },
            autoBg = L.AutoBgCfg() is var (abOn, abColor, abLevel)
                ? new { on = abOn, color = abColor, level = abLevel } : null,
            dualUi = DualUiObj(),
            panels = Panels(),
            settingsTab = Settings.String("lights.settingsTab") is string t && PanelKeys.Contains(t) ? t : "basic",
        };
    }

    /// <summary>
    /// Returns null for asus-tx75 and for boards without exactly three zone groups. A Made84 board
    /// with two groups is the one exception.
    /// </summary>
    private object? ZoneUi()
    {
        if (L.Id == "asus-tx75") return null;
        var gs = Made84StripSettings.Groups(L.Board);
        if (gs.Length != 3 && !(Made84StripSettings.Is(L.Board) && gs.Length == 2)) return null;
        return new { target = Made84StripSettings.Target(L.Board), groups = gs.Select(g => new { t = g.Target, zones = g.Zones }).ToArray()
            , fx = HiveStrip.FxLib.Keys.ToArray() };
    }

    /// <summary>
    /// Reads the saved panel order. Non-string entries, unknown keys and repeats are dropped. If
    /// nothing valid is left, or the setting is missing, every panel in PanelKeys is shown.
    /// </summary>
    private static string[] Panels()
    {
        var arr = Settings.Raw("lights.panels") as JsonArray;
        var u = arr?.Select(x => x is JsonValue v && v.TryGetValue<string>(out var t) ? t : null!)
            .Where(x => x != null && PanelKeys.Contains(x)).Distinct().ToArray();
        return u is { Length: > 0 } ? u : PanelKeys;
    }

    /// <summary>
    /// Builds the logo data URL once and caches it in a static field. If the resource isn't found,
    /// the stream is null and the URL carries no image bytes, and that result is cached too.
    /// </summary>
    private static string Logo()
    {
        if (logo != null) return logo;
        using var s = typeof(LightsWebForm).Assembly.GetManifestResourceStream("peldera.png");
        using var ms = new MemoryStream();
        s?.CopyTo(ms);
        return logo = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
