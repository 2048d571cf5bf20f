using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

/// <summary>这个键盘的灯效设置窗口。</summary>
internal sealed partial class LightsWebForm : Form {
	void SendInit() {
		var disp = L.Id == "gk102" && GK102Display.Enabled ? L10n.Msg("黑吉蛇 DK68") : L.Title;
		string unplug = L10n.Msg(L.Board.UnplugHint);
		float[] canvas = [KeyMap.Canvas.Width, KeyMap.Canvas.Height];
		float[] keybox = [KeyMap.KeyBox.X, KeyMap.KeyBox.Y, KeyMap.KeyBox.Width, KeyMap.KeyBox.Height];
		var keys = GK102Display.Project(L.Id, L.Keys, GK102Display.Enabled)
			.Select(k => new {s = k.Slot, n = k.Name, x = k.Rect.X, y = k.Rect.Y, w = k.Rect.Width, h = k.Rect.Height});
		var segs = SpaceSegments.For(L.Id);
		// The segment table is used when it can split the keys. Otherwise a per-board list is
		// bound to the space key (0x2C and 44 are the same code). Null means no split key.
		var splits = segs != null && segs.CanSplit(L.Keys) ? new[] {new {key = segs.Primary, slots = segs.Slots}}
			: L.Id == "atk-rs8air" ? L.Keys.Where(k => k.Code == 0x2C).Select(k => new {key = k.Slot, slots = AtkRs8Air.SpaceLeds}).ToArray()
			: L.Id == "titan-ultra63x" ? L.Keys.Where(k => k.Code == 0x2C).Select(k => new {key = k.Slot, slots = Ultra63XCore.SpaceLeds.ToArray()}).ToArray()
			: L.Id == "ipi-flash75" ? L.Keys.Where(k => k.Code == 0x2C).Select(k => new {key = k.Slot, slots = Eweadn.Flash75Space}).ToArray()
			: L.Id == "ex60" ? L.Keys.Where(k => k.Code == 0x2C).Select(k => new {key = k.Slot, slots = Ex60.SpaceLeds}).ToArray()
			: AsusKb.IsS96(L.Id) ? L.Keys.Where(k => k.Code == 44).Select(k => new {key = k.Slot, slots = AsusKb.S96SpaceLeds}).ToArray()
			: null;
		var groups = RcFilter(Groups());
		var overs = RcFilter(Overlays());
		var xl = ShowCore.TransInfo.Select(t => new {id = t.id, name = L10n.L(t.name)}).ToArray();
		var settings = SettingsObj();
		double[] minChoices = [1, 2, 3, 5, 10, 15, 20, 30, 45, 60, 0];
		bool btPick = Environment.OSVersion.Version.Build >= 20348;
		bool aura = auraOnly;
		string sec = auraView || wantAura ? "aura" : "kb";
		var devs = Devs();
		var pro = ProState();
		int nEff = L.Effects.Count(e => e.Builtin);
		string logo = Logo();
		bool mono = L.Board.Mono;
		bool strip = L.Id is "nut108" or "nut65";
		bool tFlow = HeParams.Supported(L.Id);
		var tStar = CommunityForm.FeatureOn;
		var mcycles = L.Board.Side?.Tuned();
		var msideTune = mcycles is {RequiresAce68GtFirmware: true} or {Available: true}
			? new {x = mcycles.Rect.X, y = mcycles.Rect.Y, w = mcycles.Rect.Width, h = mcycles.Rect.Height,
				v = mcycles.Vertical, n = mcycles.Count, fw = mcycles.Cmd == 221, a = mcycles.AvgFirst,
				pts = mcycles.Pts?.Select(q => new[] {q.X, q.Y}), note = L10n.Msg(mcycles.Note)}
			: null;
		Post(new {
			t = "init",
			device = disp,
			devTip = unplug,
			canvas,
			kbox = keybox,
			keys,
			renderSegments = splits,
			groups,
			overlays = overs,
			transitions = xl,
			s = settings,
			idleClockChoices = KeyboardClock.MinuteChoices,
			idleChoices = minChoices,
			backChoices = Lights.AutoBackChoices,
			fadeChoices = Lights.AutoFadeChoices,
			procLoopback = btPick,
			auraOnly = aura,
			view = sec,
			devs,
			pro,
			builtinGifs = nEff,
			logo,
			mono,
			stripWired = strip,
			tx75Strip = L.Id == "asus-falchion75he",
			topStrip = L.Id == "asus-falchion75he",
			decoStrip = RogLaptop.IsId(L.Id) || L.Id == "msi-sse-laptop" || L.Id == "ite8291-600b" || AsusKb.HasUnderglow(L.Id),
			ledCells = L.Keys.Select(k => new {key = k.Slot, cells = MultiLEDPreview.Cells(L.Id, k)}).Where(k => k.cells.Length > 1), // 哪些键上画多颗灯
			ex60Dual = L.Id == "ex60",
			heParams = tFlow,
			community = tStar,
			centauriEdges = L.Id == "centauri80" ? Centauri80.PreviewEdges : L.Id == Made68V2.Board.Id ? Made68V2.PreviewEdges : L.Player.HiveInner?.Made84PreviewEdges,
			k99side = L.Id == "k99wired" ? true : (bool?)null,
			k99sideInfo = L.Id == "k99" ? true : (bool?)null,
			side = msideTune,
		});
	}

	/// <summary>发分组列表。</summary>
	public void SendGroups() {
		// Assigning replaces any handler set by another open form. The handler skips disposed
		// forms and marshals to the UI thread.
		AgentScripts.OnNotice = notice => {
			if (IsDisposed) return;
			BeginInvoke(() => ShowMsg(AgentFxNotice.Text(notice), true, null));
		};
		// The handler is set up even before the page is ready. Only the post waits for ready.
		if (!ready) return;
		Post(new {t = "groups", groups = RcFilter(Groups()), overlays = RcFilter(Overlays()), builtinGifs = L.Effects.Count(e => e.Builtin)});
	}
	void SendSettings() {
		if (ready) Post(new {t = "settings", s = SettingsObj()});
	}
	/// <summary>
	/// Any stored mode other than "adv" is sent as "simple".
	/// </summary>
	static object DualUiObj() => new {open = Settings.Bool("lights.ui.dualOpen", false), hide = Settings.Bool("lights.ui.dualHide", false), mode = Settings.String("lights.ui.dualMode") == "adv" ? "adv" : "simple"};
	void SendDualUi() {
		if (ready) Post(new {t = "dualUi", u = DualUiObj()});
	}
	/// <summary>从后台线程来的请求排到主线程发;没赶上发的那次合并。</summary>
	void QueueGroups() {
		if (IsDisposed || !IsHandleCreated) return;
		// The flag makes requests coalesce. Only the first call while a post is pending schedules
		// a send. The flag is cleared before sending, so a request made during the send schedules
		// one more.
		if (Interlocked.Exchange(ref groupsQueued, 1) == 0)
			UiSafe.Post(this, () => { groupsQueued = 0; SendGroups(); });
	}
	void QueueSettings() {
		if (IsDisposed || !IsHandleCreated) return;
		if (Interlocked.Exchange(ref settingsQueued, 1) == 0)
			UiSafe.Post(this, () => { settingsQueued = 0; SendSettings(); });
	}
	/// <summary>自动切换的「目标预设」下拉:这块键盘的可选项,返回当前值。</summary>
	string AmCombos(out System.Collections.Generic.List<string> list) {
		list = L.AutoComboChoices;
		return AutoMusicTarget.Resolve(L.AutoMusicCombo, list);
	}
	void SendAmTargets() {
		if (!ready) return;
		string cur = AmCombos(out var list);
		Post(new {t = "amTargets", combo = cur, combos = list});
	}
	/// <summary>自动切换的目标清单变了:通知开着的设置页刷新下拉。</summary>
	public static void AutoTargetsChanged() {
		// A snapshot is taken so the loop survives forms closing. A failure in one form is
		// swallowed so the others still refresh.
		foreach (var f in Application.OpenForms.OfType<LightsWebForm>().ToList())
			try { f.SendAmTargets(); } catch { }
	}
	public void SendTrayBattery() {
		if (ready) Post(new {t = "trayBattery", v = TrayApp.TrayBattery, text = TaskbarText.Enabled});
	}

	/// <summary>「侧灯」页的状态。</summary>
	void SendK99Side(bool loading = false) {
		if (!ready) return;
		// A null state tells the page the side-light state is still loading.
		if (loading) { Post(new {t = "k99side", s = (object?)null}); return; }
		var st = K99SideCtl.Last;
		bool fw = SideBar.K99FwSeen(); // 这台的固件见过「跟随主灯效」:每条灯条各有开关
		Post(new {t = "k99side", s = new {
			fw,
			off = K99SideCtl.OffWhilePlaying,
			err = st?.Error, profile = st?.Profile ?? -1,
			saved = st?.FromSaved ?? false,
			bars = K99Side.Bars.Select(b => {
				// Any bar other than Ring shows the Indicator state.
				var v = st == null ? null : b == K99Side.Bar.Ring ? st.Ring : st.Indicator;
				return new {id = K99Side.Key(b), title = K99Side.Title(b), modes = K99Side.ModeTitles(b), follow = fw && SideBar.FwBar(L.P, b), mode = v?.Mode, bright = v?.Bright, speed = v?.Speed, rainbow = v?.Rainbow, color = v == null ? null : $"#{v.R:X2}{v.G:X2}{v.B:X2}"};
			})}});
	}

	void K99SideSet(JsonElement m) {
		var bar = K99Side.Parse(m.GetProperty("bar").GetString());
		if (bar == null) return;
		int mode = m.GetProperty("mode").GetInt32();
		// A negative mode means the bar follows the main effect. It is recorded only when that
		// firmware was seen; otherwise the resend puts the page back.
		if (mode < 0) {
			// 跟随主灯效:只记下这条灯条的开关,不写键盘
			if (SideBar.K99FwSeen()) {
				SideBar.SetFwBar(L.P, bar.Value, true);
				SideBar.Log($"[k99side] {K99Side.Title(bar.Value)}改成跟随主灯效(Peldera 实时发,不写键盘)");
			}
			SendK99Side(false); return;
		}
		// Picking any explicit mode turns follow off for this bar.
		if (SideBar.K99FwSeen()) SideBar.SetFwBar(L.P, bar.Value, false);
		int rgb = 0xffffff;
		// A color such as "#ff8000" parses to 0xFF8000. A missing or malformed string keeps white.
		try { rgb = Convert.ToInt32((m.GetProperty("color").GetString() ?? "#ffffff").TrimStart('#'), 16); } catch { }
		var s = new K99Side.Setting(Math.Clamp(mode, 0, 4),
			Math.Clamp(m.GetProperty("bright").GetInt32(), 0, 100),
			Math.Clamp(m.GetProperty("speed").GetInt32(), 0, 4),
			m.GetProperty("rainbow").GetBoolean(),
			(byte)(rgb >> 16 & 255), (byte)(rgb >> 8 & 255), (byte)(rgb & 255));
		K99SideCtl.Apply(bar.Value, s);
	}
	// ---- 旋钮 ----
	void SendKnobs() {
		// Only this board gets knob messages.
		if (ready && L.Id == "gk104pro") Post(KnobsMsg());
	}

	/// <summary>旋钮动作菜单的分组清单。<c>rec:*</c>/<c>pick:app</c> 是特例:不对应一个真实动作。</summary>
	static object[] KnobActs() =>
	[new {v = "", t = L10n.L("保持原功能"), g = ""},
		new {v = "rec:combo", t = L10n.L("录组合键（快捷键）…"), g = "按键"},
		new {v = "rec:key", t = L10n.L("录一个键…"), g = "按键"},
		new {v = "rec:macro", t = L10n.L("录一段宏（按键序列）…"), g = "宏"},
		..KMMedia.List.Select(x => new {v = $"media:{x.key}", t = x.zh, g = "媒体"}),
		..(KeymapEngine.Shared.Config.Macros ?? []).Select(x => new {v = $"macro:{x.Id}", t = x.Name, g = "宏"}),
		..KMPeldera.ListFor(null).Select(x => new {v = $"peldera:{x.Id}", t = x.Title, g = "Peldera · " + L10n.L(x.Group)}),
		new {v = "pick:app", t = L10n.L("打开应用 / 文件…"), g = "其他"},
		new {v = "disable", t = L10n.L("禁用（什么都不做）"), g = "其他"}];

	static bool KnobAction(string v, out KMAction? a) {
		a = null;
		if (v == "cur") return false;           // 前端没有这个动作,不认
		if (string.IsNullOrEmpty(v)) return true; // 保持原功能 → 清掉这颗的配置
		if (v == "disable") { a = new KMAction { Type = "disable" }; return true; }
		// Slicing drops the 6-character prefix, so "media:" plus x becomes x.
		if (v.StartsWith("media:")) { a = new KMAction { Type = "media", Media = v[6..] }; return true; }
		// Slicing drops the 8-character "peldera:" prefix.
		if (v.StartsWith("peldera:")) { a = new KMAction { Type = "peldera", Action = v[8..] }; return true; }
		if (v.StartsWith("macro:")) { a = new KMAction { Type = "macro", MacroId = v[6..] }; return true; }
		// rec:*, pick:app and unknown values give no action here and return false.
		return false;
	}
	/// <summary>动作 → 菜单里的值。没配置是空串;宏没有 id(旧版写法)就给 cur。</summary>
	static string KnobValue(KMAction? a) => a == null ? "" : a.Type switch {
		"media" => "media:" + a.Media,
		"peldera" => "peldera:" + a.Action,
		"disable" => "disable",
		"macro" => a.MacroId != null ? "macro:" + a.MacroId : "cur",
		_ => "cur",
	};

	/// <summary>开始录一颗旋钮按键。按键录的是一个键(不带修饰),组合键录的是组合;宏录的是按键序列。</summary>
	void KnobRecStart(int knob, string edge, string mode) {
		var eng = KeymapEngine.Shared;
		bool combo = mode == "combo";
		// End the previous recording first, so its capture and timer stop before the new knob
		// state is set.
		if (knobRec != null) KnobRecEnd("开了新的录制");
		// The keymap side already holds the capture. Resending the knobs lets the page drop its
		// recording state.
		if (eng.Capturing) { SendKnobs(); return; } // 映射键盘那块正在录
		knobRec = (knob, edge, combo);
		if (mode == "macro") { knobMac = new KMRecorder(null); knobSteps = []; }
		else knobCap = new KMCapture(combo ? KMCapture.Mode.Combo : KMCapture.Mode.OneKey);
		KeymapEngine.LogRec($"旋钮 {knob} {KMKnobs.EdgeTitle(edge)}:开始录{(knobMac != null ? "宏" : combo ? "组合键" : "一个键")}");
		eng.BeginCapture((u, down, _) => {
			// Input arriving after knobRec was cleared is ignored.
			if (knobRec is not (var kn, var ed, _)) return;
			if (knobMac != null) {
				var st = knobMac.Feed(u, down, false);
				if (st == null) return;
				knobSteps.Add(st);
				// Each recorded step restarts the timer at 3 seconds. The tick after 3 quiet
				// seconds then finds steps and saves the macro.
				knobRecTimer.Stop(); knobRecTimer.Interval = 3000; knobRecTimer.Start(); // 静 3 秒就收住
				SendKnobs();
				return;
			}
			if (knobCap == null) return;
			switch (knobCap.Feed(u, down, false)) {
				case KMCapture.Done d:
					// Knob and edge were read from knobRec before this clears it, so the binding
					// still goes to the right knob.
					KnobRecEnd("录到了");
					var act = d.Mods.Count == 0
						? new KMAction { Type = "key", Usage = d.Usage }
						: new KMAction { Type = "combo", Usage = d.Usage, Mods = d.Mods };
					KeymapEngine.Shared.SetKnobAction(kn, ed, act);
					SendKnobs();
					break;
				case KMCapture.Cancel:
					KnobRecEnd("按了 Esc"); SendKnobs();
					break;
			}
		});
		if (knobRecTimer == null) {
			knobRecTimer = new();
			knobRecTimer.Tick += (_, _) => {
				// In key or combo mode, and in macro mode with no steps, this save returns false,
				// so the tick just ends recording.
				if (!KnobMacroSave()) KnobRecEnd("10 秒没录到");
				SendKnobs();
			};
		}
		knobRecTimer.Stop();
		// This is the first 10-second window for any mode. Macro steps shorten it to 3 seconds.
		knobRecTimer.Interval = 10000;
		knobRecTimer.Start();
		SendKnobs();
	}

	void KnobRecEnd(string why) {
		knobRecTimer?.Stop();
		if (knobRec == null) return;
		knobRec = null; knobCap = null; knobMac = null;
		KeymapEngine.Shared.EndCapture();
		KeymapEngine.LogRec("旋钮录键结束:" + why);
	}

	/// <summary>结束宏录制:存成宏、绑到当前编辑的那颗上。返回 false = 这回没录到一步。</summary>
	bool KnobMacroSave() {
		if (knobRec is not (var kn, var ed, _)) return false;
		if (knobMac == null || knobSteps == null || knobSteps.Count == 0) return false;
		// KnobRecEnd leaves knobSteps untouched, so the count and the list stay valid and become
		// the macro's steps.
		KnobRecEnd($"录完 {knobSteps.Count} 步");
		var m = new KMMacroDef { Id = KMMacroDef.NewId(), Name = L10n.L("旋钮 {0} {1} 的宏", kn, L10n.L(KMKnobs.EdgeTitle(ed))), Steps = knobSteps };
		var eng = KeymapEngine.Shared;
		eng.Update(c => (c.Macros ??= []).Add(m));
		eng.SetKnobAction(kn, ed, new KMAction { Type = "macro", MacroId = m.Id });
		return true;
	}

	/// <summary>选一个应用或文件,绑到这颗旋钮上。</summary>
	void KnobPickApp(int knob, string edge) {
		using var d = new OpenFileDialog {
			Title = L10n.L("旋钮 {0} {1}：选要打开的应用或文件", knob, L10n.L(KMKnobs.EdgeTitle(edge))),
			Filter = L10n.L("应用和快捷方式") + "|*.exe;*.lnk;*.url;*.bat;*.cmd|" + L10n.L("所有文件") + "|*.*",
		};
		if (d.ShowDialog(this) == DialogResult.OK)
			KeymapEngine.Shared.SetKnobAction(knob, edge, new KMAction { Type = "app", Path = d.FileName });
	}

	object KnobsMsg() {
		var eng = KeymapEngine.Shared;
		var p = eng.Profile("1EA7:0907")!;
		var codes = KeymapEngine.KnobBoardCodes;
		var act = Enumerable.Range(1, KMKnobs.Count).SelectMany(n => KMKnobs.Edges.Select(e => (n, e))).ToDictionary(k => k, k => KMKnobs.Cell(p, k.n, k.e).Action is { } a && eng.Config.Resolve(a) is { } r ? (custom: r.Title, action: r) : (custom: "", action: null));
		var rec = knobRec is (var kn, var ed, var c) ? new {knob = kn, edge = ed, combo = c, macro = knobMac != null, steps = knobSteps?.Count ?? 0} : null;
		return new {t = "knobs", rec, pro = true, present = eng.KnobPresent, learn = eng.LearnState, acts = KnobActs(),
			rows = Enumerable.Range(1, 3).Select(n => new {knob = n, edges = new[] {"cw", "ccw"}
				.Select(e => new {t = e, text = act[(n, e)].custom, ok = KnobValue(act[(n, e)].action)}).ToArray()}).ToArray()};
	}

	/// <summary>点阵屏当前的选项。</summary>
	string MatrixSel() {
		var c = Box63Matrix.Stored(L.P);
		// Non-preset modes map by enum value to ModeKeys. A preset adds its stored index, for
		// example "preset:3".
		if (c != Box63Matrix.Mode.Preset) return Box63Matrix.ModeKeys[(int)c];
		return "preset:" + Settings.Int(L.P + "matrixPreset", 0);
	}
	/// <summary>点阵屏读回的状态 → 页面上显示的名字。</summary>
	static string? MatrixTitle(byte[]? b) {
		// Only a 6-byte reply is read. A zero first byte means the screen is off, and the second
		// byte is the effect.
		if (b == null || b.Length != 6) return null;
		if (b[0] == 0) return L10n.L("点阵屏关着");
		if (b[1] == 3) return L10n.L("自定义动画");
		if (b[1] == 6) return L10n.L("键盘自带 · 闪烁");
		return Box63Preset.Names.TryGetValue(b[1], out var n) ? L10n.L("键盘自带") + " · " + L10n.L(n) : L10n.L("效果 {0}", b[1]);
	}
	/// <summary>
	/// The PID is 0 when this board is not in the model list.
	/// </summary>
	int MatrixPid => Eweadn.Models.FirstOrDefault(x => x.Id == L.Id)?.Pid ?? 0;
	/// <summary>进页时补读一回点阵屏状态(只试一次)。</summary>
	void MatrixReadOnce() {
		// There is one attempt per form, and none if a status is already known.
		if (matrixReadTried || Box63PresetCtl.Current(L.Id) != null) return;
		matrixReadTried = true;
		int pid = MatrixPid;
		// The device lookup runs off the UI thread, and a read is requested only when the device
		// is found.
		Task.Run(() => { if (Eweadn.Find(pid) != null) Box63PresetCtl.Request(L.Player, L.Id, pid, Box63PresetCtl.Op.Read, 0, null); });
	}
	void MatrixPick(string v) {
		if (v == "restore" || v != null && v.StartsWith("preset:")) {
			var op = v == "restore" ? Box63PresetCtl.Op.Restore : Box63PresetCtl.Op.Preset;
			// "preset:" is 7 characters. A non-number gives 0, which the next line still checks
			// against the known indices.
			int i = op == Box63PresetCtl.Op.Preset && int.TryParse(v[7..], out var n) ? n : 0;
			if (op == Box63PresetCtl.Op.Preset && !Box63Preset.Indices.Contains(i)) return; // 只收认得的预设
			// Progress is shown before the async request. The result comes back on the UI thread
			// and is followed by a settings resend.
			Post(new {t = "matrixStatus", text = L10n.L("正在切换…"), ok = true});
			Box63PresetCtl.Request(L.Player, L.Id, MatrixPid, op, i, o => UiSafe.Post(this, () => {
				Post(new {t = "matrixStatus", text = o?.Msg == null ? null : L10n.L(o.Msg), ok = o?.Ok == true});
				SendSettings();
			}));
			return;
		}
		Box63Matrix.Set(L.P, v);
	}
	void SendLocked(string what = null) {
		Post(new {t = "locked", what = L10n.Dotted(what), text = L10n.L("每天可以免费试用 Pro {0} 分钟。{1}。", 15, Pro.TrialText) + "\n" + L10n.L("解锁后全部 {0} 种灯效和配色、按键叠加、翻转与倒放、移动圆心、音乐缓动、放音乐自动切换、只跟随指定软件都能用。", ReactiveEffect.ListedCount)});
	}
	/// <summary>最近在线的设备。</summary>
	static System.Collections.Generic.HashSet<Lights>? Online() => TrayApp.Instance?.RecentPresent;
	/// <summary>除了这台还有没有别的设备在线。2 秒缓存。</summary>
	bool CanSync() {
		double now = Now.Seconds;
		// The online set is re-read at most once every 2 seconds.
		if (now - canSyncAt > 2) {
			canSyncAt = now;
			var set = Online();
			// The comparison is by reference, so only this form's own device instance is excluded.
			canSync = set != null && System.Linq.Enumerable.Any(set, o => !ReferenceEquals(o, L));
			devs = null; // 设备清单一起重算
		}
		return canSync;
	}
}
