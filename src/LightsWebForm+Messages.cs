using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeviceBattery;

sealed partial class LightsWebForm {
	/// <summary>
	/// Dispatches one page message by its type t. Types not listed here are ignored, and each case
	/// reads only the fields it needs from m.
	/// </summary>
	void HandleMessage(JsonElement m, string? t) {
		switch (t) {
			case "bg": SetPageBg(m.GetProperty("v").GetString()); break;
			case "jsError": Log("页面脚本出错 " + m.GetProperty("msg").GetString() + " @ " + m.GetProperty("at").GetString()); break;
			case "setLang":
				// The language windows are reopened only when SetPref reports that the preference
				// changed.
				if (L10n.SetPref(m.GetProperty("v").GetString())) BeginInvoke(() => OpenLightsForms(true));
				break;
			case "getSettings": SendSettings(); SendKnobs(); break;
			case "ready":
				// The page has just (re)loaded, so canvas state is reset: no geometry counts as
				// sent and the live canvas is off until the page opens it again.
				ready = true; cvGeoSent = -1; cvLive = false; ApplyLook(); SendInit(); SendAccount(); SendKnobs();
				timer.Start(); if (Visible) SendTrialNotice();
				Post(new { t = "colorSlots", v = Settings.String(ColorSlotsKey) }); break;
			case "winFit": BeginInvoke(FitWindow); break;
			case "view": break;
			case "dualSet": {
				DualOwnFirst("lights.dual.mode");
				// kv is an array of [key, value] string pairs, applied in order.
				foreach (var kv in m.GetProperty("kv").EnumerateArray()) L.SetEffectOpt(kv[0].GetString()!, kv[1].GetString()!);
				stDirty = true; break;
			}
			case "dualScope": {
				// Ignored when nothing is playing or when v is not an integer string.
				var n = L.Player.CurrentName; if (n == null || !int.TryParse(m.GetProperty("v").GetString(), out var sec)) break;
				ReactiveEffect.SetDualScope(L.P, n, sec);
				stDirty = true; break;
			}
			case "lookBgPick":
				// Picking a background image requires Pro. The locked notice is sent instead.
				if (!Pro.Unlocked) { SendLocked("背景图"); break; }
				BeginInvoke(WinLook.PickBackground); break;
			case "lookReset": WinLook.ResetAppearance(); break;
			case "lookBgClear": WinLook.ClearBackground(); break;
			case "look": {
				var key = m.GetProperty("k").GetString()!;
				// Non-string values are taken as their raw JSON text, so a number 3 becomes "3"
				// and true becomes "true".
				var val = m.GetProperty("v").ValueKind != JsonValueKind.String ? m.GetProperty("v").ToString() : m.GetProperty("v").GetString()!;
				// Without Pro, only winAnim, kbStyle, and resetting sliderRadius or switchRadius
				// to "" go through. Everything else gets a locked notice and the current look is
				// resent so the page drops the rejected change.
				if (!Pro.Unlocked && key != "winAnim" && key != "kbStyle"
					&& !((key == "sliderRadius" || key == "switchRadius") && val == "")) {
					SendLocked(m.TryGetProperty("what", out var wh) ? wh.GetString() : "外观"); Post(WinLook.Ui()); break;
				}
				// When Set returns true nothing is resent. Otherwise the current look is posted
				// back.
				if (WinLook.Set(key, val)) break;
				Post(WinLook.Ui()); break;
			}
			case "keymap": BeginInvoke(TrayApp.OpenKeymap); break;
			case "communityAuthor": {
				// The pid must be 1 to 40 letters, digits, '_' or '-' before it is appended to the
				// URL and opened with the shell. Anything else is ignored.
				if (!m.TryGetProperty("pid", out var cp) || !System.Text.RegularExpressions.Regex.IsMatch(cp.GetString() ?? "", @"^[A-Za-z0-9_-]{1,40}$")) break;
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://peldera.example/c/u/" + cp.GetString()) { UseShellExecute = true });
				break;
			}
			case "community": BeginInvoke(() => TrayApp.OpenLight(L.Id, "community")); break;
			case "heParams": BeginInvoke(TrayApp.OpenKeymap); break;
			case "openBoard": {
				var id = m.GetProperty("id").GetString()!;
				BeginInvoke(() => TrayApp.Instance?.OpenBoard(id));
				break;
			}
			case "winMode":
				Lights.SingleWindow = m.GetProperty("v").GetString() == "single";
				// Only switching to single-window mode reopens the windows. Switching back leaves
				// the open ones as they are.
				if (Lights.SingleWindow) BeginInvoke(() => OpenLightsForms(true));
				break;
			case "play": {
				var id = m.GetProperty("id").GetString()!;
				// Ids carry a prefix: "r:" for reactive effects and "g:" for file effects. Unknown
				// names do nothing.
				if (id.StartsWith("r:")) {
					var r = L.Reactives.FirstOrDefault(x => x.Name == id[2..]);
					if (r != null) {
						// Clicking the effect that is already current reselects it, unless the
						// message is marked auto:true.
						if (L.Player.CurrentReactive == r && !(m.TryGetProperty("auto", out var au) && au.ValueKind == JsonValueKind.True)) L.Player.Reselect();
						// A new play happens only when playback is stopped or a different effect
						// is chosen.
						if (!L.Player.Playing || L.Player.CurrentReactive != r) {
							(string group, string label, string swatch)? fam = ReactiveEffect.Family(r.Name);
							var vChanged = fam != null && L.ChosenVariant(fam.Value.group) != r.Name;
							ReactiveEffect.FggMultiSeed(L.Player.CurrentReactive?.Name, r.Name, L.P);
							// A refused play reports the family label when the effect belongs to a
							// family, and the effect name otherwise.
							if (!L.Play(r)) { SendLocked(fam?.label ?? r.Name); break; }
							// The non-short-circuit | makes MarkSeen run even when the variant
							// changed. Groups are resent only when either result is true.
							if (!(AgentFxStore.MarkSeen(r.Name) | vChanged)) break;
							SendGroups(); break;
						}
						break;
					}
				}
				if (id.StartsWith("g:")) {
					var eff = L.Effects.FirstOrDefault(x => x.Name == id[2..]);
					if (eff != null) L.Play(eff);
				}
				break;
			}
			case "pickerTiming":
				Log($"[Picker] {m.GetProperty("key").GetString()} 打开 {m.GetProperty("ms")} ms; 缩略图命中缓存 {m.GetProperty("hits")} / 后台生成 {m.GetProperty("generated")} / 待处理 {m.GetProperty("pending")}");
				break;
			case "screenPick": ScreenRegionPicker.Pick(L.P); break;
			case "stop": L.Stop(true); break;
			case "resume": L.Resume(true); break;
			case "speed":
				L.SetSpeed(m.GetD());
				// The OSD level maps speed .25 to 3 onto 0 to 1. For example, speed 1.0 gives (1 -
				// .25) / 2.75 ≈ 0.27.
				L.Player.ShowLevelOsd((m.GetD() - .25) / (3.0 - .25)); break;
			case "bright":
				// Brightness never drops below .05, so a 0 from the page is stored as .05.
				L.SetBright(Math.Max(.05, m.GetD()));
				L.Player.ShowBrightOsd(); break;
			case "saturation":
				L.SetBaseSat(m.GetD(), this);
				L.Player.ShowLevelOsd(m.GetD()); break;
			case "fxUnified": L.SetUnifiedFx(m.GetProperty("v").GetBoolean()); break;
			case "fxLock": {
				// The zone defaults to "keys". Unknown zone ids are not applied, but settings and
				// state are still resent so the page shows the real value.
				var lockId = m.TryGetProperty("zone", out var zl) ? zl.GetString() : "keys";
				if (lockId == "keys" || Made84StripSettings.Zones(L.Board).Any(z => z.Id == lockId))
					L.SetFxLock(m.GetProperty("p").GetString()!, m.GetProperty("v").GetBoolean(), lockId);
				SendSettings(); SendState(); break;
			}
			case "panels": {
				// Only string entries found in PanelKeys are kept, duplicates are dropped, and the
				// first-seen order is preserved. For example, ["b",1,"a","b"] becomes ["b","a"]
				// when both are known.
				var order = m.GetProperty("v").EnumerateArray()
					.Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null)
					.Where(x => x != null && PanelKeys.Contains(x!))
					.Distinct().ToList();
				// An empty result leaves the stored order untouched and resends settings so the
				// page reverts.
				if (order.Count == 0) {
					SendSettings();
					break;
				}

				var arr = new System.Text.Json.Nodes.JsonArray();
				foreach (var key in order) arr.Add(key);
				Settings.Merge([new KeyValuePair<string, System.Text.Json.Nodes.JsonNode>("lights.panels", arr)]);
				break;
			}
			case "dualUi": {
				// Only true JSON booleans are honoured. Any other kind leaves the setting as it
				// was.
				if (m.TryGetProperty("open", out var dop) && (dop.ValueKind == JsonValueKind.True || dop.ValueKind == JsonValueKind.False))
					Settings.Set("lights.ui.dualOpen", dop.GetBoolean());
				if (m.TryGetProperty("hide", out var dhide) && (dhide.ValueKind == JsonValueKind.True || dhide.ValueKind == JsonValueKind.False)) {
					Settings.Set("lights.ui.dualHide", dhide.GetBoolean());
					SendSettings();
				}
				// The mode must be exactly "simple" or "adv". Only then is it stored and pushed to
				// the other windows.
				if (!m.TryGetProperty("mode", out var dm) || dm.ValueKind != JsonValueKind.String || dm.GetString() is not ("simple" or "adv")) break;
				Settings.Set("lights.ui.dualMode", dm.GetString()!);
				// A window that throws while being updated is skipped, so the rest still get the
				// new mode.
				foreach (var f in Application.OpenForms.OfType<LightsWebForm>().ToList()) if (f != this) try { f.SendDualUi(); } catch { }
				break;
			}
			case "settingsTab": {
				var v = m.GetProperty("v").ValueKind == JsonValueKind.String ? m.GetProperty("v").GetString() : null;
				// The setting is written only when the value is a known panel key and differs from
				// the stored one.
				if (v != null && PanelKeys.Contains(v) && Settings.String("lights.settingsTab") != v) Settings.Set("lights.settingsTab", v);
				break;
			}
			case "ovFollow": L.SetOvFollow(m.GetProperty("v").GetBoolean()); SendSettings(); break;
			case "ovSat": L.Player.OvSat = m.GetD(); Settings.Set(L.P + "ovSat", L.Player.OvSat); break;
			case "ovBlend": L.Player.OvBlend = m.GetProperty("v").GetString()!; Settings.Set(L.P + "ovBlend", L.Player.OvBlend); break;
			case "ovExclusive": L.Player.OvExclusive = m.GetProperty("v").GetBoolean(); Settings.Set(L.P + "ovExclusive", L.Player.OvExclusive); break;
			case "dropEffects": ImportDroppedEffects(m); break;
			case "presets": Post(new { t = "presets", list = PresetStore.List(L) }); break;
			case "agentFxOpen": BeginInvoke(TrayApp.OpenCodexFxFolder); break;
			case "agentFxAction": if (m.TryGetProperty("op", out _)) AgentFxAction(m); else BeginInvoke(TrayApp.AgentFxQuick); break;
			case "cfxOpen": {
				var editName = m.TryGetProperty("name", out var en) && en.ValueKind == JsonValueKind.String ? en.GetString() : null;
				// A name with no stored definition opens the editor for a new effect.
				if (editName != null && CustomFxStore.Def(editName) == null) editName = null;
				var switching = m.TryGetProperty("sw", out var sw) && sw.ValueKind == JsonValueKind.True;
				// Playback state is captured only on the first open, not when switching between
				// effects inside the editor, so cancelling restores what was playing before the
				// editor opened.
				if (!switching) cfxWasPlaying = L.Player.Playing;
				Post(CustomFxStore.EditorInit(L, editName));
				if (!switching) Post(CfxThumbs());
				break;
			}
			case "cfxLive": {
				var live = new Dictionary<string, string>();
				if (m.TryGetProperty("names", out var arr) && arr.ValueKind == JsonValueKind.Array)
					foreach (var el in arr.EnumerateArray().Take(4)) {
						if (el.ValueKind != JsonValueKind.String) continue;
						var bn = el.GetString();
						if (bn == null || live.ContainsKey(bn)) continue;
						try { var fr = CustomFxStore.ZoneFrame(bn, Now.Seconds, L.Keys); if (fr != null) live[bn] = Convert.ToBase64String(fr); } catch { }
					}
				Post(new { t = "cfxLive", f = live }); break;
			}
			case "cfxDraft": {
				var def = CustomFxStore.Make(CustomFxStore.FromObj(m.GetProperty("def")));
				// A draft preview is refused only when Pro is not unlocked, no trial is left, and
				// the definition is locked.
				if (!Pro.Unlocked && Pro.TrialLeft <= 0 && Pro.Locked(def)) break;
				L.Player.Play(def);
				break;
			}
			case "cfxCancel": {
				ReactiveEffect? fx = null;
				// With a saved effect name that still exists, cancelling plays it. Otherwise the
				// player stops and resumes only if something was playing when the editor opened.
				if (m.TryGetProperty("saved", out var sv) && sv.ValueKind == JsonValueKind.String)
					fx = L.Reactives.FirstOrDefault(x => x.Name == sv.GetString());
				if (fx != null) {
					if (!L.Play(fx)) SendLocked("分区灯效");
				} else {
					L.Player.Stop(false); if (cfxWasPlaying) L.Resume(false);
				}
				break;
			}
			case "cfxSave": {
				var editing = m.TryGetProperty("editing", out var ed) && ed.ValueKind == JsonValueKind.String ? ed.GetString() : null;
				var name = CustomFxStore.Put(CustomFxStore.FromObj(m.GetProperty("def")), editing);
				CfxChanged();
				// Saved custom effects are listed among the reactives under the "我的:" prefix.
				var fx = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + name);
				if (fx != null && !L.Play(fx)) SendLocked("分区灯效");
				Post(new {
					t = "cfxSaved", name, msg = L10n.L("已保存，在「我的灯效」里"),
					list = CustomFxStore.Defs.Select(d => d.Name)
				});
				break;
			}
			case "cfxSavePreset": {
				var editing = m.TryGetProperty("editing", out var ed2) && ed2.ValueKind == JsonValueKind.String ? ed2.GetString() : null;
				var name = CustomFxStore.Put(CustomFxStore.FromObj(m.GetProperty("def")), editing);
				CfxChanged();
				var fx = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + name);
				if (fx != null && !L.Play(fx)) SendLocked("分区灯效");
				var msg = L.SaveCustomAsPreset(name);
				Post(new {
					t = "cfxSaved", name, msg = msg != null ? L10n.L("已存为组合「{0}」", msg) : L10n.L("已保存，但没存成组合"),
					list = CustomFxStore.Defs.Select(d => d.Name)
				});
				Post(new { t = "presets", list = PresetStore.List(L) });
				break;
			}
			case "cfxExport": {
				var def = CustomFxStore.FromObj(m.GetProperty("def"));
				// An empty name gets the localized default. The same name is used in the file name
				// and in the preset.
				if (def.Name.Length == 0) def.Name = L10n.L("我的分区灯效");
				var fname = def.Name;
				// Each invalid file-name character becomes '-'. Only the suggested file name is
				// changed, not def.Name.
				foreach (var c in Path.GetInvalidFileNameChars()) fname = fname.Replace(c, '-');
				using var sfd = new SaveFileDialog {
					Filter = L10n.L("Peldera 灯效组合") + " (*.lumofx)|*.lumofx",
					DefaultExt = "lumofx", FileName = fname + ".lumofx", AddExtension = true
				};
				if (sfd.ShowDialog(this) != DialogResult.OK) break;
				var pr = new PelderaPreset {
					Name = def.Name, Created = PresetCodec.NowIso(),
					Base = new PelderaPreset.BaseLayer { Kind = "custom", Effect = def.Name },
					Custom = def
				};
				try {
					// Write failures are reported to the page instead of being thrown.
					File.WriteAllBytes(sfd.FileName, ZoneShows.Embed(PresetCodec.Encode(new[] { pr }, PresetStore.AppVersion), new[] { def }, ShowStore.Def));
					Post(new { t = "cfxMsg", msg = L10n.L("已导出，在「组合」里导入") });
				} catch (Exception ex) { Post(new { t = "cfxMsg", msg = L10n.L("导出失败：{0}", ex.Message) }); }
				break;
			}
			case "cfxDup": {
				var n = CustomFxStore.Duplicate(m.GetProperty("name").GetString()!);
				CfxChanged();
				if (n == null) break;
				var fx = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + n);
				if (fx != null) L.Play(fx);
				break;
			}
			case "cfxDelete": {
				var n = m.GetProperty("name").GetString()!;
				// This must be checked before Remove, because the effect is only known to be
				// current while it still exists.
				var was = L.Player.CurrentReactive?.Name == "我的:" + n;
				CustomFxStore.Remove(n);
				CfxChanged();
				if (!was) break;
				// After deleting the effect that was playing, playback falls back to "环绕·光谱" if
				// that effect exists.
				var def = L.Reactives.FirstOrDefault(x => x.Name == "环绕·光谱");
				if (def != null) L.Play(def);
				break;
			}
			case "showOpen": {
				var isMusic = ShowKind(m);
				var editName = m.TryGetProperty("name", out var en) && en.ValueKind == JsonValueKind.String ? en.GetString() : null;
				var cur = L.Player.CurrentReactive?.Name;
				// An unknown name falls back to the current show when it is of the same kind, else
				// to the first show of that kind. This indexes [0], so the list must not be empty.
				if (ShowStore.Def(editName, isMusic) == null) editName =
					(ShowStore.IsMusic(cur) == isMusic ? ShowStore.DisplayName(cur) : null) ?? ShowStore.ShowsOf(isMusic)[0].Name;
				Post(ShowStore.EditorInit(editName, isMusic));
				Post(ShowThumbs(isMusic));
				break;
			}
			case "showNew": {
				var isMusic = ShowKind(m);
				var cur = ShowStore.Create(isMusic);
				ShowChanged();
				var fx = ShowFx(cur, isMusic);
				if (fx != null && !L.Play(fx)) SendLocked(isMusic ? "音乐灯光秀" : "灯光秀");
				Post(ShowStore.EditorInit(cur, isMusic));
				Post(ShowThumbs(isMusic));
				break;
			}
			case "showSave": {
				var editing = m.TryGetProperty("editing", out var ed) && ed.ValueKind == JsonValueKind.String ? ed.GetString() : null;
				var def = ShowStore.FromObj(m.GetProperty("def"));
				if (def == null) break;
				var isMusic = def.Music;
				// editing is honoured only when it names an existing show of the same kind.
				// Otherwise the definition is saved as a new show.
				var name = ShowStore.Put(def, ShowStore.Def(editing, isMusic) != null ? editing : null);
				ShowChanged(isMusic, editing, name);
				// The show is played only when it is not already current, so saving does not
				// restart it.
				if (L.Player.CurrentReactive?.Name != ShowStore.PrefixOf(isMusic) + name
					&& ShowFx(name, isMusic) is { } fx0) L.Play(fx0);
				Post(new {
					t = "showSaved", name,
					list = ShowStore.ShowsOf(isMusic).Select(ShowStore.DefObj),
				});
				Post(ShowThumbs(isMusic)); break;
			}
			case "showRestore": {
				var isMusic = ShowKind(m);
				var name = m.GetProperty("name").GetString()!;
				ShowStore.Restore(name, isMusic); ShowChanged();
				Post(ShowStore.EditorInit(name, isMusic));
				break;
			}
			case "showDelete": {
				var isMusic = ShowKind(m);
				var name = m.GetProperty("name").GetString()!;
				ShowStore.Remove(name, isMusic); ShowChanged(isMusic, name);
				// After a delete, the editor reopens on the first remaining show of that kind,
				// which must exist.
				Post(ShowStore.EditorInit(ShowStore.ShowsOf(isMusic)[0].Name, isMusic));
				break;
			}
			case "showLive": {
				var name = m.TryGetProperty("name", out var sl) && sl.ValueKind == JsonValueKind.String ? sl.GetString() : null;
				byte[]? png = null;
				if (name != null && ShowStore.PickableOf(ShowKind(m)).ContainsKey(name))
					try { png = CustomFxStore.ZoneFrame(name, Now.Seconds, L.Keys); } catch { }
				// f is null when the name is not pickable or rendering threw.
				Post(new { t = "showLive", name, f = png != null ? Convert.ToBase64String(png) : null });
				break;
			}
			case "showSolo": {
				var isMusic = ShowKind(m);
				var name = m.GetProperty("name").GetString()!;
				// The start index is -1 when i is missing or not an int32.
				var start = m.TryGetProperty("i", out var sst) && sst.TryGetInt32(out var sv) ? sv : -1;
				if (ShowFx(name, isMusic) is not { } soloFx) break;
				ShowStore.Solo(L.Id, ShowStore.Def(name, isMusic), start);
				// The solo show is played only when it is not already current.
				if (L.Player.CurrentReactive?.Name != soloFx.Name && !L.Play(soloFx))
					SendLocked(isMusic ? "音乐灯光秀" : "灯光秀");
				break;
			}
			case "showPlay": {
				var isMusic = ShowKind(m);
				var name = m.GetProperty("name").GetString()!;
				if (ShowFx(name, isMusic) is not { } fx) break;
				// The show is restarted before playing, so playback begins from the start even
				// when this show is already current.
				ShowStore.Restart(L.Id);
				if (!L.Play(fx)) SendLocked(isMusic ? "音乐灯光秀" : "灯光秀");
				break;
			}
			case "showExport":
			case "showCopyCode": {
				// With all set, the name is ignored and every show returned by ExportList is
				// taken.
				var all = m.TryGetProperty("all", out var a) && a.ValueKind == JsonValueKind.True;
				var name = !all && m.TryGetProperty("name", out var on) && on.ValueKind == JsonValueKind.String ? on.GetString() : null;
				var sel = ShowStore.ExportList(all ? null : name, ShowKind(m));
				if (sel.Count == 0) { ShowMsg(all ? L10n.L("还没有自建或改过的灯光秀可以导出") : L10n.L("找不到这场灯光秀"), true); break; }
				if (t == "showCopyCode") {
					try {
						Clipboard.SetText(ShowCodec.ShareCode(sel));
						ShowMsg(sel.Count == 1
							? L10n.L("已复制「{0}」的分享码，发给朋友后在「灯光秀」里点「粘贴分享码」", ShowStore.IsBuiltin(sel[0].Name, sel[0].Music) ? L10n.L(sel[0].Name) : sel[0].Name)
							: L10n.L("已复制 {0} 场灯光秀的分享码", sel.Count));
					} catch (Exception ex) { ShowMsg(L10n.L("复制失败：{0}", ex.Message), true); }
					break;
				}
				using var sfd = new SaveFileDialog {
					Filter = L10n.L("Peldera 灯光秀") + " (*.lumoshow)|*.lumoshow",
					DefaultExt = "lumoshow",
					FileName = ShowCodec.FileName(sel.Count == 1 ? sel[0].Name : "Peldera 灯光秀", Path.GetInvalidFileNameChars()),
					AddExtension = true,
				};
				if (sfd.ShowDialog(this) != DialogResult.OK) break;
				try {
					// The file is written as UTF-8 without a byte-order mark.
					File.WriteAllText(sfd.FileName, ShowCodec.Encode(sel), new System.Text.UTF8Encoding(false));
					ShowMsg(L10n.L("已导出 {0} 场灯光秀到「{1}」", sel.Count, Path.GetFileName(sfd.FileName)));
				} catch (Exception ex) { ShowMsg(L10n.L("导出失败：{0}", ex.Message), true); }
				break;
			}
			case "shareMake": {
				var v = ShareHub.Make(L, m, out var locked);
				// A locked result posts nothing but the locked notice.
				if (locked) { SendLocked("分享"); break; }
				if (v != null) Post(v);
				break;
			}
			case "shareCopy": ShareHub.Copy(m); break;
			case "shareCheck": Post(ShareHub.Check()); break;
			case "shareDismiss": ShareHub.Dismiss(); break;
			case "shareClip": Post(new { t = "shareClip", code = ShareHub.ClipCode() }); break;
			case "shareImport": {
				// Missing text is passed as "".
				var (msg, warn, changed) = ShareHub.Import(L, ShareHub.TextOf(m) ?? "");
				if (changed) ShowChanged();
				SendGroups();
				Post(new { t = "presets", list = PresetStore.List(L), msg, warn });
				Post(ShareHub.Check());
				break;
			}
			case "presetApply":
			case "presetSave":
			case "presetUpdate":
			case "presetRename":
			case "presetDelete":
			case "presetExport":
			case "presetImport": {
				var (msg, warn, locked) = PresetStore.Handle(L, t, m, this);
				Post(new { t = "presets", list = PresetStore.List(L), msg, warn });
				// Applying a preset also changes settings and groups, so both are resent. The
				// locked notice goes after the list.
				if (t == "presetApply") { SendSettings(); SendGroups(); }
				if (locked != null) SendLocked(locked);
				break;
			}
			case "showImport":
			case "showPasteCode": {
				var files = new List<(string name, string text)>();
				if (t == "showPasteCode") {
					string? text = null;
					// Clipboard access can throw. A failure is treated the same as an empty
					// clipboard.
					try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
					if (string.IsNullOrWhiteSpace(text)) {
						ShowMsg(L10n.L("剪贴板里没有分享码：先复制朋友发来的那段「LUMOSHOW1.」开头的文字"), true);
						break;
					}
					// Text that ShareCore.Find recognises goes through the share importer instead
					// of the show decoder.
					if (ShareCore.Find(text) != null) {
						var (msg, warn, _) = ShareHub.Import(L, text);
						ShowChanged();
						SendGroups();
						ShowMsg(msg, warn);
						break;
					}
					files.Add((L10n.L("剪贴板"), text!));
				}
				else {
					using var ofd = new OpenFileDialog {
						Filter = L10n.L("Peldera 灯光秀") + " (*.lumoshow;*.json)|*.lumoshow;*.json|" + L10n.L("所有文件") + "|*.*",
						Multiselect = true,
					};
					if (ofd.ShowDialog(this) != DialogResult.OK) break;
					foreach (var path in ofd.FileNames) {
						// Files over 2,000,000 bytes, and files that cannot be read, are queued
						// with empty text instead of being read.
						try { files.Add(("「" + Path.GetFileName(path) + "」", new FileInfo(path).Length > 2_000_000 ? "" : File.ReadAllText(path))); }
						catch { files.Add(("「" + Path.GetFileName(path) + "」", "")); }
					}
				}
				var imported = new List<(string name, bool isMusic)>();
				var skipped = new List<string>();
				foreach (var (name, text) in files) {
					try {
						// Each file is decoded on its own, so one bad file does not stop the
						// others.
						var (defs, bad) = ShowCodec.Decode(FxRename.Text(text));
						imported.AddRange(ShowStore.Import(defs));
						if (bad > 0) skipped.Add(L10n.L("{0}里有 {1} 场读不出来，跳过了", name, bad));
						// Game segments are listed separately from missing effects and are never
						// counted as missing.
						var miss = defs.SelectMany(x => x.Segs.Where(sg => !ShowStore.Known(sg.Effect, x.Music) && !ShowCore.IsGame(sg.Effect))).Select(sg => sg.Effect).Distinct().ToList();
						var gms = defs.SelectMany(x => x.Segs.Where(sg => ShowCore.IsGame(sg.Effect))).Select(sg => sg.Effect).Distinct().ToList();
						if (gms.Count > 0) skipped.Add(L10n.L("小游戏不能放进灯光秀：{0}，这几段播放时跳过", string.Join(L10n.Zh ? "、" : ", ", gms.Select(L10n.FxTitle))));
						// Up to 4 missing effects are named, and " 等" is added when there are
						// more.
						if (miss.Count > 0) skipped.Add(L10n.L("这台电脑没有：{0}{1}，这几段播放时跳过", string.Join(L10n.Zh ? "、" : ", ", miss.Take(4).Select(L10n.FxTitle)), miss.Count > 4 ? L10n.L(" 等") : ""));
					} catch (ShowCodec.BadFile ex) { skipped.Add(L10n.L("{0}：{1}", name, L10n.Msg(ex.Message))); }
					catch (Exception ex) { skipped.Add(L10n.L("{0}读不出来：{1}", name, ex.Message)); }
				}
				if (imported.Count > 0) ShowChanged();
				// Up to 3 imported names are listed, with 「」 quotes in Chinese and “” quotes
				// otherwise.
				var got = imported.Count > 0
					? L10n.L("导入了 {0} 场：{1}{2}", imported.Count, string.Join(L10n.Zh ? "、" : ", ", imported.Take(3).Select(x => (L10n.Zh ? "「" : "“") + x.name + (L10n.Zh ? "」" : "”"))), imported.Count > 3 ? L10n.L(" 等") : "")
					: L10n.L("没有导入");
				// The message is flagged as a warning when nothing was imported or anything was
				// skipped.
				ShowMsg(string.Join("\n", new[] { got }.Concat(skipped)), imported.Count == 0 || skipped.Count > 0, imported.Select(x => new { name = x.name, kind = x.isMusic ? "music" : "light" }).ToArray());
				break;
			}
			case "swatches": {
				var prefix = m.GetProperty("prefix").GetString()!;
				Post(new { t = "swatches", prefix, list = ReactiveEffect.Variants(prefix).Select(x => new { name = x.Name, label = L10n.FxTitle(x.Name), splittable = ReactiveEffect.Rotator(x.Name) != null, colors = ReactiveEffect.ColorSwatches(x.Name) }) });
				break;
			}
			case "colorSlots": {
				// The result is always 8 slots. Each slot must be #RRGGBB and is uppercased, and
				// invalid or missing slots become "". For example, "#ff0000,red" is stored as
				// "#FF0000" followed by 7 commas.
				var slots = (m.GetProperty("v").GetString() ?? "").Split(',').Take(8).Select(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^#[0-9A-Fa-f]{6}$") ? x.ToUpperInvariant() : "").ToList();
				while (slots.Count < 8) slots.Add("");
				var s = string.Join(",", slots);
				Settings.Set(ColorSlotsKey, s);
				// Other windows get the new slots. This one already has them.
				foreach (var ff in Application.OpenForms.OfType<LightsWebForm>()) if (ff != this) ff.Post(new { t = "colorSlots", v = s });
				break;
			}
			case "ovColor": {
				var pick = m.TryGetProperty("hex", out var pk) ? pk.GetString() : null;
				// A value that is not #RRGGBB is treated as no colour.
				if (pick != null && !Regex.IsMatch(pick, @"^#[0-9A-Fa-f]{6}$")) pick = null;
				L.SetOverlayColor(m.GetProperty("on").GetBoolean(), pick);
				break;
			}
			case "musBg":
			case "autoBg": {
				var on = m.GetProperty("on").GetBoolean();
				var bgCol = m.TryGetProperty("color", out var bgc) ? bgc.GetString() : null;
				// Level defaults to .3 and saturation to 1 when they are absent.
				var bgLv = m.TryGetProperty("level", out var bgl) ? bgl.GetDouble() : .3;
				var bgSat = m.TryGetProperty("sat", out var bgs) ? bgs.GetDouble() : 1;
				// Without BgOK, musBg is refused unless a music effect is current and saturation
				// matches the base value within 0.001. Settings are resent to undo the page
				// change.
				if (t == "musBg" && !Pro.BgOK && (L.Player.CurrentReactive?.Music != true || Math.Abs(bgSat - L.BaseBgCfg(L.BaseName).Item4) > 0.001)) {
					SendSettings();
					SendLocked("底色设置");
					break;
				}
				if (t == "musBg") L.SetMusBg(on, bgCol, bgLv, bgSat);
				else L.SetAutoBg(on, bgCol, bgLv);
				break;
			}
			case "musFollow": L.SetMusFollow(m.GetProperty("v").GetBoolean()); SendSettings(); break;
			case "keyRampOn": L.Player.KeyRampOn = m.GetProperty("v").GetBoolean(); Settings.Set(L.P + "keyRampOn", L.Player.KeyRampOn); break;
			case "musicEase": {
				if (!Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("缓动"); SendSettings(); break; }
				MusicEase.Strength = m.GetD(); MusicEase.Reload(); break;
			}
			case "flip": {
				var tr = new Transform(m.GetProperty("h").GetBoolean(), m.GetProperty("v").GetBoolean(), m.GetProperty("r").GetBoolean());
				// An identity transform is always allowed. Any flip or reverse needs Pro or trial
				// time left.
				if (tr is { FlipH: false, FlipV: false, Reverse: false } || Pro.Unlocked || Pro.TrialLeft > 0) {
					L.SetTransform(tr); break;
				}
				SendSettings();
				SendLocked("翻转 / 倒放");
				break;
			}
			case "smooth": LightPlayer.Smooth = m.GetProperty("v").GetBoolean(); break;
			case "gameEco": GameEco.Enabled = m.GetProperty("v").GetBoolean(); break;
			case "gameEcoFps": GameEco.FpsEnabled = m.GetProperty("v").GetBoolean(); break;
			case "typingYield": TypingYield.Enabled = m.GetProperty("v").GetBoolean(); break;
			case "debounce": KeyDebounce.Enabled = m.GetProperty("v").GetBoolean(); SendSettings(); break;
			// Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14.
			case "debounceMs": KeyDebounce.Ms = (int)Math.Round(m.GetD()); break;
			case "zoneHint":
			case "zoneHintLink": {
				// Property names are matched case-insensitively. A JSON null is ignored, and the
				// two message types save under different key prefixes.
				var h = JsonSerializer.Deserialize<ZoneHintConfig>(m.GetProperty("v").GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
				if (h == null) break;
				h.Save(t == "zoneHintLink" ? "lights.zoneHintLink." : "lights.zoneHint.");
				break;
			}
			case "zoneHintOn": ZoneHintConfig.Enabled = m.GetProperty("v").GetBoolean(); break;
			case "zoneHintSame": ZoneHintConfig.LinkSame = m.GetProperty("v").GetBoolean(); break;
			case "osdOn":
				LightPlayer.OsdOn = m.GetProperty("v").GetBoolean();
				if (LightPlayer.OsdOn) L.Player.ShowBrightOsd(); break;
			case "osdColor": {
				var hex = m.GetProperty("v").GetString() ?? "";
				// Only "#" plus six hex digits is accepted. Anything else uses the fallback
				// 0x28FF5A, and only an empty value resends settings.
				LightPlayer.OsdColor = hex.Length == 7 && hex[0] == '#' && int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var rgb) ? rgb : 0x28FF5A;
				L.Player.ShowBrightOsd();
				if (hex.Length == 0) SendSettings(); break;
			}
			case "bootAnim": {
				// Values are captured before any change, so the preview below plays only when the
				// animation is on and was just enabled, or its style or agent changed.
				var wasOn = BootAnim.Enabled; var wasStyle = BootAnim.Style; var wasAgent = BootAnim.AgentId;
				if (m.TryGetProperty("on", out var ba)) BootAnim.Enabled = ba.GetBoolean();
				if (m.TryGetProperty("agent", out var baa)) BootAnim.AgentId = baa.GetString() ?? "";
				// The agent is prewarmed only on the off-to-on transition.
				if (BootAnim.Enabled && !wasOn) BootAnim.PrewarmAgent("打开开机动画");
				// The style is clamped to a valid index of Styles.
				if (m.TryGetProperty("style", out var bs)) BootAnim.Style = Math.Clamp(bs.GetInt32(), 0, BootAnim.Styles.Length - 1);
				if (m.TryGetProperty("onPlug", out var bp)) BootAnim.OnPlug = bp.GetBoolean();
				if (m.TryGetProperty("onLaunch", out var bl)) BootAnim.OnLaunch = bl.GetBoolean();
				if (m.TryGetProperty("onWake", out var bw)) BootAnim.OnWake = bw.GetBoolean();
				if (m.TryGetProperty("onResume", out var br)) BootAnim.OnResume = br.GetBoolean();
				if (m.TryGetProperty("onStop", out var bt)) BootAnim.OnStop = bt.GetBoolean();
				if (!BootAnim.Enabled || (wasOn && BootAnim.Style == wasStyle && BootAnim.AgentId == wasAgent)) break;
				var playing = Lights.All.Where(l => l.Player.Playing || l.Player.OverlayOnly).ToList();
				if (playing.Count == 0) KMLog.Write("预览:没有正在播放灯效的键盘,先播放一个灯效", "[开机动画]");
				foreach (var l in playing) l.Player.PreviewBoot();
				break;
			}
			case "gk102Display": {
				if (L.Id != "gk102") break;
				GK102Display.Set(m.GetProperty("v").GetBoolean());
				SendInit();
				break;
			}
			case "g515Iso": {
				if (!L.Id.StartsWith("g515-")) break;
				Settings.Set("lights." + L.Id + ".layoutISO", m.GetProperty("v").GetBoolean());
				break;
			}
			case "logiJis": {
				if (!LogiLayout.Capable.Contains(L.Id)) break;
				LogiLayout.Set(L.Id, m.GetProperty("v").GetBoolean());
				break;
			}
			case "k99Dither": {
				if (L.Id != "k99" && L.Id != "k99wired") break;
				// The dither step is 7 when on and 1 when off.
				Settings.Set("lights.k99.ditherStep", m.GetProperty("v").GetBoolean() ? 7 : 1);
				break;
			}
			case "wb": {
				var wbv = m.GetProperty("v");
				WhiteBalance.Set(L.P, wbv[0].GetInt32(), wbv[1].GetInt32(), wbv[2].GetInt32());
				break;
			}
			case "wbTest": {
				WhiteBalance.Test(L.P, m.GetProperty("v").GetBoolean(), m.TryGetProperty("c", out var wc) ? wc.GetInt32() : 0);
				break;
			}
			case "wbVivid": WhiteBalance.SetVivid(L.P, m.GetProperty("v").GetInt32()); break;
			case "wbLow": WhiteBalance.SetLow(L.P, m.GetProperty("v").GetBoolean()); break;
			case "k99sideLoad": {
				if (L.Id != "k99wired") break;
				SendK99Side(true);
				K99SideCtl.Load();
				break;
			}
			case "k99sideOff": {
				if (L.Id != "k99wired") break;
				K99SideCtl.OffWhilePlaying = m.GetProperty("v").GetBoolean();
				break;
			}
			case "k99sideSet": {
				if (L.Id != "k99wired") break;
				K99SideSet(m);
				break;
			}
			case "stripBright": {
				if (!StripBright.Shown(L.Board)) break;
				StripBright.Set(L.P, m.GetProperty("v").GetDouble());
				break;
			}
			case "ambientNative": AmbientControl.SetNative(L.P, m.GetProperty("v").GetBoolean()); SendSettings(); break;
			case "heroAirLightboxNative": {
				// Applied only on hero68he when the light box is available and native ambient is
				// off. Settings are resent either way so the page reflects the result.
				if (L.Id == "hero68he" && Hero68AirAmbient.Available && !AmbientControl.Native(L.P))
					Hero68AirAmbient.SetNative(m.GetProperty("v").GetBoolean());
				SendSettings();
				break;
			}
			case "hiveOverallRead":
			case "hiveOverallMode":
			case "hiveOverallProfile": {
				var hive = L.Player.HiveInner;
				// Only the mode message carries a selection. The read and profile messages pass
				// null.
				var selected = m.GetProperty("t").GetString() == "hiveOverallMode" ? m.GetProperty("v").GetString() : null;
				// The profile defaults to the hive's current profile, or 0 without a hive. Values
				// outside 0 to 3 are ignored.
				var profile = m.TryGetProperty("profile", out var hp) && hp.TryGetInt32(out var pv) ? pv : hive?.HiveOverallProfile ?? 0;
				if (profile < 0 || profile > 3) break;
				hive?.SelectHiveOverallProfile(profile);
				// Reading runs on a pool thread. hive may be null here.
				Task.Run(() => ReadHiveOverall(hive, selected, profile));
				break;
			}
			case "sideFollow": {
				var sf = m.GetProperty("v").GetBoolean();
				// Sidebars whose command is 221 go through SetFw. All others go through SetFollow.
				if (L.Board.Side?.Cmd == 221) SideBar.SetFw(L.P, sf);
				else SideBar.SetFollow(L.P, sf);
				break;
			}
			case "iteLightbar": {
				if (L.Id != "ite8291-600b") break;
				Settings.Set("lights.ite8291-600b.lightbarMode", IteLightbarCore.CleanMode(m.GetProperty("mode").GetString()));
				Settings.Set("lights.ite8291-600b.lightbarColor", Ite8291.CleanLightbarHex(m.GetProperty("color").GetString()));
				Settings.Set("lights.ite8291-600b.lightbarBrightness", Math.Clamp(m.GetProperty("bright").GetInt32(), 0, 100));
				if (m.TryGetProperty("speed", out var speed)) Settings.Set("lights.ite8291-600b.lightbarSpeed", IteLightbarCore.CleanSpeed(speed.GetDouble()));
				SendSettings();
				break;
			}
			case "mouseFollow": {
				MouseLight.Follow = m.GetProperty("v").GetBoolean();
				MouseLight.Log($"跟随键盘 → {(MouseLight.Follow ? "开" : "关")}");
				if (MouseLight.Follow) Task.Run(MouseLight.Probe); else DeviceCanvas.Refresh();
				break;
			}
			case "strip": {
				var gid = m.GetProperty("id").GetString()!;
				// Ids are checked against the TX75 zones on asus-tx75 and against the board's
				// strip zones otherwise. Unknown ids are ignored.
				if (!(L.Id == "asus-tx75" ? Tx75.Zones : Made84StripSettings.Zones(L.Board)).Any(z => z.Id == gid)) break;
				var cfg = HiveStrip.Get(L.P, gid);
				var mode = m.GetProperty("mode").GetString()!;
				var fx = m.TryGetProperty("fx", out var fxE) && fxE.GetString() is { } fxN && HiveStrip.FxLib.ContainsKey(fxN) ? fxN : null;
				// fxLocked holds the negation of HiveStrip.FxLocked for the requested or current
				// fx. The "fx" mode and a new fx are applied only when it is true.
				var fxLocked = !HiveStrip.FxLocked(fx ?? cfg.Fx);
				if (Array.IndexOf(HiveStrip.Modes, mode) >= 0 && (mode != "fx" || fxLocked)) cfg.Mode = mode;
				if (m.GetProperty("color").GetString() is { } col && Regex.IsMatch(col, @"^#[0-9A-Fa-f]{6}$")) (cfg.R, cfg.G, cfg.B) = HiveStrip.RgbOf(col);
				if (m.TryGetProperty("color2", out var c2) && c2.GetString() is { } col2 && Regex.IsMatch(col2, @"^#[0-9A-Fa-f]{6}$")) (cfg.R2, cfg.G2, cfg.B2) = HiveStrip.RgbOf(col2);
				// Brightness is clamped to 0 to 1 and speed to .25 to 3, matching the OSD scaling
				// below.
				cfg.Bright = Math.Clamp(m.GetProperty("bright").GetDouble(), 0, 1);
				cfg.Speed = Math.Clamp(m.GetProperty("speed").GetDouble(), .25, 3);
				cfg.Reverse = m.GetProperty("rev").GetBoolean();
				cfg.Rainbow = m.GetProperty("rainbow").GetBoolean();
				cfg.Soft = m.GetProperty("soft").GetBoolean();
				// Saturation is applied only with Pro. Otherwise the stored value stays.
				if (Pro.Unlocked && m.TryGetProperty("sat", out var sat)) cfg.Sat = Math.Clamp(sat.GetDouble(), 0, 1);
				if (fx != null && fxLocked) cfg.Fx = fx;
				if (m.TryGetProperty("fxSpeed", out var fxs)) cfg.FxSpeed = Math.Clamp(fxs.GetDouble(), .25, 3);
				HiveStrip.Set(L.P, gid, cfg);
				if (m.TryGetProperty("osd", out var osdE)) {
					// The OSD shows a 0 to 1 level. Speeds are rescaled from .25 to 3, so 3 gives
					// 1. Saturation and fx speed show only when allowed.
					double? osd = osdE.GetString() switch { "bright" => cfg.Bright, "sat" => Pro.Unlocked ? cfg.Sat : null, "speed" => (cfg.Speed - .25) / (3 - .25), "fxSpeed" => fxLocked ? (cfg.FxSpeed - .25) / (3 - .25) : null, _ => null };
					if (osd is { } v) L.Player.ShowLevelOsd(v);
				}
				break;
			}
			case "zoneTarget": Made84StripSettings.SetTarget(L.Board, m.GetProperty("v").GetString()!); break;
			case "zoneToggle": {
				var g = m.GetProperty("v").GetString()!;
				var grp = Made84StripSettings.Groups(L.Board).FirstOrDefault(x => x.Target == g);
				var zs = grp.Zones;
				// The "keys" target and groups without zones are ignored.
				if (g == "keys" || zs == null || zs.Length == 0) break;
				// If any zone is on, every zone that is on gets toggled, which turns all of them
				// off. If none is on, all of them get toggled on.
				var on = zs.Any(id => HiveStrip.Get(L.P, id).Mode != "off");
				foreach (var id in zs) if ((HiveStrip.Get(L.P, id).Mode != "off") == on) HiveStrip.ToggleZone(L.P, id);
				SendSettings(); break;
			}
			case "zoneLocked": SendLocked(m.TryGetProperty("v", out var lzv) ? lzv.GetString() : null); break;
			case "made84SideTrial": L.Player.HiveInner?.TestMade84Side(); break;
			case "made84SideFollow": L.Player.HiveInner?.FollowMade84Side(m.GetProperty("v").GetBoolean()); SendSettings(); break;
			case "made84SideTest": Made84StripSettingsForm.OpenSideTest(L.Board); break;
			case "stripLoop": HiveStrip.SetLoop(L.P, m.GetProperty("v").GetBoolean()); break;
			case "stripKeys": {
				if (Made84StripSettings.Zones(L.Board).Length == 0 && L.Id != "asus-tx75") break;
				HiveStrip.SetKeysOn(L.P, m.GetProperty("v").GetBoolean());
				break;
			}
			case "stripKeysSpeed": {
				if (!Pro.Unlocked) break;
				HiveStrip.SetKeysSpeed(L.P, Math.Clamp(m.GetProperty("v").GetDouble(), .25, 3));
				break;
			}
			case "stripKeysLevel": {
				if (!Pro.Unlocked) break;
				HiveStrip.SetKeysLevel(L.P, Math.Clamp(m.GetProperty("bright").GetDouble(), 0, 1), Math.Clamp(m.GetProperty("sat").GetDouble(), 0, 1));
				break;
			}
			case "ledBlend": Mad60Q.BlendOn = m.GetProperty("v").GetBoolean(); break;
			case "taskbarText": {
				var tt = m.GetProperty("v").GetBoolean();
				BeginInvoke(() => {
					TaskbarText.SetEnabled(tt);
					TrayApp.Instance?.TaskbarTextChanged();
				});
				break;
			}
			case "trayBattery": {
				var tb = m.GetProperty("v").GetBoolean();
				BeginInvoke(() => TrayApp.Instance?.SetTrayBattery(tb));
				break;
			}
			case "showFps": FrameStats.ShowFps = m.GetProperty("v").GetBoolean(); fpsAt = 0; break;
			case "fpsPanel": fpsPanel = m.GetProperty("v").GetBoolean(); fpsAt = 0; break;
			case "fpsCopy":
				try { Clipboard.SetText(L.Player.Stats.CopyText(typeof(ReactiveEffect).Assembly.GetName().Version?.ToString(3), FpsCap.Get(L.P))); } catch { }
				break;
			// The cast truncates, so 59.9 becomes 59.
			case "fpsCap": FpsCap.Set(L.P, (int)m.GetD()); fpsAt = 0; break;
			case "lockLed": LockLed.Set(L.P, m.GetProperty("v").GetBoolean()); break;
			case "hubYield": {
				if (!Eweadn.HubYieldable(L.Id)) break;
				var key = L.P + "hubYield";
				Settings.Set(key, m.GetProperty("v").GetBoolean());
				break;
			}
			case "matrix": if (Box63Matrix.Ids.Contains(L.Id)) MatrixPick(m.GetProperty("v").GetString()); break;
			case "matrixText": if (Box63Matrix.Ids.Contains(L.Id)) Box63Matrix.SetText(L.P, m.GetProperty("v").GetString()!); break;
			case "matrixTextFollow": if (Box63Matrix.Ids.Contains(L.Id)) Box63Matrix.SetTextFollow(L.P, m.GetProperty("v").GetBoolean()); break;
			case "nanoSpare":
				// Only a 6-character value is stored. Anything else clears the key.
				var hexText = m.GetProperty("v").GetString() ?? "";
				if (hexText.Length == 6) Settings.Set("lights.nano68pro-arb.spareTest", hexText);
				else Settings.Set("lights.nano68pro-arb.spareTest", null);
				break;
			case "lampUp":
			case "lampDn": {
				if (!Eweadn.DualLampIds.Contains(L.Id)) break;
				// The setting key ends in "lampUp" or "lampDn", taken from the message type.
				Settings.Set(L.P + t, m.GetProperty("v").GetBoolean());
				break;
			}
			case "idle": Settings.Set(LightPlayer.IdleKey(L.Id), m.GetD()); break;
			case "idleClock": LightPlayer.SetIdleClockMinutes(L.Id, m.GetD()); SendSettings(); break;
			case "overlay": {
				var idEl = m.GetProperty("id");
				ReactiveEffect? ov = idEl.ValueKind == JsonValueKind.String ? L.Overlays.FirstOrDefault(x => Id(x) == idEl.GetString()) : null;
				// Clearing the overlay (no match) is always allowed. Choosing one needs Pro or
				// trial time left.
				if (ov != null && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("按键叠加"); break; }
				L.SetOverlay(ov);
				break;
			}
			case "resetAll": L.ResetAll(); SendSettings(); break;
			case "ovOnly": {
				// Turning overlay-only off is always allowed. Turning it on needs Pro or trial
				// time left.
				if (!L.Player.OverlayOnly && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("按键叠加"); SendSettings(); break; }
				L.Player.OverlayOnly = !L.Player.OverlayOnly;
				// Overlays[0] is used when no overlay is set, so the list must not be empty.
				if (L.Player.OverlayOnly && L.Player.CurrentOverlay == null) L.SetOverlay(L.Overlays[0]);
				break;
			}
			case "sync": Post(new { t = "synced", text = L.SyncToOthers() }); break;
			case "autoSync": Lights.AutoSyncSaved = m.GetProperty("v").GetBoolean(); if (Lights.AutoSync && L.Player.Playing) Post(new { t = "synced", text = L.SyncToOthers() }); break;
			case "canvasOn": case "canvasOpen": if (!DeviceCanvas.FeatureEnabled) break;
				// canvasOpen always means on. canvasOn uses v.
				var sure = t == "canvasOpen" || m.GetProperty("v").GetBoolean();
				if (sure && !DeviceCanvas.Allowed) { SendLocked("设备拼图"); break; }
				// Work is done only when the saved state changes, and devices are synced only when
				// turning on during playback.
				if (sure != DeviceCanvas.SavedOn) { DeviceCanvas.SavedOn = sure; if (sure && L.Player.Playing) L.SyncToOthers(); }
				if (t != "canvasOpen") break;
				// The geometry version just posted is recorded as sent.
				cvLive = true; Post(DeviceCanvas.Geo()); cvGeoSent = DeviceCanvas.GeoVersion;
				break;
			case "canvasClose": cvLive = false; break;
			case "canvasSet":
				DeviceCanvas.SetItems(m.GetProperty("items")); cvGeoSent = DeviceCanvas.GeoVersion;
				break;
			case "canvasReset":
			case "canvasAuto":
				if (t == "canvasAuto") DeviceCanvas.AutoArrange(); else DeviceCanvas.Reset();
				Post(DeviceCanvas.Geo()); cvGeoSent = DeviceCanvas.GeoVersion;
				break;
			case "account": Account.Show(); break;
			case "unlock": Pro.ShowActivate(this); break;
			case "knobAct":
				if (KnobAction(m.GetProperty("v").GetString(), out var ka))
					KeymapEngine.Shared.SetKnobAction(m.GetProperty("knob").GetInt32(), m.GetProperty("edge").GetString(), ka);
				SendKnobs();
				break;
			case "knobRec": {
				var knob = m.GetProperty("knob").GetInt32();
				var edge = m.GetProperty("edge").GetString()!;
				var mode = m.GetProperty("mode").GetString();
				KnobRecStart(knob, edge, mode);
				break;
			}
			case "knobPick": {
				var knob = m.GetProperty("knob").GetInt32();
				var edge = m.GetProperty("edge").GetString()!;
				KnobPickApp(knob, edge);
				SendKnobs();
				break;
			}
			case "knobRecCancel": KnobRecEnd("点了取消"); SendKnobs(); break;
			case "knobLearn": KeymapEngine.Shared.KnobLearnStart(m.GetProperty("knob").GetInt32()); SendKnobs(); break;
			case "knobLearnCancel": KeymapEngine.Shared.KnobLearnCancel(); SendKnobs(); break;
			case "favRotate": {
				if (!Pro.Unlocked) { SendLocked("轮播收藏"); break; }
				// Rotation can be enabled only with at least 2 favourites. It can always be
				// disabled.
				if (m.TryGetProperty("on", out var fon) && (!fon.GetBoolean() || L.RotationFavorites().Length >= 2))
					Settings.Set(L.P + "favRotate.enabled", fon.GetBoolean());
				if (m.TryGetProperty("interval", out var fint) && FavRotationClock.Intervals.Contains(fint.GetInt32())) Settings.Set(L.P + "favRotate.interval", fint.GetInt32());
				if (m.TryGetProperty("order", out var ford)) Settings.Set(L.P + "favRotate.order", ford.GetString() == "random" ? "random" : "ordered");
				if (m.TryGetProperty("transition", out var ftr)) Settings.Set(L.P + "favRotate.transition", SwitchFade.Normalize(ftr.GetString()));
				L.ResetRotation();
				break;
			}
			case "fav": {
				var key = m.GetProperty("k").GetString()!;
				// Adding an Agent favourite needs Pro or trial time left. Removing one is always
				// allowed.
				if (key != null && key.StartsWith("Agent:", StringComparison.Ordinal) && m.GetProperty("on").GetBoolean() && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("Agent 灯效"); break; }
				// Removing before adding keeps at most one copy of the key.
				Favs.RemoveAll(x => x == key);
				if (m.GetProperty("on").GetBoolean()) Favs.Add(key!);
				FavStore.Save(Favs);
				// Every open window is refreshed, including this one.
				foreach (var form in Application.OpenForms.OfType<LightsWebForm>()) form.SendGroups();
				break;
			}
			case "autoMusic": {
				var on = m.GetProperty("v").GetBoolean();
				if (on && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("放音乐自动切换"); SendSettings(); break; }
				L.AutoMusic = on;
				L.AutoSyncMusic();
				break;
			}
			case "autoFx": {
				var id = m.GetProperty("id").GetString()!;
				// Menu combo targets must be among AutoComboChoices. "r:" ids must name a music
				// effect. Any other id is ignored.
				if (AutoMusicTarget.FromMenu(id) is string target) {
					if (!L.AutoComboChoices.Contains(target)) { SendSettings(); break; }
					L.AutoMusicCombo = target;
				} else if (id.StartsWith("r:")) {
					var r = L.Reactives.FirstOrDefault(x => x.Name == id[2..] && x.Music);
					if (r == null) break;
					if (Pro.Locked(r) && !Pro.Unlocked && Pro.TrialLeft <= 0) { (string group, string label, string swatch)? fam2 = ReactiveEffect.Family(r.Name); SendLocked(fam2?.label ?? r.Name); SendSettings(); break; }
					L.AutoMusicCombo = null;
					L.AutoMusicFx = r.Name;
				} else break;
				L.AutoFxChanged(); L.AutoSyncMusic(); break;
			}
			case "autoBack": L.AutoMusicBack = m.GetD(); L.AutoSyncMusic(); break;
			case "autoFade": L.AutoMusicFade = m.GetD(); L.AutoSyncMusic(); break;
			case "musicStyle": MusicStyle.Set(m.GetProperty("v").GetString()); break; // 音乐效果预设
			case "musicCustom": MusicStyle.SetCustom(m.GetProperty("base").GetString(), m.GetProperty("vals").EnumerateArray().Select(x => x.GetDouble()).ToArray()); break;
			case "audioDevice": {
				var dev = m.GetProperty("v").GetString() ?? "";
				// A non-empty device id must parse with a non-null second part. "" is stored as
				// is.
				if (dev.Length > 0 && AudioPick.ParseDevice(dev).Item2 == null) break;
				Settings.Set("lights.audioDevice", dev);
				AudioMeter.Shared.Reconfigure();
				SendSettings();
				break;
			}
			case "hideFgHint": Settings.Set("lights.hint.blockedFgOff", true); stDirty = true; break;
			case "onlyApps": {
				var on = m.GetProperty("v").GetBoolean();
				if (on && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("只跟随指定软件"); SendSettings(); break; }
				Settings.Set("lights.audioOnlyApps", on);
				AudioMeter.Shared.Reconfigure();
				// Only the hint button logs the switch and resends settings.
				if (!(m.TryGetProperty("from", out var onlyFrom) && onlyFrom.GetString() == "hint")) break;
				AudioMeter.Log("用户在灯效窗口点了「改为跟随系统声音」(关掉只跟随勾选的软件)");
				SendSettings();
				break;
			}
			case "app": {
				var id = m.GetProperty("id").GetString()!;
				var on = m.GetProperty("on").GetBoolean();
				var list = AppAudio.Saved.ToList();
				// Remove drops one existing copy before an optional add, so toggling on twice does
				// not duplicate the entry.
				list.Remove(id);
				if (on) list.Add(id);
				Settings.Set("lights.audioApps", string.Join("|", list));
				AudioMeter.Shared.Reconfigure();
				SendSettings();
				break;
			}
			// Running apps are listed on a pool thread, and the reply is posted from there.
			case "apps": _ = Task.Run(() => Post(new { t = "apps", v = AppAudio.Running().Select(x => new { id = x.id, name = x.name, now = x.now }) })); break;
			case "calibrate": BeginInvoke(() => CalibForm.Open(L, () => TrayApp.Instance?.Restart())); break;
			case "cfgExport": BeginInvoke(() => ConfigBackup.Export(this)); break;
			case "cfgImport": BeginInvoke(() => ConfigBackup.Import(this, () => TrayApp.Instance?.Restart())); break;
			case "feedback": {
				var ft = m.TryGetProperty("type", out var fte) ? fte.GetString() : null;
				BeginInvoke(() => Feedback.Open(L, ft, this));
				break;
			}
			case "opt": {
				var k = m.GetProperty("k").GetString()!; DualOwnFirst(k); L.SetEffectOpt(k, m.GetProperty("v").GetString()!);
				// The music-mono and fggmulti options change the swatches, so the current family's
				// swatches are resent in the same shape as the "swatches" reply.
				if (k == ReactiveEffect.OMusMono.Key || k.StartsWith("lights.fggmulti.", StringComparison.Ordinal)) {
					var cur = L.Player.CurrentReactive;
					if (cur != null && ReactiveEffect.Family(cur.Name) is { } fm2)
						Post(new { t = "swatches", prefix = fm2.Item1, list = ReactiveEffect.Variants(fm2.Item1).Select(x => new { name = x.Name, label = L10n.FxTitle(x.Name), splittable = ReactiveEffect.Rotator(x.Name) != null, colors = ReactiveEffect.ColorSwatches(x.Name) }) });
				}
				break;
			}
			case "cc": {
				var cur = L.Player.CurrentReactive;
				if (cur == null) break;
				ReactiveEffect.SetCustomColor(cur.Name, m.GetProperty("v").GetString());
				break;
			}
			case "openFolder":
				// The folder is created first so explorer always has something to open.
				Directory.CreateDirectory(L.Folder);
				// ArgumentList passes the path as a single argument, even when it contains spaces.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { L.Folder } });
				break;
			case "chooseFolder": {
				using var fbd = new FolderBrowserDialog {
					SelectedPath = Directory.Exists(L.Folder) ? L.Folder : "",
					Description = L10n.L("选 GIF / PNG 灯效所在的文件夹")
				};
				if (fbd.ShowDialog(this) == DialogResult.OK) {
					L.Folder = fbd.SelectedPath;
					SendSettings();
				}
				break;
			}
			case "rescan": L.Scan(); break;
			case "gameOn": GameLink.On = m.GetProperty("v").GetBoolean(); break;
			case "gameLol": GameLink.LolOn = m.GetProperty("v").GetBoolean(); break;
			case "gameTruck": GameLink.TruckOn = m.GetProperty("v").GetBoolean(); break;
			case "gameFx": {
				var k = m.GetProperty("k").GetString();
				var on = m.GetProperty("v").GetBoolean();
				var gfx = GameLink.FxList.FirstOrDefault(x => x.Item1 == k);
				// Item4 marks Pro-only game effects. An unknown key matches no entry, skips the
				// lock check and still reaches SetFx.
				if (gfx.Item1 != null && gfx.Item4 && !Pro.Unlocked) { SendLocked("游戏联动 · " + gfx.Item3); break; }
				GameLink.SetFx(k, on);
				break;
			}
			case "gameFxLocked": SendLocked("游戏联动 · " + m.GetProperty("label").GetString()); break;
			case "gameSim": {
				if (m.TryGetProperty("g", out var simG)) GameLink.SimGame = simG.GetString();
				if (!m.TryGetProperty("go", out var simGo)) break;
				if (simGo.GetBoolean()) GameLink.Simulate(GameLink.SimGame);
				else GameLink.StopSim();
				break;
			}
			case "gameAsk": {
				var path = Cs2Config.FilePath(out var err);
				Post(new { t = "gameAsk", path, err });
				break;
			}
			case "gameInstall": {
				var err = Cs2Config.Install();
				Post(new {
					t = "gameMsg", ok = err == null,
					title = err == null ? L10n.L("已安装到 CS2") : L10n.L("没装上"),
					text = err ?? L10n.L("重启 CS2 生效。进入对局后，键盘会跟着血量、弹药和击杀变化。")
				});
				break;
			}
			case "gameRemove": {
				var err = Cs2Config.Remove();
				Post(new {
					t = "gameMsg", ok = err == null,
					title = err == null ? L10n.L("已从 CS2 移除") : L10n.L("没移除掉"),
					text = err ?? L10n.L("重启 CS2 后不再向 Peldera 发送数据。")
				});
				break;
			}
			case "truckInstall": {
				var (msg, ok) = TruckConfig.Install();
				Post(new {
					t = "gameMsg", ok,
					title = ok ? L10n.L("插件已安装") : L10n.L("没全部装上"),
					text = ok ? msg + "\n\n" + L10n.L("重启游戏生效。第一次启动游戏会提示检测到 SDK 插件（高级 SDK 功能），点「确定」就行。开车时键盘跟着转向灯、刹车、转速变化。") : msg
				});
				break;
			}
			case "truckRemove": {
				var (msg, ok) = TruckConfig.Remove();
				Post(new {
					t = "gameMsg", ok,
					title = ok ? L10n.L("已移除插件") : L10n.L("没移除掉"),
					text = msg
				});
				break;
			}
			case "musSat": L.Player.MusSat = m.GetD(); Settings.Set(L.P + "musSat", L.Player.MusSat); break;
			case "musBright": L.Player.MusBright = Math.Max(.05, m.GetD()); Settings.Set(L.P + "musBright", L.Player.MusBright); break;
			case "ovSpeed": L.Player.OverlaySpeed = m.GetD(); Settings.Set(L.P + "ovSpeed", L.Player.OverlaySpeed); break;
			case "ovGain": L.Player.OverlayGain = m.GetD(); Settings.Set(L.P + "ovGain", L.Player.OverlayGain); break;
			case "keyRise": L.Player.KeyRise = m.GetD(); Settings.Set(L.P + "keyRise", L.Player.KeyRise); break;
			case "keyFall": L.Player.KeyFall = m.GetD(); Settings.Set(L.P + "keyFall", L.Player.KeyFall); break;
			case "center": {
				var k = m.GetProperty("k").GetString()!;
				var x = m.GetProperty("x").GetDouble(); var y = m.GetProperty("y").GetDouble();
				Centers.Set(k, (x, y), L.Id);
				break;
			}
			case "centerReset": Centers.Set(m.GetProperty("k").GetString()!, null, L.Id); break;
			case "centerLocked": SendLocked("移动圆心"); break;
		}
	}
}
